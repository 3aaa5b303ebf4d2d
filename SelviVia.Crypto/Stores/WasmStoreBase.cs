using System.Runtime.ExceptionServices;

namespace SelviVia.Crypto.Stores;

/// <summary>
/// Plumbing for stores kept in <see cref="IBrowserKv"/> and encrypted with <see cref="StoredFieldCipher"/>:
/// a load gate and a write queue that runs writes one at a time, in the order they were queued.
/// </summary>
public abstract class WasmStoreBase
{
    private readonly object _queueLock = new();
    private Task _tail = Task.CompletedTask;
    private Exception? _failure;

    /// <summary>The cipher reads the master seed only when it is used.</summary>
    protected WasmStoreBase(IBrowserKv kv, ISecretKeyProvider secrets)
    {
        Kv = kv ?? throw new ArgumentNullException(nameof(kv));
        Cipher = new StoredFieldCipher(secrets ?? throw new ArgumentNullException(nameof(secrets)));
    }

    /// <summary>The underlying key-value store.</summary>
    protected IBrowserKv Kv { get; }

    /// <summary>Encrypts values at rest under the master seed.</summary>
    protected StoredFieldCipher Cipher { get; }

    /// <summary>Serialises loading.</summary>
    protected SemaphoreSlim LoadGate { get; } = new(1, 1);

    /// <summary>Set once the store has loaded.</summary>
    protected bool Loaded { get; set; }

    /// <summary>Runs <paramref name="load"/> under <see cref="LoadGate"/> unless the store has already loaded.</summary>
    private protected async Task LoadOnceAsync(Func<Task> load, CancellationToken ct)
    {
        if (Loaded) return;
        await LoadGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (Loaded) return;
            await load().ConfigureAwait(false);
            Loaded = true;
        }
        finally
        {
            LoadGate.Release();
        }
    }

    /// <summary>
    /// Loads once: decrypts every row keyed <paramref name="prefix"/> + a peer device id and hands it to
    /// <paramref name="read"/>; an unreadable row is skipped.
    /// </summary>
    private protected Task LoadPeerRowsOnceAsync(string prefix, Action<Guid, string> read, CancellationToken ct) => LoadOnceAsync(async () =>
    {
        foreach (var key in await Kv.ListKeysAsync(prefix).ConfigureAwait(false))
        {
            if (!Guid.TryParse(key.AsSpan(prefix.Length), out var peer)) continue;
            var stored = await Kv.GetStringAsync(key).ConfigureAwait(false);
            if (stored is null) continue;
            try
            {
                read(peer, Cipher.DecryptString(stored));
            }
            catch (Exception ex) when (StoreJson.IsUnreadable(ex))
            {
            }
        }
    }, ct);

    /// <summary>
    /// Queues a write (fire and forget). A failure does not stop later writes; it is rethrown by the next
    /// <see cref="FlushAsync"/>.
    /// </summary>
    protected void EnqueueWrite(Func<Task> write)
    {
        ArgumentNullException.ThrowIfNull(write);
        lock (_queueLock)
        {
            _tail = RunAfterAsync(_tail, write);
        }
    }

    /// <summary>Completes when every write queued so far has landed; throws if a write failed.</summary>
    public async Task FlushAsync(CancellationToken ct = default)
    {
        Task tail;
        lock (_queueLock) tail = _tail;
        await tail.WaitAsync(ct).ConfigureAwait(false);
        Exception? failure;
        lock (_queueLock)
        {
            failure = _failure;
            _failure = null;
        }
        if (failure is not null) ExceptionDispatchInfo.Throw(failure);
    }

    private async Task RunAfterAsync(Task previous, Func<Task> write)
    {
        await previous.ConfigureAwait(false);
        try
        {
            await write().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            lock (_queueLock) _failure ??= ex;
        }
    }
}
