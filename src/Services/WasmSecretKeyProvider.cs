using SelviVia.Crypto;

namespace SelviVia.Client.Services;

/// <summary>
/// Generates / loads a per-browser-profile master seed stored in IndexedDB.
/// This is NOT hardware-backed secret storage — it just gives the WASM
/// client a stable 32-byte seed.
/// </summary>
public sealed class WasmSecretKeyProvider : ISecretKeyProvider
{
    private const string SeedKey = "chat.masterSeed";
    private const int SeedSize = 32;

    private readonly ChatStore _store;
    private byte[]? _key;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public WasmSecretKeyProvider(ChatStore store) => _store = store;

    /// <summary>
    /// Double-checked under _gate, so only one caller can read or create the seed.
    /// </summary>
    public async Task EnsureLoadedAsync()
    {
        if (_key is not null) return;
        await _gate.WaitAsync();
        try
        {
            if (_key is not null) return;
            var stored = await _store.GetBytesAsync(SeedKey);
            // A stored value of any length other than 32 bytes is discarded and replaced, which
            // changes the master seed.
            if (stored is { Length: SeedSize })
            {
                _key = stored;
                return;
            }
            var fresh = await _store.RandomBytesAsync(SeedSize);
            // Persisted before being cached, so a failed write leaves _key null and the next call
            // tries again.
            await _store.PutBytesAsync(SeedKey, fresh);
            _key = fresh;
        }
        finally { _gate.Release(); }
    }

    public byte[] GetMasterKey()
    {
        if (_key is null)
            throw new InvalidOperationException(
                "WasmSecretKeyProvider has not been loaded. Call EnsureLoadedAsync() during module startup.");
        // Returns the cached array itself, so changes made by a caller affect every later caller.
        return _key;
    }
}
