namespace SelviVia.Client.Services;

/// <summary>
/// Per-kind aggregate for <see cref="ChatExportSummary.GapsByKind"/>.
/// </summary>
public sealed record ChatExportGapTally(
    ChatExportGapKind Kind,
    string Description,
    int Count);
