/*
 * Drives two TestDevice instances on one FakeKeyServer through bundle registration, handshake and
 * message exchange, and checks ordering, replay, tampering and read-only views. ConnectedPairAsync
 * sets the common precondition: both bundles are registered before A initiates, and the initial
 * message passes through camel-case JSON and back before B accepts it. Every test builds its own
 * server and devices unless one is passed in.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SelviVia.Crypto;
using SelviVia.Tests.Support;
using Xunit;

namespace SelviVia.Tests.Crypto;

public class SessionTests
{
    /// <summary>
    /// Camel-case naming for the handshake round trip, so acceptance is tested against the
    /// serialized form of the message.
    /// </summary>
    private static readonly JsonSerializerOptions CamelCase = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>Two registered devices; A has initiated and B has accepted the (JSON round-tripped) handshake.</summary>
    internal static async Task<(TestDevice A, TestDevice B, X3dhInitialMessage Init)> ConnectedPairAsync(FakeKeyServer? server = null)
    {
        // Both devices register on this one server, so each can look up the other's bundle by id.
        server ??= new FakeKeyServer();
        var a = new TestDevice(server);
        var b = new TestDevice(server);
        await a.Manager.RegisterKeyBundleAsync(a.Id);
        await b.Manager.RegisterKeyBundleAsync(b.Id);
        var init = await a.Manager.InitiateSessionAsync(b.Id);
        // B accepts the deserialized copy, not A's in-memory object, so any field lost in JSON
        // would break acceptance.
        init = JsonSerializer.Deserialize<X3dhInitialMessage>(JsonSerializer.Serialize(init, CamelCase), CamelCase)!;
        await b.Manager.AcceptSessionAsync(a.Id, init);
        return (a, b, init);
    }

    [Fact]
    public async Task DevicesExchangeMessagesBothWaysAndOutOfOrder()
    {
        var (a, b, init) = await ConnectedPairAsync();
        // The handshake named one of B's one-time prekeys. The end of the test relies on it being
        // consumed.
        Assert.NotNull(init.OneTimePrekeyId);

        var m1 = a.Manager.EncryptMessage(b.Id, "one");
        var m2 = a.Manager.EncryptMessage(b.Id, "two");
        var m3 = a.Manager.EncryptMessage(b.Id, "three");
        Assert.Equal("one", await b.Manager.DecryptMessageAsync(a.Id, m1.CiphertextBase64, m1.HeaderJson));
        // Message three comes before two. The skipped message must still decrypt afterwards.
        Assert.Equal("three", await b.Manager.DecryptMessageAsync(a.Id, m3.CiphertextBase64, m3.HeaderJson));
        Assert.Equal("two", await b.Manager.DecryptMessageAsync(a.Id, m2.CiphertextBase64, m2.HeaderJson));

        var r1 = b.Manager.EncryptMessage(a.Id, "reply one");
        var r2 = b.Manager.EncryptMessage(a.Id, "reply two");
        // B's replies arrive in reverse order, which checks out-of-order receipt in the other
        // direction.
        Assert.Equal("reply two", await a.Manager.DecryptMessageAsync(b.Id, r2.CiphertextBase64, r2.HeaderJson));
        Assert.Equal("reply one", await a.Manager.DecryptMessageAsync(b.Id, r1.CiphertextBase64, r1.HeaderJson));

        // A sends again after receiving B's replies, so the chain in A's direction has to keep
        // working after the turn changes.
        var m4 = a.Manager.EncryptMessage(b.Id, "four");
        Assert.Equal("four", await b.Manager.DecryptMessageAsync(a.Id, m4.CiphertextBase64, m4.HeaderJson));

        // A message decrypts once, and the one-time prekey the handshake named is gone.
        await Assert.ThrowsAsync<CryptographicException>(() => b.Manager.DecryptMessageAsync(a.Id, m4.CiphertextBase64, m4.HeaderJson));
        await Assert.ThrowsAsync<InvalidOperationException>(() => b.Manager.AcceptSessionAsync(Guid.NewGuid(), init));
    }

    [Fact]
    public async Task MissingBundleOrSessionIsInvalidOperation()
    {
        var a = new TestDevice(new FakeKeyServer());
        // Nothing is registered for a random id, so initiation fails, and the message has to name
        // the missing key bundle.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => a.Manager.InitiateSessionAsync(Guid.NewGuid()));
        Assert.Contains("No key bundle", ex.Message);
        // Decrypting from a peer with no session throws the same exception type, even with a
        // placeholder ciphertext and an empty JSON header.
        await Assert.ThrowsAsync<InvalidOperationException>(() => a.Manager.DecryptMessageAsync(Guid.NewGuid(), "AAAA", "{}"));
    }

    [Fact]
    public async Task ChangedCiphertextIsRefusedAndSessionSurvives()
    {
        var (a, b, _) = await ConnectedPairAsync();
        var m = a.Manager.EncryptMessage(b.Id, "hello");
        var bytes = Convert.FromBase64String(m.CiphertextBase64);
        bytes[0] ^= 1;

        // The tampered copy is refused. The original then still decrypts, so the failed attempt
        // didn't use up that message's key.
        await Assert.ThrowsAsync<CryptographicException>(() => b.Manager.DecryptMessageAsync(a.Id, Convert.ToBase64String(bytes), m.HeaderJson));
        Assert.Equal("hello", await b.Manager.DecryptMessageAsync(a.Id, m.CiphertextBase64, m.HeaderJson));
    }

    [Fact]
    public async Task NonMutatingViewLeavesLiveSessionAndStoreUntouched()
    {
        var (a, b, _) = await ConnectedPairAsync();
        var m = a.Manager.EncryptMessage(b.Id, "history");
        // Flushes B's queued writes so the snapshot below holds everything persisted so far.
        await b.FlushAsync();
        // Copies the dictionary so later writes can't change the snapshot.
        var stored = new Dictionary<string, string>(b.Kv.Strings);

        using (var view = b.Manager.CreateNonMutatingView())
        {
            Assert.Equal("history", await view.DecryptMessageAsync(a.Id, m.CiphertextBase64, m.HeaderJson));
        }

        // Flushes again so any write the view queued would land before the comparison.
        await b.FlushAsync();
        Assert.Equal(stored, b.Kv.Strings);
        // The live manager can still decrypt the same message, so the view didn't touch its
        // session.
        Assert.Equal("history", await b.Manager.DecryptMessageAsync(a.Id, m.CiphertextBase64, m.HeaderJson));
    }
}
