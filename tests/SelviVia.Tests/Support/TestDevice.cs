using Microsoft.Extensions.Logging.Abstractions;
using SelviVia.Crypto.Sessions;
using SelviVia.Crypto.Stores;

namespace SelviVia.Tests.Support;

/// <summary>One device: its own KV, the four key stores and a session manager, sharing a key server.</summary>
public sealed class TestDevice
{
    private readonly FakeKeyServer _server;

    public TestDevice(FakeKeyServer server, InMemoryBrowserKv? kv = null, Guid? id = null)
    {
        _server = server;
        Kv = kv ?? new InMemoryBrowserKv();
        Id = id ?? Guid.NewGuid();
        var secrets = new FixedSecretKeyProvider();
        Identity = new WasmIdentityKeyStore(Kv, secrets);
        PreKeys = new WasmPreKeyStore(Kv, secrets);
        Sessions = new WasmSessionStore(Kv, secrets);
        Trust = new WasmIdentityTrustStore(Kv, secrets);
        Manager = new SignalSessionManager(Identity, PreKeys, Sessions, Trust, server, NullLogger<SignalSessionManager>.Instance);
    }

    public Guid Id { get; }
    public InMemoryBrowserKv Kv { get; }
    public WasmIdentityKeyStore Identity { get; }
    public WasmPreKeyStore PreKeys { get; }
    public WasmSessionStore Sessions { get; }
    public WasmIdentityTrustStore Trust { get; }
    public SignalSessionManager Manager { get; }

    /// <summary>Loads all four stores.</summary>
    public async Task LoadAsync()
    {
        await Identity.EnsureLoadedAsync();
        await PreKeys.EnsureLoadedAsync();
        await Sessions.EnsureLoadedAsync();
        await Trust.EnsureLoadedAsync();
    }

    /// <summary>Flushes every store's queued writes.</summary>
    public async Task FlushAsync()
    {
        await Identity.FlushAsync();
        await PreKeys.FlushAsync();
        await Sessions.FlushAsync();
        await Trust.FlushAsync();
    }

    /// <summary>Flushes, then returns the same device with new store instances over the same KV.</summary>
    public async Task<TestDevice> ReloadAsync()
    {
        await FlushAsync();
        var reloaded = new TestDevice(_server, Kv, Id);
        await reloaded.LoadAsync();
        return reloaded;
    }
}
