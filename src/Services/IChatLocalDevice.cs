/*
 * Contract for the local chat device: its id plus provisioning and hydration entry points.
 */
namespace SelviVia.Client.Services;

public interface IChatLocalDevice
{
    Guid DeviceId { get; }
    Task EnsureDeviceAsync(CancellationToken ct = default);
    Task HydrateAsync(CancellationToken ct = default);
}
