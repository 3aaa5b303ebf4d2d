namespace SelviVia.Client.Services;

/// <summary>
/// The scan uses the supplied ids to skip messages already written, so repeated scans do not emit
/// duplicates.
/// </summary>
public interface IChatExportHistorySource
{
    /// <summary>
    /// Scans a conversation's history for messages not already exported.
    /// <paramref name="alreadyExportedMessageIds"/> are the ids already written,
    /// so the scan doesn't duplicate them.
    /// </summary>
    Task<ChatExportServerScan> ScanAsync(
        Guid conversationId,
        IReadOnlySet<Guid> alreadyExportedMessageIds,
        CancellationToken ct = default);
}
