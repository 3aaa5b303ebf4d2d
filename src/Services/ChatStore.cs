/*
 * Implements the browser key-value store by forwarding each string, byte, key-listing, clearing
 * and random-byte call through JS interop to functions on one global script object. Every public
 * method first awaits EnsureLoadedAsync, which injects the script tag once and polls for that
 * global before the first real call goes through. The semaphore and the loaded flag are the only
 * shared state, and Dispose releases just the semaphore.
 */
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using SelviVia.Crypto.Stores;

namespace SelviVia.Client.Services;

/// <summary>
/// Thin IBrowserKv implementation backed by IndexedDB. Every read/write goes
/// through a single JS module (chat-store.js) loaded once on first use.
/// </summary>
public sealed class ChatStore : IBrowserKv, IDisposable
{
    private readonly IJSRuntime _js;
    private readonly ILogger<ChatStore> _logger;
    /// <summary>
    /// Lets only one caller inject and poll for the script at a time; later callers wait, then
    /// return at the second flag check.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    private bool _scriptLoaded;

    public ChatStore(IJSRuntime js, ILogger<ChatStore> logger)
    {
        _js = js;
        _logger = logger;
    }

    public void Dispose() => _loadGate.Dispose();

    public async Task EnsureLoadedAsync()
    {
        // Fast path once loading finished, so ordinary reads and writes don't touch the semaphore.
        if (_scriptLoaded) return;
        await _loadGate.WaitAsync();
        try
        {
            // Checked again under the gate because a caller that waited may find another caller
            // already finished the load.
            if (_scriptLoaded) return;
            // chat-store.js ships as a static file; inject it once, then wait for
            // the global object to be defined on window before using it.
            await _js.InvokeVoidAsync("eval", @"
                (function() {
                    if (window.dralatecChatStore) return;
                    var s = document.createElement('script');
                    s.src = '_content/CalroDor.SelviVia.Client/chat-store.js';
                    s.async = false;
                    document.head.appendChild(s);
                })();");
            // Polls at most 50 times with 20 ms delays between tries (about one second in all).
            // The loop ends either way, and the flag below is set either way, so no later call
            // polls again.
            for (int i = 0; i < 50; i++)
            {
                var ready = await _js.InvokeAsync<bool>("eval",
                    "!!window.dralatecChatStore");
                if (ready) break;
                await Task.Delay(20);
            }
            _scriptLoaded = true;
        }
        finally { _loadGate.Release(); }
    }

    public async Task<string?> GetStringAsync(string key)
    {
        await EnsureLoadedAsync();
        return await _js.InvokeAsync<string?>("dralatecChatStore.getString", key);
    }

    public async Task PutStringAsync(string key, string value)
    {
        await EnsureLoadedAsync();
        await _js.InvokeVoidAsync("dralatecChatStore.putString", key, value);
    }

    public async Task<byte[]?> GetBytesAsync(string key)
    {
        await EnsureLoadedAsync();
        return await _js.InvokeAsync<byte[]?>("dralatecChatStore.getBytes", key);
    }

    public async Task PutBytesAsync(string key, byte[] value)
    {
        await EnsureLoadedAsync();
        // Blazor serializes byte[] as base64; nothing to do here.
        await _js.InvokeVoidAsync("dralatecChatStore.putBytes", key, value);
    }

    public async Task RemoveAsync(string key)
    {
        await EnsureLoadedAsync();
        await _js.InvokeVoidAsync("dralatecChatStore.remove", key);
    }

    public async Task<List<string>> ListKeysAsync(string prefix)
    {
        await EnsureLoadedAsync();
        // A null result from interop becomes an empty list, so callers can enumerate without a
        // null check.
        return await _js.InvokeAsync<List<string>>("dralatecChatStore.listKeys", prefix) ?? new List<string>();
    }

    public async Task ClearAllAsync()
    {
        await EnsureLoadedAsync();
        await _js.InvokeVoidAsync("dralatecChatStore.clearAll");
    }

    public async Task<byte[]> RandomBytesAsync(int n)
    {
        await EnsureLoadedAsync();
        // Random bytes come from the script side; WasmSecretKeyProvider uses this call to create
        // its seed.
        return await _js.InvokeAsync<byte[]>("dralatecChatStore.randomBytes", n);
    }
}
