namespace SelviVia.Crypto.Stores;

/// <summary>A flat string and byte key-value store in the browser.</summary>
public interface IBrowserKv
{
    /// <summary>Reads a string; null when absent.</summary>
    Task<string?> GetStringAsync(string key);

    /// <summary>Writes a string.</summary>
    Task PutStringAsync(string key, string value);

    /// <summary>Reads bytes; null when absent.</summary>
    Task<byte[]?> GetBytesAsync(string key);

    /// <summary>Writes bytes.</summary>
    Task PutBytesAsync(string key, byte[] value);

    /// <summary>Deletes a key.</summary>
    Task RemoveAsync(string key);

    /// <summary>Every key that starts with <paramref name="prefix"/>.</summary>
    Task<List<string>> ListKeysAsync(string prefix);

    /// <summary>Deletes every key.</summary>
    Task ClearAllAsync();
}
