namespace SelviVia.Core.Dtos;

/// <summary>A one-time prekey's id and base64 X25519 public key.</summary>
public sealed record OneTimePrekeyDto(uint Id, string PublicKey);

/// <summary>
/// A device's public key material: Ed25519 and X25519 identity keys (base64), the signed prekey
/// with its Ed25519 signature, and a batch of one-time prekeys.
/// </summary>
public sealed record RegisterChatKeyBundleRequest(
    Guid DeviceId,
    uint RegistrationId,
    string IdentityKeyEd25519,
    string IdentityKeyX25519,
    uint SignedPrekeyId,
    string SignedPrekeyPublic,
    string SignedPrekeySignature,
    IReadOnlyList<OneTimePrekeyDto> OneTimePrekeys);

/// <summary>
/// What a peer fetches to start a session with a device; carries at most one one-time prekey,
/// which the server hands out once.
/// </summary>
public sealed record ChatKeyBundleDto(
    Guid DeviceId,
    Guid UserId,
    uint RegistrationId,
    string IdentityKeyEd25519,
    string IdentityKeyX25519,
    uint SignedPrekeyId,
    string SignedPrekeyPublic,
    string SignedPrekeySignature,
    OneTimePrekeyDto? OneTimePrekey);
