namespace SelviVia.Crypto;

/// <summary>
/// What an initiator sends with its first message so the responder can derive the same session:
/// its identity keys, the ephemeral key and the ids of the prekeys it used (all keys base64).
/// </summary>
public sealed record X3dhInitialMessage(
    string IdentityKeyEd25519,
    string IdentityKeyX25519,
    string EphemeralKey,
    uint SignedPrekeyId,
    uint? OneTimePrekeyId,
    uint RegistrationId);
