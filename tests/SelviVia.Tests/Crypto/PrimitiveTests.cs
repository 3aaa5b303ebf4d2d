/*
 * Tests the crypto primitives one at a time: the stored-field cipher's round trip and its
 * refusals, attachment encryption that detects a wrong key or a changed byte, the symmetry and
 * format of the safety number, and a chat payload parser that accepts only its own wrappers. Each
 * test builds its own inputs, so the tests share no state and can run in any order.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using SelviVia.Crypto;
using SelviVia.Tests.Support;
using Xunit;

namespace SelviVia.Tests.Crypto;

public class PrimitiveTests
{
    [Fact]
    public void StoredFieldCipherRoundTripsAndRefusesAnotherSeed()
    {
        var cipher = new StoredFieldCipher(new FixedSecretKeyProvider(1));
        var stored = cipher.EncryptString("secret");

        Assert.Equal("secret", cipher.DecryptString(stored));
        // ThrowsAny accepts any exception type, so the test only requires that data written under
        // seed 1 can't be read under seed 2.
        Assert.ThrowsAny<Exception>(() => new StoredFieldCipher(new FixedSecretKeyProvider(2)).DecryptString(stored));
        // The exact type is required, so non-Base64 input has to come out as a
        // CryptographicException.
        Assert.Throws<CryptographicException>(() => cipher.DecryptString("not base64!"));
    }

    [Fact]
    public void AttachmentCryptoRefusesWrongKeyAndChangedBlob()
    {
        var (key, blob) = ChatAttachmentCrypto.Encrypt([1, 2, 3]);
        Assert.Equal([1, 2, 3], ChatAttachmentCrypto.Decrypt(key, blob));

        // A random 32-byte key is the wrong key, and decryption must fail with BouncyCastle's
        // InvalidCipherTextException.
        Assert.Throws<InvalidCipherTextException>(() => ChatAttachmentCrypto.Decrypt(RandomNumberGenerator.GetBytes(32), blob));
        // Flips the low bit of the blob's last byte in place, so the correct key now sees a
        // changed blob and must refuse it.
        blob[^1] ^= 1;
        Assert.Throws<InvalidCipherTextException>(() => ChatAttachmentCrypto.Decrypt(key, blob));
    }

    [Fact]
    public void SafetyNumberIsTheSameBothWaysRound()
    {
        using var x = CryptoKey.CreateEd25519();
        using var y = CryptoKey.CreateEd25519();
        var a = Convert.ToBase64String(x.ExportPublic());
        var b = Convert.ToBase64String(y.ExportPublic());

        Assert.Equal(SafetyNumber.Compute(a, b), SafetyNumber.Compute(b, a));
        Assert.NotEqual(SafetyNumber.Compute(a, a), SafetyNumber.Compute(a, b));
        // Twelve groups of five digits with single spaces between them: one leading group plus
        // eleven repeated ones.
        Assert.Matches(@"^\d{5}( \d{5}){11}$", SafetyNumber.Compute(a, b));
    }

    [Fact]
    public void ChatPayloadParsesItsFileWrapperAndLeavesOtherTextAlone()
    {
        var attachment = new AttachmentDescriptor("abc", "a2V5", "cat.png", "image/png", 42) { Caption = "look" };

        var file = Assert.IsType<FilePayload>(ChatPayload.Parse(ChatPayload.SerializeFile(attachment)));
        Assert.Equal(attachment, file.Attachment);
        Assert.Equal("look", file.Caption);
        Assert.Equal("hi", Assert.IsType<TextPayload>(ChatPayload.Parse("""{"v":1,"kind":"text","body":"hi"}""")).Body);
        // Parse returns null, not an exception, for plain text, broken JSON, a file wrapper whose
        // attachment has only a sha256, and JSON with no kind.
        Assert.Null(ChatPayload.Parse("just text"));
        Assert.Null(ChatPayload.Parse("{not json"));
        Assert.Null(ChatPayload.Parse("""{"kind":"file","attachment":{"sha256":"x"}}"""));
        Assert.Null(ChatPayload.Parse("""{"a":1}"""));
    }

    [Fact]
    public void AttachmentDescriptorRoundTripsThroughDefaultJson()
    {
        var attachment = new AttachmentDescriptor("abc", "a2V5", "cat.png", "image/png", 42) { Caption = "look" };
        // Default serializer options with no naming policy must keep record equality, Caption
        // included.
        Assert.Equal(attachment, JsonSerializer.Deserialize<AttachmentDescriptor>(JsonSerializer.Serialize(attachment)));
    }
}
