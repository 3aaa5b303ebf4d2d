/*
 * Keeps key bundles in memory, keyed by device id, for session tests. Registering stores the
 * request together with a queue of its one-time prekeys. A fetch builds a bundle from the stored
 * request and dequeues one prekey if any remain, and uploads refill the queue. The count reports
 * how many prekeys are left.
 */
using SelviVia.Core.Dtos;
using SelviVia.Crypto.Server;

namespace SelviVia.Tests.Support;

/// <summary>
/// An in-memory key server: registering replaces a device's bundle and one-time prekey pool, and each
/// bundle fetch hands out (and removes) at most one one-time prekey.
/// </summary>
public sealed class FakeKeyServer : IChatKeyServerClient
{
    private readonly Dictionary<Guid, (RegisterChatKeyBundleRequest Bundle, Queue<OneTimePrekeyDto> Prekeys)> _devices = [];

    public Task RegisterKeyBundleAsync(RegisterChatKeyBundleRequest request, CancellationToken ct = default)
    {
        // Re-registering replaces both the bundle and the prekey queue, dropping any prekeys left
        // from earlier uploads.
        _devices[request.DeviceId] = (request, new Queue<OneTimePrekeyDto>(request.OneTimePrekeys));
        return Task.CompletedTask;
    }

    public Task<ChatKeyBundleDto?> GetKeyBundleAsync(Guid remoteDeviceId, CancellationToken ct = default)
    {
        if (!_devices.TryGetValue(remoteDeviceId, out var d)) return Task.FromResult<ChatKeyBundleDto?>(null);
        var b = d.Bundle;
        // When the queue is empty, opk stays null and the bundle is returned without a one-time
        // prekey.
        d.Prekeys.TryDequeue(out var opk);
        return Task.FromResult<ChatKeyBundleDto?>(new ChatKeyBundleDto(
            b.DeviceId, Guid.Empty, b.RegistrationId, b.IdentityKeyEd25519, b.IdentityKeyX25519,
            b.SignedPrekeyId, b.SignedPrekeyPublic, b.SignedPrekeySignature, opk));
    }

    /// <summary>
    /// An unregistered device reports zero rather than an error.
    /// </summary>
    public Task<int> GetOneTimePrekeyCountAsync(Guid deviceId, CancellationToken ct = default)
        => Task.FromResult(_devices.TryGetValue(deviceId, out var d) ? d.Prekeys.Count : 0);

    public Task UploadPrekeysAsync(Guid deviceId, IReadOnlyList<uint> ids, IReadOnlyList<string> publics, CancellationToken ct = default)
    {
        // The indexer throws for a device that never registered. ids and publics are paired by
        // index.
        var pool = _devices[deviceId].Prekeys;
        for (var i = 0; i < ids.Count; i++) pool.Enqueue(new OneTimePrekeyDto(ids[i], publics[i]));
        return Task.CompletedTask;
    }
}
