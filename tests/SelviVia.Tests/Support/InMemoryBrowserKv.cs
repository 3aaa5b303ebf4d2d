/*
 * Stores strings and bytes in two dictionaries, with every operation run under one lock and
 * returned as a completed task.
 */
using SelviVia.Crypto.Stores;

namespace SelviVia.Tests.Support;

/// <summary>An <see cref="IBrowserKv"/> over two dictionaries, for tests; safe for concurrent callers.</summary>
public sealed class InMemoryBrowserKv : IBrowserKv
{
    /// <summary>String values by key.</summary>
    public Dictionary<string, string> Strings { get; } = [];

    /// <summary>Byte values by key.</summary>
    public Dictionary<string, byte[]> Bytes { get; } = [];

    public Task<string?> GetStringAsync(string key) => Locked(() => Strings.GetValueOrDefault(key));

    public Task PutStringAsync(string key, string value) => Locked(() => Strings[key] = value);

    public Task<byte[]?> GetBytesAsync(string key) => Locked(() => Bytes.GetValueOrDefault(key));

    public Task PutBytesAsync(string key, byte[] value) => Locked(() => Bytes[key] = value);

    /// <summary>
    /// The non-short-circuit | runs both removals, so a key is cleared from both dictionaries.
    /// </summary>
    public Task RemoveAsync(string key) => Locked(() => Strings.Remove(key) | Bytes.Remove(key));

    /// <summary>
    /// Distinct drops a key that exists in both dictionaries.
    /// </summary>
    public Task<List<string>> ListKeysAsync(string prefix)
        => Locked(() => Strings.Keys.Concat(Bytes.Keys).Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).Distinct().ToList());

    public Task ClearAllAsync() => Locked(() => { Strings.Clear(); Bytes.Clear(); return true; });

    /// <summary>
    /// Strings is the single lock for both dictionaries, so an operation touching both is never
    /// split by another caller.
    /// </summary>
    private Task<T> Locked<T>(Func<T> action)
    {
        lock (Strings) return Task.FromResult(action());
    }
}
