/*
 * Renders the page reached by an invite link and lets the signed-in user accept it. On
 * initialization the route token is sent to the chat REST client for a preview. Until that
 * finishes, `_loading` keeps a spinner on screen; afterwards BuildRenderTree picks one of four
 * branches: loading, invalid (no preview), already a contact, or the invite card. Accepting sends
 * the same token, shows a notification with the outcome, and on success navigates to the contacts
 * page. The markup is built by hand with RenderTreeBuilder, and each branch sits in its own region
 * so helper methods can number their frames from zero.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Radzen;
using Radzen.Blazor;
using SelviVia.Client.Services;

namespace SelviVia.Client.Pages;

/// <summary>
/// Landing page for <c>/chat/invite/&lt;token&gt;</c> links. Looks the
/// invite up by token, shows who issued it, and on accept redirects
/// the recipient to the contacts page.
/// </summary>
[Authorize]
[Route("/chat/invite/{Token}")]
public class InviteAccept : ComponentBase
{
    /// <summary>
    /// Starts true so the first render, which ComponentBase performs while the preview request is
    /// still awaited, shows the spinner instead of the invalid-invite warning.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// True only while AcceptAsync awaits the server. It feeds the Accept button's IsBusy, and
    /// Blazor re-renders after the handler's first await and again when it completes, so the busy
    /// state is visible during the call.
    /// </summary>
    private bool _accepting;

    /// <summary>
    /// Stays null when the token is blank, when the lookup throws, or when the client returns null;
    /// each of these cases renders the invalid-invite warning.
    /// </summary>
    private SelviVia.Core.Dtos.ContactInvitePreviewDto? _preview;

    /// <summary>
    /// Bound from the {Token} route segment and used unchanged for both the preview and the accept
    /// request.
    /// </summary>
    [Parameter] public string? Token { get; set; }

    [Inject] private ILogger<InviteAccept> Logger { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private NotificationService Notifications { get; set; } = default!;
    [Inject] private ChatRestClient Chat { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The title fragment gets its own builder, so its sequence numbers restart at 0 without
        // colliding with the outer ones.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(0, "Chat — Accept Invite")));
        builder.CloseComponent();

        builder.OpenComponent<RadzenStack>(2);
        builder.AddComponentParameter(3, "Gap", "1rem");
        builder.AddComponentParameter(4, "class", "rz-p-4");
        builder.AddComponentParameter(5, "Style", "max-width: 540px;");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenComponent<RadzenText>(0);
            body.AddComponentParameter(1, "TextStyle", TextStyle.H5);
            body.AddAttribute(2, "ChildContent", (RenderFragment)(heading =>
                heading.AddContent(0, "Chat invite")));
            body.CloseComponent();

            // Order matters: loading is checked first so a null preview during the lookup is not
            // taken for an invalid link, and AlreadyContact is read only once the preview is known
            // to be non-null.
            if (_loading)
            {
                // The region scopes the helper's sequence numbers, which start at 0, to this
                // branch. It is closed before return, and return leaves only this fragment lambda,
                // not BuildRenderTree.
                body.OpenRegion(3);
                RenderLoading(body);
                body.CloseRegion();
                return;
            }

            if (_preview is null)
            {
                body.OpenRegion(4);
                RenderInvalid(body);
                body.CloseRegion();
                return;
            }

            if (_preview.AlreadyContact)
            {
                body.OpenRegion(5);
                RenderAlreadyContact(body, _preview);
                body.CloseRegion();
                return;
            }

            body.OpenRegion(6);
            RenderInvite(body, _preview);
            body.CloseRegion();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Static because it reads no component state; the spinner has no progress value to show, so
    /// ShowValue is off and the mode is indeterminate.
    /// </summary>
    private static void RenderLoading(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Horizontal);
        builder.AddComponentParameter(2, "Gap", "0.75rem");
        builder.AddComponentParameter(3, "AlignItems", AlignItems.Center);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<RadzenProgressBarCircular>(0);
            row.AddComponentParameter(1, "ShowValue", false);
            row.AddComponentParameter(2, "Mode", ProgressBarMode.Indeterminate);
            row.AddComponentParameter(3, "Size", ProgressBarCircularSize.Small);
            row.CloseComponent();

            row.OpenComponent<RadzenText>(4);
            row.AddComponentParameter(5, "TextStyle", TextStyle.Body2);
            row.AddAttribute(6, "ChildContent", (RenderFragment)(text =>
                text.AddContent(0, "Looking up the invite…")));
            row.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shown for every case without a preview, including a blank token and a failed lookup, so the
    /// text does not tell these apart; the button only navigates back to /chat.
    /// </summary>
    private void RenderInvalid(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenAlert>(0);
        builder.AddComponentParameter(1, "AlertStyle", AlertStyle.Warning);
        builder.AddComponentParameter(2, "ShowIcon", true);
        builder.AddComponentParameter(3, "AllowClose", false);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(alert =>
            alert.AddContent(0, "That invite link is invalid or has expired. Ask the sender for a new one.")));
        builder.CloseComponent();

        builder.OpenComponent<RadzenButton>(5);
        builder.AddComponentParameter(6, "Text", "Back to chat");
        builder.AddComponentParameter(7, "Icon", "arrow_back");
        builder.AddComponentParameter(8, "ButtonStyle", ButtonStyle.Light);
        builder.AddComponentParameter(9, "Click",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/chat")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses the same issuer label as the invite card but offers no Accept button, only a way back
    /// to /chat.
    /// </summary>
    private void RenderAlreadyContact(RenderTreeBuilder builder, SelviVia.Core.Dtos.ContactInvitePreviewDto preview)
    {
        builder.OpenComponent<RadzenAlert>(0);
        builder.AddComponentParameter(1, "AlertStyle", AlertStyle.Info);
        builder.AddComponentParameter(2, "ShowIcon", true);
        builder.AddComponentParameter(3, "AllowClose", false);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenElement(0, "strong");
            alert.AddContent(1, DisplayLabel(preview));
            alert.CloseElement();
            alert.AddContent(2, " is already in your address book — nothing to do.");
        }));
        builder.CloseComponent();

        builder.OpenComponent<RadzenButton>(5);
        builder.AddComponentParameter(6, "Text", "Open chat");
        builder.AddComponentParameter(7, "Icon", "chat");
        builder.AddComponentParameter(8, "ButtonStyle", ButtonStyle.Primary);
        builder.AddComponentParameter(9, "Click",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/chat")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each nested ChildContent fragment receives a fresh builder, so sequence numbers restart at 0
    /// at every level of the card, stack and button row.
    /// </summary>
    private void RenderInvite(RenderTreeBuilder builder, SelviVia.Core.Dtos.ContactInvitePreviewDto preview)
    {
        builder.OpenComponent<RadzenCard>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<RadzenStack>(0);
            card.AddComponentParameter(1, "Gap", "0.75rem");
            card.AddAttribute(2, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<RadzenText>(0);
                stack.AddComponentParameter(1, "TextStyle", TextStyle.Body1);
                stack.AddAttribute(2, "ChildContent", (RenderFragment)(text =>
                {
                    text.OpenElement(0, "strong");
                    text.AddContent(1, DisplayLabel(preview));
                    text.CloseElement();
                    text.AddContent(2, " wants to add you as a chat contact.");
                }));
                stack.CloseComponent();

                stack.OpenComponent<RadzenText>(3);
                stack.AddComponentParameter(4, "TextStyle", TextStyle.Body2);
                stack.AddComponentParameter(5, "class", "rz-color-secondary");
                stack.AddAttribute(6, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(0, "Accepting puts them in your address book and you in theirs. You can block or remove them later. The invite expires ");
                    // The expiry is converted to local time and formatted with the current
                    // culture's "g" pattern, which is short date plus short time.
                    text.AddContent(1, preview.ExpiresAt.ToLocalTime().ToString("g"));
                    text.AddContent(2, ".");
                }));
                stack.CloseComponent();

                stack.OpenComponent<RadzenStack>(7);
                stack.AddComponentParameter(8, "Orientation", Orientation.Horizontal);
                stack.AddComponentParameter(9, "Gap", "0.5rem");
                stack.AddAttribute(10, "ChildContent", (RenderFragment)(buttons =>
                {
                    buttons.OpenComponent<RadzenButton>(0);
                    buttons.AddComponentParameter(1, "Text", "Accept");
                    buttons.AddComponentParameter(2, "Icon", "person_add");
                    buttons.AddComponentParameter(3, "ButtonStyle", ButtonStyle.Primary);
                    // Read on every render, so the button's busy indicator follows _accepting
                    // through the re-renders around AcceptAsync.
                    buttons.AddComponentParameter(4, "IsBusy", _accepting);
                    // The callback's receiver is this component, which is what makes Blazor
                    // re-render it around the handler.
                    buttons.AddComponentParameter(5, "Click",
                        EventCallback.Factory.Create<MouseEventArgs>(this, AcceptAsync));
                    buttons.CloseComponent();

                    buttons.OpenComponent<RadzenButton>(6);
                    buttons.AddComponentParameter(7, "Text", "Cancel");
                    buttons.AddComponentParameter(8, "ButtonStyle", ButtonStyle.Light);
                    buttons.AddComponentParameter(9, "Variant", Variant.Text);
                    buttons.AddComponentParameter(10, "Click",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/chat")));
                    buttons.CloseComponent();
                }));
                stack.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// A blank or whitespace token skips the request and leaves _preview null, so the invalid
    /// warning renders. Exceptions are logged and swallowed, and finally clears _loading whether
    /// the call returns or throws, so the page does not stay on the spinner.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (string.IsNullOrWhiteSpace(Token))
        {
            _loading = false;
            return;
        }

        try
        {
            _preview = await Chat.PreviewInviteAsync(Token);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Invite preview failed");
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Only a non-null result with Success true counts as accepted; a null result, a false Success
    /// and an exception each produce an error toast and keep the user on this page.
    /// </summary>
    private async Task AcceptAsync()
    {
        if (string.IsNullOrWhiteSpace(Token))
            return;

        _accepting = true;
        try
        {
            var result = await Chat.AcceptInviteAsync(Token);
            if (result is null || !result.Success)
            {
                // Falls back to "Unknown error." when the result is null or its Error is null. The
                // toast duration is 5000 ms.
                Notifications.Notify(NotificationSeverity.Error,
                    "Couldn't accept invite", result?.Error ?? "Unknown error.", 5000);
                return;
            }
            // The label comes from the preview loaded at initialization. Navigation to the
            // contacts page happens only on this success path.
            Notifications.Notify(NotificationSeverity.Success, "Contact added",
                $"{DisplayLabel(_preview)} is now in your address book.", 3000);
            Nav.NavigateTo("/chat/contacts");
        }
        catch (Exception ex)
        {
            // The exception message is shown to the user as is, in addition to the log entry.
            Logger.LogError(ex, "Accept invite failed");
            Notifications.Notify(NotificationSeverity.Error,
                "Accept failed", ex.Message, 5000);
        }
        finally
        {
            // Runs on every exit, including the early return after a failed result, so the Accept
            // button always leaves its busy state.
            _accepting = false;
        }
    }

    /// <summary>
    /// Returns the first non-blank value among issuer display name and issuer email, otherwise
    /// "Someone". Example: a display name of "  " with a non-blank email gives the email; a null
    /// preview gives "Someone" because both null-conditional checks see null.
    /// </summary>
    private static string DisplayLabel(SelviVia.Core.Dtos.ContactInvitePreviewDto? preview) =>
        !string.IsNullOrWhiteSpace(preview?.IssuerDisplayName) ? preview!.IssuerDisplayName
        : !string.IsNullOrWhiteSpace(preview?.IssuerEmail) ? preview!.IssuerEmail
        : "Someone";
}
