using System;
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Radzen;
using Radzen.Blazor;
using SelviVia.Client.Components;
using SelviVia.Client.Services;
using SilverSHELL.Controls.Components;

namespace SelviVia.Client.Pages;

/// <summary>
/// Chat page. Two-column layout: the conversation list on the left and
/// the main body on the right which carries the session state, the
/// hub-offline banner, and the message thread.
///
/// <para>
/// On first render we run these steps in order:
/// </para>
/// <list type="number">
///   <item>
///     <description>
///       Probe the backend with <see cref="SelviVia.Client.Services.ChatRestClient.PingAsync"/>.
///       Surface "no config", "no session", and "backend down" as
///       distinct empty states.
///     </description>
///   </item>
///   <item>
///     <description>
///       Hydrate <see cref="SelviVia.Client.Services.ChatStateService"/>
///       from persisted state, so the list isn't blank on the next step.
///     </description>
///   </item>
///   <item>
///     <description>
///       Open the SignalR hub. The banner is rendered only when the
///       connect attempt says no — we don't want a permanent warning
///       when the user simply signed in moments ago and the handshake
///       is still in flight.
///     </description>
///   </item>
/// </list>
/// </summary>
[Authorize]
[Route("/chat")]
public class Index : ComponentBase, IAsyncDisposable
{
    [Inject] private ILogger<Index> Logger { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private IPassportTokenProvider Passport { get; set; } = null!;
    [Inject] private IChatLocalDevice LocalDevice { get; set; } = null!;
    [Inject] private ChatStateService State { get; set; } = null!;
    [Inject] private ChatHubConnection Hub { get; set; } = null!;
    [Inject] private ChatRestClient Chat { get; set; } = null!;

    private BodyState _state = BodyState.CheckingSession;
    private HttpStatusCode? _lastStatus;
    private bool _hubAttempted;
    private bool _hubSubscribed;
    private bool _signingIn;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Chat")));
        builder.CloseComponent();

        builder.OpenComponent<SsPageShell>(3);
        builder.AddComponentParameter(4, "FilterTitle", "Conversations");
        builder.AddComponentParameter(5, "FilterIcon", "chat");
        builder.AddComponentParameter(6, "FilterWidth", 320);
        builder.AddComponentParameter(7, "DefaultFilterOpen", true);
        builder.AddAttribute(8, "FilterContent", (RenderFragment)(filter =>
        {
            filter.OpenComponent<ConversationList>(9);
            filter.CloseComponent();
        }));
        builder.AddAttribute(10, "BodyContent", (RenderFragment)BuildBody);
        builder.CloseComponent();

        // Content area styles — same pattern as Welcome.razor
        builder.AddMarkupContent(11, PageStyles);
    }

    private void BuildBody(RenderTreeBuilder body)
    {
        body.OpenElement(0, "div");
        body.AddAttribute(1, "class", "chat-body");
        // Every state other than the four listed falls to the default branch, so only Ready
        // reaches the thread; new enum members would render there too.
        switch (_state)
        {
            case BodyState.CheckingSession:
                body.OpenElement(2, "div");
                body.AddAttribute(3, "class", "chat-empty");
                body.OpenComponent<RadzenProgressBarCircular>(4);
                body.AddComponentParameter(5, "ShowValue", false);
                body.AddComponentParameter(6, "Mode", ProgressBarMode.Indeterminate);
                body.AddComponentParameter(7, "Size", ProgressBarCircularSize.Small);
                body.CloseComponent();
                body.AddMarkupContent(8, "<span>Checking chat session…</span>");
                body.CloseElement();
                break;

            case BodyState.NotConfigured:
                body.OpenElement(9, "div");
                body.AddAttribute(10, "class", "chat-empty");
                body.OpenComponent<RadzenIcon>(11);
                body.AddComponentParameter(12, "Icon", "settings_alert");
                body.CloseComponent();
                body.AddMarkupContent(13, "<h3>Chat backend is not configured</h3>\n");
                body.AddMarkupContent(14, "<p>This deployment does not have a Chat:ApiBaseUrl set. Ask an administrator to enable the chat module.</p>");
                body.CloseElement();
                break;

            case BodyState.PassportSessionStale:
                body.OpenElement(15, "div");
                body.AddAttribute(16, "class", "chat-empty");
                body.OpenComponent<RadzenIcon>(17);
                body.AddComponentParameter(18, "Icon", "lock_clock");
                body.CloseComponent();
                body.AddMarkupContent(19, "<h3>You need to sign in again</h3>\n");
                body.AddMarkupContent(20, "<p>\n    Your CalroDor Passport session has expired. Sign in again to use chat —\n    the rest of the app is unaffected and stays signed in.\n</p>\n");
                body.OpenComponent<RadzenButton>(21);
                body.AddComponentParameter(22, "Text", "Sign in with Passport");
                body.AddComponentParameter(23, "Icon", "login");
                body.AddComponentParameter(24, "ButtonStyle", ButtonStyle.Primary);
                body.AddComponentParameter(25, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, BeginSignInAsync));
                body.AddComponentParameter(26, "IsBusy", _signingIn);
                body.CloseComponent();
                body.CloseElement();
                break;

            case BodyState.BackendUnreachable:
                body.OpenElement(27, "div");
                body.AddAttribute(28, "class", "chat-empty");
                body.OpenComponent<RadzenIcon>(29);
                body.AddComponentParameter(30, "Icon", "cloud_off");
                body.CloseComponent();
                body.AddMarkupContent(31, "<h3>Chat backend is unreachable</h3>\n");
                body.OpenElement(32, "p");
                body.AddMarkupContent(33, "\n    The SelviVia backend did not respond (HTTP ");
                body.AddContent(34, _lastStatus?.ToString() ?? "no response");
                body.AddMarkupContent(35, ").\n    Messages on your other devices are unaffected.\n");
                body.CloseElement();
                body.OpenComponent<RadzenButton>(36);
                body.AddComponentParameter(37, "Text", "Try again");
                body.AddComponentParameter(38, "Icon", "refresh");
                body.AddComponentParameter(39, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CheckAsync));
                body.CloseComponent();
                body.CloseElement();
                break;

            default:
                // The banner needs both a completed attempt and a disconnected hub; before the
                // first attempt the thread renders without a warning.
                if (_hubAttempted && !Hub.IsConnected)
                {
                    body.OpenElement(40, "div");
                    body.AddAttribute(41, "class", "chat-banner-offline");
                    body.OpenComponent<RadzenIcon>(42);
                    body.AddComponentParameter(43, "Icon", "cloud_off");
                    body.CloseComponent();
                    body.AddMarkupContent(44, "<span>Live chat connection is offline — incoming messages won't appear until it reconnects.</span>\n");
                    body.OpenComponent<RadzenButton>(45);
                    body.AddComponentParameter(46, "Text", "Reconnect");
                    body.AddComponentParameter(47, "Icon", "refresh");
                    body.AddComponentParameter(48, "ButtonStyle", ButtonStyle.Light);
                    body.AddComponentParameter(49, "Size", ButtonSize.Small);
                    body.AddComponentParameter(50, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ConnectHubAsync));
                    body.CloseComponent();
                    body.CloseElement();
                }
                body.OpenComponent<MessageThread>(51);
                body.CloseComponent();
                break;
        }
        body.CloseElement();
    }

    private const string PageStyles = @"<style>
    .chat-body {
        display: flex;
        flex-direction: column;
        height: 100%;
        min-height: 60vh;
    }

    .chat-empty {
        display: flex;
        flex-direction: column;
        align-items: center;
        justify-content: center;
        gap: 0.75rem;
        padding: 3rem 1.5rem;
        text-align: center;
        color: var(--ss-text-secondary, rgba(255, 255, 255, 0.7));
        max-width: 540px;
        margin: 4rem auto;
    }

    .chat-empty h3 {
        margin: 0;
        color: var(--ss-text-primary, #fff);
    }

    .chat-empty p {
        margin: 0;
        line-height: 1.5;
    }

    .chat-banner-offline {
        display: flex;
        align-items: center;
        gap: 0.625rem;
        padding: 0.5rem 0.875rem;
        margin: 0.5rem 0.75rem 0;
        border-radius: 6px;
        background: rgba(239, 154, 0, 0.12);
        border: 1px solid rgba(239, 154, 0, 0.4);
        color: var(--ss-text-primary, #fff);
        font-size: 0.8125rem;
    }
</style>";

    /// <summary>
    /// Clears the stale <c>passport_tokens</c> blob from localStorage and
    /// triggers a passport-auth round-trip.
    /// </summary>
    private async Task BeginSignInAsync()
    {
        // Guards against a second click while the first sign-in is still in flight; the button
        // also shows IsBusy from the same flag.
        if (_signingIn) return;
        _signingIn = true;
        StateHasChanged();
        try
        {
            // A failure to clear storage is only logged, so the sign-in round-trip still starts.
            try
            {
                await JS.InvokeVoidAsync("localStorage.removeItem", "passport_tokens");
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to clear stale passport_tokens before sign-in.");
            }

            // Ask the App's sign-in prompt to navigate. We resolve it lazily
            // (System.IServiceProvider) instead of injecting it so this
            // component stays decoupled from the auth shell.
            if (Services.GetService(typeof(SelviVia.Client.Services.IChatSignInPrompt))
                is SelviVia.Client.Services.IChatSignInPrompt prompt)
            {
                await prompt.BeginSignInAsync();
                // Navigation will leave this page — nothing left to do.
                return;
            }

            // Fallback: full reload of the app root.
            Nav.NavigateTo("/", forceLoad: true);
        }
        finally
        {
            // Also reset on the early return after the prompt, so the button is usable again if
            // navigation does not leave the page.
            _signingIn = false;
        }
    }

    protected override async Task OnInitializedAsync()
    {
        await CheckAsync();
    }

    private async Task CheckAsync()
    {
        // Every re-check starts from the spinner state, so a "Try again" from BackendUnreachable
        // shows progress before the probe runs.
        _state = BodyState.CheckingSession;
        // Calling StateHasChanged during OnInitializedAsync is allowed; it queues a render of the
        // spinner before the awaits below.
        StateHasChanged();

        // 1. Configuration. Failing here means we shouldn't even try the
        //    probe — render the "not configured" state and stop.
        if (!Chat.IsConfigured)
        {
            // Returning without StateHasChanged relies on the caller's render: Blazor re-renders
            // after OnInitializedAsync completes, and after an EventCallback such as "Try again".
            _state = BodyState.NotConfigured;
            return;
        }

        // 2. Cheap client-side check first — if there's no JWT cached
        //    the round-trip would just 401 anyway.
        if (!await Passport.HasSessionAsync())
        {
            _state = BodyState.PassportSessionStale;
            return;
        }

        // 3. Probe backend.
        _lastStatus = await Chat.PingAsync();
        // A 401 from the probe means the cached token exists but the backend rejects it, so it
        // maps to the same sign-in state as having no session at all.
        if (_lastStatus == HttpStatusCode.Unauthorized)
        {
            _state = BodyState.PassportSessionStale;
            return;
        }
        // No response or any 5xx counts as backend-unreachable.
        if (_lastStatus == null
            || ((int)_lastStatus.Value) >= 500
            || _lastStatus.Value == HttpStatusCode.ServiceUnavailable)
        {
            _state = BodyState.BackendUnreachable;
            return;
        }

        // Ready is set before hydration and the hub connect, so from here on the render shows the
        // thread and, once the connect has been tried and failed, the offline banner.
        _state = BodyState.Ready;

        // 3. Hydrate persisted state so the conversation list renders
        //    instantly while we wait on the hub.
        await State.HydrateAsync();

        // 3b. ?peer= deep-link. Opens the named peer's conversation and
        //    rewrites the URL to /chat before the hub connect so a refresh
        //    doesn't keep re-pinning to the same peer.
        await TryApplyPeerQueryAsync();

        // 4. Subscribe once, connect once. Offline banner is rendered
        //    only AFTER the connect attempt actually fails — otherwise
        //    we'd flash it on the sunny-day path when SignalR's
        //    handshake is still settling.
        if (!_hubSubscribed)
        {
            Hub.OnDirectMessageReceived += HandleHubMessage;
            Hub.OnMessageReadByPeer += HandlePeerRead;
            Hub.OnGroupMessageReceived += HandleGroupHubMessage;
            Hub.OnTypingIndicatorReceived += HandleTypingIndicator;
            _hubSubscribed = true;
        }
        // ConnectHubAsync handles its own exceptions and re-renders, so a failed connect leaves
        // the page in Ready with the banner instead of failing initialization.
        await ConnectHubAsync();
    }

    /// <summary>
    /// Attempts the SignalR connect; updates _hubAttempted and re-renders on
    /// the way out so the offline banner is rendered iff the hub is
    /// still down after this call.
    /// </summary>
    private async Task ConnectHubAsync()
    {
        // Set before the attempt so that, whatever the outcome, the banner condition reflects the
        // connection state after this first try; before it, the banner stays hidden even though
        // the hub is not yet connected.
        _hubAttempted = true;
        try
        {
            // Make sure the local device is set up before opening SignalR.
            await LocalDevice.EnsureDeviceAsync();
            var ok = await Hub.ConnectAsync();
            if (!ok)
            {
                Logger.LogInformation("Chat hub did not connect — leaving offline banner up.");
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Chat hub connect threw — surface as offline.");
        }
        finally
        {
            // Runs on success, failure and throw alike, because the banner depends on
            // Hub.IsConnected, which only a re-render picks up.
            StateHasChanged();
        }
    }

    /// <summary>
    /// If <c>?peer=&lt;guid&gt;</c> is present on the URL, hydrate (or
    /// first-start) the named peer's conversation, set it as active, and
    /// scrub the URL back to <c>/chat</c>. No-op on any URL without the
    /// param, and no-op if the value isn't a parseable GUID — silently
    /// ignored so users with a stale or hand-edited link still get a
    /// working chat page.
    ///
    /// Optional sibling params: <c>?label=&lt;display title&gt;</c> seeds
    /// the chat-list title on first-start, and <c>?user=&lt;userId&gt;</c>
    /// seeds the peer's user id.
    /// </summary>
    private async Task TryApplyPeerQueryAsync()
    {
        try
        {
            var uri = Nav.ToAbsoluteUri(Nav.Uri);
            // ToAbsoluteUri gives Query with its leading "?", or an empty string when the URL has
            // no query.
            if (string.IsNullOrEmpty(uri.Query)) return;
            var query = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(uri.Query);
            if (!query.TryGetValue("peer", out var raw)) return;
            // Guid.Empty is rejected along with unparseable values, so a peer of all zeros never
            // starts a conversation. A repeated peer parameter yields several values and the cast
            // joins them with commas, which fails to parse.
            if (!Guid.TryParse((string?)raw, out var peerWallet) || peerWallet == Guid.Empty)
            {
                Logger.LogDebug("Ignoring /chat?peer={Raw} — not a valid GUID.", raw.ToString());
                return;
            }

            string? label = null;
            if (query.TryGetValue("label", out var l))
            {
                // The label is passed through as given; an empty "label=" gives an empty string,
                // not null.
                label = l.ToString();
            }
            Guid? peerUserId = null;
            // An invalid or empty user id leaves peerUserId null; the conversation is still
            // started from the wallet id alone.
            if (query.TryGetValue("user", out var u) && Guid.TryParse((string?)u, out var uid) && uid != Guid.Empty)
            {
                peerUserId = uid;
            }

            await State.StartConversationWithAsync(peerWallet, label, peerUserId);

            // Drop the query string so a refresh / back-button lands on a
            // clean /chat. forceLoad=false → SPA-history-only swap.
            Nav.NavigateTo("/chat", new NavigationOptions
            {
                ReplaceHistoryEntry = true,
                ForceLoad = false,
            });
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to apply ?peer= deep-link on /chat.");
        }
    }

    private Task HandleHubMessage(DecryptedDirectMessage msg)
    {
        // Hand the message to the state service on the renderer's context.
        return InvokeAsync(() => State.Ingest(msg));
    }

    private Task HandleGroupHubMessage(DecryptedGroupMessage msg)
    {
        return InvokeAsync(() => State.IngestGroup(msg));
    }

    private Task HandlePeerRead(PeerReadEvent evt)
    {
        // Mark the local outgoing bubble as read by the peer.
        return InvokeAsync(() => State.MarkBubbleReadByPeer(evt.MessageId));
    }

    /// <summary>
    /// Typing indicator from the peer. Hands off to the state service.
    /// </summary>
    private Task HandleTypingIndicator(TypingIndicatorEvent evt)
    {
        return InvokeAsync(() => State.IngestTypingIndicator(evt));
    }

    /// <summary>
    /// Only detaches the handlers; the hub connection itself is not closed here.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_hubSubscribed)
        {
            Hub.OnDirectMessageReceived -= HandleHubMessage;
            Hub.OnMessageReadByPeer -= HandlePeerRead;
            Hub.OnGroupMessageReceived -= HandleGroupHubMessage;
            Hub.OnTypingIndicatorReceived -= HandleTypingIndicator;
            _hubSubscribed = false;
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// CheckingSession is the initial value, so the first render before CheckAsync shows the
    /// spinner.
    /// </summary>
    private enum BodyState
    {
        CheckingSession,
        NotConfigured,
        PassportSessionStale,
        BackendUnreachable,
        Ready,
    }
}
