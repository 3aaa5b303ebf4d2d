/*
 * Immutable record for one peer conversation; PeerUserId may be omitted and then defaults to null.
 */
namespace SelviVia.Client.Services;

public sealed record ConversationSummary(
    Guid ConversationId,
    Guid PeerDeviceId,
    string PeerLabel,
    string LastMessagePreview,
    DateTime LastActivityAt,
    int UnreadCount,
    Guid? PeerUserId = null);
