/*
 * Renders the chat thread panel, building its markup by hand with RenderTreeBuilder. Based on
 * ChatStateService's selection it shows a group thread, a placeholder when nothing is selected, or
 * a direct thread. Direct text goes optimistically into State and then out through the hub. Group
 * text goes through State's group send. Attachments are encrypted locally, uploaded over REST and
 * announced over the hub. For download or inline image preview they are fetched, decrypted and
 * handed to JS interop. The component subscribes to State.OnChanged in OnInitialized and
 * unsubscribes in DisposeAsync, which also revokes any cached preview blob URLs. The _sending and
 * _attaching flags and the per-key sets _retrying, _downloading and _inlinePreviewLoading stop
 * duplicate concurrent actions and drive the disabled state of the rendered controls.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Radzen;
using Radzen.Blazor;
using SelviVia.Client.Services;
using SelviVia.Crypto;

namespace SelviVia.Client.Components;

/// <summary>
/// Implements IAsyncDisposable because teardown has to await JS interop calls that revoke preview
/// blob URLs; a plain Dispose could not await them.
/// </summary>
public class MessageThread : ComponentBase, IAsyncDisposable
{
    [Inject] private ILogger<MessageThread> Logger { get; set; } = default!;
    /// <summary>
    /// Used to create the named loggers passed to ChatAttachmentsJsInterop for download, preview
    /// and revoke calls.
    /// </summary>
    [Inject] private ILoggerFactory LoggerFactory { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private NotificationService Notifications { get; set; } = default!;
    /// <summary>
    /// The local device's DeviceId is checked against Guid.Empty before any direct or attachment
    /// send; an empty id means this browser has no chat device, and the send stops with an error
    /// toast.
    /// </summary>
    [Inject] private IChatLocalDevice LocalDevice { get; set; } = default!;
    [Inject] private ChatRestClient Rest { get; set; } = default!;
    /// <summary>
    /// The hub carries direct text and attachment sends only; group sends and retries go through
    /// State.
    /// </summary>
    [Inject] private ChatHubConnection Hub { get; set; } = default!;
    /// <summary>
    /// Shared source for the current selection, message lists, typing state, optimistic bubbles and
    /// the OnChanged event that triggers re-renders here.
    /// </summary>
    [Inject] private ChatStateService State { get; set; } = default!;

    /// <summary>
    /// Text of the direct-thread composer, kept in sync by OnComposerValueChangedAsync. It is
    /// cleared when a message is sent and when it is used as an attachment caption.
    /// </summary>
    private string _composerText = string.Empty;
    // Composer for the currently-open group conversation. Stored
    // separately from _composerText so switching from a group thread back to
    // a direct thread doesn't carry the unsent text over.
    private string _groupComposerText = string.Empty;
    /// <summary>
    /// True while a direct or group send is being awaited. It disables both composers and the send
    /// and attach buttons, and each send method resets it in a finally block.
    /// </summary>
    private bool _sending;
    /// <summary>
    /// Captured from the direct thread's message body div each time that branch renders.
    /// </summary>
    private ElementReference _bodyRef;
    /// <summary>
    /// Component reference to the direct composer text area, captured during render.
    /// </summary>
    private RadzenTextArea? _composerRef;
    /// <summary>
    /// Client message ids whose retry is in flight. RetryAsync rejects a second click when Add
    /// returns false, and RenderFailedRow disables the Retry button while the id is present.
    /// </summary>
    private readonly HashSet<Guid> _retrying = new();

    // File input. The actual <input type="file"> is rendered hidden by
    // the InputFile component; the user-visible attach button clicks it via
    // JS interop (see OpenFilePickerAsync).
    // _attaching blocks the attach button while a file is being uploaded so
    // the user doesn't fire two uploads back-to-back.
    private readonly string _inputFileId = $"chat-file-{Guid.NewGuid():N}";
    /// <summary>
    /// Set for the whole of OnFilesPickedAsync, which covers every file in the pick, and cleared in
    /// its finally block.
    /// </summary>
    private bool _attaching;

    // Attachments currently being downloaded, keyed by the bubble key
    // so a tap on the download card doesn't kick off the same network call
    // repeatedly while the previous one's still pending.
    private readonly HashSet<string> _downloading = new();

    // Inline image preview for image attachments. Keyed by the
    // bubble's BubbleKeyFor (MessageId-or-ClientMessageId), same as
    // _downloading. The blob URL is created lazily on first render and
    // revoked in DisposeAsync. _inlinePreviewLoading dedupes concurrent
    // decrypt+blob-create calls when re-renders fire before the first one
    // completes.
    private readonly HashSet<string> _inlinePreviewLoading = new();
    /// <summary>
    /// Entries are added only in LoadInlinePreviewAsync and removed only in DisposeAsync, so a
    /// bubble's preview URL stays cached for the component's lifetime.
    /// </summary>
    private readonly Dictionary<string, string> _inlinePreviewUrls = new();
    // Set by DisposeAsync; a preview that finishes loading after it is revoked at once.
    private bool _disposed;

    // 20 MB hard cap, so a user can't exhaust the browser tab's
    // memory by trying to attach a huge file. The cap is checked twice: once
    // on the file size before opening the stream (cheap reject) and once by
    // the stream's maxAllowedSize while reading.
    private const long MaxAttachmentBytes = 20L * 1024 * 1024;
    // Skip inline preview for images larger than this. The full
    // file still flows through the regular attachment card (user can download
    // it on demand); the preview just doesn't auto-decrypt + render for
    // anything over 2 MB so a 19 MB image doesn't tank the page's memory.
    private const long InlineImagePreviewCapBytes = 2L * 1024 * 1024;

    /// <summary>
    /// Built once when the type initializes: MaxAttachmentBytes is 20 × 1024 × 1024 = 20,971,520
    /// bytes, and AttachmentIcons.FormatSize turns it into the text shown in the attach button's
    /// title.
    /// </summary>
    private static readonly string _attachTooltip =
        "Attach a file (max " + AttachmentIcons.FormatSize(MaxAttachmentBytes) + ")";

    /// <summary>
    /// The group selection is checked first, so a selected group wins even when a conversation id
    /// is also set. Each branch is wrapped in its own region so the helper methods can restart
    /// sequence numbers at 0 without clashing in the diff.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (State.SelectedGroupId is { } selectedGroupId)
        {
            builder.OpenRegion(0);
            RenderGroupThread(builder, selectedGroupId);
            builder.CloseRegion();
        }
        else if (State.SelectedConversationId is null)
        {
            builder.OpenRegion(1);
            RenderNoConversation(builder);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(2);
            RenderDirectThread(builder);
            builder.CloseRegion();
        }
        // The style block is emitted after whichever branch rendered, so it is present in all
        // three states.
        builder.AddMarkupContent(3, ThreadStyles);
    }

    /// <summary>
    /// Lays out header, body and composer for a group. The group summary may be null: the header
    /// then falls back to the label "Group" and an empty subtitle. The groupId argument, not the
    /// summary, is what the send button targets.
    /// </summary>
    private void RenderGroupThread(RenderTreeBuilder builder, Guid groupId)
    {
        var group = State.SelectedGroup;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "thread");

        builder.OpenRegion(2);
        RenderThreadHeader(builder, "groups", group?.Label ?? "Group",
            group is null ? string.Empty : FormatMemberCount(group.MemberCount));
        builder.CloseRegion();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "thread-body");
        // An empty message list renders a single placeholder instead of bubbles.
        if (State.CurrentGroupMessages.Count == 0)
        {
            builder.OpenRegion(5);
            RenderEmptyBody(builder, "No messages in this group yet. Say hello.");
            builder.CloseRegion();
        }
        else
        {
            // Every bubble is wrapped in a region with the same sequence number so each bubble's
            // internal numbering is isolated. No key is set, so the diff matches bubbles by
            // position between renders.
            foreach (var bubble in State.CurrentGroupMessages)
            {
                builder.OpenRegion(6);
                RenderGroupBubble(builder, bubble);
                builder.CloseRegion();
            }
        }
        builder.CloseElement();

        builder.OpenElement(7, "footer");
        builder.AddAttribute(8, "class", "thread-composer");

        builder.OpenComponent<RadzenTextArea>(9);
        builder.AddComponentParameter(10, "Placeholder", "Write a message to the group…");
        builder.AddComponentParameter(11, "Rows", 2);
        builder.AddComponentParameter(12, "Disabled", _sending);
        builder.AddComponentParameter(13, "class", "thread-composer-input");
        builder.AddComponentParameter(14, "Value", _groupComposerText);
        // The group composer only stores its text; unlike the direct composer it sends no typing
        // notifications.
        builder.AddComponentParameter(15, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => { _groupComposerText = value; }));
        // Supplies the bound field as an expression alongside Value and ValueChanged, the trio
        // Blazor two-way binding components expect.
        builder.AddComponentParameter(16, "ValueExpression",
            (Expression<Func<string>>)(() => _groupComposerText));
        builder.CloseComponent();

        builder.OpenComponent<RadzenButton>(17);
        builder.AddComponentParameter(18, "Icon", "send");
        builder.AddComponentParameter(19, "ButtonStyle", ButtonStyle.Primary);
        // The button is disabled while sending or when the text is blank or whitespace, matching
        // the early return in SendGroupCurrentAsync.
        builder.AddComponentParameter(20, "Disabled", _sending || string.IsNullOrWhiteSpace(_groupComposerText));
        // The lambda captures groupId at render time, so a click sends to the group that was on
        // screen when the button was rendered.
        builder.AddComponentParameter(21, "Click",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => SendGroupCurrentAsync(groupId)));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Placeholder for the no-selection state; its only action navigates to the contacts page.
    /// </summary>
    private void RenderNoConversation(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "thread-empty");

        builder.OpenComponent<RadzenIcon>(2);
        builder.AddComponentParameter(3, "Icon", "chat_bubble_outline");
        builder.CloseComponent();

        builder.OpenComponent<RadzenText>(4);
        builder.AddComponentParameter(5, "TextStyle", TextStyle.H6);
        // Radzen text content is passed as a ChildContent RenderFragment through AddAttribute
        // rather than as a string parameter.
        builder.AddAttribute(6, "ChildContent",
            (RenderFragment)(content => content.AddContent(0, "No conversation selected")));
        builder.CloseComponent();

        builder.OpenComponent<RadzenText>(7);
        builder.AddComponentParameter(8, "TextStyle", TextStyle.Body2);
        builder.AddComponentParameter(9, "class", "rz-color-secondary");
        builder.AddAttribute(10, "ChildContent",
            (RenderFragment)(content => content.AddContent(0,
                "Pick a conversation from the sidebar, or open your contacts to start a new one. "
                + "New conversations also appear here automatically when someone messages you.")));
        builder.CloseComponent();

        builder.OpenComponent<RadzenButton>(11);
        builder.AddComponentParameter(12, "Text", "Open contacts");
        builder.AddComponentParameter(13, "Icon", "people");
        builder.AddComponentParameter(14, "ButtonStyle", ButtonStyle.Primary);
        builder.AddComponentParameter(15, "Variant", Variant.Flat);
        builder.AddComponentParameter(16, "Click",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/chat/contacts")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// State.Selected is dereferenced without a null check; BuildRenderTree reaches this method
    /// only when SelectedConversationId is non-null.
    /// </summary>
    private void RenderDirectThread(RenderTreeBuilder builder)
    {
        var summary = State.Selected;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "thread");

        builder.OpenRegion(2);
        // The subtitle is the short device-id tail from FormatDeviceId, not the full GUID.
        RenderThreadHeader(builder, "account_circle", summary.PeerLabel, FormatDeviceId(summary.PeerDeviceId));
        builder.CloseRegion();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "thread-body");
        // Reference capture runs on each render of this branch, so _bodyRef always points at the
        // current body element.
        builder.AddElementReferenceCapture(5, reference => _bodyRef = reference);
        if (State.CurrentMessages.Count == 0)
        {
            builder.OpenRegion(6);
            RenderEmptyBody(builder, "No messages yet. Say hello.");
            builder.CloseRegion();
        }
        else
        {
            foreach (var bubble in State.CurrentMessages)
            {
                builder.OpenRegion(7);
                RenderDirectBubble(builder, bubble);
                builder.CloseRegion();
            }
        }
        builder.CloseElement();

        // The typing banner appears only for a peer that has a user id and only while State
        // reports typing for this conversation id. It disappears on the next re-render after State
        // stops reporting it.
        if (summary.PeerUserId.HasValue && State.IsPeerTyping(summary.ConversationId))
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "thread-typing");
            builder.AddMarkupContent(10,
                "<span class=\"thread-typing-dots\" aria-hidden=\"true\"><span></span><span></span><span></span></span>");
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "thread-typing-text");
            builder.AddContent(13, summary.PeerLabel);
            builder.AddContent(14, " is typing…");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(15, "footer");
        builder.AddAttribute(16, "class", "thread-composer");

        // The hidden file input carries the generated id that OpenFilePickerAsync clicks through
        // JS. "multiple" lets the browser return several files, which OnFilesPickedAsync then
        // handles.
        builder.OpenComponent<InputFile>(17);
        builder.AddComponentParameter(18, "id", _inputFileId);
        builder.AddComponentParameter(19, "multiple", true);
        builder.AddComponentParameter(20, "OnChange",
            EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFilesPickedAsync));
        builder.AddComponentParameter(21, "style", "display: none;");
        builder.CloseComponent();

        builder.OpenComponent<RadzenButton>(22);
        builder.AddComponentParameter(23, "Icon", "attach_file");
        builder.AddComponentParameter(24, "ButtonStyle", ButtonStyle.Light);
        builder.AddComponentParameter(25, "Variant", Variant.Text);
        builder.AddComponentParameter(26, "Size", ButtonSize.Medium);
        // Attaching is blocked during a text send and during an upload, the same condition
        // OpenFilePickerAsync checks, so a click cannot open a second picker.
        builder.AddComponentParameter(27, "Disabled", _sending || _attaching);
        builder.AddComponentParameter(28, "IsBusy", _attaching);
        builder.AddComponentParameter(29, "Click",
            EventCallback.Factory.Create<MouseEventArgs>(this, OpenFilePickerAsync));
        builder.AddComponentParameter(30, "title", _attachTooltip);
        builder.CloseComponent();

        builder.OpenComponent<RadzenTextArea>(31);
        builder.AddComponentParameter(32, "Value", _composerText);
        // Unlike the group composer, changes go through OnComposerValueChangedAsync, which also
        // drives the typing notifications sent to the peer.
        builder.AddComponentParameter(33, "ValueChanged",
            EventCallback.Factory.Create<string>(this, OnComposerValueChangedAsync));
        builder.AddComponentParameter(34, "ValueExpression",
            (Expression<Func<string>>)(() => _composerText));
        builder.AddComponentParameter(35, "Placeholder", "Write a message…");
        builder.AddComponentParameter(36, "Rows", 2);
        builder.AddComponentParameter(37, "Disabled", _sending);
        builder.AddComponentParameter(38, "class", "thread-composer-input");
        // The captured component is cast to RadzenTextArea; the capture fires with the instance
        // created at sequence 31.
        builder.AddComponentReferenceCapture(39, component => _composerRef = (RadzenTextArea)component);
        builder.CloseComponent();

        builder.OpenComponent<RadzenButton>(40);
        builder.AddComponentParameter(41, "Icon", "send");
        builder.AddComponentParameter(42, "ButtonStyle", ButtonStyle.Primary);
        // Same rule as the group send button: disabled while sending or when the text is blank,
        // matching SendAsync's whitespace guard.
        builder.AddComponentParameter(43, "Disabled", _sending || string.IsNullOrWhiteSpace(_composerText));
        builder.AddComponentParameter(44, "Click",
            EventCallback.Factory.Create<MouseEventArgs>(this, SendCurrentAsync));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shared by both thread layouts; its sequence numbers start at 0 because every caller wraps
    /// the call in its own region.
    /// </summary>
    private static void RenderThreadHeader(RenderTreeBuilder builder, string icon, string title, string subtitle)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "thread-header");
        builder.OpenComponent<RadzenIcon>(2);
        builder.AddComponentParameter(3, "Icon", icon);
        builder.CloseComponent();
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "thread-header-text");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "thread-header-title");
        builder.AddContent(8, title);
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "thread-header-sub");
        builder.AddContent(11, subtitle);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Centered secondary-text message used when a thread has no messages; the caller supplies the
    /// wording.
    /// </summary>
    private static void RenderEmptyBody(RenderTreeBuilder builder, string text)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "thread-body-empty");
        builder.OpenComponent<RadzenText>(2);
        builder.AddComponentParameter(3, "TextStyle", TextStyle.Body2);
        builder.AddComponentParameter(4, "class", "rz-color-secondary");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Only the user's own bubbles can show as failed. Inbound bubbles get a sender line whose
    /// tooltip is the full sender device id. Group bubbles never show read state and get no retry
    /// button, because null is passed as the retry id.
    /// </summary>
    private void RenderGroupBubble(RenderTreeBuilder builder, MessageBubble bubble)
    {
        var failed = bubble.IsOwn && bubble.Status == MessageStatus.Failed;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", BubbleRowClass(bubble));
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", BubbleClass(bubble, failed));

        if (!bubble.IsOwn)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "bubble-sender");
            builder.AddAttribute(6, "title", bubble.SenderDeviceId.ToString());
            builder.AddContent(7, bubble.SenderLabel);
            builder.CloseElement();
        }

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "bubble-text");
        builder.AddContent(10, bubble.Plaintext);
        builder.CloseElement();

        builder.OpenRegion(11);
        RenderMeta(builder, bubble, failed, showReadState: false);
        builder.CloseRegion();

        if (failed)
        {
            builder.OpenRegion(12);
            RenderFailedRow(builder, bubble, retryClientMessageId: null);
            builder.CloseRegion();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Order inside the bubble is attachment card (with optional image), then text only when
    /// non-empty, then meta, then the failed row. An attachment with no caption therefore renders
    /// no text div.
    /// </summary>
    private void RenderDirectBubble(RenderTreeBuilder builder, MessageBubble bubble)
    {
        var failed = bubble.IsOwn && bubble.Status == MessageStatus.Failed;
        var att = bubble.Attachment;
        // The key is computed once per render and shared by preview loading and download
        // deduplication for this bubble.
        var bubbleKey = BubbleKeyFor(bubble);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", BubbleRowClass(bubble));
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", BubbleClass(bubble, failed));

        if (att is not null)
        {
            builder.OpenRegion(4);
            RenderAttachment(builder, bubbleKey, att);
            builder.CloseRegion();
        }

        if (!string.IsNullOrEmpty(bubble.Plaintext))
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "bubble-text");
            builder.AddContent(7, bubble.Plaintext);
            builder.CloseElement();
        }

        builder.OpenRegion(8);
        RenderMeta(builder, bubble, failed, showReadState: true);
        builder.CloseRegion();

        if (failed)
        {
            // Attachment sends can't be retried from here; only text bubbles
            // that still carry their client message id get the retry button.
            builder.OpenRegion(9);
            RenderFailedRow(builder, bubble, att is null ? bubble.ClientMessageId : null);
            builder.CloseRegion();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Rendering starts the lazy preview load. Example: a 1.5 MB PNG with no cached URL starts a
    /// load; a 3 MB PNG exceeds the 2 MB cap and shows only the download card.
    /// LoadInlinePreviewAsync adds the key to the loading set before its first await, so by the
    /// time this method continues, a second render will not start another load.
    /// </summary>
    private void RenderAttachment(RenderTreeBuilder builder, string bubbleKey, AttachmentDescriptor att)
    {
        _inlinePreviewUrls.TryGetValue(bubbleKey, out var previewUrl);
        if (AttachmentIcons.IsImage(att.MimeType)
            && att.SizeBytes <= InlineImagePreviewCapBytes
            && previewUrl is null
            && !_inlinePreviewLoading.Contains(bubbleKey))
        {
            // The returned task is discarded, so rendering never waits on network or decryption;
            // LoadInlinePreviewAsync catches its own exceptions. Keys are not removed from the
            // loading set afterwards, so each bubble key gets one load attempt.
            _ = LoadInlinePreviewAsync(bubbleKey, att);
        }

        // Once a URL is cached the image renders above the card; the download card still appears
        // below it.
        if (previewUrl is not null)
        {
            builder.OpenElement(0, "img");
            builder.AddAttribute(1, "class", "bubble-image");
            builder.AddAttribute(2, "src", previewUrl);
            builder.AddAttribute(3, "alt", att.FileName);
            builder.CloseElement();
        }

        // While this key is downloading the button is disabled and the size line gains a
        // "downloading" marker.
        var downloading = _downloading.Contains(bubbleKey);

        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "class", "bubble-attachment");
        builder.AddAttribute(7, "title", "Download " + att.FileName);
        // Blazor leaves out a boolean attribute whose value is false, so the button is disabled
        // only while downloading is true.
        builder.AddAttribute(8, "disabled", downloading);
        // The lambda captures this render's bubbleKey and descriptor, so the click downloads the
        // attachment that was drawn.
        builder.AddAttribute(9, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadAttachmentAsync(bubbleKey, att)));

        builder.OpenComponent<RadzenIcon>(10);
        builder.AddComponentParameter(11, "Icon", AttachmentIcons.For(att.MimeType));
        builder.AddComponentParameter(12, "class", "bubble-attachment-icon");
        builder.CloseComponent();

        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "bubble-attachment-meta");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "bubble-attachment-name");
        builder.AddContent(17, att.FileName);
        builder.CloseElement();
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "bubble-attachment-size");
        builder.AddContent(20, AttachmentIcons.FormatSize(att.SizeBytes));
        if (downloading)
        {
            builder.AddMarkupContent(21, "<span> · downloading…</span>");
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<RadzenIcon>(22);
        builder.AddComponentParameter(23, "Icon", "download");
        builder.AddComponentParameter(24, "class", "bubble-attachment-action");
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// The time is the message's SentAt converted to local time as 24-hour HH:mm. Status icons
    /// appear only on own bubbles. Example: an own direct bubble in ReadByPeer gets the class
    /// "bubble-status bubble-status-read" and the icon "done_all"; a failed one gets "bubble-status
    /// bubble-status-failed".
    /// </summary>
    private static void RenderMeta(RenderTreeBuilder builder, MessageBubble bubble, bool failed, bool showReadState)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bubble-meta");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "bubble-time");
        builder.AddContent(4, bubble.SentAt.ToLocalTime().ToString("HH:mm"));
        builder.CloseElement();
        if (bubble.IsOwn)
        {
            var statusClass = "bubble-status"
                + (showReadState && bubble.Status == MessageStatus.ReadByPeer ? " bubble-status-read" : string.Empty)
                + (failed ? " bubble-status-failed" : string.Empty);
            builder.OpenComponent<RadzenIcon>(5);
            builder.AddComponentParameter(6, "Icon", StatusIcon(bubble.Status));
            builder.AddComponentParameter(7, "class", statusClass);
            builder.AddComponentParameter(8, "title", StatusTooltip(bubble.Status));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The detail text falls back to "Send failed" when ErrorDetail is empty, and the full detail
    /// stays in the tooltip because CSS may truncate it. The Retry button exists only when a retry
    /// id is passed.
    /// </summary>
    private void RenderFailedRow(RenderTreeBuilder builder, MessageBubble bubble, Guid? retryClientMessageId)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bubble-failed-row");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "bubble-failed-detail");
        builder.AddAttribute(4, "title", bubble.ErrorDetail);
        builder.AddContent(5, string.IsNullOrEmpty(bubble.ErrorDetail) ? "Send failed" : bubble.ErrorDetail);
        builder.CloseElement();
        if (retryClientMessageId is { } cmid)
        {
            builder.OpenComponent<RadzenButton>(6);
            builder.AddComponentParameter(7, "Icon", "refresh");
            builder.AddComponentParameter(8, "Text", "Retry");
            builder.AddComponentParameter(9, "Size", ButtonSize.ExtraSmall);
            builder.AddComponentParameter(10, "ButtonStyle", ButtonStyle.Light);
            // The button stays disabled for as long as RetryAsync holds this id in _retrying.
            builder.AddComponentParameter(11, "Disabled", _retrying.Contains(cmid));
            builder.AddComponentParameter(12, "Click",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => RetryAsync(cmid)));
            builder.AddComponentParameter(13, "class", "bubble-failed-retry");
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Example: an own bubble gets "bubble-row bubble-row-own", which the style block right-aligns.
    /// </summary>
    private static string BubbleRowClass(MessageBubble bubble) =>
        "bubble-row" + (bubble.IsOwn ? " bubble-row-own" : string.Empty);

    /// <summary>
    /// Example: an own failed bubble gets "bubble bubble-own bubble-failed".
    /// </summary>
    private static string BubbleClass(MessageBubble bubble, bool failed) =>
        "bubble" + (bubble.IsOwn ? " bubble-own" : string.Empty) + (failed ? " bubble-failed" : string.Empty);

    /// <summary>
    /// Prefers the server message id, then the client message id, both in "N" form (32 hex digits,
    /// no hyphens). Once a server id is assigned the key switches from the client id to it. If both
    /// are null the result is a new random GUID on every call, so that bubble's key differs on each
    /// render.
    /// </summary>
    private static string BubbleKeyFor(MessageBubble bubble) =>
        bubble.MessageId?.ToString("N")
        ?? bubble.ClientMessageId?.ToString("N")
        ?? Guid.NewGuid().ToString("N");

    /// <summary>
    /// Examples: 0 gives "No members", 1 gives "1 member", 7 gives "7 members".
    /// </summary>
    private static string FormatMemberCount(int count) => count switch
    {
        0 => "No members",
        1 => "1 member",
        _ => $"{count} members",
    };

    /// <summary>
    /// Subscribes to shared state changes; DisposeAsync removes the same handler.
    /// </summary>
    protected override void OnInitialized()
    {
        State.OnChanged += HandleChanged;
    }

    /// <summary>
    /// OnChanged may be raised outside the renderer's synchronization context, so the re-render is
    /// marshalled through InvokeAsync. The returned task is discarded.
    /// </summary>
    private void HandleChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Returns without sending when nothing is selected; otherwise it sends the current composer
    /// text to the selected peer's device.
    /// </summary>
    private Task SendCurrentAsync()
    {
        var conv = State.Selected;
        if (conv is null)
        {
            return Task.CompletedTask;
        }
        return SendAsync(conv.PeerDeviceId, _composerText);
    }

    /// <summary>
    /// The field is updated before the selection check so the bound text stays correct even with no
    /// conversation selected. The typing calls then go only to the selected conversation.
    /// </summary>
    private async Task OnComposerValueChangedAsync(string value)
    {
        _composerText = value;

        if (State.SelectedConversationId is not { } convId)
        {
            return;
        }

        // Empty composer (e.g. text was cleared or a message was sent) → tell
        // the peer we stopped typing. Non-empty → nudge the throttled
        // presence path. Both go through ChatStateService.
        if (string.IsNullOrEmpty(value))
        {
            await State.StopComposerTypingAsync(convId);
        }
        else
        {
            await State.NotifyComposerActivityAsync(convId);
        }
    }

    /// <summary>
    /// The composer is cleared and _sending set before the await, so a second click cannot resend
    /// the same text. There are three outcomes: the send stops before reaching the server, the
    /// server accepts it with some recipients skipped, or the call throws.
    /// </summary>
    private async Task SendGroupCurrentAsync(Guid groupId)
    {
        if (string.IsNullOrWhiteSpace(_groupComposerText))
        {
            return;
        }
        var text = _groupComposerText;
        _groupComposerText = string.Empty;
        _sending = true;
        try
        {
            // Missing recipients and failed recipients are surfaced via the
            // toasts below. The aggregation lives in
            // ChatStateService.SendUserGroupMessageAsync; this handler only
            // renders the user-facing summary.
            var result = await State.SendUserGroupMessageAsync(groupId, text);

            // The call short-circuited before the server saw a
            // request — distinguish "recipients without registered keys"
            // from "no reachable recipients at all".
            if (!result.ServerCallMade)
            {
                // Example: 2 recipients missing prekeys gives "2 recipient(s) have no chat keys
                // registered."; with none missing the toast says there are no reachable
                // recipients.
                var detail = result.MissingPrekeyRecipients.Count > 0
                    ? $"{result.MissingPrekeyRecipients.Count} recipient(s) have no chat keys registered."
                    : "No reachable recipients in this group.";
                Notifications.Notify(NotificationSeverity.Warning, "Group message not sent", detail, duration: 4500);
                // Restore the composer text only when nobody was delivered,
                // missing or failed, so the user can retry once the roster
                // has someone in it.
                if (result.DeliveredRecipients.Count == 0
                    && result.MissingPrekeyRecipients.Count == 0
                    && result.FailedRecipients.Count == 0)
                {
                    _groupComposerText = text;
                }
                return;
            }

            // The server accepted the call but some members
            // didn't actually receive it — surface as an informational toast.
            if (result.MissingPrekeyRecipients.Count > 0 || result.FailedRecipients.Count > 0)
            {
                // Example: delivered to 5, 1 missing keys and 2 failed gives "Sent to 5; skipped 3
                // (missing keys or crypto error)."
                var skipped = result.MissingPrekeyRecipients.Count + result.FailedRecipients.Count;
                Notifications.Notify(NotificationSeverity.Info,
                    "Some recipients didn't receive",
                    $"Sent to {result.DeliveredRecipients.Count}; skipped {skipped} (missing keys or crypto error).",
                    duration: 4500);
            }
        }
        catch (Exception ex)
        {
            // The orchestration call itself threw. Restore the
            // composer text unless a failed bubble with the same text already
            // shows the message, and surface a clear toast.
            Logger.LogWarning(ex, "Group send to {GroupId} failed at orchestration layer.", groupId);
            // Searches this group's messages for an own failed bubble with exactly the same text.
            // If one exists, the text is not also put back into the composer, so it does not
            // appear twice.
            var bubbleAppended = State.GroupMessagesFor(groupId)
                .Any(b => b.IsOwn && b.Status == MessageStatus.Failed && b.Plaintext == text);
            if (!bubbleAppended)
            {
                _groupComposerText = text;
            }
            Notifications.Notify(NotificationSeverity.Error, "Group message failed", ex.Message, duration: 5000);
        }
        finally
        {
            _sending = false;
        }
    }

    /// <summary>
    /// Runs in this order: whitespace guard, ensure the local device exists, append the optimistic
    /// bubble, clear the composer, stop typing, then send through the hub. Only failures from the
    /// hub call are turned into a Failed bubble; exceptions from the earlier awaits reach the
    /// caller, and the finally block still resets _sending.
    /// </summary>
    private async Task SendAsync(Guid peerDeviceId, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        _sending = true;
        try
        {
            await LocalDevice.EnsureDeviceAsync();
            // When the device is still unprovisioned the method returns before the composer is
            // cleared, so the typed text is kept.
            if (LocalDevice.DeviceId == Guid.Empty)
            {
                Notifications.Notify(NotificationSeverity.Error, "No local device",
                    "This browser hasn't been provisioned as a chat device yet — open Chat Devices first.",
                    duration: 5000);
                return;
            }

            // This id links the optimistic bubble, the hub send, MarkSendFailed and a later
            // RetryAsync to the same message.
            var clientMessageId = Guid.NewGuid();
            // Optimistic render: show the bubble immediately as Sending,
            // then flip to Failed if the send throws.
            State.AppendOptimistic(peerDeviceId, text, clientMessageId,
                senderDeviceId: LocalDevice.DeviceId, senderLabel: "Me");
            // Cleared only after the bubble exists, so the text is never lost between the composer
            // and the thread.
            _composerText = string.Empty;

            // Clear the composer-typing state for this conversation so the
            // peer's UI stops showing the typing indicator once the message
            // has been sent.
            if (State.SelectedConversationId is { } convId)
            {
                await State.StopComposerTypingAsync(convId);
            }

            try
            {
                // The hub receives a null sender label, while the local optimistic bubble shows
                // "Me".
                await Hub.SendDirectMessageAsync(peerDeviceId, text, senderLabel: null, clientMessageId);
            }
            catch (InvalidOperationException ex)
            {
                // Wrong-state / auth failure from the hub wrapper — mark this
                // bubble Failed so the user can retry rather than the message
                // silently vanishing.
                Logger.LogWarning(ex, "Send to {PeerDeviceId} failed (cmid={ClientMessageId}); bubble marked Failed.", peerDeviceId, clientMessageId);
                State.MarkSendFailed(clientMessageId, ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception type also marks the bubble Failed so
                // the user can retry — but is logged at LogError level so the
                // unexpected case is distinguishable from the routine
                // InvalidOperationException path.
                Logger.LogError(ex, "Unexpected send failure for {PeerDeviceId} (cmid={ClientMessageId}); bubble marked Failed.", peerDeviceId, clientMessageId);
                State.MarkSendFailed(clientMessageId, ex.Message);
            }
        }
        finally
        {
            _sending = false;
        }
    }

    /// <summary>
    /// Adding the id to _retrying rejects duplicate clicks. The finally block removes it so a later
    /// retry is possible even if RetrySendAsync throws; that exception is not caught here.
    /// </summary>
    private async Task RetryAsync(Guid clientMessageId)
    {
        if (!_retrying.Add(clientMessageId))
        {
            return;
        }
        try
        {
            var ok = await State.RetrySendAsync(clientMessageId);
            if (!ok)
            {
                // Surface a toast so the click doesn't feel like a no-op.
                Notifications.Notify(NotificationSeverity.Warning, "Retry failed",
                    "The message is still in failed state. Check your connection and try again.",
                    duration: 4000);
            }
        }
        finally
        {
            _retrying.Remove(clientMessageId);
        }
    }

    /// <summary>
    /// Any status not listed falls back to "done", the same icon as Delivered.
    /// </summary>
    private static string StatusIcon(MessageStatus status) => status switch
    {
        MessageStatus.Sending => "schedule",
        MessageStatus.Delivered => "done",
        MessageStatus.ReadByPeer => "done_all",
        MessageStatus.Failed => "error_outline",
        _ => "done",
    };

    /// <summary>
    /// Statuses not listed get an empty tooltip.
    /// </summary>
    private static string StatusTooltip(MessageStatus status) => status switch
    {
        MessageStatus.Sending => "Sending…",
        MessageStatus.Delivered => "Delivered",
        MessageStatus.ReadByPeer => "Read by peer",
        MessageStatus.Failed => "Send failed — tap retry",
        _ => string.Empty,
    };

    /// <summary>
    /// Example: a GUID whose "N" form ends in "9f3a21bc" is shown as "…9f3a21bc"; the "N" form is
    /// always 32 hex digits, so the range never runs out.
    /// </summary>
    private static string FormatDeviceId(Guid id)
    {
        // Shows a short tail of the device GUID.
        var s = id.ToString("N");
        return "…" + s[^8..];
    }

    // Attachment send/receive handlers.

    private async Task OpenFilePickerAsync()
    {
        if (_sending || _attaching) { return; }
        // Have JS click the hidden <input type="file"> rendered by InputFile,
        // which opens the browser's file picker.
        try
        {
            // Uses JS "eval" to run the click. A failure only logs and shows a toast; no upload
            // state has been set at that point.
            await JS.InvokeVoidAsync("eval",
                $"document.getElementById('{_inputFileId}').click()");
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to open file picker.");
            Notifications.Notify(NotificationSeverity.Warning, "Couldn't open file picker", ex.Message, duration: 4000);
        }
    }

    /// <summary>
    /// Needs a selected conversation and a non-empty device id. Unlike SendAsync it does not call
    /// EnsureDeviceAsync first. Blazor's GetMultipleFiles throws when more than the requested
    /// maximum of files were picked rather than truncating; _attaching is still reset by the
    /// finally block.
    /// </summary>
    private async Task OnFilesPickedAsync(InputFileChangeEventArgs e)
    {
        var summary = State.Selected;
        if (summary is null) { return; }
        if (LocalDevice.DeviceId == Guid.Empty)
        {
            Notifications.Notify(NotificationSeverity.Error, "No local device",
                "This browser hasn't been provisioned as a chat device yet — open Chat Devices first.",
                duration: 5000);
            return;
        }

        _attaching = true;
        try
        {
            // Up to 10 files per pick, processed one after another. Each
            // success appends its own bubble.
            foreach (var file in e.GetMultipleFiles(10))
            {
                // The summary is read once before the loop, so every file in a pick goes to the
                // same peer even if the selection changes part-way through.
                await ProcessOneFileAsync(summary.PeerDeviceId, file);
            }
        }
        finally
        {
            _attaching = false;
        }
    }

    /// <summary>
    /// Pipeline: size check, read into memory, encrypt, upload ciphertext, build the descriptor,
    /// take the caption, append an optimistic bubble, then announce over the hub. Any failure
    /// before the bubble is appended shows a toast and leaves no bubble; only a hub failure leaves
    /// a Failed bubble.
    /// </summary>
    private async Task ProcessOneFileAsync(Guid peerDeviceId, IBrowserFile file)
    {
        // Example: a 25 MB file is rejected here by its reported size before any stream is opened.
        if (file.Size > MaxAttachmentBytes)
        {
            Notifications.Notify(NotificationSeverity.Warning, "File too large",
                $"{file.Name} is {AttachmentIcons.FormatSize(file.Size)} — the limit is {AttachmentIcons.FormatSize(MaxAttachmentBytes)}.",
                duration: 5000);
            return;
        }

        byte[] plaintext;
        try
        {
            // Blazor's read stream throws if more than maxAllowedSize bytes arrive; that exception
            // is caught below like any other read failure.
            await using var stream = file.OpenReadStream(maxAllowedSize: MaxAttachmentBytes);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            // The whole file is buffered as a byte array, up to 20 MB, because encryption takes
            // the full plaintext at once.
            plaintext = ms.ToArray();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to read file {Name} ({Size} bytes)", file.Name, file.Size);
            Notifications.Notify(NotificationSeverity.Error, "Couldn't read file", ex.Message, duration: 5000);
            return;
        }

        // Encrypt BEFORE uploading: the server must never see plaintext.
        // ChatAttachmentCrypto.Encrypt returns the per-message key and the
        // ciphertext blob that gets uploaded.
        byte[] aesKey;
        byte[] ciphertextBlob;
        try
        {
            (aesKey, ciphertextBlob) = ChatAttachmentCrypto.Encrypt(plaintext);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "ChatAttachmentCrypto.Encrypt threw for {Name}", file.Name);
            Notifications.Notify(NotificationSeverity.Error, "Encryption failed", ex.Message, duration: 5000);
            return;
        }

        // Only ciphertext is uploaded. The returned Sha256 becomes the handle
        // DecryptFromServerAsync later uses to fetch the blob.
        AttachmentUploadResult upload;
        try
        {
            upload = await Rest.UploadAttachmentAsync(ciphertextBlob);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Upload failed for {Name}", file.Name);
            Notifications.Notify(NotificationSeverity.Error, "Upload failed", ex.Message, duration: 5000);
            return;
        }

        // ContentKey is the base64 AES key that DecryptFromServerAsync decodes. An empty browser
        // content type becomes "application/octet-stream". SizeBytes is the plaintext size, which
        // RenderAttachment compares with the preview cap.
        var descriptor = new AttachmentDescriptor(
            Sha256: upload.Sha256,
            ContentKey: Convert.ToBase64String(aesKey),
            FileName: file.Name,
            MimeType: string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType,
            SizeBytes: file.Size);

        // The composer text becomes the caption. Because it is cleared right after, only the first
        // file of a multi-file pick gets it: typing "hi" and picking three files captions only the
        // first. The check is IsNullOrEmpty, so whitespace-only text still becomes a caption.
        var caption = string.IsNullOrEmpty(_composerText) ? null : _composerText;
        if (caption is not null)
        {
            _composerText = string.Empty;
            if (State.SelectedConversationId is { } convId)
            {
                await State.StopComposerTypingAsync(convId);
            }
        }

        var clientMessageId = Guid.NewGuid();
        // The bubble uses the same client message id as the hub call, so MarkSendFailed below
        // finds it.
        State.AppendOptimisticAttachment(peerDeviceId, descriptor, caption, clientMessageId,
            senderDeviceId: LocalDevice.DeviceId, senderLabel: "Me");

        try
        {
            // A hub failure marks the bubble Failed, but RenderDirectBubble offers no Retry button
            // for attachment bubbles.
            await Hub.SendDirectAttachmentAsync(peerDeviceId, descriptor, caption, senderLabel: null,
                clientMessageId: clientMessageId);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Send attachment to {PeerDeviceId} failed (cmid={Cmid})", peerDeviceId, clientMessageId);
            State.MarkSendFailed(clientMessageId, ex.Message);
        }
    }

    /// <summary>
    /// The key is added before the first await, so the button shows as disabled in the render
    /// Blazor performs while the handler is still pending. The finally block removes the key and
    /// re-renders to clear the downloading marker.
    /// </summary>
    private async Task DownloadAttachmentAsync(string bubbleKey, AttachmentDescriptor att)
    {
        if (!_downloading.Add(bubbleKey)) { return; }
        try
        {
            // Null means DecryptFromServerAsync has already logged and shown a toast, so this
            // method simply stops.
            var plaintext = await DecryptFromServerAsync(att);
            if (plaintext is null) { return; }

            // The decrypted bytes go to JS with the original file name and MIME type for the
            // browser to save.
            await ChatAttachmentsJsInterop.TriggerDownloadAsync(
                JS,
                LoggerFactory.CreateLogger("ChatAttachments.Download"),
                att.FileName, att.MimeType, plaintext);
        }
        finally
        {
            _downloading.Remove(bubbleKey);
            StateHasChanged();
        }
    }

    // Shared decrypt path used by both the manual Download click
    // and the inline-preview auto-load. Surfaces the same toasts a manual
    // download would; caller decides what to do with the plaintext (hand to
    // 'save file' vs wrap in a blob URL for an <img src>).
    private async Task<byte[]?> DecryptFromServerAsync(AttachmentDescriptor att)
    {
        byte[] ciphertextBlob;
        try
        {
            // A null result from the REST client is treated as the server no longer holding the
            // blob, not as an error.
            var fetched = await Rest.DownloadAttachmentAsync(att.Sha256);
            if (fetched is null)
            {
                Notifications.Notify(NotificationSeverity.Warning, "Attachment unavailable",
                    "The server no longer has this attachment.",
                    duration: 5000);
                return null;
            }
            ciphertextBlob = fetched;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Download failed for {Sha}", att.Sha256);
            Notifications.Notify(NotificationSeverity.Error, "Download failed", ex.Message, duration: 5000);
            return null;
        }

        byte[] aesKey;
        try
        {
            // A key that is not valid base64 yields FormatException, reported to the user as a
            // corrupted attachment.
            aesKey = Convert.FromBase64String(att.ContentKey);
        }
        catch (FormatException ex)
        {
            Logger.LogWarning(ex, "Invalid base64 ContentKey for {Sha}", att.Sha256);
            Notifications.Notify(NotificationSeverity.Error, "Attachment corrupted",
                "The attachment key could not be decoded.", duration: 5000);
            return null;
        }

        try
        {
            // Decrypts with the same key and blob layout that ChatAttachmentCrypto.Encrypt
            // produced in ProcessOneFileAsync.
            return ChatAttachmentCrypto.Decrypt(aesKey, ciphertextBlob);
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            Logger.LogWarning(ex, "AES-GCM decrypt failed for {Sha}", att.Sha256);
            Notifications.Notify(NotificationSeverity.Error, "Attachment corrupted",
                "The attachment failed authentication — it may have been tampered with.",
                duration: 5000);
            return null;
        }
        catch (Org.BouncyCastle.Crypto.InvalidCipherTextException ex)
        {
            // BouncyCastle's GCM implementation throws this on tag mismatch —
            // the same tamper / wrong-key conditions the
            // CryptographicException path covers for .NET's AesGcm.
            Logger.LogWarning(ex, "GCM tag mismatch for {Sha}", att.Sha256);
            Notifications.Notify(NotificationSeverity.Error, "Attachment corrupted",
                "The attachment failed authentication — it may have been tampered with.",
                duration: 5000);
            return null;
        }
    }

    // Lazy load entry point for inline image preview. The render
    // path only calls this for image attachments up to
    // InlineImagePreviewCapBytes that have no cached URL yet; the loading set
    // dedupes the rare case where two re-renders happen before the first
    // load completes.
    private async Task LoadInlinePreviewAsync(string bubbleKey, AttachmentDescriptor att)
    {
        if (!_inlinePreviewLoading.Add(bubbleKey)) { return; }
        try
        {
            var plaintext = await DecryptFromServerAsync(att);
            if (plaintext is null) { return; }

            var url = await ChatAttachmentsJsInterop.BlobUrlAsync(
                JS,
                LoggerFactory.CreateLogger("ChatAttachments.Preview"),
                att.MimeType, plaintext);
            if (url is null) { return; }
            if (_disposed)
            {
                await ChatAttachmentsJsInterop.RevokeBlobUrlAsync(JS, LoggerFactory.CreateLogger("ChatAttachments.Revoke"), url);
                return;
            }

            // The write happens after several awaits, so the re-render is marshalled through
            // InvokeAsync.
            _inlinePreviewUrls[bubbleKey] = url;
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            // Inline preview is best-effort. Worst case the image doesn't
            // render and the user can still download it manually via the
            // attachment card.
            Logger.LogDebug(ex, "Inline preview load failed for {Filename}", att.FileName);
        }
    }

    /// <summary>
    /// Unsubscribing first stops further re-renders from State. _disposed is set before the first
    /// await so that preview loads still in flight revoke their own URLs. The cached URLs are then
    /// revoked one by one and the cache cleared.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        State.OnChanged -= HandleChanged;
        _disposed = true;
        // Revoke any cached blob URLs so closing the thread
        // doesn't leave live blob URLs behind.
        if (_inlinePreviewUrls.Count > 0)
        {
            var fileLogger = LoggerFactory.CreateLogger("ChatAttachments.Revoke");
            foreach (var url in _inlinePreviewUrls.Values)
            {
                await ChatAttachmentsJsInterop.RevokeBlobUrlAsync(JS, fileLogger, url);
            }
            _inlinePreviewUrls.Clear();
        }
    }

    /// <summary>
    /// Inline style block that BuildRenderTree emits on every render. Its class names match those
    /// assigned by the render methods, and the CSS custom properties fall back to literal colors
    /// when a theme variable is undefined.
    /// </summary>
    private const string ThreadStyles = """
<style>
    .thread {
        display: flex;
        flex-direction: column;
        height: 100%;
        min-height: 60vh;
    }

    .thread-header {
        display: flex;
        align-items: center;
        gap: 0.75rem;
        padding: 0.75rem 1rem;
        border-bottom: 1px solid var(--ss-border-subtle, rgba(255, 255, 255, 0.05));
        background: var(--ss-bg-surface, rgba(255, 255, 255, 0.02));
    }

    .thread-header-text {
        display: flex;
        flex-direction: column;
        line-height: 1.2;
    }

    .thread-header-title {
        font-weight: 600;
        color: var(--ss-text-primary, #fff);
    }

    .thread-header-sub {
        font-size: 0.75rem;
        color: var(--ss-text-muted, rgba(255, 255, 255, 0.5));
        font-family: var(--ss-font-mono, ui-monospace, monospace);
    }

    .thread-body {
        flex: 1 1 auto;
        overflow-y: auto;
        padding: 1rem;
        display: flex;
        flex-direction: column;
        gap: 0.5rem;
    }

    .thread-body-empty {
        margin: auto;
        text-align: center;
    }

    .bubble-row {
        display: flex;
    }

    .bubble-row-own {
        justify-content: flex-end;
    }

    .bubble {
        max-width: min(70%, 36rem);
        padding: 0.5rem 0.75rem;
        border-radius: 0.875rem;
        background: var(--ss-bg-elevated, rgba(255, 255, 255, 0.06));
        color: var(--ss-text-primary, #fff);
        line-height: 1.4;
        word-wrap: break-word;
    }

    .bubble-own {
        background: var(--ss-accent-500, #00BBFF);
        color: #001218;
    }

    .bubble-text {
        white-space: pre-wrap;
    }

    /* Per-sender attribution above an inbound group bubble. Direct
       threads never render this — the conv header already names the peer. */
    .bubble-sender {
        font-size: 0.75rem;
        font-weight: 600;
        color: var(--ss-accent-500, #00BBFF);
        margin-bottom: 0.125rem;
    }

    .bubble-own .bubble-sender {
        display: none;
    }

    .bubble-meta {
        display: flex;
        align-items: center;
        justify-content: flex-end;
        gap: 0.25rem;
        margin-top: 0.125rem;
        font-size: 0.6875rem;
        opacity: 0.75;
    }

    .bubble-status {
        font-size: 0.875rem !important;
    }

    .bubble-status-read {
        color: var(--ss-accent-500, #00BBFF);
        opacity: 1;
    }

    .bubble-failed {
        background: rgba(180, 40, 40, 0.18);
        color: var(--ss-text-primary, #fff);
        border: 1px solid var(--ss-error, rgba(220, 80, 80, 0.65));
    }

    .bubble-status-failed {
        color: var(--ss-error, #ff6363) !important;
        opacity: 1;
    }

    .bubble-failed-row {
        display: flex;
        align-items: center;
        justify-content: space-between;
        gap: 0.5rem;
        margin-top: 0.25rem;
        padding-top: 0.25rem;
        border-top: 1px solid rgba(255, 255, 255, 0.08);
    }

    .bubble-failed-detail {
        font-size: 0.6875rem;
        color: var(--ss-error, #ff8080);
        flex: 1 1 auto;
        overflow: hidden;
        text-overflow: ellipsis;
        white-space: nowrap;
    }

    .bubble-failed-retry {
        flex-shrink: 0;
    }

    .thread-composer {
        display: flex;
        align-items: flex-end;
        gap: 0.5rem;
        padding: 0.75rem 1rem;
        border-top: 1px solid var(--ss-border-subtle, rgba(255, 255, 255, 0.05));
        background: var(--ss-bg-surface, rgba(255, 255, 255, 0.02));
    }

    .thread-composer-input {
        flex: 1 1 auto;
    }

    /* Attachment card inside an outbound or inbound bubble. Uses the
       bubble's existing background tint so it visually nests; the icon left,
       filename + size middle, action icon right. Hover state lifts the
       background slightly so the whole card reads as a clickable surface. */
    .bubble-attachment {
        display: flex;
        align-items: center;
        gap: 0.625rem;
        width: 100%;
        max-width: 22rem;
        padding: 0.5rem 0.75rem;
        margin: 0.125rem 0;
        background: rgba(255, 255, 255, 0.06);
        border: 1px solid rgba(255, 255, 255, 0.08);
        border-radius: 0.5rem;
        color: inherit;
        text-align: left;
        cursor: pointer;
        font: inherit;
        transition: background-color 120ms ease, border-color 120ms ease;
    }

    .bubble-own .bubble-attachment {
        background: rgba(0, 0, 0, 0.08);
        border-color: rgba(0, 0, 0, 0.12);
    }

    .bubble-attachment:hover:not(:disabled) {
        background: rgba(255, 255, 255, 0.1);
    }

    .bubble-own .bubble-attachment:hover:not(:disabled) {
        background: rgba(0, 0, 0, 0.12);
    }

    .bubble-attachment:disabled {
        opacity: 0.6;
        cursor: progress;
    }

    .bubble-attachment-icon {
        font-size: 1.5rem !important;
        flex: 0 0 auto;
    }

    .bubble-attachment-meta {
        flex: 1 1 auto;
        min-width: 0;
        display: flex;
        flex-direction: column;
        gap: 0.0625rem;
    }

    .bubble-attachment-name {
        font-size: 0.8125rem;
        font-weight: 600;
        white-space: nowrap;
        overflow: hidden;
        text-overflow: ellipsis;
    }

    .bubble-attachment-size {
        font-size: 0.6875rem;
        opacity: 0.75;
    }

    .bubble-attachment-action {
        font-size: 1.125rem !important;
        flex: 0 0 auto;
        opacity: 0.6;
    }

    /* Inline image preview — sized to fit the bubble width, max-height
       capped so a portrait image doesn't dominate the thread. object-fit
       keeps the aspect ratio. The block-level display + margin separates
       it from the attachment card / caption below. */
    .bubble-image {
        display: block;
        max-width: 22rem;
        max-height: 24rem;
        width: auto;
        height: auto;
        border-radius: 0.5rem;
        margin: 0 0 0.25rem 0;
        object-fit: contain;
        background: rgba(0, 0, 0, 0.2);
    }

    /* Typing indicator: subtle banner above the composer. Auto-clears via
       OnChanged after PeerTypingTtl, so no continuous animation budget — only
       the dot bounce, which is the one place looping motion is acceptable
       here (it conveys actively-in-progress state). */
    .thread-typing {
        display: flex;
        align-items: center;
        gap: 0.5rem;
        padding: 0.375rem 1rem;
        font-size: 0.75rem;
        color: var(--ss-text-secondary, rgba(255, 255, 255, 0.7));
        background: var(--ss-bg-surface, rgba(255, 255, 255, 0.02));
    }

    .thread-typing-text {
        font-style: italic;
    }

    .thread-typing-dots {
        display: inline-flex;
        gap: 0.1875rem;
        align-items: center;
    }

    .thread-typing-dots span {
        display: inline-block;
        width: 0.3125rem;
        height: 0.3125rem;
        border-radius: 50%;
        background: var(--ss-accent-500, #00BBFF);
        opacity: 0.6;
        animation: ss-typing-bounce 1.2s ease-in-out infinite;
    }

    .thread-typing-dots span:nth-child(2) {
        animation-delay: 0.15s;
    }

    .thread-typing-dots span:nth-child(3) {
        animation-delay: 0.3s;
    }

    @keyframes ss-typing-bounce {
        0%, 60%, 100% { transform: translateY(0); opacity: 0.4; }
        30% { transform: translateY(-2px); opacity: 1; }
    }

    .thread-empty {
        display: flex;
        flex-direction: column;
        align-items: center;
        justify-content: center;
        gap: 0.75rem;
        padding: 4rem 2rem;
        text-align: center;
        max-width: 520px;
        margin: 0 auto;
    }
</style>
""";
}
