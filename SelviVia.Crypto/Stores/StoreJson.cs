using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Crypto;

namespace SelviVia.Crypto.Stores;

/// <summary>JSON settings and helpers shared by the key stores.</summary>
internal static class StoreJson
{
    internal static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    internal static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    internal static T Deserialize<T>(string json)
        => JsonSerializer.Deserialize<T>(json, Options) ?? throw new JsonException("Stored value is null.");

    /// <summary>True for a row that cannot be decrypted or parsed (as opposed to, say, an unloaded seed).</summary>
    internal static bool IsUnreadable(Exception ex)
        => ex is CryptographicException or InvalidCipherTextException or JsonException;
}
