/*
 * Wraps BouncyCastle, the .NET random generator and BigInteger into the byte-array primitives the
 * chat crypto uses: HKDF, HMAC and SHA-256, AES-256-GCM, X25519, Ed25519 and the Ed25519-to-X25519
 * conversions. Seal and Open combine the GCM helpers into a single blob of nonce, ciphertext and
 * tag, and NewGcm is where the cipher is set up for both directions.
 */
using System.Numerics;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace SelviVia.Crypto;

/// <summary>Managed primitives (BouncyCastle) that also run in the browser's WebAssembly runtime.</summary>
internal static class Primitives
{
    /// <summary>
    /// Sizes in bytes: 32 for AES-256 and Curve25519 keys, 12 for the GCM nonce, 16 for the GCM
    /// tag.
    /// </summary>
    internal const int KeySize = 32;
    internal const int NonceSize = 12;
    internal const int TagSize = 16;

    /// <summary>
    /// p = 2^255 − 19, the Curve25519 field prime used by the Ed25519-to-X25519 mapping.
    /// </summary>
    private static readonly BigInteger FieldPrime = BigInteger.Pow(2, 255) - 19;

    internal static byte[] RandomBytes(int count) => RandomNumberGenerator.GetBytes(count);

    internal static byte[] Hkdf(byte[] ikm, byte[]? salt, string info, int length)
    {
        var hkdf = new HkdfBytesGenerator(new Sha256Digest());
        hkdf.Init(new HkdfParameters(ikm, salt, System.Text.Encoding.UTF8.GetBytes(info)));
        var output = new byte[length];
        hkdf.GenerateBytes(output, 0, length);
        return output;
    }

    internal static byte[] HmacSha256(byte[] key, byte[] data)
    {
        var mac = new HMac(new Sha256Digest());
        mac.Init(new KeyParameter(key));
        mac.BlockUpdate(data, 0, data.Length);
        var output = new byte[mac.GetMacSize()];
        mac.DoFinal(output, 0);
        return output;
    }

    internal static byte[] Sha256(byte[] data)
    {
        var digest = new Sha256Digest();
        digest.BlockUpdate(data, 0, data.Length);
        var output = new byte[digest.GetDigestSize()];
        digest.DoFinal(output, 0);
        return output;
    }

    /// <summary>AES-256-GCM with a 128-bit tag; returns ciphertext || tag.</summary>
    internal static byte[] GcmEncrypt(byte[] key, byte[] nonce, byte[] plaintext, byte[]? associatedData)
    {
        var gcm = NewGcm(true, key, nonce, associatedData);
        // When encrypting, the output size is the plaintext length plus the tag, which DoFinal
        // appends; 100 bytes in gives 116 out.
        var output = new byte[gcm.GetOutputSize(plaintext.Length)];
        var len = gcm.ProcessBytes(plaintext, 0, plaintext.Length, output, 0);
        gcm.DoFinal(output, len);
        return output;
    }

    /// <summary>Opens ciphertext || tag; throws <see cref="InvalidCipherTextException"/> when authentication fails.</summary>
    internal static byte[] GcmDecrypt(byte[] key, byte[] nonce, byte[] ciphertext, int offset, int length, byte[]? associatedData)
    {
        // Input shorter than a tag cannot be valid, so it fails here with a
        // CryptographicException.
        if (length < TagSize) throw new CryptographicException("Ciphertext is too short.");
        var gcm = NewGcm(false, key, nonce, associatedData);
        // When decrypting, the output size is the length minus the tag; the slice on the return
        // line only trims if fewer bytes were written.
        var output = new byte[gcm.GetOutputSize(length)];
        var len = gcm.ProcessBytes(ciphertext, offset, length, output, 0);
        len += gcm.DoFinal(output, len);
        return len == output.Length ? output : output[..len];
    }

    /// <summary>Seals with a fresh random nonce; returns nonce || ciphertext || tag.</summary>
    internal static byte[] Seal(byte[] key, byte[] plaintext)
    {
        var nonce = RandomBytes(NonceSize);
        var sealedBytes = GcmEncrypt(key, nonce, plaintext, null);
        // A 100-byte plaintext becomes 12 + 100 + 16 = 128 bytes.
        var blob = new byte[NonceSize + sealedBytes.Length];
        nonce.CopyTo(blob, 0);
        sealedBytes.CopyTo(blob, NonceSize);
        return blob;
    }

    /// <summary>Opens nonce || ciphertext || tag from <see cref="Seal"/>.</summary>
    internal static byte[] Open(byte[] key, byte[] blob)
    {
        if (key.Length != KeySize) throw new CryptographicException("Key must be 32 bytes.");
        // Anything under 28 bytes cannot hold a nonce and a tag, even for an empty message.
        if (blob.Length < NonceSize + TagSize) throw new CryptographicException("Ciphertext is too short.");
        // The nonce is sliced off the front and the rest is decrypted by offset, without copying
        // the ciphertext.
        return GcmDecrypt(key, blob[..NonceSize], blob, NonceSize, blob.Length - NonceSize, null);
    }

    internal static byte[] X25519Public(byte[] privateKey)
        => new X25519PrivateKeyParameters(privateKey).GeneratePublicKey().GetEncoded();

    /// <summary>X25519 agreement; rejects malformed or low-order public keys.</summary>
    internal static byte[] X25519(byte[] privateKey, byte[] publicKey)
    {
        if (publicKey.Length != KeySize) throw new CryptographicException("X25519 public key must be 32 bytes.");
        var secret = new byte[KeySize];
        try
        {
            new X25519PrivateKeyParameters(privateKey).GenerateSecret(new X25519PublicKeyParameters(publicKey), secret, 0);
        }
        catch (InvalidOperationException ex)
        {
            // BouncyCastle reports a rejected agreement, as for a low-order public key, with
            // InvalidOperationException; rethrowing gives callers one exception type.
            throw new CryptographicException("X25519 agreement failed.", ex);
        }
        return secret;
    }

    internal static byte[] Ed25519Public(byte[] seed)
        => new Ed25519PrivateKeyParameters(seed).GeneratePublicKey().GetEncoded();

    internal static byte[] Ed25519Sign(byte[] seed, byte[] message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(seed));
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    internal static bool Ed25519Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        // A wrong-length key is reported as a bad signature rather than reaching the key
        // constructor.
        if (publicKey.Length != KeySize) return false;
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey));
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(signature);
    }

    /// <summary>
    /// The X25519 private key that shares the Ed25519 key's secret scalar (first half of SHA-512 of the seed),
    /// so the two identity keys are bound together without a further signature.
    /// </summary>
    internal static byte[] X25519PrivateFromEd25519Seed(byte[] seed)
    {
        var digest = new Sha512Digest();
        digest.BlockUpdate(seed, 0, seed.Length);
        var hash = new byte[digest.GetDigestSize()];
        digest.DoFinal(hash, 0);
        // Only the first half of the hash is kept; X25519 clamps the scalar itself. The whole
        // 64-byte hash is wiped, since its second half is the Ed25519 nonce prefix.
        var scalar = hash[..KeySize];
        CryptographicOperations.ZeroMemory(hash);
        return scalar;
    }

    /// <summary>Maps an Ed25519 public key to its X25519 form, u = (1 + y) / (1 - y); null when the key is invalid.</summary>
    internal static byte[]? X25519PublicFromEd25519(byte[] edPublic)
    {
        if (edPublic.Length != KeySize) return null;
        var yBytes = (byte[])edPublic.Clone();
        // The top bit of byte 31 is the x sign bit; clearing it leaves y as a little-endian
        // integer.
        yBytes[31] &= 0x7F;
        var y = new BigInteger(yBytes, isUnsigned: true, isBigEndian: false);
        // Non-canonical encodings with y ≥ p are rejected.
        if (y >= FieldPrime) return null;
        var denominator = (1 - y + FieldPrime) % FieldPrime;
        // y = 1 would make the denominator zero, so null is returned.
        if (denominator.IsZero) return null;
        // denominator^(p−2) is its inverse mod p by Fermat's little theorem; for example y = 0
        // gives u = 1.
        var u = (1 + y) * BigInteger.ModPow(denominator, FieldPrime - 2, FieldPrime) % FieldPrime;
        var output = new byte[KeySize];
        // u < p fits in 32 bytes and is written little-endian; unused high bytes stay zero.
        u.TryWriteBytes(output, out _, isUnsigned: true, isBigEndian: false);
        return output;
    }

    private static GcmBlockCipher NewGcm(bool encrypt, byte[] key, byte[] nonce, byte[]? associatedData)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        // AeadParameters takes the tag size in bits, so 16 × 8 = 128.
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(key), TagSize * 8, nonce, associatedData));
        return gcm;
    }
}
