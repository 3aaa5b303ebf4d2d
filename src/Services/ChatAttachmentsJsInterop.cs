using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace SelviVia.Client.Services;

/// <summary>
/// Shared JS-interop wrappers for the
/// <c>chat-attachments.js</c> surface (image dimensions,
/// blob URL minting, programmatic download). The file is loaded
/// lazily on first call so we only take the round-trip when the
/// user actually composes or renders an attachment.
///
/// The load gate is process-global, so the script is injected
/// at most once per page lifetime regardless of which caller
/// fires first.
///
/// Null <c>ILogger</c> is supported (every method skips the
/// catch block's logging when the caller's logger is null)
/// so the unit-test suite can call the helpers without wiring a
/// fake logger.
/// </summary>
public static class ChatAttachmentsJsInterop
{
    private static bool _scriptLoaded;

    // Process-global one-shot semaphore guarding the script injection.
    private static readonly SemaphoreSlim _loadGate = new(1, 1);

    // Bounded wait so a script that fails to register the global
    // doesn't hang the helper indefinitely. 50 * 20 ms = 1 s upper bound.
    private const int chatAttachmentsLoadMaxAttempts = 50;
    private const int chatAttachmentsLoadPollDelayMs = 20;

    /// <summary>
    /// Ensure the shared JS surface is loaded. Bounded poll;
    /// if the script never registers, the helpers fail inside
    /// their catch blocks and return null / false so the chip
    /// stays in its no-thumb state.
    /// </summary>
    private static async Task EnsureLoadedAsync(IJSRuntime js)
    {
        // Fast path taken without the gate once loading has finished. The flag is checked again
        // under the gate because a concurrent caller may have finished while this one waited.
        if (_scriptLoaded) return;
        await _loadGate.WaitAsync();
        try
        {
            if (_scriptLoaded) return;
            // The injected snippet returns early when the global already exists, so a second
            // injection never adds a duplicate script tag.
            await js.InvokeVoidAsync("eval",
                """
                (function() {
                    if (window.selviViaAttachments) return;
                    var s = document.createElement('script');
                    s.src = '_content/CalroDor.SelviVia.Client/chat-attachments.js';
                    s.async = false;
                    document.head.appendChild(s);
                })();
                """);
            // The script loads asynchronously, so this polls for the global it registers. The wait
            // is capped at 50 attempts × 20 ms, about 1 s plus round-trip time.
            for (var i = 0; i < chatAttachmentsLoadMaxAttempts; i++)
            {
                var ready = await js.InvokeAsync<bool>(
                    "eval",
                    "!!window.selviViaAttachments");
                if (ready) break;

                await Task.Delay(
                    TimeSpan.FromMilliseconds(chatAttachmentsLoadPollDelayMs));
            }
            // This is set even when polling ran out, so later calls never wait again. If the
            // global never appeared, the helper calls below throw and fall into their catch
            // blocks.
            _scriptLoaded = true;
        }
        finally
        {
            // The release sits in finally so a failed eval or poll cannot leave the gate held and
            // block every later caller.
            _loadGate.Release();
        }
    }

    private sealed record ImageDims(int W, int H);

    /// <summary>
    /// Read the natural image dimensions via JS interop.
    /// </summary>
    /// <returns>
    /// <c>(W, H)</c> when the JS helper succeeded, <c>null</c>
    /// when decode failed / interop unavailable / the script
    /// hadn't registered yet. The chip falls back to its no-thumb
    /// rendering path on null.
    /// </returns>
    public static async Task<(int W, int H)?> ImageDimensionsAsync(
        IJSRuntime js,
        ILogger? logger,
        string mime,
        byte[] bytes)
    {
        try
        {
            await EnsureLoadedAsync(js);
            // The result can be null, or a non-positive width or height. Both are treated the same
            // as a failure.
            var dims = await js.InvokeAsync<ImageDims?>(
                "selviViaAttachments.imageDimensions",
                mime,
                bytes);
            if (dims is null || dims.W <= 0 || dims.H <= 0)
            {
                return null;
            }
            return (dims.W, dims.H);
        }
        catch (Exception ex)
        {
            logger?.LogDebug(
                ex,
                "imageDimensions failed for mime {Mime} (size={Size})",
                mime,
                bytes.Length);
            return null;
        }
    }

    /// <summary>
    /// Trigger the browser's native download dialog for the
    /// supplied bytes via the JS helper.
    /// </summary>
    /// <returns>
    /// True on success, false on JS-interop failure (caller
    /// surfaces a toast).
    /// </returns>
    public static async Task<bool> TriggerDownloadAsync(
        IJSRuntime js,
        ILogger? logger,
        string filename,
        string mime,
        byte[] bytes)
    {
        try
        {
            await EnsureLoadedAsync(js);
            await js.InvokeVoidAsync(
                "selviViaAttachments.triggerDownload",
                filename,
                mime,
                bytes);
            // True only means the JS call returned without throwing.
            return true;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(
                ex,
                "Attachment download trigger failed for {Filename} ({Mime}, {Bytes} bytes).",
                filename,
                mime,
                bytes.Length);
            return false;
        }
    }

    /// <summary>
    /// Materialise an inline blob: URL on the supplied bytes so
    /// the lightbox's overlay can sit it in an &lt;img src&gt;.
    /// </summary>
    public static async Task<string?> BlobUrlAsync(
        IJSRuntime js,
        ILogger? logger,
        string mime,
        byte[] bytes)
    {
        try
        {
            await EnsureLoadedAsync(js);
            // The returned URL keeps the bytes alive in the browser until it is passed to
            // RevokeBlobUrlAsync.
            return await js.InvokeAsync<string?>(
                "selviViaAttachments.blobUrlFromBytes",
                mime,
                bytes);
        }
        catch (Exception ex)
        {
            logger?.LogDebug(
                ex,
                "blobUrlFromBytes failed for mime {Mime} (size={Size})",
                mime,
                bytes.Length);
            return null;
        }
    }

    /// <summary>
    /// Revoke a blob: URL minted by <see cref="BlobUrlAsync"/>
    /// so the browser can release the underlying memory. The
    /// round-trip is skipped when the URL is null / empty.
    /// </summary>
    public static async Task RevokeBlobUrlAsync(
        IJSRuntime js,
        ILogger? logger,
        string url)
    {
        // Null or empty URLs return before loading the script, so calling this for a link that was
        // never created costs no interop call.
        if (string.IsNullOrEmpty(url)) return;
        try
        {
            await EnsureLoadedAsync(js);
            await js.InvokeVoidAsync(
                "selviViaAttachments.revokeBlobUrl",
                url);
        }
        catch (Exception ex)
        {
            logger?.LogDebug(
                ex,
                "revokeBlobUrl failed for {Url}",
                url);
        }
    }
}
