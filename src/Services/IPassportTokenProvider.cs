namespace SelviVia.Client.Services;

/// <summary>
/// Supplied by the host: access to the live session's bearer token.
/// </summary>
public interface IPassportTokenProvider
{
    /// <summary>
    /// Returns null when no token is available.
    /// </summary>
    Task<string?> GetAccessTokenAsync();

    /// <summary>
    /// Whether a live login session exists.
    /// </summary>
    Task<bool> HasSessionAsync();
}
