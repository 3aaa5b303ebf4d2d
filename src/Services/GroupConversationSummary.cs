/*
 * Immutable record summarising a group: label, optional avatar, preview, last activity, unread and
 * member counts.
 */
namespace SelviVia.Client.Services;

public sealed record GroupConversationSummary(
    Guid GroupId,
    string Label,
    string? AvatarUrl,
    string LastMessagePreview,
    DateTime LastActivityAt,
    int UnreadCount,
    int MemberCount);
