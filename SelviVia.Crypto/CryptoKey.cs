using System.Security.Cryptography;

namespace SelviVia.Crypto;

/// <summary>An Ed25519 or X25519 key pair with raw-byte export; disposing clears the private key.</summary>
public sealed class CryptoKey : IDisposable
{
    private readonly byte[] _private;
    private readonly byte[] _public;
    private bool _disposed;

    private CryptoKey(byte[] privateKey, byte[] publicKey)
    {
        _private = privateKey;
        _public = publicKey;
    }

    /// <summary>Creates a fresh Ed25519 signing key (32-byte seed).</summary>
    public static CryptoKey CreateEd25519()
    {
        var seed = Primitives.RandomBytes(Primitives.KeySize);
        return new CryptoKey(seed, Primitives.Ed25519Public(seed));
    }

    /// <summary>Creates a fresh X25519 agreement key.</summary>
    public static CryptoKey CreateX25519()
    {
        var key = Primitives.RandomBytes(Primitives.KeySize);
        return new CryptoKey(key, Primitives.X25519Public(key));
    }

    /// <summary>A copy of the raw 32-byte private key.</summary>
    public byte[] ExportPrivate()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return (byte[])_private.Clone();
    }

    /// <summary>A copy of the raw 32-byte public key.</summary>
    public byte[] ExportPublic() => (byte[])_public.Clone();

    /// <summary>Clears the private key.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        CryptographicOperations.ZeroMemory(_private);
        _disposed = true;
    }
}
