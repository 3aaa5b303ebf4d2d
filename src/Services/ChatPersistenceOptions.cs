namespace SelviVia.Client.Services;

/// <summary>
/// Client-side retention settings. Kept as a record carrying an absolute age so
/// the choice survives a device reboot independently of the chat hub's
/// in-memory pref cache (which is reset on <c>HubActivated</c>).
/// </summary>
public sealed record ChatPersistenceOptions
{
    /// <summary>
    /// Maximum age a persisted message can reach before it is dropped by
    /// <see cref="ChatStateService.HydrateAsync"/>. <see langword="null"/>
    /// means "keep forever" — the user has either explicitly chosen it or no
    /// preference has been stored yet, which defaults to forever.
    /// </summary>
    public TimeSpan? MaxMessageAge { get; init; }
}
