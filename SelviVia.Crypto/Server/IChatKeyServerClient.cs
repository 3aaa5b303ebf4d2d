using SelviVia.Core.Dtos;

namespace SelviVia.Crypto.Server;

/// <summary>The key-distribution endpoints of the chat server.</summary>
public interface IChatKeyServerClient
{
    /// <summary>Registers or refreshes this device's key bundle.</summary>
    Task RegisterKeyBundleAsync(RegisterChatKeyBundleRequest request, CancellationToken ct = default);

    /// <summary>Fetches a device's bundle (handing out at most one one-time prekey); null when it has none.</summary>
    Task<ChatKeyBundleDto?> GetKeyBundleAsync(Guid remoteDeviceId, CancellationToken ct = default);

    /// <summary>How many unclaimed one-time prekeys the server holds for a device.</summary>
    Task<int> GetOneTimePrekeyCountAsync(Guid deviceId, CancellationToken ct = default);

    /// <summary>Adds one-time prekeys (parallel lists of ids and base64 public keys).</summary>
    Task UploadPrekeysAsync(Guid deviceId, IReadOnlyList<uint> ids, IReadOnlyList<string> publics, CancellationToken ct = default);
}
