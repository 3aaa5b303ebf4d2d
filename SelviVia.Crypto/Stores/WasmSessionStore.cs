using SelviVia.Crypto.Sessions;

namespace SelviVia.Crypto.Stores;

/// <summary>Double Ratchet session state per peer device, encrypted at rest.</summary>
public sealed class WasmSessionStore : WasmStoreBase
{
    private const string Prefix = "chat.crypto.session.";

    private readonly Dictionary<Guid, SessionState> _sessions = [];

    /// <summary>Creates the store; call <see cref="EnsureLoadedAsync"/> before use.</summary>
    public WasmSessionStore(IBrowserKv kv, ISecretKeyProvider secrets) : base(kv, secrets)
    {
    }

    /// <summary>Loads every stored session; an unreadable row is skipped (that peer needs a new handshake).</summary>
    public Task EnsureLoadedAsync(CancellationToken ct = default)
        => LoadPeerRowsOnceAsync(Prefix, (peer, json) => _sessions[peer] = StoreJson.Deserialize<SessionState>(json), ct);

    internal SessionState? Get(Guid peer) => _sessions.GetValueOrDefault(peer);

    /// <summary>Keeps <paramref name="state"/> as the peer's session and queues a write of its current contents.</summary>
    internal void Put(Guid peer, SessionState state)
    {
        _sessions[peer] = state;
        var json = StoreJson.Serialize(state);
        var key = Prefix + peer.ToString("D");
        EnqueueWrite(() => Kv.PutStringAsync(key, Cipher.EncryptString(json)));
    }

    /// <summary>Drops the peer's session and queues the deletion of its row.</summary>
    internal void Remove(Guid peer)
    {
        _sessions.Remove(peer);
        var key = Prefix + peer.ToString("D");
        EnqueueWrite(() => Kv.RemoveAsync(key));
    }

    internal Dictionary<Guid, SessionState> CloneAll() => _sessions.ToDictionary(p => p.Key, p => p.Value.Clone());
}
