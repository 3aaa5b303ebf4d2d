namespace SelviVia.Client.Services;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// A rendered export file, kept as byte chunks rather than one contiguous array.
/// </summary>
/// <remarks>
/// Nothing here asks for the file as a single array except <see cref="ToArray"/>, which is only
/// possible for a document of at most <see cref="int.MaxValue"/> bytes.
/// </remarks>
public sealed class ChatExportFile
{
    /// <summary>
    /// Chunks are read in list order; concatenated, they are the document, and their counts add up
    /// to Length.
    /// </summary>
    private readonly IReadOnlyList<ArraySegment<byte>> _chunks;

    /// <param name="chunks">
    /// Already-encoded buffers, owned by this instance from here on.
    /// </param>
    internal ChatExportFile(string fileName, string mimeType, IReadOnlyList<ArraySegment<byte>> chunks, long length)
    {
        FileName = fileName;
        MimeType = mimeType;
        _chunks = chunks;
        Length = length;
    }

    public string FileName { get; }
    public string MimeType { get; }
    public long Length { get; }

    /// <summary>
    /// Everything copied into one array. Throws for a document too large to have one.
    /// </summary>
    public byte[] ToArray()
    {
        // An array's length is an int, so anything over int.MaxValue bytes, for example 3 GiB in
        // 65,536-byte chunks, can only be handed out chunk by chunk.
        if (Length > int.MaxValue)
        {
            throw new InvalidOperationException(
                $"'{FileName}' is {Length} bytes, which is larger than a single .NET array can hold. " +
                "The export is too large to hand to the browser in one piece.");
        }

        var buffer = new byte[Length];
        var offset = 0;
        foreach (var chunk in _chunks)
        {
            // Each chunk is placed directly after the previous one. offset stays within int
            // because Length was checked above.
            chunk.AsSpan().CopyTo(buffer.AsSpan(offset));
            offset += chunk.Count;
        }

        return buffer;
    }

    /// <summary>
    /// The document as text. Decodes the exact bytes that are shipped, so a multi-byte character
    /// that happens to land on a chunk boundary round-trips intact rather than showing up as a
    /// replacement character.
    /// </summary>
    public string Text
    {
        get
        {
            // One decoder is shared across all chunks so it can carry a partial multi-byte
            // sequence from the end of one chunk into the next.
            var decoder = Encoding.UTF8.GetDecoder();
            // This is only a capacity hint. Math.Min keeps the checked cast from ever throwing,
            // and UTF-8 never yields more chars than bytes.
            var builder = new StringBuilder(checked((int)Math.Min(Length, int.MaxValue)));
            var scratch = new char[4096];
            foreach (var chunk in _chunks)
            {
                var remaining = chunk.AsSpan();
                while (!remaining.IsEmpty)
                {
                    // flush is false so trailing bytes of an incomplete sequence stay buffered for
                    // the next chunk rather than being replaced. The loop repeats because the
                    // 4096-char scratch buffer may fill before the chunk is used up.
                    decoder.Convert(remaining, scratch, flush: false,
                        out var bytesUsed, out var charsUsed, out _);
                    builder.Append(scratch, 0, charsUsed);
                    remaining = remaining[bytesUsed..];
                }
            }

            // The final flush emits anything still pending. A truncated sequence at the very end
            // becomes a replacement character only here.
            decoder.Convert(ReadOnlySpan<byte>.Empty, scratch, flush: true, out _, out var tail, out _);
            builder.Append(scratch, 0, tail);
            return builder.ToString();
        }
    }
}
