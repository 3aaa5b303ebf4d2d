namespace SelviVia.Crypto;

/// <summary>Seals attachment bytes under a fresh per-file AES-256-GCM key.</summary>
public static class ChatAttachmentCrypto
{
    /// <summary>Returns a fresh 32-byte key and the blob to upload: nonce || ciphertext || tag.</summary>
    public static (byte[] Key, byte[] CiphertextBlob) Encrypt(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        var key = Primitives.RandomBytes(Primitives.KeySize);
        return (key, Primitives.Seal(key, plaintext));
    }

    /// <summary>
    /// Opens a blob from <see cref="Encrypt"/>; a wrong key or a changed blob throws
    /// <see cref="Org.BouncyCastle.Crypto.InvalidCipherTextException"/> (or a
    /// <see cref="System.Security.Cryptography.CryptographicException"/> for malformed input).
    /// </summary>
    public static byte[] Decrypt(byte[] key, byte[] ciphertextBlob)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(ciphertextBlob);
        return Primitives.Open(key, ciphertextBlob);
    }
}
