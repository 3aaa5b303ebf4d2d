namespace SelviVia.Client.Services;

/// <summary>
/// Whether the chat client runs interactively (Writable) or only renders (ReadOnly).
/// </summary>
public enum ChatMode
{
    /// <summary>
    /// Writable is the interactive mode; ReadOnly only renders.
    /// </summary>
    Writable,
    ReadOnly,
}
