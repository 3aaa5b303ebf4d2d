/*
 * Checks that a device's crypto state survives restarts through its KV store, and that the store's
 * write queue keeps order. Reloading a device must bring back its identity keys, registration id,
 * unused prekeys and sessions from stored strings alone. QueueStore exposes WasmStoreBase's
 * protected EnqueueWrite so the queue can be driven directly.
 */
using SelviVia.Crypto.Stores;
using SelviVia.Tests.Support;
using Xunit;

namespace SelviVia.Tests.Crypto;

public class StoreTests
{
    [Fact]
    public async Task StoresReloadedFromSameKvKeepIdentityPrekeysAndSessions()
    {
        var server = new FakeKeyServer();
        var a = new TestDevice(server);
        var b = new TestDevice(server);
        await a.Manager.RegisterKeyBundleAsync(a.Id);
        await b.Manager.RegisterKeyBundleAsync(b.Id);

        // B restarts between publishing its prekeys and receiving the handshake.
        var b2 = await b.ReloadAsync();
        // Both identity public keys and the registration id must be the same after the reload.
        Assert.Equal(b.Identity.GetIdentityPublicKeyBase64(), b2.Identity.GetIdentityPublicKeyBase64());
        Assert.Equal(b.Identity.GetIdentityX25519PublicKeyBase64(), b2.Identity.GetIdentityX25519PublicKeyBase64());
        Assert.Equal(b.Identity.GetRegistrationId(), b2.Identity.GetRegistrationId());
        // The handshake is built against the prekeys B published before the restart. b2 can accept
        // it only if their private halves were persisted.
        await b2.Manager.AcceptSessionAsync(a.Id, await a.Manager.InitiateSessionAsync(b.Id));
        var m1 = a.Manager.EncryptMessage(b.Id, "before restart");
        Assert.Equal("before restart", await b2.Manager.DecryptMessageAsync(a.Id, m1.CiphertextBase64, m1.HeaderJson));

        // Both restart; the sessions carry on.
        var a3 = await a.ReloadAsync();
        // b2 is reloaded, not b, because only b2 holds the session created after the first
        // restart.
        var b3 = await b2.ReloadAsync();
        Assert.True(b3.Manager.HasSession(a.Id));
        var r = b3.Manager.EncryptMessage(a.Id, "after restart");
        Assert.Equal("after restart", await a3.Manager.DecryptMessageAsync(b.Id, r.CiphertextBase64, r.HeaderJson));
    }

    [Fact]
    public async Task WriteQueueRunsInOrderAndFlushReportsAFailure()
    {
        var store = new QueueStore(new InMemoryBrowserKv());
        var order = new List<int>();
        store.Enqueue(async () => { await Task.Delay(20); order.Add(1); });
        store.Enqueue(() => throw new IOException("disk full"));
        // The first write is delayed by 20 ms and the second throws. The third must still run, and
        // only after the first.
        store.Enqueue(() => { order.Add(3); return Task.CompletedTask; });

        // The flush reports the IOException, and the order list shows the queue went on past it.
        await Assert.ThrowsAsync<IOException>(() => store.FlushAsync());
        Assert.Equal([1, 3], order);
        // A second flush doesn't throw, so each failure is reported only once.
        await store.FlushAsync();
    }

    private sealed class QueueStore(IBrowserKv kv) : WasmStoreBase(kv, new FixedSecretKeyProvider())
    {
        public void Enqueue(Func<Task> write) => EnqueueWrite(write);
    }
}
