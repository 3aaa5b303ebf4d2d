namespace SelviVia.Client.Services;

/// <summary>
/// Maps an attachment's MIME type to a Material icon name for
/// the bubble chip. Keeps the rendering code out of the
/// switch-ladder rut and gives the test suite a single
/// surface to lock down.
/// </summary>
public static class AttachmentIcons
{
    /// <summary>
    /// Returns the Material icon name that best represents the
    /// supplied MIME type. Unknowns fall back to the generic
    /// <c>attach_file</c> glyph. Comparison is case-insensitive
    /// and treats sub-type substring matches as a hit (e.g. a
    /// <c>application/vnd.openxmlformats-officedocument.wordprocessingml.document</c>
    /// MIME still maps to <c>description</c>).
    /// </summary>
    public static string For(string mime)
    {
        // Null and empty MIME share the generic glyph, so callers need no null check.
        if (string.IsNullOrEmpty(mime)) return "attach_file";

        // Image family.
        if (mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            return "image";
        }

        // Video / audio.
        if (mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
        {
            return "videocam";
        }
        if (mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
        {
            return "audiotrack";
        }

        // PDF.
        if (mime.Contains("pdf", StringComparison.OrdinalIgnoreCase))
        {
            return "picture_as_pdf";
        }

        // Word processor family.
        if (mime.Contains("word", StringComparison.OrdinalIgnoreCase))
        {
            return "description";
        }

        // Spreadsheet family.
        if (mime.Contains("excel", StringComparison.OrdinalIgnoreCase)
            || mime.Contains("spreadsheet", StringComparison.OrdinalIgnoreCase))
        {
            return "table_chart";
        }

        // Presentation family.
        if (mime.Contains("presentation", StringComparison.OrdinalIgnoreCase)
            || mime.Contains("powerpoint", StringComparison.OrdinalIgnoreCase))
        {
            return "slideshow";
        }

        // Archive family.
        if (mime.Contains("zip", StringComparison.OrdinalIgnoreCase)
            || mime.Contains("compressed", StringComparison.OrdinalIgnoreCase)
            || mime.Contains("archive", StringComparison.OrdinalIgnoreCase))
        {
            return "folder_zip";
        }

        // Plain text (e.g. text/plain, text/csv).
        if (mime.Contains("text", StringComparison.OrdinalIgnoreCase))
        {
            return "description";
        }

        // Fallback for everything not in the above buckets.
        return "attach_file";
    }

    /// <summary>True when the MIME maps to the image family.</summary>
    public static bool IsImage(string mime)
        => !string.IsNullOrEmpty(mime)
           && mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Formats a byte count for display next to an attachment
    /// chip. Picks B / KB / MB / GB so the chip stays a single
    /// token wide on a typical viewport. Negative input is
    /// rejected with an empty string.
    /// </summary>
    public static string FormatSize(long bytes)
    {
        // Rules are checked in order, so each branch only sees values below its own threshold.
        // Negative input is the only case that yields an empty string.
        if (bytes < 0) return string.Empty;
        if (bytes < 1024L) return $"{bytes} B";
        // Example: 1536 bytes gives "1.5 KB". The "0.#" format keeps at most one decimal and drops
        // a trailing ".0".
        if (bytes < 1024L * 1024L) return $"{bytes / 1024.0:0.#} KB";
        if (bytes < 1024L * 1024L * 1024L) return $"{bytes / (1024.0 * 1024.0):0.#} MB";
        // GB keeps two decimals. Example: 5,368,709,120 bytes gives "5 GB".
        return $"{bytes / (1024.0 * 1024.0 * 1024.0):0.##} GB";
    }
}
