namespace SelviVia.Client.Services;

/// <summary>
/// Configuration for the in-app chat client. Lives in its own options class so
/// the mobile-MAUI and web builds can diverge later without touching every
/// consumer.
/// </summary>
public sealed class ChatOptions
{
    /// <summary>
    /// Without an initialiser, Mode starts as the enum's default value.
    /// </summary>
    public ChatMode Mode { get; set; }
    public string ApiBaseUrl { get; set; } = "";
    /// <summary>
    /// The hub path is relative and is added after ApiBaseUrl.
    /// </summary>
    public string HubPath { get; set; } = "/hubs/chat";
    public bool Enabled { get; set; } = true;
}
