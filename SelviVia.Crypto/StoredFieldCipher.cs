using System.Security.Cryptography;
using System.Text;

namespace SelviVia.Crypto;

/// <summary>
/// AES-256-GCM for values stored at rest, keyed by HKDF from the master seed. Ciphertext is
/// base64(nonce || ciphertext || tag); decrypting with another seed or a corrupt value throws.
/// </summary>
public sealed class StoredFieldCipher
{
    private const string KeyInfo = "selvivia.stored-field.v1";
    private readonly ISecretKeyProvider _secrets;

    /// <summary>The seed is read at each call, so the provider may finish loading after construction.</summary>
    public StoredFieldCipher(ISecretKeyProvider secrets)
    {
        _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
    }

    /// <summary>Encrypts UTF-8 text.</summary>
    public string EncryptString(string plaintext) => EncryptBytes(Encoding.UTF8.GetBytes(plaintext));

    /// <summary>Decrypts text produced by <see cref="EncryptString"/>.</summary>
    public string DecryptString(string ciphertext) => Encoding.UTF8.GetString(DecryptBytes(ciphertext));

    /// <summary>Encrypts bytes.</summary>
    public string EncryptBytes(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        var key = DeriveKey();
        try { return Convert.ToBase64String(Primitives.Seal(key, plaintext)); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>Decrypts bytes produced by <see cref="EncryptBytes"/>.</summary>
    public byte[] DecryptBytes(string ciphertext)
    {
        ArgumentNullException.ThrowIfNull(ciphertext);
        byte[] blob;
        try { blob = Convert.FromBase64String(ciphertext); }
        catch (FormatException ex) { throw new CryptographicException("Stored value is not valid ciphertext.", ex); }
        var key = DeriveKey();
        try { return Primitives.Open(key, blob); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    private byte[] DeriveKey()
    {
        var seed = _secrets.GetMasterKey();
        if (seed is not { Length: Primitives.KeySize })
            throw new CryptographicException("The master seed must be 32 bytes.");
        return Primitives.Hkdf(seed, null, KeyInfo, Primitives.KeySize);
    }
}
