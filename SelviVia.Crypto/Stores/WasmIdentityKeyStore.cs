namespace SelviVia.Crypto.Stores;

/// <summary>
/// This device's long-term identity: an Ed25519 signing key, the X25519 key that shares its secret scalar,
/// and a registration id. Created on first load and kept encrypted at rest.
/// </summary>
public sealed class WasmIdentityKeyStore : WasmStoreBase
{
    internal const string StorageKey = "chat.crypto.identity";

    private Identity? _identity;

    /// <summary>Creates the store; call <see cref="EnsureLoadedAsync"/> before use.</summary>
    public WasmIdentityKeyStore(IBrowserKv kv, ISecretKeyProvider secrets) : base(kv, secrets)
    {
    }

    /// <summary>Loads the identity, creating and persisting one on first use; an unreadable identity throws.</summary>
    public Task EnsureLoadedAsync(CancellationToken ct = default) => LoadOnceAsync(async () =>
    {
        var stored = await Kv.GetStringAsync(StorageKey).ConfigureAwait(false);
        if (stored is not null)
        {
            var record = StoreJson.Deserialize<IdentityRecord>(Cipher.DecryptString(stored));
            _identity = new Identity(record.Ed25519Seed, record.RegistrationId);
            return;
        }
        var seed = Primitives.RandomBytes(Primitives.KeySize);
        var registrationId = (uint)System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, int.MaxValue);
        _identity = new Identity(seed, registrationId);
        var json = StoreJson.Serialize(new IdentityRecord(seed, registrationId));
        EnqueueWrite(() => Kv.PutStringAsync(StorageKey, Cipher.EncryptString(json)));
    }, ct);

    /// <summary>Base64 Ed25519 identity public key; null before loading.</summary>
    public string? GetIdentityPublicKeyBase64() => _identity is null ? null : Convert.ToBase64String(_identity.Ed25519Public);

    /// <summary>Base64 X25519 identity public key; null before loading.</summary>
    public string? GetIdentityX25519PublicKeyBase64() => _identity is null ? null : Convert.ToBase64String(_identity.X25519Public);

    /// <summary>The registration id; null before loading.</summary>
    public uint? GetRegistrationId() => _identity?.RegistrationId;

    internal Identity Current => _identity ?? throw new InvalidOperationException("The identity key store has not been loaded.");

    /// <summary>The loaded identity key material.</summary>
    internal sealed class Identity
    {
        private readonly byte[] _seed;

        internal Identity(byte[] seed, uint registrationId)
        {
            _seed = seed;
            RegistrationId = registrationId;
            Ed25519Public = Primitives.Ed25519Public(seed);
            X25519Private = Primitives.X25519PrivateFromEd25519Seed(seed);
            X25519Public = Primitives.X25519Public(X25519Private);
        }

        internal uint RegistrationId { get; }
        internal byte[] Ed25519Public { get; }
        internal byte[] X25519Private { get; }
        internal byte[] X25519Public { get; }

        internal byte[] Sign(byte[] message) => Primitives.Ed25519Sign(_seed, message);
    }

    private sealed record IdentityRecord(byte[] Ed25519Seed, uint RegistrationId);
}
