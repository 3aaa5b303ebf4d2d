namespace SelviVia.Client.Services;

/// <summary>The root of every export: format stamp, source, conversations, gaps and the completeness summary.</summary>
public sealed record ChatExportDocument(
    string Format,
    int FormatVersion,
    DateTime GeneratedAtUtc,
    string SourceStack,
    Guid? DeviceId,
    IReadOnlyList<ChatExportConversation> Conversations,
    IReadOnlyList<ChatExportGap> Gaps,
    ChatExportSummary Summary)
{
    /// <summary>The stable format id; consumers should check it before reading anything else.</summary>
    public const string FormatName = "selvivia.client-export";
    /// <summary>Format version emitted by this build.</summary>
    public const int CurrentFormatVersion = 1;
}
