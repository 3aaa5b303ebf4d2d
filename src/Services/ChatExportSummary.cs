namespace SelviVia.Client.Services;

/// <summary>
/// Totals for a chat export across all attempted conversations.
/// </summary>
public sealed record ChatExportSummary(
    int Conversations,
    int ConversationsPartial,
    int MessagesExported,
    int MessagesNotExported,
    int AttachmentsNotExported,
    bool IsComplete,
    IReadOnlyList<ChatExportGapTally> GapsByKind);
