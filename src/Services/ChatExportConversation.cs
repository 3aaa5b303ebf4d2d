namespace SelviVia.Client.Services;

/// <summary>
/// One conversation, with its messages, gap markers, and a summary of what was exported vs.
/// what couldn't be exported.
/// </summary>
public sealed record ChatExportConversation(
    ChatExportConversationKind Kind,
    Guid Id,
    string Label,
    Guid? PeerDeviceId,
    Guid? PeerUserId,
    DateTime? LastActivityAtUtc,
    IReadOnlyList<ChatExportMessage> Messages,
    IReadOnlyList<ChatExportGap> Gaps,
    int MessagesExported,
    int MessagesNotExported,
    int AttachmentsNotExported);
