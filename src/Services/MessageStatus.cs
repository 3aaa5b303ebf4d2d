/*
 * Delivery states a chat message can be in, including failure.
 */
namespace SelviVia.Client.Services;

public enum MessageStatus
{
    Sending,
    Delivered,
    Received,
    ReadByPeer,
    Failed
}
