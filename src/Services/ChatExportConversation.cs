namespace SelviVia.Client.Services;

/// <summary>
/// One conversation, with its messages, gap markers, and a summary of what was exported vs.
/// what couldn't be exported.
/// </summary>
public sealed record ChatExportConversation(
    ChatExportConversationKind Kind,
    System.Guid Id,
    string Label,
    System.Nullable<System.Guid> PeerDeviceId,
    System.Nullable<System.Guid> PeerUserId,
    System.Nullable<System.DateTime> LastActivityAtUtc,
    System.Collections.Generic.IReadOnlyList<ChatExportMessage> Messages,
    System.Collections.Generic.IReadOnlyList<ChatExportGap> Gaps,
    int MessagesExported,
    int MessagesNotExported,
    int AttachmentsNotExported);
