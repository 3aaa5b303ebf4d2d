/*
 * Recognises and writes the versioned JSON wrapper for message plaintexts. Parse screens the text
 * cheaply, checks the version, then picks a payload by kind; GetString and ReadAttachment turn any
 * missing or wrongly typed field into null. SerializeFile writes only the file form, which Parse
 * reads back with the same fields.
 */
using System.Text.Json;

namespace SelviVia.Crypto;

/// <summary>
/// The JSON wrapper some message plaintexts carry: <c>{"v":1,"kind":"text","body":…}</c> or
/// <c>{"v":1,"kind":"file","attachment":{…},"caption":…}</c>.
/// </summary>
public abstract record ChatPayload
{
    private const int Version = 1;

    /// <summary>Recognises a wrapper; returns null for anything else (plain text, other JSON) and never throws.</summary>
    public static ChatPayload? Parse(string plaintext)
    {
        // Empty text, or text not starting with '{', skips the JSON parser; leading whitespace
        // therefore also means no wrapper.
        if (string.IsNullOrEmpty(plaintext) || plaintext[0] != '{') return null;
        try
        {
            using var doc = JsonDocument.Parse(plaintext);
            var root = doc.RootElement;
            // A missing "v" counts as version 1; a present one must be the integer 1, so "v":2 or
            // "v":"1" gives null.
            if (root.TryGetProperty("v", out var v) && !(v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) && n == Version))
                return null;
            // An unknown kind gives null; a file needs an attachment that ReadAttachment accepts,
            // and the top-level caption goes into both the descriptor and the FilePayload so they
            // agree.
            return GetString(root, "kind") switch
            {
                "text" => GetString(root, "body") is { } body ? new TextPayload(body) : null,
                "file" => root.TryGetProperty("attachment", out var a) && ReadAttachment(a) is { } attachment
                    ? new FilePayload(attachment with { Caption = GetString(root, "caption") }, GetString(root, "caption"))
                    : null,
                _ => null,
            };
        }
        catch (Exception)
        {
            // Malformed JSON and any other error while reading ends here.
            return null;
        }
    }

    /// <summary>Writes the file wrapper, with <see cref="AttachmentDescriptor.Caption"/> as its caption.</summary>
    public static string SerializeFile(AttachmentDescriptor attachment)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            w.WriteNumber("v", Version);
            w.WriteString("kind", "file");
            w.WriteStartObject("attachment");
            w.WriteString("sha256", attachment.Sha256);
            w.WriteString("contentKey", attachment.ContentKey);
            w.WriteString("fileName", attachment.FileName);
            w.WriteString("mimeType", attachment.MimeType);
            w.WriteNumber("sizeBytes", attachment.SizeBytes);
            w.WriteEndObject();
            // The caption key is always written, as JSON null when absent; GetString reads that
            // back as a missing caption.
            if (attachment.Caption is null) w.WriteNull("caption");
            else w.WriteString("caption", attachment.Caption);
            w.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    private static AttachmentDescriptor? ReadAttachment(JsonElement a)
    {
        if (a.ValueKind != JsonValueKind.Object) return null;
        if (GetString(a, "sha256") is not { } sha || GetString(a, "contentKey") is not { } key
            || GetString(a, "fileName") is not { } name || GetString(a, "mimeType") is not { } mime)
            return null;
        // sizeBytes must be a JSON number that fits a long; 12.5 or "12" rejects the whole
        // attachment.
        if (!a.TryGetProperty("sizeBytes", out var size) || size.ValueKind != JsonValueKind.Number || !size.TryGetInt64(out var bytes))
            return null;
        return new AttachmentDescriptor(sha, key, name, mime, bytes);
    }

    private static string? GetString(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString()
            : null;
}

/// <summary>A text message in the wrapper.</summary>
public sealed record TextPayload(string Body) : ChatPayload;

/// <summary>A file message: the attachment and its optional caption.</summary>
public sealed record FilePayload(AttachmentDescriptor Attachment, string? Caption) : ChatPayload;
