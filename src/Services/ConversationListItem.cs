/*
 * Immutable value record for one conversation entry: kind, id, label, optional avatar, preview,
 * last activity and unread count.
 */
namespace SelviVia.Client.Services;

public sealed record ConversationListItem(
    ConversationKind Kind,
    Guid Id,
    string Label,
    string? AvatarUrl,
    string LastMessagePreview,
    DateTime LastActivityAt,
    int UnreadCount);
