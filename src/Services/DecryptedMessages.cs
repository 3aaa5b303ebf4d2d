using SelviVia.Crypto;

namespace SelviVia.Client.Services;

/// <summary>
/// A 1:1 direct message that has been decrypted from inbound ciphertext so
/// Messages.razor can bind it. <paramref name="IsLocalEcho"/> is true when
/// this device just encrypted an outbound message and we're re-encrypting to
/// the recipient's device — we already have the plaintext, so a decrypt
/// attempt with our own ECDH key would fail.
/// </summary>
public sealed record DecryptedDirectMessage(
    Guid MessageId,
    Guid ConversationId,
    Guid SenderDeviceId,
    Guid? RecipientDeviceId,
    string? SenderLabel,
    string? Plaintext,
    DateTime SentAt,
    Guid? ClientMessageId,
    bool IsLocalEcho,
    AttachmentDescriptor? Attachment = null);

/// <summary>
/// Unlike the direct record, this carries no local-echo flag or attachment, and it names its
/// UserGroupId.
/// </summary>
public sealed record DecryptedGroupMessage(
    Guid MessageId,
    Guid UserGroupId,
    Guid ConversationId,
    Guid SenderDeviceId,
    Guid? RecipientDeviceId,
    string? SenderLabel,
    string Plaintext,
    DateTime SentAt,
    Guid? ClientMessageId);
