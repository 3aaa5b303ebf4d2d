namespace SelviVia.Client.Services;

/// <summary>
/// Result of the optional server-scan step before export. Kept in the client
/// service layer (not Data) so the exporter contract and the loader share
/// one type.
/// </summary>
public sealed record ChatExportServerScan(
    Guid ConversationId,
    int ServerRowCount,
    IReadOnlyList<ChatExportMessage> Recovered,
    IReadOnlyList<ChatExportMessage> NotRecovered,
    string? FailureDetail = null);

/// <summary>
/// One group thread for export enumeration.
/// </summary>
public sealed record ChatExportGroupThread(
    Guid GroupId,
    string Label,
    DateTime? LastActivityAtUtc,
    IReadOnlyList<MessageBubble> Messages);
