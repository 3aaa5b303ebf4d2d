namespace SelviVia.Core.Dtos;

/// <summary>
/// One stored chat row, as pushed by the hub and returned by conversation history.
/// UserGroupId is set only for group rows.
/// </summary>
public sealed record ChatMessageDto(
    Guid Id,
    Guid ConversationId,
    Guid SenderDeviceId,
    Guid? RecipientDeviceId,
    Guid? UserGroupId,
    string? SenderLabel,
    string EncryptedPayload,
    string RatchetHeader,
    string? X3dhInitialMessageJson,
    Guid? ClientMessageId,
    DateTime SentAt);

/// <summary>One recipient device's copy of a group message.</summary>
public sealed record GroupRecipientEnvelope(
    Guid RecipientDeviceId,
    string EncryptedPayload,
    string RatchetHeader,
    string? X3dhInitialMessageJson);

public sealed record UserGroupDetailDto(
    Guid Id,
    string Name,
    string? AvatarUrl,
    DateTime CreatedAt,
    IReadOnlyList<UserGroupMemberDto> Members);

public sealed record UserGroupMemberDto(
    Guid UserId,
    string? DisplayName,
    IReadOnlyList<UserGroupMemberDeviceDto> Devices);

public sealed record UserGroupMemberDeviceDto(Guid DeviceId);
