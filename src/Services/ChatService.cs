/*
 * Immutable records that carry the result of a direct or group message send and events about peer
 * reads and typing; they hold data only.
 */
using SelviVia.Core.Dtos;

namespace SelviVia.Client.Services;

/// <summary>
/// The X3DH initial message JSON defaults to null, so callers can leave it out.
/// </summary>
public sealed record DirectSendResult(
    Guid ClientMessageId,
    Guid SenderDeviceId,
    string EncryptedPayload,
    string RatchetHeader,
    string? X3dhInitialMessageJson = null);

public sealed record GroupSendResult(
    Guid ClientMessageId,
    Guid SenderDeviceId,
    IReadOnlyList<Guid> DeliveredRecipients,
    IReadOnlyList<Guid> MissingPrekeyRecipients,
    IReadOnlyList<Guid> FailedRecipients,
    bool ServerCallMade);

/// <summary>
/// Internal, so it is visible only inside this assembly.
/// </summary>
internal sealed record GroupEnvelopeBuildResult(
    IReadOnlyList<GroupRecipientEnvelope> Envelopes,
    IReadOnlyList<Guid> MissingPrekey,
    IReadOnlyList<Guid> Failed);

/// <summary>
/// ClientMessageId is nullable and may be absent from a read event.
/// </summary>
public sealed record PeerReadEvent(
    Guid MessageId,
    Guid ReaderDeviceId,
    Guid? ClientMessageId);

public sealed record TypingIndicatorEvent(
    Guid SenderUserId,
    bool IsTyping);
