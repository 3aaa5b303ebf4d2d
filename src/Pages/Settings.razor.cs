/*
 * Renders a chat settings page in code through RenderTreeBuilder, using small static helpers that
 * wrap Radzen components in regions. On init it starts loading the server profile, then reads the
 * configured default and any stored explicit retention choice, and maps the active day count to a
 * radio choice. Each load clears its own loading flag, so the retention and discoverability
 * sections appear independently. Saving converts the choice back to days, stores it and, for a
 * positive cap, evicts old local messages at once; Reset clears the stored choice and reverts to
 * the configured default. The discoverability toggle is saved to the server separately, and each
 * save path reports through notifications and clears its busy flag in finally.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Radzen;
using Radzen.Blazor;
using SelviVia.Client.Services;
using SelviVia.Core.Dtos;

namespace SelviVia.Client.Pages;

/// <summary>
/// Per-device chat settings page. Exposes <c>MaxMessageAge</c> — the
/// retention knob — backed by
/// <see cref="ChatPersistenceSettingsStore"/>.
///
/// <para>
/// The stored value is a tri-state: a positive day count caps the local
/// IndexedDB store, <c>&lt; 0</c> retains everything, and "use the
/// <see cref="ChatPersistenceOptions.MaxMessageAge"/> default" is expressed
/// by clearing the explicit-choice slot. The picker surfaces this as
/// radio choices: Off ("keep all"), preset day counts, and "Custom" backed
/// by a numeric input. The configured default is shown so users know what
/// they're overriding.
/// </para>
/// </summary>
[Authorize]
[Route("/chat/settings")]
public class Settings : ComponentBase
{
    [Inject] private ILogger<Settings> Logger { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private NotificationService Notifications { get; set; } = default!;
    [Inject] private ChatRestClient Chat { get; set; } = default!;
    /// <summary>
    /// Read once in OnInitializedAsync to derive the fallback day count; later option changes are
    /// not picked up by an open page.
    /// </summary>
    [Inject] private ChatPersistenceOptions ConfiguredOptions { get; set; } = default!;
    [Inject] private ChatPersistenceStore PersistenceStore { get; set; } = default!;
    [Inject] private ChatPersistenceSettingsStore SettingsStore { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render shows a spinner card in place of the retention section until
    /// the stored preference has been read.
    /// </summary>
    private bool _loading = true;
    private bool _saving;
    /// <summary>
    /// True when the settings store holds an explicit choice; it hides the deployment-default alert
    /// and enables Reset.
    /// </summary>
    private bool _hasExplicit;
    private RetentionChoice _choice;
    /// <summary>
    /// Value shown in the Custom numeric input; MapDaysToChoice overwrites it with the matched
    /// preset or stored count, or 14 for Off, so switching from "30 days" to Custom starts at 30.
    /// </summary>
    private int _customDays = 14;
    /// <summary>
    /// Positive configured default rounded to whole days, or null when none is configured or it is
    /// not positive, in which case no default alert is shown.
    /// </summary>
    private int? _configuredFallbackDays;

    // Discoverability. Lives on the server (SelfChatProfile) rather
    // than the per-browser settings store — flipping it on another device
    // should be visible from this one. `_profile` is null while loading or
    // when the profile couldn't be loaded — the toggle hides itself in
    // either case.
    private bool _profileLoading = true;
    private bool _savingDiscoverable;
    private SelfChatProfileDto? _profile;
    private bool _isDiscoverable;

    /// <summary>
    /// Emits only the page title and an outer stack; the page body is passed to the stack as a
    /// RenderFragment so it is rebuilt on every render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", TextFragment("Chat Settings"));
        builder.CloseComponent();

        builder.OpenComponent<RadzenStack>(2);
        builder.AddComponentParameter(3, "Gap", "1rem");
        builder.AddComponentParameter(4, "class", "rz-p-4");
        builder.AddComponentParameter(5, "Style", "max-width: 720px;");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)BuildPageBody);
        builder.CloseComponent();
    }

    private void BuildPageBody(RenderTreeBuilder builder)
    {
        AddRow(builder, 0, "0.5rem", true, header =>
        {
            header.OpenComponent<RadzenButton>(0);
            header.AddComponentParameter(1, "Icon", "arrow_back");
            header.AddComponentParameter(2, "Variant", Variant.Text);
            header.AddComponentParameter(3, "Size", ButtonSize.Small);
            header.AddComponentParameter(4, "ButtonStyle", ButtonStyle.Light);
            header.AddComponentParameter(5, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/chat")));
            header.AddComponentParameter(6, "title", "Back to chat");
            header.CloseComponent();
            AddText(header, 7, TextStyle.H5, "rz-mb-0", TextFragment("Chat Settings"));
        });

        AddText(builder, 1, TextStyle.Body2, "rz-color-secondary", TextFragment(
            "These settings live in this browser only. They do not sync across devices and " +
            "affect only how SelviVia keeps decrypted history at rest on this machine. " +
            "Server-side message history is unaffected."));

        AddCardSection(builder, 2, BuildExportSection);
        AddCardSection(builder, 3, BuildDiscoverabilitySection);

        // Only the retention card waits on _loading; the export and discoverability cards render
        // from the first pass.
        if (_loading)
        {
            AddCard(builder, 4, card =>
                AddRow(card, 0, "0.75rem", true, row => AddSpinner(row, 0, "Loading saved preference…")));
        }
        else
        {
            // Uses sequence 5, not the spinner's 4, so the diff treats the loading card and the
            // retention card as different nodes when _loading flips.
            AddCardSection(builder, 5, BuildRetentionSection);
            AddText(builder, 6, TextStyle.Caption, "rz-color-secondary", TextFragment(
                "Eviction runs the next time chat hydrates (page reload). Saving here can also " +
                "run an immediate cleanup pass over the local store using the new cap."));
        }
    }

    private void BuildExportSection(RenderTreeBuilder builder)
    {
        AddSectionHeading(builder, 0, "archive", "Export your history");
        AddText(builder, 1, TextStyle.Body2, "rz-color-secondary", TextFragment(
            "Download your conversations as a readable transcript plus a JSON file. Your " +
            "messages are encrypted with keys held only in this browser — nobody, including " +
            "the operator of this service, can recover them once this browser's storage is " +
            "cleared or the service is retired. The retention setting below deletes local " +
            "history permanently; export before you use it."));
        AddRow(builder, 2, "0.5rem", false, row =>
        {
            row.OpenComponent<RadzenButton>(0);
            row.AddComponentParameter(1, "Text", "Export chat history");
            row.AddComponentParameter(2, "Icon", "archive");
            row.AddComponentParameter(3, "Size", ButtonSize.Small);
            row.AddComponentParameter(4, "ButtonStyle", ButtonStyle.Primary);
            row.AddComponentParameter(5, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/chat/export")));
            row.CloseComponent();
        });
    }

    private void BuildDiscoverabilitySection(RenderTreeBuilder builder)
    {
        AddSectionHeading(builder, 0, "visibility", "Discoverability");
        AddText(builder, 1, TextStyle.Body2, "rz-color-secondary", TextFragment(
            "When on, other signed-in users can find you by typing your exact username " +
            "in the Contacts → Find tab. Substring search is never supported, so your " +
            "username is not enumerable. Off by default."));

        // Each branch uses its own sequence numbers (2, 3–7, 8–10), so the diff never pairs the
        // spinner, the alert and the toggle with one another.
        if (_profileLoading)
        {
            AddRow(builder, 2, "0.5rem", true, row => AddSpinner(row, 0, "Loading profile…"));
        }
        else if (_profile is null)
        {
            builder.OpenComponent<RadzenAlert>(3);
            builder.AddComponentParameter(4, "AlertStyle", AlertStyle.Warning);
            builder.AddComponentParameter(5, "ShowIcon", true);
            builder.AddComponentParameter(6, "AllowClose", false);
            builder.AddAttribute(7, "ChildContent", TextFragment(
                "Couldn't load your chat profile — discovery toggle is unavailable in this session."));
            builder.CloseComponent();
        }
        else
        {
            // Copies the checked field into a non-nullable local, so the lambdas below capture a
            // reference that the compiler knows is not null.
            var profile = _profile;

            AddRow(builder, 8, "0.75rem", true, row =>
            {
                row.OpenComponent<RadzenSwitch>(0);
                row.AddComponentParameter(1, "Disabled", _savingDiscoverable);
                row.AddComponentParameter(2, "Value", _isDiscoverable);
                // Changing the switch only updates the local flag; nothing reaches the server
                // until the Save button below is clicked.
                row.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _isDiscoverable = value));
                row.AddComponentParameter(4, "ValueExpression", (Expression<Func<bool>>)(() => _isDiscoverable));
                row.CloseComponent();
                AddText(row, 5, TextStyle.Body2, null, TextFragment(_isDiscoverable
                    ? "On — your username is findable."
                    : "Off — only invite links can add you."));
            });

            AddRow(builder, 9, "0.5rem", false, row =>
            {
                row.OpenComponent<RadzenButton>(0);
                row.AddComponentParameter(1, "Text", "Save discoverability");
                row.AddComponentParameter(2, "Icon", "save");
                row.AddComponentParameter(3, "Size", ButtonSize.Small);
                row.AddComponentParameter(4, "ButtonStyle", ButtonStyle.Primary);
                // Disabled while a save is in flight or when the toggle matches the server value;
                // for example, profile false and toggle true enables it.
                row.AddComponentParameter(5, "Disabled", _savingDiscoverable || _isDiscoverable == profile.IsDiscoverable);
                row.AddComponentParameter(6, "IsBusy", _savingDiscoverable);
                row.AddComponentParameter(7, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SaveDiscoverabilityAsync));
                row.CloseComponent();
            });

            AddText(builder, 10, TextStyle.Caption, "rz-color-secondary", caption =>
            {
                caption.AddContent(0, "Your username (");
                caption.OpenElement(1, "code");
                caption.AddContent(2, profile.Username);
                caption.CloseElement();
                caption.AddContent(3, ") is the search key — pick that deliberately if you turn discovery on.");
            });
        }
    }

    private void BuildRetentionSection(RenderTreeBuilder builder)
    {
        AddText(builder, 0, TextStyle.Subtitle2, null, TextFragment("Local message retention"));
        AddText(builder, 1, TextStyle.Body2, "rz-color-secondary", TextFragment(
            "Drop confirmed messages older than the chosen age from this device's " +
            "encrypted IndexedDB store. Conversations themselves stay in the sidebar " +
            "until you explicitly forget them. A new message refills history from the " +
            "server backfill on next select."));

        builder.OpenComponent<RadzenRadioButtonList<RetentionChoice>>(2);
        builder.AddComponentParameter(3, "Orientation", Orientation.Vertical);
        // Re-renders on selection so the Custom numeric row appears or disappears as soon as the
        // radio value changes.
        builder.AddComponentParameter(4, "Change", EventCallback.Factory.Create<RetentionChoice>(this, _ => StateHasChanged()));
        builder.AddComponentParameter(5, "Value", _choice);
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<RetentionChoice>(this, value => _choice = value));
        builder.AddComponentParameter(7, "ValueExpression", (Expression<Func<RetentionChoice>>)(() => _choice));
        builder.AddAttribute(8, "Items", (RenderFragment)(items =>
        {
            AddRetentionItem(items, 0, "Off — keep everything", RetentionChoice.Off);
            AddRetentionItem(items, 1, "7 days", RetentionChoice.Days7);
            AddRetentionItem(items, 2, "30 days", RetentionChoice.Days30);
            AddRetentionItem(items, 3, "90 days", RetentionChoice.Days90);
            AddRetentionItem(items, 4, "Custom", RetentionChoice.Custom);
        }));
        builder.CloseComponent();

        // The numeric input exists only for Custom; its value survives in _customDays when another
        // choice is picked and Custom is chosen again.
        if (_choice == RetentionChoice.Custom)
        {
            AddRow(builder, 9, "0.5rem", true, row =>
            {
                row.OpenComponent<RadzenNumeric<int>>(0);
                // Min and Max match the bounds in IsValid, so the input and the Save button agree
                // on the allowed range.
                row.AddComponentParameter(1, "Min", (decimal?)1);
                row.AddComponentParameter(2, "Max", (decimal?)3650);
                row.AddComponentParameter(3, "Style", "width: 8rem;");
                row.AddComponentParameter(4, "Placeholder", "days");
                row.AddComponentParameter(5, "Value", _customDays);
                row.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _customDays = value));
                row.AddComponentParameter(7, "ValueExpression", (Expression<Func<int>>)(() => _customDays));
                row.CloseComponent();
                AddText(row, 8, TextStyle.Body2, "rz-color-secondary", TextFragment("days (1–3650)"));
            });
        }

        // Shown only while no explicit choice is stored; after Save sets _hasExplicit the alert
        // disappears. For cfg = 1 the text reads "1 day", otherwise "days".
        if (_configuredFallbackDays is int cfg && !_hasExplicit)
        {
            builder.OpenComponent<RadzenAlert>(10);
            builder.AddComponentParameter(11, "AlertStyle", AlertStyle.Info);
            builder.AddComponentParameter(12, "Variant", Variant.Flat);
            builder.AddComponentParameter(13, "ShowIcon", true);
            builder.AddComponentParameter(14, "Icon", "info");
            builder.AddComponentParameter(15, "AllowClose", false);
            builder.AddAttribute(16, "ChildContent", TextFragment(
                $"This deployment has a default retention of {cfg} day{(cfg == 1 ? string.Empty : "s")}. " +
                "Save a choice above to override it for this browser."));
            builder.CloseComponent();
        }

        AddRow(builder, 17, "0.5rem", false, row =>
        {
            row.OpenComponent<RadzenButton>(0);
            row.AddComponentParameter(1, "Text", "Save");
            row.AddComponentParameter(2, "Icon", "save");
            row.AddComponentParameter(3, "ButtonStyle", ButtonStyle.Primary);
            // IsValid is re-evaluated on each render, so a custom value outside 1–3650 disables
            // Save until it is corrected.
            row.AddComponentParameter(4, "Disabled", _saving || !IsValid());
            row.AddComponentParameter(5, "IsBusy", _saving);
            row.AddComponentParameter(6, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            row.CloseComponent();

            row.OpenComponent<RadzenButton>(7);
            row.AddComponentParameter(8, "Text", "Reset to default");
            row.AddComponentParameter(9, "Icon", "restart_alt");
            row.AddComponentParameter(10, "ButtonStyle", ButtonStyle.Light);
            row.AddComponentParameter(11, "Variant", Variant.Outlined);
            // Reset is only meaningful when an explicit choice exists to clear.
            row.AddComponentParameter(12, "Disabled", _saving || !_hasExplicit);
            row.AddComponentParameter(13, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
            row.AddComponentParameter(14, "title", "Drop the per-browser override and use the deployment default");
            row.CloseComponent();
        });
    }

    /// <summary>
    /// The text is always written at sequence 0 of the fragment's own builder frame.
    /// </summary>
    private static RenderFragment TextFragment(string text) => builder => builder.AddContent(0, text);

    /// <summary>
    /// Each helper wraps its output in a region opened at the caller's sequence, so its inner
    /// sequence numbers can restart at 0 without clashing with the caller's.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, TextStyle style, string? cssClass, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenText>(0);
        builder.AddComponentParameter(1, "TextStyle", style);
        // When no class is given the parameter is omitted entirely rather than set to null.
        if (cssClass is not null)
        {
            builder.AddComponentParameter(2, "class", cssClass);
        }
        builder.AddAttribute(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AddRow(RenderTreeBuilder builder, int sequence, string gap, bool centered, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Horizontal);
        builder.AddComponentParameter(2, "Gap", gap);
        if (centered)
        {
            builder.AddComponentParameter(3, "AlignItems", AlignItems.Center);
        }
        builder.AddAttribute(4, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AddCard(RenderTreeBuilder builder, int sequence, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenCard>(0);
        builder.AddAttribute(1, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Adds an inner stack with a fixed gap, so each card section lays its children out vertically
    /// with even spacing.
    /// </summary>
    private static void AddCardSection(RenderTreeBuilder builder, int sequence, RenderFragment content)
    {
        AddCard(builder, sequence, card =>
        {
            card.OpenComponent<RadzenStack>(0);
            card.AddComponentParameter(1, "Gap", "0.75rem");
            card.AddAttribute(2, "ChildContent", content);
            card.CloseComponent();
        });
    }

    private static void AddSectionHeading(RenderTreeBuilder builder, int sequence, string icon, string title)
    {
        AddRow(builder, sequence, "0.5rem", true, row =>
        {
            row.OpenComponent<RadzenIcon>(0);
            row.AddComponentParameter(1, "Icon", icon);
            row.CloseComponent();
            AddText(row, 2, TextStyle.Subtitle2, "rz-mb-0", TextFragment(title));
        });
    }

    /// <summary>
    /// Spinner and label share one region; the caller places the pair in a horizontal row.
    /// </summary>
    private static void AddSpinner(RenderTreeBuilder builder, int sequence, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenProgressBarCircular>(0);
        builder.AddComponentParameter(1, "ShowValue", false);
        builder.AddComponentParameter(2, "Mode", ProgressBarMode.Indeterminate);
        builder.AddComponentParameter(3, "Size", ProgressBarCircularSize.Small);
        builder.CloseComponent();
        AddText(builder, 4, TextStyle.Body2, null, TextFragment(label));
        builder.CloseRegion();
    }

    private static void AddRetentionItem(RenderTreeBuilder builder, int sequence, string text, RetentionChoice value)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenRadioButtonListItem<RetentionChoice>>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddComponentParameter(2, "Value", value);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The profile task starts before the first await so the server call runs while the settings
    /// store is read; it is awaited at the end.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var profileTask = LoadProfileAsync();
        try
        {
            // Example: a configured age of 30.4 days rounds to 30; a null, zero or negative age
            // leaves the fallback null.
            _configuredFallbackDays = ConfiguredOptions.MaxMessageAge is { } t && t > TimeSpan.Zero
                ? (int)Math.Round(t.TotalDays)
                : null;

            var (hasExplicit, explicitValue) =
                await SettingsStore.TryGetExplicitChoiceAsync();
            _hasExplicit = hasExplicit;
            // An explicit value wins over the default. With no explicit value and a default of 30,
            // active is 30 and maps to Days30; an explicit 45 maps to Custom with 45 in the input.
            var active = hasExplicit ? explicitValue : _configuredFallbackDays;
            _choice = MapDaysToChoice(active, out _customDays);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to load chat settings preference; defaulting to Off.");
            // On failure _hasExplicit stays false and _customDays keeps its initial 14, since
            // MapDaysToChoice was not reached.
            _choice = RetentionChoice.Off;
        }
        finally
        {
            _loading = false;
        }

        // LoadProfileAsync catches its own exceptions, so this await only delays completion of
        // initialisation and does not throw for a failed profile load.
        await profileTask;
    }

    private async Task LoadProfileAsync()
    {
        try
        {
            _profile = await Chat.GetMyProfileAsync();
            // A null profile from the client is handled like a failed load: the section shows the
            // warning alert instead of the toggle.
            _isDiscoverable = _profile?.IsDiscoverable ?? false;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to load chat profile for discoverability toggle.");
            _profile = null;
        }
        finally
        {
            _profileLoading = false;
            // Renders as soon as the profile result is in, without waiting for initialisation to
            // finish.
            StateHasChanged();
        }
    }

    private async Task SaveDiscoverabilityAsync()
    {
        // The button exists only when a profile is loaded; this guard also lets the null-forgiving
        // use of _profile below stay sound.
        if (_profile is null) return;
        _savingDiscoverable = true;
        try
        {
            // Sends the current display name unchanged, so only the discoverable flag changes on
            // the server.
            var updated = await Chat.UpdateMyProfileAsync(_profile.DisplayName, _isDiscoverable);
            // When the server returns null, no notification is shown and the local state is left
            // as is, so the Save button stays enabled.
            if (updated is not null)
            {
                _profile = updated;
                _isDiscoverable = updated.IsDiscoverable;
                Notifications.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Discoverability saved",
                    Detail = _isDiscoverable
                        ? "Other users can now find you by your exact username."
                        : "You can no longer be found by username.",
                    Duration = 3500,
                });
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Saving discoverability toggle failed.");
            Notifications.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Couldn't save",
                Detail = ex.Message,
                Duration = 5000,
            });
        }
        finally
        {
            _savingDiscoverable = false;
        }
    }

    /// <summary>
    /// Only Custom needs checking; presets and Off are always valid. Example: Custom with 0 or 4000
    /// days is invalid.
    /// </summary>
    private bool IsValid()
        => _choice != RetentionChoice.Custom || (_customDays > 0 && _customDays <= 3650);

    private async Task SaveAsync()
    {
        if (!IsValid()) return;
        _saving = true;
        try
        {
            // Off maps to null; IsValid has already ruled out a non-positive custom value.
            var days = ChoiceToDays(_choice, _customDays);
            await SettingsStore.SaveMaxMessageAgeDaysAsync(days);
            // Set after the store write succeeds, so a failed write leaves the default alert and
            // the Reset state as they were.
            _hasExplicit = true;

            // If the user moved to a tighter cap (or just clicked Save to
            // confirm the existing one), fire eviction immediately so the
            // change is visible without waiting for the next chat select.
            // Off (null) skips this — eviction would otherwise drop nothing
            // but the cheap read isn't worth the ceremony.
            var evicted = 0;
            if (days is int d && d > 0)
            {
                // An eviction failure is logged separately so the already-saved preference still
                // reports success, just without an evicted count.
                try
                {
                    // Example: d = 7 gives a cutoff seven days before the current UTC time; stored
                    // rows older than that are removed.
                    var cutoff = DateTime.UtcNow - TimeSpan.FromDays(d);
                    evicted = await PersistenceStore.EvictOlderThanAsync(cutoff);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Immediate eviction after settings save failed; cap will still apply on next hydrate.");
                }
            }

            // Example: days 1 with one evicted row gives "Local retention set to 1 day. Evicted 1
            // stale message row."; a count of 0 adds nothing.
            var detail = !days.HasValue
                ? "Local retention turned off — keeping all confirmed messages on this device."
                : $"Local retention set to {days} day{(days.Value == 1 ? string.Empty : "s")}."
                  + (evicted > 0 ? $" Evicted {evicted} stale message row{(evicted == 1 ? string.Empty : "s")}." : string.Empty);

            Notifications.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Success,
                Summary = "Chat settings saved",
                Detail = detail,
                Duration = 4000,
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Saving chat settings failed.");
            Notifications.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Could not save settings",
                Detail = ex.Message,
                Duration = 5000,
            });
        }
        finally
        {
            // Clears the busy state on every path; the event callback re-renders the component
            // when the handler completes.
            _saving = false;
        }
    }

    private async Task ResetAsync()
    {
        _saving = true;
        try
        {
            // Clears the explicit slot rather than saving the default's value, so the browser
            // follows the configured default if it changes later.
            await SettingsStore.ClearAsync();
            _hasExplicit = false;
            // Example: with no configured default the choice becomes Off and the custom input
            // resets to 14. No eviction runs on reset.
            _choice = MapDaysToChoice(_configuredFallbackDays, out _customDays);

            Notifications.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Info,
                Summary = "Reset to default",
                Detail = "This browser will use the deployment default retention.",
                Duration = 3000,
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Resetting chat settings failed.");
            Notifications.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Could not reset",
                Detail = ex.Message,
                Duration = 5000,
            });
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// Maps a stored day count to the closest <see cref="RetentionChoice"/>
    /// preset, falling back to <see cref="RetentionChoice.Custom"/> with
    /// the caller's number preserved. <c>null</c> and non-positive both
    /// land as <see cref="RetentionChoice.Off"/>.
    /// </summary>
    private static RetentionChoice MapDaysToChoice(int? days, out int customDays)
    {
        // The exact cases 7, 30 and 90 must come before the "> 0" case, otherwise those presets
        // would be reported as Custom. A null matches only the default branch.
        switch (days)
        {
            case 7: customDays = 7; return RetentionChoice.Days7;
            case 30: customDays = 30; return RetentionChoice.Days30;
            case 90: customDays = 90; return RetentionChoice.Days90;
            // The null-forgiving operator is sound here because a relational pattern never matches
            // null.
            case > 0: customDays = days!.Value; return RetentionChoice.Custom;
            default: customDays = 14; return RetentionChoice.Off;
        }
    }

    /// <summary>
    /// Inverse of MapDaysToChoice for presets; Custom with a non-positive count and any unnamed
    /// enum value both yield null, the same as Off.
    /// </summary>
    private static int? ChoiceToDays(RetentionChoice choice, int customDays) => choice switch
    {
        RetentionChoice.Off => null,
        RetentionChoice.Days7 => 7,
        RetentionChoice.Days30 => 30,
        RetentionChoice.Days90 => 90,
        RetentionChoice.Custom => customDays > 0 ? customDays : null,
        _ => null,
    };

    /// <summary>
    /// Off is the first member, so an unassigned _choice reads as Off before loading completes.
    /// </summary>
    private enum RetentionChoice
    {
        Off,
        Days7,
        Days30,
        Days90,
        Custom,
    }
}
