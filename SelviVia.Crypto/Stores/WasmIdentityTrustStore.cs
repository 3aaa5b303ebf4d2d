namespace SelviVia.Crypto.Stores;

/// <summary>The Ed25519 identity key first seen for each peer device (trust on first use), encrypted at rest.</summary>
public sealed class WasmIdentityTrustStore : WasmStoreBase
{
    private const string Prefix = "chat.crypto.trust.";

    private readonly Dictionary<Guid, string> _identities = [];

    /// <summary>Creates the store; call <see cref="EnsureLoadedAsync"/> before use.</summary>
    public WasmIdentityTrustStore(IBrowserKv kv, ISecretKeyProvider secrets) : base(kv, secrets)
    {
    }

    /// <summary>Loads the recorded identities; an unreadable row is skipped.</summary>
    public Task EnsureLoadedAsync(CancellationToken ct = default)
        => LoadPeerRowsOnceAsync(Prefix, (peer, identity) => _identities[peer] = identity, ct);

    /// <summary>True when no identity is recorded for the peer yet, or the recorded one matches.</summary>
    internal bool IsTrusted(Guid peer, string identityKeyEd25519)
        => !_identities.TryGetValue(peer, out var known) || known == identityKeyEd25519;

    /// <summary>Records the peer's identity the first time it is seen.</summary>
    internal void Remember(Guid peer, string identityKeyEd25519)
    {
        if (_identities.ContainsKey(peer)) return;
        _identities[peer] = identityKeyEd25519;
        var key = Prefix + peer.ToString("D");
        EnqueueWrite(() => Kv.PutStringAsync(key, Cipher.EncryptString(identityKeyEd25519)));
    }
}
