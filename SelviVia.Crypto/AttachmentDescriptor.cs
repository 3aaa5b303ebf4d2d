namespace SelviVia.Crypto;

/// <summary>
/// Everything a recipient needs to fetch and open an attachment: the server's hash of the uploaded
/// ciphertext, the base64 AES key, and the file's name, type and size.
/// </summary>
public sealed record AttachmentDescriptor(string Sha256, string ContentKey, string FileName, string MimeType, long SizeBytes)
{
    /// <summary>Optional caption sent with the file.</summary>
    public string? Caption { get; init; }
}
