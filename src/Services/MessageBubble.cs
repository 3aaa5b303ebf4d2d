/*
 * Immutable record for one message entry; as a positional record it compares by value, so bubbles
 * with equal fields are equal.
 */
using SelviVia.Crypto;

namespace SelviVia.Client.Services;

/// <summary>
/// Both ids are nullable, so a bubble may carry either, both or neither; ErrorDetail and Attachment
/// default to null when omitted.
/// </summary>
public sealed record MessageBubble(
    Guid? MessageId,
    Guid? ClientMessageId,
    Guid SenderDeviceId,
    string SenderLabel,
    string Plaintext,
    DateTime SentAt,
    MessageStatus Status,
    bool IsOwn,
    string? ErrorDetail = null,
    AttachmentDescriptor? Attachment = null);
