namespace SelviVia.Client.Services;

/// <summary>
/// Seam for starting an interactive sign-in when a user session is needed.
/// </summary>
public interface IChatSignInPrompt
{
    /// <summary>Starts the interactive sign-in; does not wait for sign-in to complete.</summary>
    Task BeginSignInAsync();
}
