/*
 * Builds a chat-history export on request and offers it for download, with the page markup written
 * directly through RenderTreeBuilder rather than Razor markup. PrepareAsync loads the local keys
 * and optionally creates a server history reader. It hands both to ChatExportService.CreateAsync
 * and keeps the returned export in _result. The render methods read _running, _progress, _error
 * and _result to show a busy state, failures, counts and gaps. The result card, and with it both
 * download buttons, appears only while _result is non-null, so a download needs a finished
 * PrepareAsync. Each download hands one file of that result to a JS interop helper.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Radzen;
using Radzen.Blazor;
using SelviVia.Client.Services;

namespace SelviVia.Client.Pages;

/// <summary>
/// A page whose whole job is being honest about what it cannot do.
///
/// It turns the messages this browser can read — every local conversation
/// segment, plus, optionally, the rest of the user's encrypted server
/// history replayed with locally held keys — into a self-contained HTML
/// transcript and a JSON copy of the same facts, in memory, and saves NOTHING
/// until the person presses a download button.
///
/// It never writes, edits or deletes a conversation, a segment or a key: the
/// export lives in a field of this component, and leaving the page throws it
/// away.
///
/// Everything here runs in THIS browser. The server already holds the
/// encrypted messages, so none of the liability work below is cryptographic —
/// it is reporting, pacing, and refusing to pretend a partial export is a
/// complete one.
/// </summary>
[Authorize]
[Route("/chat/export")]
public class Export : ComponentBase
{
    [Inject] ILogger<Export> Logger { get; set; } = null!;
    [Inject] ILoggerFactory LoggerFactory { get; set; } = null!;
    [Inject] IJSRuntime JS { get; set; } = null!;
    [Inject] NavigationManager Nav { get; set; } = null!;
    [Inject] NotificationService Notifications { get; set; } = null!;
    [Inject] IChatLocalDevice LocalDevice { get; set; } = null!;
    [Inject] ChatRestClient Chat { get; set; } = null!;
    [Inject] ChatHubConnection Hub { get; set; } = null!;
    [Inject] ChatStateService State { get; set; } = null!;
    [Inject] ChatPersistenceStore PersistenceStore { get; set; } = null!;

    /// <summary>
    /// True from the start of PrepareAsync until its finally block; it disables the server switch
    /// and the prepare button and is the condition for showing _progress.
    /// </summary>
    bool _running;
    /// <summary>
    /// Set and cleared only inside DownloadAsync; while true both download buttons are disabled, so
    /// one click cannot start two downloads.
    /// </summary>
    bool _downloading;
    /// <summary>
    /// Bound two-way to the switch and read once per PrepareAsync. It only has an effect when
    /// Chat.IsConfigured is also true.
    /// </summary>
    bool _includeServerHistory = true;
    /// <summary>
    /// Latest message from the export service's progress reports. It is rendered only while
    /// _running is true and the text is non-empty, and it is reset to null in PrepareAsync's
    /// finally block.
    /// </summary>
    string? _progress;
    /// <summary>
    /// Exception message from the last failed PrepareAsync. It is cleared at the start of every
    /// run, so an old failure does not linger next to a new result.
    /// </summary>
    string? _error;
    /// <summary>
    /// The whole export, held only in memory. PrepareAsync sets it to null before building, so a
    /// failed rebuild does not leave the previous export downloadable.
    /// </summary>
    ChatExportResult? _result;

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match frames between renders. The
    /// helper methods open regions, which lets their inner numbering restart at 0 without clashing
    /// with the numbers used here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Export chat history")));
        builder.CloseComponent();

        // Defines the chat-export-counts class that RenderResultCard puts on its counts container.
        builder.AddMarkupContent(4, "<style>\n    .chat-export-counts { display: flex; flex-wrap: wrap; gap: 1.5rem; }\n</style>\n\n");

        builder.OpenComponent<RadzenStack>(5);
        builder.AddAttribute(6, "Gap", "1rem");
        builder.AddAttribute(7, "class", "rz-p-4");
        builder.AddAttribute(8, "Style", "max-width: 820px;");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(page =>
        {
            RenderHeader(page);
            RenderWarning(page);
            RenderPrepareCard(page);

            // Shown below the prepare card whenever the last run threw; AddAlert is given no
            // variant here, so the alert keeps its default look.
            if (_error != null)
            {
                AddAlert(page, 113, AlertStyle.Danger, null, alert =>
                {
                    alert.AddMarkupContent(0, "The export could not be built: ");
                    alert.AddContent(1, _error);
                });
            }

            // Read once into a local so the null check and both card renders use the same
            // instance.
            var result = _result;
            if (result != null)
            {
                var summary = result.Document.Summary;
                RenderResultCard(page, summary);
                RenderGapsCard(page, summary);
            }
        }));
        builder.CloseComponent();
    }

    void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenStack>(10);
        builder.AddAttribute(11, "Orientation", Orientation.Horizontal);
        builder.AddAttribute(12, "AlignItems", AlignItems.Center);
        builder.AddAttribute(13, "Gap", "0.5rem");
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<RadzenButton>(15);
            header.AddAttribute(16, "Icon", "arrow_back");
            header.AddAttribute(17, "Variant", Variant.Text);
            header.AddAttribute(18, "Size", ButtonSize.Small);
            header.AddAttribute(19, "ButtonStyle", ButtonStyle.Light);
            // Plain navigation back to /chat; because the export exists only in this component's
            // fields, leaving the page discards it.
            header.AddAttribute(20, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/chat")));
            header.AddAttribute(21, "title", "Back to chat");
            header.CloseComponent();

            AddText(header, 23, TextStyle.H5, "rz-mb-0", text => text.AddContent(0, "Export chat history"));
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Static because the warning text is fixed and reads no component state.
    /// </summary>
    static void RenderWarning(RenderTreeBuilder builder)
    {
        AddAlert(builder, 29, AlertStyle.Danger, Variant.Flat, alert =>
        {
            AddText(alert, 35, TextStyle.Subtitle2, "rz-mb-1", text =>
                text.AddMarkupContent(0, "History you do not export will be permanently lost."));
            // AddMarkupContent is used, not AddContent, so the strong tags in this constant text
            // render as markup instead of being escaped.
            AddText(alert, 41, TextStyle.Body2, "rz-mb-0", text =>
                text.AddMarkupContent(0,
                    "Your messages are encrypted with keys that exist only in this browser. No server "
                    + "has ever been able to read them, so <strong>nobody can recover them for you — not "
                    + "the operator of this service, not an administrator, not a backup</strong>. If this "
                    + "browser's storage is cleared, or this chat service is switched off, anything you "
                    + "have not exported is gone for good. Download both files and keep them somewhere "
                    + "you will still have in a few years."));
        });
    }

    void RenderPrepareCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenCard>(48);
        builder.AddAttribute(49, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<RadzenStack>(50);
            card.AddAttribute(51, "Gap", "0.75rem");
            card.AddAttribute(52, "ChildContent", (RenderFragment)(stack =>
            {
                AddText(stack, 53, TextStyle.Subtitle2, "rz-mb-0", text => text.AddContent(0, "What you get"));
                AddText(stack, 59, TextStyle.Body2, "rz-color-secondary", text =>
                    text.AddMarkupContent(0,
                        "Two files: a <strong>readable HTML transcript</strong> that opens in any browser, "
                        + "offline, with no software required — and a <strong>JSON file</strong> with the same "
                        + "content in machine-readable form. Both list, by name and count, everything this "
                        + "browser could <em>not</em> export, so you can see the gaps instead of discovering "
                        + "them later."));
                AddText(stack, 68, TextStyle.Body2, "rz-color-secondary", text =>
                    text.AddMarkupContent(0,
                        "The export runs entirely in this browser. Decryption happens here, with your local "
                        + "keys; no message text is sent anywhere. <strong>Your conversations are never "
                        + "written to, changed or deleted</strong>, on this device or on the server, and you "
                        + "can run it as many times as you like — each run reads the same history and leaves "
                        + "it exactly as it was."));

                stack.OpenComponent<RadzenStack>(75);
                stack.AddAttribute(76, "Orientation", Orientation.Horizontal);
                stack.AddAttribute(77, "Gap", "0.75rem");
                stack.AddAttribute(78, "AlignItems", AlignItems.Center);
                stack.AddAttribute(79, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<RadzenSwitch>(80);
                    // Locked while an export runs, so the choice cannot change mid-run. It is also
                    // locked when the backend is not configured, in which case PrepareAsync
                    // ignores the value anyway.
                    row.AddAttribute(81, "Disabled", _running || !Chat.IsConfigured);
                    row.AddAttribute(82, "Value", _includeServerHistory);
                    // ValueChanged plus ValueExpression is the hand-written form of @bind-Value:
                    // the callback stores the new value and the expression identifies the bound
                    // field.
                    row.AddAttribute(83, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _includeServerHistory = value));
                    row.AddAttribute(84, "ValueExpression", (Expression<Func<bool>>)(() => _includeServerHistory));
                    row.CloseComponent();

                    AddText(row, 86, TextStyle.Body2, "rz-mb-0", text =>
                        text.AddMarkupContent(0, "Also check the server for messages this browser has not stored (recommended)"));
                }));
                stack.CloseComponent();

                if (!Chat.IsConfigured)
                {
                    AddText(stack, 91, TextStyle.Caption, "rz-color-secondary", text =>
                        text.AddMarkupContent(0,
                            "The chat backend is not configured in this deployment, so only locally stored "
                            + "history can be exported."));
                }

                stack.OpenComponent<RadzenStack>(96);
                stack.AddAttribute(97, "Orientation", Orientation.Horizontal);
                stack.AddAttribute(98, "Gap", "0.5rem");
                stack.AddAttribute(99, "AlignItems", AlignItems.Center);
                stack.AddAttribute(100, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<RadzenButton>(101);
                    // The label switches to "Rebuild export" once a result exists. Because
                    // PrepareAsync clears _result first, it reads "Prepare export" again while a
                    // rebuild is in progress.
                    row.AddAttribute(102, "Text", _result == null ? "Prepare export" : "Rebuild export");
                    row.AddAttribute(103, "Icon", "archive");
                    row.AddAttribute(104, "ButtonStyle", ButtonStyle.Primary);
                    // Disabled and IsBusy both follow _running, which keeps a second PrepareAsync
                    // from starting while one is still awaiting.
                    row.AddAttribute(105, "Disabled", _running);
                    row.AddAttribute(106, "IsBusy", _running);
                    row.AddAttribute(107, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, PrepareAsync));
                    row.CloseComponent();

                    // Progress text sits next to the button only during a run; once the finally
                    // block nulls _progress, it disappears on the next render.
                    if (_running && !string.IsNullOrEmpty(_progress))
                    {
                        AddText(row, 108, TextStyle.Body2, "rz-color-secondary rz-mb-0", text => text.AddContent(0, _progress));
                    }
                }));
                stack.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    void RenderResultCard(RenderTreeBuilder builder, ChatExportSummary summary)
    {
        builder.OpenComponent<RadzenCard>(120);
        builder.AddAttribute(121, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<RadzenStack>(122);
            card.AddAttribute(123, "Gap", "0.75rem");
            card.AddAttribute(124, "ChildContent", (RenderFragment)(stack =>
            {
                AddText(stack, 125, TextStyle.Subtitle2, "rz-mb-0", text => text.AddContent(0, "Your export is ready"));

                stack.OpenElement(131, "div");
                stack.AddAttribute(132, "class", "chat-export-counts");
                // AddCount takes object? so these int counts are boxed. Each call gets its own
                // widely spaced outer sequence number and its own region.
                AddCount(stack, 133, summary.MessagesExported, "messages exported");
                AddCount(stack, 146, summary.MessagesNotExported, "could NOT be exported");
                AddCount(stack, 159, summary.AttachmentsNotExported, "attachment files not included");
                AddCount(stack, 172, summary.Conversations, "conversations");
                stack.CloseElement();

                stack.OpenComponent<RadzenStack>(185);
                stack.AddAttribute(186, "Orientation", Orientation.Horizontal);
                stack.AddAttribute(187, "Gap", "0.5rem");
                stack.AddAttribute(188, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<RadzenButton>(189);
                    row.AddAttribute(190, "Text", "Download transcript (HTML)");
                    row.AddAttribute(191, "Icon", "download");
                    row.AddAttribute(192, "ButtonStyle", ButtonStyle.Primary);
                    // Both buttons share the single _downloading flag, so starting either download
                    // disables the other as well.
                    row.AddAttribute(193, "Disabled", _downloading);
                    row.AddAttribute(194, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadHtmlAsync));
                    row.CloseComponent();

                    row.OpenComponent<RadzenButton>(196);
                    row.AddAttribute(197, "Text", "Download data (JSON)");
                    row.AddAttribute(198, "Icon", "download");
                    row.AddAttribute(199, "ButtonStyle", ButtonStyle.Secondary);
                    row.AddAttribute(200, "Variant", Variant.Outlined);
                    row.AddAttribute(201, "Disabled", _downloading);
                    row.AddAttribute(202, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadJsonAsync));
                    row.CloseComponent();
                }));
                stack.CloseComponent();

                AddText(stack, 204, TextStyle.Caption, "rz-color-secondary", text =>
                    text.AddMarkupContent(0, "Nothing is saved until you download. Take both files."));
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    static void RenderGapsCard(RenderTreeBuilder builder, ChatExportSummary summary)
    {
        // The gap tallies are split by ChatExportGap.IsKnownLimitKind. Limit kinds become plain
        // text under their own heading, and every other kind is listed with a count badge. For
        // example, three tallies of which one is a limit kind give two badge rows and one limit
        // line.
        var lost = summary.GapsByKind.Where(t => !ChatExportGap.IsKnownLimitKind(t.Kind)).ToList();
        var limits = summary.GapsByKind.Where(t => ChatExportGap.IsKnownLimitKind(t.Kind)).ToList();

        builder.OpenComponent<RadzenCard>(209);
        builder.AddAttribute(210, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<RadzenStack>(211);
            card.AddAttribute(212, "Gap", "0.5rem");
            card.AddAttribute(213, "ChildContent", (RenderFragment)(stack =>
            {
                // IsComplete alone chooses between the success alert and the warning with per-kind
                // rows, so the badge rows are never drawn for a complete export.
                if (summary.IsComplete)
                {
                    AddAlert(stack, 214, AlertStyle.Success, Variant.Flat, alert =>
                        alert.AddMarkupContent(0, "Everything this browser holds is in the export."));
                }
                else
                {
                    AddAlert(stack, 221, AlertStyle.Warning, Variant.Flat, alert =>
                        alert.AddMarkupContent(0,
                            "This export is incomplete. The same list is written into both files, so you "
                            + "will still be able to see what was missing after the service is gone."));

                    // Every iteration reuses the same sequence numbers with no keys, so Blazor
                    // diffs these rows by position within the loop.
                    foreach (var tally in lost)
                    {
                        stack.OpenComponent<RadzenStack>(228);
                        stack.AddAttribute(229, "Orientation", Orientation.Horizontal);
                        stack.AddAttribute(230, "Gap", "0.75rem");
                        stack.AddAttribute(231, "AlignItems", AlignItems.Center);
                        stack.AddAttribute(232, "ChildContent", (RenderFragment)(row =>
                        {
                            row.OpenComponent<RadzenBadge>(233);
                            row.AddAttribute(234, "BadgeStyle", BadgeStyle.Warning);
                            row.AddAttribute(235, "Text", tally.Count.ToString());
                            row.CloseComponent();

                            AddText(row, 237, TextStyle.Body2, "rz-mb-0", text => text.AddContent(0, tally.Description));
                        }));
                        stack.CloseComponent();
                    }

                    // This hint appears only when a SessionStateMissing tally is among the badge
                    // rows, because rerunning after opening those conversations can lower that
                    // count.
                    if (lost.Any(t => t.Kind == ChatExportGapKind.SessionStateMissing))
                    {
                        AddText(stack, 242, TextStyle.Body2, "rz-color-secondary", text =>
                            text.AddMarkupContent(0,
                                "Some messages need their conversation opened in chat before they can be "
                                + "read. Open those conversations, then run this export again — it will "
                                + "pick up whatever became readable."));
                    }
                }

                // Limits are rendered outside the IsComplete branch, so they appear under both the
                // success alert and the warning.
                if (limits.Count > 0)
                {
                    AddText(stack, 247, TextStyle.Subtitle2, "rz-mb-0 rz-mt-2", text =>
                        text.AddMarkupContent(0, "What no export from this service can cover"));

                    foreach (var tally in limits)
                    {
                        AddText(stack, 252, TextStyle.Body2, "rz-color-secondary rz-mb-0", text => text.AddContent(0, tally.Description));
                    }
                }
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps its three frames in a region so their sequence numbers 0 to 2 are local. That lets the
    /// caller place several counts in one element using arbitrary outer numbers.
    /// </summary>
    static void AddCount(RenderTreeBuilder builder, int sequence, object? value, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        AddText(builder, 1, TextStyle.H6, "rz-mb-0", text => text.AddContent(0, value));
        AddText(builder, 2, TextStyle.Caption, "rz-color-secondary", text => text.AddContent(0, label));
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shared wrapper that puts any fragment inside a RadzenText with the given style and CSS
    /// class. Like AddCount, it opens a region so its inner numbering cannot collide with the
    /// caller's.
    /// </summary>
    static void AddText(RenderTreeBuilder builder, int sequence, TextStyle style, string cssClass, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenText>(0);
        builder.AddAttribute(1, "TextStyle", style);
        builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Alerts always show their icon and cannot be closed by the user. When variant is null the
    /// Variant attribute is not added at all, so RadzenAlert falls back to its own default.
    /// </summary>
    static void AddAlert(RenderTreeBuilder builder, int sequence, AlertStyle style, Variant? variant, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenAlert>(0);
        builder.AddAttribute(1, "AlertStyle", style);
        builder.AddAttribute(2, "ShowIcon", true);
        builder.AddAttribute(3, "AllowClose", false);
        if (variant is not null)
        {
            builder.AddAttribute(4, "Variant", variant.Value);
        }
        builder.AddAttribute(5, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Runs the whole export as one click handler. It resets state and renders the busy state,
    /// loads keys, and optionally creates the server reader. It then awaits the service and reports
    /// the outcome, and the finally block always disposes the reader and ends the busy state.
    /// </summary>
    async Task PrepareAsync()
    {
        _running = true;
        _error = null;
        _result = null;
        _progress = "Unlocking this browser's chat keys…";
        // Forces a render before the first await so the busy button and the first progress message
        // appear immediately.
        StateHasChanged();

        ChatExportHistoryReader? historySource = null;
        try
        {
            // The replay path needs this browser's chat keys loaded and
            // unlocked before it can read anything.
            await LocalDevice.HydrateAsync();

            // The server reader is created only when the switch is on and the backend is
            // configured; otherwise historySource stays null and only locally stored history is
            // exported.
            if (_includeServerHistory && Chat.IsConfigured)
            {
                historySource = new ChatExportHistoryReader(
                    Chat, Hub.Sessions, LocalDevice.DeviceId,
                    LoggerFactory.CreateLogger<ChatExportHistoryReader>());
            }

            var service = new ChatExportService(PersistenceStore, LoggerFactory.CreateLogger<ChatExportService>());
            // Progress<string> posts each report to the synchronization context captured here.
            // InvokeAsync then renders on the component's dispatcher, and its task is discarded so
            // reporting never waits for a render.
            var progress = new Progress<string>(message =>
            {
                _progress = message;
                _ = InvokeAsync(StateHasChanged);
            });

            _result = await service.CreateAsync(
                LocalDevice.DeviceId == Guid.Empty ? null : LocalDevice.DeviceId,
                historySource,
                ChatExportService.GroupThreadsFrom(State),
                generatedAtUtc: null,
                progress: progress,
                new ChatExportPacer(null, null));

            var summary = _result.Document.Summary;
            // Both the severity and the wording follow IsComplete, and the toast is shown for 5000
            // ms. For example, 120 exported and 3 not exported gives a warning reading "120
            // message(s) ready — 3 could not be exported."
            Notifications.Notify(summary.IsComplete
                ? NotificationSeverity.Success : NotificationSeverity.Warning,
                "Export ready",
                summary.IsComplete
                    ? $"{summary.MessagesExported} message(s) ready to download."
                    : $"{summary.MessagesExported} message(s) ready — {summary.MessagesNotExported} could not be exported.",
                5000);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Chat export failed.");
            _error = ex.Message;
        }
        finally
        {
            // The reader is disposed on success and on failure. No explicit StateHasChanged is
            // needed after this because Blazor re-renders once the click handler's task completes.
            historySource?.Dispose();
            _running = false;
            _progress = null;
        }
    }

    /// <summary>
    /// With no result, the null-conditional passes null and DownloadAsync returns at once.
    /// </summary>
    Task DownloadHtmlAsync() => DownloadAsync(_result?.Html);

    Task DownloadJsonAsync() => DownloadAsync(_result?.Json);

    /// <summary>
    /// Sends one file's bytes to the browser through the interop helper and reports a false return
    /// as a failed download. The finally block resets _downloading even if the call throws.
    /// </summary>
    async Task DownloadAsync(ChatExportFile? file)
    {
        if (file is null) return;
        _downloading = true;
        try
        {
            if (!await ChatAttachmentsJsInterop.TriggerDownloadAsync(
                    JS, Logger, file.FileName, file.MimeType, file.ToArray()))
            {
                Notifications.Notify(NotificationSeverity.Error, "Download failed",
                    "The browser refused the download. Check for a blocked pop-up and try again.",
                    6000);
            }
        }
        finally
        {
            _downloading = false;
        }
    }
}
