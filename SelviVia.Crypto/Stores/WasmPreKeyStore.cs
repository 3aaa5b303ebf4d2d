using System.Text.Json.Serialization;

namespace SelviVia.Crypto.Stores;

/// <summary>A signed prekey: X25519 public key signed with the identity's Ed25519 key.</summary>
public sealed record SignedPrekeyRecord(uint Id, DateTime CreatedAt, byte[] PublicKey, byte[] Signature)
{
    [JsonInclude]
    internal byte[] PrivateKey { get; init; } = [];
}

/// <summary>This device's signed prekeys and one-time prekeys, encrypted at rest.</summary>
public sealed class WasmPreKeyStore : WasmStoreBase
{
    internal const string StorageKey = "chat.crypto.prekeys";

    /// <summary>Older signed prekeys kept so that handshakes begun before a rotation still complete.</summary>
    private const int SignedPrekeysKept = 3;

    /// <summary>Oldest one-time prekeys beyond this are dropped (handed out but never used).</summary>
    private const int MaxOneTimePrekeys = 500;

    private PreKeyState _state = PreKeyState.Fresh();

    /// <summary>Creates the store; call <see cref="EnsureLoadedAsync"/> before use.</summary>
    public WasmPreKeyStore(IBrowserKv kv, ISecretKeyProvider secrets) : base(kv, secrets)
    {
    }

    /// <summary>Loads the prekeys; an unreadable row starts afresh (the next registration publishes new keys).</summary>
    public Task EnsureLoadedAsync(CancellationToken ct = default) => LoadOnceAsync(async () =>
    {
        var stored = await Kv.GetStringAsync(StorageKey).ConfigureAwait(false);
        if (stored is null) return;
        try
        {
            _state = StoreJson.Deserialize<PreKeyState>(Cipher.DecryptString(stored));
        }
        catch (Exception ex) when (StoreJson.IsUnreadable(ex))
        {
            _state = PreKeyState.Fresh();
        }
    }, ct);

    /// <summary>The newest signed prekey, or null when none has been made.</summary>
    public SignedPrekeyRecord? GetCurrentSignedPrekey() => _state.SignedPrekeys.LastOrDefault();

    /// <summary>How many one-time prekeys this device holds.</summary>
    public int GetOneTimePrekeyCount() => _state.OneTimePrekeys.Count;

    internal SignedPrekeyRecord? FindSignedPrekey(uint id) => _state.SignedPrekeys.FirstOrDefault(s => s.Id == id);

    internal byte[]? FindOneTimePrekey(uint id) => _state.OneTimePrekeys.FirstOrDefault(k => k.Id == id)?.PrivateKey;

    /// <summary>Makes a new signed prekey, signed by <paramref name="sign"/>, and keeps the last few older ones.</summary>
    internal SignedPrekeyRecord RotateSignedPrekey(Func<byte[], byte[]> sign)
    {
        var priv = Primitives.RandomBytes(Primitives.KeySize);
        var pub = Primitives.X25519Public(priv);
        var record = new SignedPrekeyRecord(_state.NextSignedPrekeyId++, DateTime.UtcNow, pub, sign(pub)) { PrivateKey = priv };
        _state.SignedPrekeys.Add(record);
        if (_state.SignedPrekeys.Count > SignedPrekeysKept + 1) _state.SignedPrekeys.RemoveAt(0);
        Persist();
        return record;
    }

    /// <summary>Makes <paramref name="count"/> one-time prekeys with new unique ids; returns their ids and public keys.</summary>
    internal IReadOnlyList<(uint Id, byte[] PublicKey)> GenerateOneTimePrekeys(int count)
    {
        var created = new List<(uint, byte[])>(count);
        for (var i = 0; i < count; i++)
        {
            var priv = Primitives.RandomBytes(Primitives.KeySize);
            var pub = Primitives.X25519Public(priv);
            var id = _state.NextOneTimePrekeyId++;
            _state.OneTimePrekeys.Add(new OneTimePrekey(id, priv));
            created.Add((id, pub));
        }
        if (_state.OneTimePrekeys.Count > MaxOneTimePrekeys)
            _state.OneTimePrekeys.RemoveRange(0, _state.OneTimePrekeys.Count - MaxOneTimePrekeys);
        Persist();
        return created;
    }

    internal void RemoveOneTimePrekey(uint id)
    {
        if (_state.OneTimePrekeys.RemoveAll(k => k.Id == id) > 0) Persist();
    }

    private void Persist()
    {
        var json = StoreJson.Serialize(_state);
        EnqueueWrite(() => Kv.PutStringAsync(StorageKey, Cipher.EncryptString(json)));
    }

    private sealed record OneTimePrekey(uint Id, byte[] PrivateKey);

    private sealed class PreKeyState
    {
        public List<SignedPrekeyRecord> SignedPrekeys { get; set; } = [];
        public List<OneTimePrekey> OneTimePrekeys { get; set; } = [];
        public uint NextSignedPrekeyId { get; set; } = 1;
        public uint NextOneTimePrekeyId { get; set; } = 1;

        /// <summary>Ids start at a random point so a store rebuilt after loss does not reuse ids the server still holds.</summary>
        public static PreKeyState Fresh() => new()
        {
            NextSignedPrekeyId = (uint)System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, 1 << 30),
            NextOneTimePrekeyId = (uint)System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, 1 << 30),
        };
    }
}
