/*
 * Distinguishes one-to-one conversations from group conversations.
 */
namespace SelviVia.Client.Services;

public enum ConversationKind
{
    Direct,
    Group
}
