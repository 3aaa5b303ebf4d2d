/*
 * Shows an address-book page built as a hand-written Blazor render tree: four Radzen tabs
 * (Contacts, Find, Invite, Blocked) over data fetched through the chat REST client. One contact
 * list, loaded on init and fully reloaded after each successful change, feeds two tabs:
 * non-blocked entries go to Contacts and blocked entries to Blocked, and both read the same
 * loading flag. Find and Invite keep their own busy and result fields; the handlers set these
 * fields and the render methods read them. Every handler is wired through EventCallback.Factory
 * with this component as receiver, so Blazor re-renders after the handler finishes and no explicit
 * StateHasChanged is needed. Failures are logged and shown as toast notifications rather than
 * rethrown.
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
using SelviVia.Core.Dtos;

namespace SelviVia.Client.Pages;

/// <summary>
/// Address-book page: list contacts, search directory by username, generate
/// invite links. Backed by <see cref="ChatRestClient"/>.
/// </summary>
[Authorize]
[Route("/chat/contacts")]
public class Contacts : ComponentBase
{
    /// <summary>
    /// The framework sets these after construction, so the null! initializers only satisfy nullable
    /// analysis; none of them may be used from a constructor.
    /// </summary>
    [Inject] private ILogger<Contacts> Logger { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private DialogService Dialog { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private ChatRestClient Chat { get; set; } = null!;

    /// <summary>
    /// Index into the tab order set by the Tabs fragment (0 Contacts, 1 Find, 2 Invite, 3 Blocked);
    /// only the user's tab clicks change it, through SelectedIndexChanged.
    /// </summary>
    private int _selectedTab;

    // Contacts (loaded on init / after mutations).
    private IReadOnlyList<ContactDto> _contacts = Array.Empty<ContactDto>();
    /// <summary>
    /// Starts true so the first render, which happens while OnInitializedAsync is still awaiting
    /// the fetch, shows spinners instead of the "No contacts yet" empty state.
    /// </summary>
    private bool _loadingContacts = true;

    // Find (username lookup).
    private string _findInput = string.Empty;
    /// <summary>
    /// True while DoFindAsync awaits the lookup; it disables the Find button and hides any earlier
    /// result.
    /// </summary>
    private bool _findBusy;
    /// <summary>
    /// True only after a lookup returned without throwing; together with _findHit it decides
    /// between no result area, the "not found" alert, and a result row.
    /// </summary>
    private bool _findRan;
    /// <summary>
    /// After a completed lookup, null means no match; AddFromLookupAsync replaces it with a copy
    /// marked IsContact after a successful add.
    /// </summary>
    private UserLookupResultDto? _findHit;
    private bool _addBusy;

    // Invite.
    private bool _inviteBusy;
    /// <summary>
    /// Null until the first successful creation; later failures leave the previous invite on
    /// screen, and only a newer successful invite replaces it.
    /// </summary>
    private ContactInviteDto? _invite;

    // ------------------------------------------------------------------
    // Markup.
    // ------------------------------------------------------------------
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers identify each source position for diffing. They must stay literal
        // constants, unique within their block; the loops below reuse the same numbers on every
        // iteration, which is the intended pattern.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Chat — Contacts")));
        builder.CloseComponent();

        // The page content sits in one vertical stack capped at 760px wide; everything below is
        // rendered through its ChildContent fragment.
        builder.OpenComponent<RadzenStack>(4);
        builder.AddComponentParameter(5, "Gap", "1rem");
        builder.AddComponentParameter(6, "class", "rz-p-4");
        builder.AddComponentParameter(7, "Style", "max-width: 760px;");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(page =>
        {
            // The header writes into the same builder as the rest of this fragment, so its
            // sequence numbers (9 to 26) belong to this block.
            RenderHeader(page);

            page.OpenComponent<RadzenText>(28);
            page.AddComponentParameter(29, "TextStyle", TextStyle.Body2);
            page.AddComponentParameter(30, "class", "rz-color-secondary");
            // AddMarkupContent inserts its string as raw markup, not escaped text; every call in
            // this page passes a constant string, while user-supplied values such as names go
            // through AddContent, which encodes them.
            page.AddAttribute(31, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(32,
                "Your address book is local to you — adding someone here doesn't notify them " +
                "and doesn't add you to their list. Username search only finds users who have " +
                "explicitly opted in to discovery via Chat Settings.")));
            page.CloseComponent();

            page.OpenComponent<RadzenTabs>(34);
            // SelectedIndex plus SelectedIndexChanged is the manual form of two-way binding;
            // without the callback the tabs would snap back to _selectedTab on the next render.
            page.AddComponentParameter(35, "SelectedIndex", _selectedTab);
            page.AddComponentParameter(36, "SelectedIndexChanged",
                EventCallback.Factory.Create<int>(this, value => _selectedTab = value));
            page.AddAttribute(37, "Tabs", (RenderFragment)(tabs =>
            {
                // The order of these four calls fixes the tab indexes that _selectedTab refers to;
                // reordering them changes which tab each index opens.
                RenderContactsTab(tabs);
                RenderFindTab(tabs);
                RenderInviteTab(tabs);
                RenderBlockedTab(tabs);
            }));
            page.CloseComponent();
        }));
        builder.CloseComponent();

        // The style block is emitted after the stack and is not scoped, so these class names apply
        // to the whole document for as long as this page is rendered.
        builder.AddMarkupContent(329, StyleSheet);
    }

    private void RenderHeader(RenderTreeBuilder b)
    {
        // Horizontal row with a back button and the page heading, vertically centred.
        b.OpenComponent<RadzenStack>(9);
        b.AddComponentParameter(10, "Orientation", Orientation.Horizontal);
        b.AddComponentParameter(11, "AlignItems", AlignItems.Center);
        b.AddComponentParameter(12, "Gap", "0.5rem");
        b.AddAttribute(13, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<RadzenButton>(14);
            header.AddComponentParameter(15, "Icon", "arrow_back");
            header.AddComponentParameter(16, "Variant", Variant.Text);
            header.AddComponentParameter(17, "Size", ButtonSize.Small);
            header.AddComponentParameter(18, "ButtonStyle", ButtonStyle.Light);
            header.AddComponentParameter(19, "Click",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/chat")));
            header.AddComponentParameter(20, "title", "Back to chat");
            header.CloseComponent();

            header.OpenComponent<RadzenText>(22);
            header.AddComponentParameter(23, "TextStyle", TextStyle.H5);
            header.AddComponentParameter(24, "class", "rz-mb-0");
            header.AddAttribute(25, "ChildContent", (RenderFragment)(text => text.AddContent(26, "Contacts")));
            header.CloseComponent();
        }));
        b.CloseComponent();
    }

    private void RenderContactsTab(RenderTreeBuilder b)
    {
        b.OpenComponent<RadzenTabsItem>(38);
        b.AddComponentParameter(39, "Text", "Contacts");
        b.AddComponentParameter(40, "Icon", "people");
        b.AddAttribute(41, "ChildContent", (RenderFragment)(tab =>
        {
            // While contacts load, only a spinner row is drawn, and the early return skips both
            // the empty state and the list.
            if (_loadingContacts)
            {
                tab.OpenComponent<RadzenStack>(42);
                tab.AddComponentParameter(43, "Orientation", Orientation.Horizontal);
                tab.AddComponentParameter(44, "Gap", "0.75rem");
                tab.AddComponentParameter(45, "AlignItems", AlignItems.Center);
                tab.AddComponentParameter(46, "class", "rz-p-3");
                tab.AddAttribute(47, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<RadzenProgressBarCircular>(48);
                    row.AddComponentParameter(49, "ShowValue", false);
                    row.AddComponentParameter(50, "Mode", ProgressBarMode.Indeterminate);
                    row.AddComponentParameter(51, "Size", ProgressBarCircularSize.Small);
                    row.CloseComponent();

                    row.OpenComponent<RadzenText>(53);
                    row.AddComponentParameter(54, "TextStyle", TextStyle.Body2);
                    row.AddAttribute(55, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(56, "Loading contacts…")));
                    row.CloseComponent();
                }));
                tab.CloseComponent();
                return;
            }

            // Only non-blocked contacts count here: a list that holds nothing but blocked entries
            // still shows "No contacts yet", while the Blocked tab lists them.
            if (!_contacts.Any(x => !x.IsBlocked))
            {
                tab.OpenElement(57, "div");
                tab.AddAttribute(58, "class", "contacts-empty");

                tab.OpenComponent<RadzenIcon>(59);
                tab.AddComponentParameter(60, "Icon", "people_outline");
                tab.CloseComponent();

                tab.OpenComponent<RadzenText>(62);
                tab.AddComponentParameter(63, "TextStyle", TextStyle.Body1);
                tab.AddAttribute(64, "ChildContent", (RenderFragment)(text => text.AddContent(65, "No contacts yet")));
                tab.CloseComponent();

                tab.OpenComponent<RadzenText>(67);
                tab.AddComponentParameter(68, "TextStyle", TextStyle.Body2);
                tab.AddComponentParameter(69, "class", "rz-color-secondary");
                tab.AddAttribute(70, "ChildContent", (RenderFragment)(text =>
                {
                    // The three fragments use separate sequence numbers, so they render as
                    // adjacent markup pieces that read as one sentence.
                    text.AddMarkupContent(71, "Use the ");
                    text.AddMarkupContent(72, "<strong>Find</strong> tab to add someone by username, or share an invite link from the ");
                    text.AddMarkupContent(73, "<strong>Invite</strong> tab.");
                }));
                tab.CloseComponent();

                tab.CloseElement();
                return;
            }

            tab.OpenElement(74, "div");
            tab.AddAttribute(75, "class", "contact-list");
            // Each iteration's contact variable is a fresh binding, so every button lambda below
            // captures its own row's contact, not the last one.
            foreach (var contact in _contacts.Where(x => !x.IsBlocked))
            {
                tab.OpenElement(76, "div");
                tab.AddAttribute(77, "class", "contact-row");

                tab.OpenElement(78, "div");
                tab.AddAttribute(79, "class", "contact-avatar");
                // The tooltip shows the contact's user id, since the avatar itself shows only one
                // character.
                tab.AddAttribute(80, "title", contact.ContactUserId);
                tab.AddContent(81, InitialFor(contact));
                tab.CloseElement();

                tab.OpenElement(83, "div");
                tab.AddAttribute(84, "class", "contact-meta");
                tab.OpenElement(85, "span");
                tab.AddAttribute(86, "class", "contact-name");
                // The ?? fallback catches only null; an empty DisplayName renders an empty name,
                // while InitialFor still turns it into "?".
                tab.AddContent(87, contact.DisplayName ?? "Unnamed");
                tab.CloseElement();
                tab.OpenElement(89, "span");
                tab.AddAttribute(90, "class", "contact-sub");
                tab.AddContent(91, "added ");
                // Converted to local time and formatted with the current culture's short-date
                // pattern "d", so the text differs between locales.
                tab.AddContent(92, contact.AddedAt.ToLocalTime().ToString("d"));
                tab.CloseElement();
                tab.CloseElement();

                tab.OpenElement(95, "div");
                tab.AddAttribute(96, "class", "contact-actions");

                tab.OpenComponent<RadzenButton>(97);
                tab.AddComponentParameter(98, "Icon", "chat");
                tab.AddComponentParameter(99, "Size", ButtonSize.Small);
                tab.AddComponentParameter(100, "ButtonStyle", ButtonStyle.Primary);
                tab.AddComponentParameter(101, "Variant", Variant.Flat);
                tab.AddComponentParameter(102, "title", "Start chat");
                tab.AddComponentParameter(103, "Click",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => StartChatAsync(contact)));
                tab.CloseComponent();

                tab.OpenComponent<RadzenButton>(105);
                tab.AddComponentParameter(106, "Icon", "block");
                tab.AddComponentParameter(107, "Size", ButtonSize.Small);
                tab.AddComponentParameter(108, "ButtonStyle", ButtonStyle.Light);
                tab.AddComponentParameter(109, "Variant", Variant.Text);
                tab.AddComponentParameter(110, "title", "Block");
                tab.AddComponentParameter(111, "Click",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => BlockAsync(contact)));
                tab.CloseComponent();

                tab.OpenComponent<RadzenButton>(113);
                tab.AddComponentParameter(114, "Icon", "person_remove");
                tab.AddComponentParameter(115, "Size", ButtonSize.Small);
                tab.AddComponentParameter(116, "ButtonStyle", ButtonStyle.Danger);
                tab.AddComponentParameter(117, "Variant", Variant.Text);
                tab.AddComponentParameter(118, "title", "Remove");
                tab.AddComponentParameter(119, "Click",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(contact)));
                tab.CloseComponent();

                tab.CloseElement();
                tab.CloseElement();
            }
            tab.CloseElement();
        }));
        b.CloseComponent();
    }

    private void RenderFindTab(RenderTreeBuilder b)
    {
        b.OpenComponent<RadzenTabsItem>(121);
        b.AddComponentParameter(122, "Text", "Find");
        b.AddComponentParameter(123, "Icon", "search");
        b.AddAttribute(124, "ChildContent", (RenderFragment)(tab =>
        {
            tab.OpenComponent<RadzenStack>(125);
            tab.AddComponentParameter(126, "Gap", "0.75rem");
            tab.AddComponentParameter(127, "class", "rz-p-3");
            tab.AddAttribute(128, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenComponent<RadzenText>(129);
                body.AddComponentParameter(130, "TextStyle", TextStyle.Body2);
                body.AddComponentParameter(131, "class", "rz-color-secondary");
                body.AddAttribute(132, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(133,
                    "Enter the exact username of someone who has enabled discoverability. " +
                    "Substring search is intentionally not supported — that prevents people " +
                    "from being scraped out of the system.")));
                body.CloseComponent();

                body.OpenComponent<RadzenStack>(135);
                body.AddComponentParameter(136, "Orientation", Orientation.Horizontal);
                body.AddComponentParameter(137, "Gap", "0.5rem");
                body.AddAttribute(138, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<RadzenTextBox>(139);
                    row.AddComponentParameter(140, "Placeholder", "Username");
                    // The L suffix passes a long. Parameters set through the builder are not
                    // converted, so the value's type must match the parameter's declared type or
                    // setting it fails at render time.
                    row.AddComponentParameter(141, "MaxLength", 120L);
                    row.AddComponentParameter(142, "Style", "flex:1;");
                    // Pressing Enter in the box runs the same lookup as the button, through
                    // OnFindKeyDown.
                    row.AddComponentParameter(143, "onkeydown",
                        EventCallback.Factory.Create<KeyboardEventArgs>(this, OnFindKeyDown));
                    // Value, ValueChanged and ValueExpression together are what @bind-Value
                    // expands to; the expression tells the component which field it is bound to.
                    row.AddComponentParameter(144, "Value", _findInput);
                    row.AddComponentParameter(145, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => _findInput = value));
                    row.AddComponentParameter(146, "ValueExpression", (Expression<Func<string>>)(() => _findInput));
                    row.CloseComponent();

                    row.OpenComponent<RadzenButton>(148);
                    row.AddComponentParameter(149, "Icon", "search");
                    row.AddComponentParameter(150, "Text", "Find");
                    row.AddComponentParameter(151, "ButtonStyle", ButtonStyle.Primary);
                    // These conditions match the guard at the top of DoFindAsync, so the button
                    // and the Enter key refuse the same cases.
                    row.AddComponentParameter(152, "Disabled", _findBusy || string.IsNullOrWhiteSpace(_findInput));
                    row.AddComponentParameter(153, "IsBusy", _findBusy);
                    row.AddComponentParameter(154, "Click",
                        EventCallback.Factory.Create<MouseEventArgs>(this, DoFindAsync));
                    row.CloseComponent();
                }));
                body.CloseComponent();

                // Nothing below the search row appears before the first completed lookup or during
                // one. After a lookup that threw, _findRan stays false, so only the error toast
                // reports it.
                if (!_findRan || _findBusy)
                {
                    return;
                }

                // A successful lookup that returned null means no discoverable user matched.
                if (_findHit is null)
                {
                    body.OpenComponent<RadzenAlert>(155);
                    body.AddComponentParameter(156, "AlertStyle", AlertStyle.Info);
                    body.AddComponentParameter(157, "ShowIcon", true);
                    body.AddComponentParameter(158, "AllowClose", false);
                    body.AddAttribute(159, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(160,
                        "No discoverable user found by that exact username.")));
                    body.CloseComponent();
                    return;
                }

                // Copied to a local so the Add button's lambda keeps the hit object that was
                // rendered.
                var hit = _findHit;
                body.OpenElement(161, "div");
                body.AddAttribute(162, "class", "contact-row");

                body.OpenElement(163, "div");
                body.AddAttribute(164, "class", "contact-avatar");
                // The first character of the display name, or of the username when the display
                // name is null. Unlike InitialFor it is neither trimmed nor uppercased here (the
                // CSS uppercases it on screen), and an empty string yields the default char '\0'
                // instead of "?".
                body.AddContent(165, (hit.DisplayName ?? hit.Username).FirstOrDefault());
                body.CloseElement();

                body.OpenElement(167, "div");
                body.AddAttribute(168, "class", "contact-meta");
                body.OpenElement(169, "span");
                body.AddAttribute(170, "class", "contact-name");
                body.AddContent(171, hit.DisplayName ?? hit.Username);
                body.CloseElement();
                body.OpenElement(173, "span");
                body.AddAttribute(174, "class", "contact-sub");
                body.AddContent(175, "@");
                body.AddContent(176, hit.Username);
                body.CloseElement();
                body.CloseElement();

                body.OpenElement(178, "div");
                body.AddAttribute(179, "class", "contact-actions");
                // IsContact comes from the lookup result. After a successful add,
                // AddFromLookupAsync sets it on _findHit, so this branch switches to the disabled
                // "Already added" button without a new lookup.
                if (hit.IsContact)
                {
                    body.OpenComponent<RadzenButton>(180);
                    body.AddComponentParameter(181, "Text", "Already added");
                    body.AddComponentParameter(182, "Disabled", true);
                    body.AddComponentParameter(183, "Size", ButtonSize.Small);
                    body.AddComponentParameter(184, "Variant", Variant.Outlined);
                    body.AddComponentParameter(185, "ButtonStyle", ButtonStyle.Light);
                    body.CloseComponent();
                }
                else
                {
                    body.OpenComponent<RadzenButton>(186);
                    body.AddComponentParameter(187, "Icon", "person_add");
                    body.AddComponentParameter(188, "Text", "Add");
                    body.AddComponentParameter(189, "ButtonStyle", ButtonStyle.Primary);
                    body.AddComponentParameter(190, "Size", ButtonSize.Small);
                    // Reflects _addBusy, which stays true for the whole of AddFromLookupAsync,
                    // including the contact reload.
                    body.AddComponentParameter(191, "IsBusy", _addBusy);
                    body.AddComponentParameter(192, "Click",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => AddFromLookupAsync(hit)));
                    body.CloseComponent();
                }
                body.CloseElement();
                body.CloseElement();
            }));
            tab.CloseComponent();
        }));
        b.CloseComponent();
    }

    private void RenderInviteTab(RenderTreeBuilder b)
    {
        b.OpenComponent<RadzenTabsItem>(194);
        b.AddComponentParameter(195, "Text", "Invite");
        b.AddComponentParameter(196, "Icon", "link");
        b.AddAttribute(197, "ChildContent", (RenderFragment)(tab =>
        {
            tab.OpenComponent<RadzenStack>(198);
            tab.AddComponentParameter(199, "Gap", "0.75rem");
            tab.AddComponentParameter(200, "class", "rz-p-3");
            tab.AddAttribute(201, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenComponent<RadzenText>(202);
                body.AddComponentParameter(203, "TextStyle", TextStyle.Body2);
                body.AddComponentParameter(204, "class", "rz-color-secondary");
                body.AddAttribute(205, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(206,
                    "Generate a one-time invite link to send anyone you want to chat with. " +
                    "They open it (signed in to chat themselves), accept, and you both end up " +
                    "in each other's address books — no usernames exchanged required.")));
                body.CloseComponent();

                // Without an invite only the create button is shown, and the early return skips
                // the link card.
                if (_invite is null)
                {
                    body.OpenComponent<RadzenButton>(207);
                    body.AddComponentParameter(208, "Text", "Create invite link");
                    body.AddComponentParameter(209, "Icon", "add_link");
                    body.AddComponentParameter(210, "ButtonStyle", ButtonStyle.Primary);
                    body.AddComponentParameter(211, "IsBusy", _inviteBusy);
                    body.AddComponentParameter(212, "Click",
                        EventCallback.Factory.Create<MouseEventArgs>(this, CreateInviteAsync));
                    body.CloseComponent();
                    return;
                }

                // Copied to a local so the copy buttons' lambdas keep the invite that was
                // rendered.
                var inv = _invite;
                body.OpenComponent<RadzenCard>(213);
                body.AddAttribute(214, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<RadzenStack>(215);
                    card.AddComponentParameter(216, "Gap", "0.5rem");
                    card.AddAttribute(217, "ChildContent", (RenderFragment)(stack =>
                    {
                        stack.OpenComponent<RadzenText>(218);
                        stack.AddComponentParameter(219, "TextStyle", TextStyle.Subtitle2);
                        stack.AddAttribute(220, "ChildContent", (RenderFragment)(text => text.AddContent(221, "Your invite link (web)")));
                        stack.CloseComponent();

                        stack.OpenComponent<RadzenStack>(223);
                        stack.AddComponentParameter(224, "Orientation", Orientation.Horizontal);
                        stack.AddComponentParameter(225, "Gap", "0.5rem");
                        stack.AddComponentParameter(226, "AlignItems", AlignItems.Center);
                        stack.AddAttribute(227, "ChildContent", (RenderFragment)(row =>
                        {
                            row.OpenComponent<RadzenTextBox>(228);
                            // The web link is rebuilt from the current base URI on every render,
                            // and again when the copy button is clicked.
                            row.AddComponentParameter(229, "Value", WebInviteUrl(inv));
                            row.AddComponentParameter(230, "ReadOnly", true);
                            row.AddComponentParameter(231, "Style", "flex:1;font-family:monospace;font-size:0.8125rem;");
                            row.CloseComponent();

                            row.OpenComponent<RadzenButton>(233);
                            row.AddComponentParameter(234, "Icon", "content_copy");
                            row.AddComponentParameter(235, "Size", ButtonSize.Small);
                            row.AddComponentParameter(236, "ButtonStyle", ButtonStyle.Light);
                            row.AddComponentParameter(237, "title", "Copy link");
                            row.AddComponentParameter(238, "Click",
                                EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyAsync(WebInviteUrl(inv))));
                            row.CloseComponent();
                        }));
                        stack.CloseComponent();

                        stack.OpenComponent<RadzenText>(240);
                        stack.AddComponentParameter(241, "TextStyle", TextStyle.Subtitle2);
                        stack.AddComponentParameter(242, "class", "rz-mt-2");
                        stack.AddAttribute(243, "ChildContent", (RenderFragment)(text => text.AddContent(244, "App deep link")));
                        stack.CloseComponent();

                        stack.OpenComponent<RadzenStack>(246);
                        stack.AddComponentParameter(247, "Orientation", Orientation.Horizontal);
                        stack.AddComponentParameter(248, "Gap", "0.5rem");
                        stack.AddComponentParameter(249, "AlignItems", AlignItems.Center);
                        stack.AddAttribute(250, "ChildContent", (RenderFragment)(row =>
                        {
                            row.OpenComponent<RadzenTextBox>(251);
                            // The deep link is shown and copied exactly as the server returned it,
                            // with no escaping or rebuilding.
                            row.AddComponentParameter(252, "Value", inv.DeepLink);
                            row.AddComponentParameter(253, "ReadOnly", true);
                            row.AddComponentParameter(254, "Style", "flex:1;font-family:monospace;font-size:0.8125rem;");
                            row.CloseComponent();

                            row.OpenComponent<RadzenButton>(256);
                            row.AddComponentParameter(257, "Icon", "content_copy");
                            row.AddComponentParameter(258, "Size", ButtonSize.Small);
                            row.AddComponentParameter(259, "ButtonStyle", ButtonStyle.Light);
                            row.AddComponentParameter(260, "title", "Copy deep link");
                            row.AddComponentParameter(261, "Click",
                                EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyAsync(inv.DeepLink)));
                            row.CloseComponent();
                        }));
                        stack.CloseComponent();

                        stack.OpenComponent<RadzenText>(263);
                        stack.AddComponentParameter(264, "TextStyle", TextStyle.Caption);
                        stack.AddComponentParameter(265, "class", "rz-color-secondary");
                        stack.AddAttribute(266, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddMarkupContent(267, "Expires ");
                            // Local time in the current culture's general short pattern "g", date
                            // plus short time.
                            text.AddContent(268, inv.ExpiresAt.ToLocalTime().ToString("g"));
                            text.AddMarkupContent(269,
                                ". One-time use; once accepted, the link stops working. Send the web link to anyone using " +
                                "chat in a browser; the deep link opens the SelviVia app instead.");
                        }));
                        stack.CloseComponent();

                        stack.OpenComponent<RadzenButton>(271);
                        stack.AddComponentParameter(272, "Text", "Generate another");
                        stack.AddComponentParameter(273, "Icon", "refresh");
                        stack.AddComponentParameter(274, "ButtonStyle", ButtonStyle.Light);
                        stack.AddComponentParameter(275, "Variant", Variant.Outlined);
                        stack.AddComponentParameter(276, "Size", ButtonSize.Small);
                        stack.AddComponentParameter(277, "IsBusy", _inviteBusy);
                        // Uses the same handler as the first creation. On success the new invite
                        // replaces the shown one; on failure the old card stays.
                        stack.AddComponentParameter(278, "Click",
                            EventCallback.Factory.Create<MouseEventArgs>(this, CreateInviteAsync));
                        stack.CloseComponent();
                    }));
                    card.CloseComponent();
                }));
                body.CloseComponent();
            }));
            tab.CloseComponent();
        }));
        b.CloseComponent();
    }

    private void RenderBlockedTab(RenderTreeBuilder b)
    {
        b.OpenComponent<RadzenTabsItem>(280);
        b.AddComponentParameter(281, "Text", "Blocked");
        b.AddComponentParameter(282, "Icon", "block");
        b.AddAttribute(283, "ChildContent", (RenderFragment)(tab =>
        {
            // Blocked entries come from the same list, so this tab waits on the same loading flag,
            // showing a spinner without a label.
            if (_loadingContacts)
            {
                tab.OpenComponent<RadzenStack>(284);
                tab.AddComponentParameter(285, "Orientation", Orientation.Horizontal);
                tab.AddComponentParameter(286, "Gap", "0.75rem");
                tab.AddComponentParameter(287, "AlignItems", AlignItems.Center);
                tab.AddComponentParameter(288, "class", "rz-p-3");
                tab.AddAttribute(289, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<RadzenProgressBarCircular>(290);
                    row.AddComponentParameter(291, "ShowValue", false);
                    row.AddComponentParameter(292, "Mode", ProgressBarMode.Indeterminate);
                    row.AddComponentParameter(293, "Size", ProgressBarCircularSize.Small);
                    row.CloseComponent();
                }));
                tab.CloseComponent();
                return;
            }

            // Materialized once so the empty check and the loop don't each run the filter over
            // _contacts.
            var blocked = _contacts.Where(x => x.IsBlocked).ToList();
            if (blocked.Count == 0)
            {
                tab.OpenElement(294, "div");
                tab.AddAttribute(295, "class", "contacts-empty");

                tab.OpenComponent<RadzenIcon>(296);
                tab.AddComponentParameter(297, "Icon", "block");
                tab.CloseComponent();

                tab.OpenComponent<RadzenText>(299);
                tab.AddComponentParameter(300, "TextStyle", TextStyle.Body2);
                tab.AddComponentParameter(301, "class", "rz-color-secondary");
                tab.AddAttribute(302, "ChildContent", (RenderFragment)(text => text.AddContent(303, "No blocked contacts.")));
                tab.CloseComponent();

                tab.CloseElement();
                return;
            }

            tab.OpenElement(304, "div");
            tab.AddAttribute(305, "class", "contact-list");
            foreach (var contact in blocked)
            {
                tab.OpenElement(306, "div");
                // The extra "blocked" class dims the row to 0.7 opacity, and "muted" below greys
                // the avatar, both defined in StyleSheet.
                tab.AddAttribute(307, "class", "contact-row blocked");

                tab.OpenElement(308, "div");
                tab.AddAttribute(309, "class", "contact-avatar muted");
                tab.AddContent(310, InitialFor(contact));
                tab.CloseElement();

                tab.OpenElement(312, "div");
                tab.AddAttribute(313, "class", "contact-meta");
                tab.OpenElement(314, "span");
                tab.AddAttribute(315, "class", "contact-name");
                tab.AddContent(316, contact.DisplayName ?? "Unnamed");
                tab.CloseElement();
                // Constant markup, so the raw-markup call adds no user text.
                tab.AddMarkupContent(318, "<span class=\"contact-sub\">blocked</span>");
                tab.CloseElement();

                tab.OpenElement(320, "div");
                tab.AddAttribute(321, "class", "contact-actions");
                tab.OpenComponent<RadzenButton>(322);
                tab.AddComponentParameter(323, "Text", "Unblock");
                tab.AddComponentParameter(324, "Size", ButtonSize.Small);
                tab.AddComponentParameter(325, "ButtonStyle", ButtonStyle.Warning);
                tab.AddComponentParameter(326, "Variant", Variant.Flat);
                tab.AddComponentParameter(327, "Click",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => UnblockAsync(contact)));
                tab.CloseComponent();
                tab.CloseElement();

                tab.CloseElement();
            }
            tab.CloseElement();
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// A raw string literal: the indentation before the closing quotes is removed from every line,
    /// and braces need no escaping because the literal is not interpolated.
    /// </summary>
    private const string StyleSheet = """
        <style>
            .contact-list {
                display: flex;
                flex-direction: column;
                gap: 0.25rem;
                padding: 0.5rem;
            }

            .contact-row {
                display: flex;
                align-items: center;
                gap: 0.75rem;
                padding: 0.625rem 0.75rem;
                border-radius: 8px;
                border: 1px solid var(--ss-border-subtle, rgba(255, 255, 255, 0.05));
                background: var(--ss-bg-surface, rgba(255, 255, 255, 0.03));
                transition: background-color 120ms ease, border-color 120ms ease;
            }

            .contact-row:hover {
                background: var(--ss-bg-elevated, rgba(255, 255, 255, 0.06));
            }

            .contact-row.blocked {
                opacity: 0.7;
            }

            .contact-avatar {
                flex: 0 0 auto;
                display: flex;
                align-items: center;
                justify-content: center;
                width: 2.5rem;
                height: 2.5rem;
                border-radius: 50%;
                background: var(--ss-accent-500, #00BBFF);
                color: #001218;
                font-weight: 700;
                text-transform: uppercase;
            }

            .contact-avatar.muted {
                background: var(--ss-bg-elevated, rgba(255, 255, 255, 0.06));
                color: var(--ss-text-secondary, rgba(255, 255, 255, 0.7));
            }

            .contact-meta {
                flex: 1 1 auto;
                min-width: 0;
                display: flex;
                flex-direction: column;
                gap: 0.125rem;
            }

            .contact-name {
                font-weight: 600;
                color: var(--ss-text-primary, #fff);
                white-space: nowrap;
                overflow: hidden;
                text-overflow: ellipsis;
            }

            .contact-sub {
                font-size: 0.75rem;
                color: var(--ss-text-muted, rgba(255, 255, 255, 0.5));
            }

            .contact-actions {
                display: flex;
                gap: 0.25rem;
                flex-shrink: 0;
            }

            .contacts-empty {
                display: flex;
                flex-direction: column;
                align-items: center;
                justify-content: center;
                gap: 0.5rem;
                padding: 2rem 1rem;
                text-align: center;
                color: var(--ss-text-secondary, rgba(255, 255, 255, 0.7));
            }
        </style>
        """;

    /// <summary>
    /// Blazor renders once when this await first yields, showing the spinners, and again when the
    /// task completes, showing the list.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadContactsAsync();
    }

    /// <summary>
    /// Shared by initial load and every successful mutation; it replaces the whole list rather than
    /// patching single rows.
    /// </summary>
    private async Task LoadContactsAsync()
    {
        // Set first so any render that happens during the fetch shows spinners rather than a stale
        // list.
        _loadingContacts = true;
        try
        {
            var list = await Chat.ListContactsAsync();
            // Copied into a list held in the field. If the call throws, the previous list stays:
            // empty on first load, which shows the empty states; after a mutation, the earlier
            // rows.
            _contacts = list.ToList();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to load contacts.");
            // Errors are swallowed here after notifying, so callers such as BlockAsync go on and
            // show their own success toast even when the reload failed.
            Notifications.Notify(NotificationSeverity.Error, "Couldn't load contacts", ex.Message, duration: 5000);
        }
        finally
        {
            // Cleared in finally so a failed fetch can't leave the tabs stuck on spinners.
            _loadingContacts = false;
        }
    }

    /// <summary>
    /// One uppercase character for the avatar, taken after trimming: " alice" gives "A". A null,
    /// empty or whitespace-only name gives "?".
    /// </summary>
    private static string InitialFor(ContactDto c)
    {
        var name = c.DisplayName;
        // ToUpperInvariant keeps the result the same under every UI culture; for example, a
        // Turkish culture would map "i" to a dotted capital.
        return string.IsNullOrWhiteSpace(name) ? "?" : char.ToUpperInvariant(name.Trim()[0]).ToString();
    }

    // ------------------------------------------------------------------
    // Start chat — navigate to /chat with the peer pre-selected.
    // ------------------------------------------------------------------
    private Task StartChatAsync(ContactDto contact)
    {
        // A null device id or Guid.Empty both count as "never signed in to chat"; only a non-empty
        // id can be used as the peer.
        if (contact.PrimaryDeviceId is not { } deviceId || deviceId == Guid.Empty)
        {
            Notifications.Notify(NotificationSeverity.Info,
                "No chat device yet",
                $"{contact.DisplayName ?? "This contact"} hasn't signed in to chat from any device yet. Once they do, you'll be able to start a conversation.",
                duration: 5000);
            return Task.CompletedTask;
        }

        // An empty label is still sent, giving "&label=" with no value, so the query always has
        // all three keys.
        var label = contact.DisplayName ?? string.Empty;
        // Both ids use the "D" format (32 hex digits with hyphens). The label is escaped, so a
        // name like "Ann & Bo" becomes "Ann%20%26%20Bo" and its "&" can't start a new query key.
        Nav.NavigateTo(
            $"/chat?peer={deviceId:D}" +
            $"&user={contact.ContactUserId:D}" +
            $"&label={Uri.EscapeDataString(label)}");
        // The method is synchronous; returning a completed Task only matches the shape of the
        // other click handlers.
        return Task.CompletedTask;
    }

    // ------------------------------------------------------------------
    // Block / unblock / remove.
    // ------------------------------------------------------------------
    private async Task BlockAsync(ContactDto contact)
    {
        // Confirm yields a nullable bool; closing the dialog without choosing gives null, which
        // the check below treats the same as Cancel.
        var ok = await Dialog.Confirm(
            $"Block {contact.DisplayName ?? "this contact"}? Their messages will be ignored on inbound. You can unblock later from the Blocked tab.",
            "Block contact?",
            new ConfirmOptions
            {
                OkButtonText = "Block",
                CancelButtonText = "Cancel",
            });
        if (ok != true) return;

        try
        {
            // Sends the contact entry's Id, not ContactUserId; the unblock and remove calls use
            // the same id.
            var success = await Chat.BlockContactAsync(contact.Id);
            if (success)
            {
                // Reload comes before the toast. If the call returns false, there is no reload and
                // the row stays as it was.
                await LoadContactsAsync();
                Notifications.Notify(NotificationSeverity.Info, "Blocked", duration: 2500);
            }
            else
            {
                Notifications.Notify(NotificationSeverity.Warning, "Block failed", "Server rejected the request.", duration: 4000);
            }
        }
        catch (Exception ex)
        {
            // {Id} is a structured-logging placeholder filled from the argument in order, not
            // string interpolation.
            Logger.LogError(ex, "Block failed for contact {Id}", contact.Id);
            Notifications.Notify(NotificationSeverity.Error, "Block failed", ex.Message, duration: 5000);
        }
    }

    /// <summary>
    /// No confirmation step; a click on Unblock calls the server immediately.
    /// </summary>
    private async Task UnblockAsync(ContactDto contact)
    {
        try
        {
            var success = await Chat.UnblockContactAsync(contact.Id);
            // As with block: a reload on success, a warning on false.
            if (success)
            {
                await LoadContactsAsync();
                Notifications.Notify(NotificationSeverity.Info, "Unblocked", duration: 2500);
            }
            else
            {
                Notifications.Notify(NotificationSeverity.Warning, "Unblock failed", "Server rejected the request.", duration: 4000);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Unblock failed for contact {Id}", contact.Id);
            Notifications.Notify(NotificationSeverity.Error, "Unblock failed", ex.Message, duration: 5000);
        }
    }

    private async Task RemoveAsync(ContactDto contact)
    {
        var ok = await Dialog.Confirm(
            $"Remove {contact.DisplayName ?? "this contact"} from your address book? Your conversation history is unaffected — only the directory entry is dropped.",
            "Remove contact?",
            new ConfirmOptions
            {
                OkButtonText = "Remove",
                CancelButtonText = "Cancel",
            });
        // As in BlockAsync, both null (dialog dismissed) and false cancel before any server call.
        if (ok != true) return;

        try
        {
            var success = await Chat.RemoveContactAsync(contact.Id);
            // The same as with unblock: on false the row stays, as no reload happens, and a warning
            // is shown.
            if (success)
            {
                await LoadContactsAsync();
                Notifications.Notify(NotificationSeverity.Info, "Contact removed", duration: 2500);
            }
            else
            {
                Notifications.Notify(NotificationSeverity.Warning, "Remove failed", "Server rejected the request.", duration: 4000);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Remove failed for contact {Id}", contact.Id);
            Notifications.Notify(NotificationSeverity.Error, "Remove failed", ex.Message, duration: 5000);
        }
    }

    // ------------------------------------------------------------------
    // Find by username.
    // ------------------------------------------------------------------
    private Task OnFindKeyDown(KeyboardEventArgs e)
    {
        // Compares the DOM key name; any other key, including modified Enter combinations that
        // still report "Enter", is handled by this check alone.
        if (e.Key == "Enter")
        {
            return DoFindAsync();
        }

        return Task.CompletedTask;
    }

    private async Task DoFindAsync()
    {
        // A lookup still running is not overlapped by a second Enter.
        if (string.IsNullOrWhiteSpace(_findInput) || _findBusy)
        {
            return;
        }

        // The three fields are reset before the await so any render during the lookup hides the
        // old result instead of showing it next to a new query.
        _findBusy = true;
        _findRan = false;
        _findHit = null;

        try
        {
            // Only the trimmed text is sent: "  bob " is looked up as "bob"; the error log below
            // records the untrimmed input.
            _findHit = await Chat.LookupUsernameAsync(_findInput.Trim());
            // Reached only when the call returned without throwing, so a thrown lookup leaves
            // _findRan false and _findHit null.
            _findRan = true;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Username lookup failed for {Query}", _findInput);
            Notifications.Notify(NotificationSeverity.Error, "Lookup failed", ex.Message, duration: 5000);
        }
        finally
        {
            // Cleared in finally so the Find button becomes usable again after either outcome.
            _findBusy = false;
        }
    }

    private async Task AddFromLookupAsync(UserLookupResultDto hit)
    {
        // Set before the call and cleared in finally, so the Add button shows busy through both
        // the add and the following reload.
        _addBusy = true;
        try
        {
            var added = await Chat.AddContactAsync(hit.UserId);
            // A null result means the server refused; there is no reload and the hit keeps its Add
            // button.
            if (added is null)
            {
                Notifications.Notify(NotificationSeverity.Warning, "Couldn't add", "Server rejected the request.", duration: 4000);
                return;
            }

            // Reload first so the Contacts tab already holds the new entry when the toast appears.
            await LoadContactsAsync();

            // Reflect the new state in the just-found hit so the button
            // changes to "Already added" without needing a re-lookup.
            _findHit = hit with { IsContact = true };

            Notifications.Notify(
                NotificationSeverity.Success,
                "Contact added",
                $"{hit.DisplayName ?? hit.Username} is now in your address book.",
                duration: 3000);
        }
        catch (Exception ex)
        {
            // The user id is logged rather than the username, through the structured {UserId}
            // placeholder.
            Logger.LogError(ex, "Add from lookup failed for {UserId}", hit.UserId);
            Notifications.Notify(NotificationSeverity.Error, "Add failed", ex.Message, duration: 5000);
        }
        finally
        {
            _addBusy = false;
        }
    }

    // ------------------------------------------------------------------
    // Invite.
    // ------------------------------------------------------------------
    private async Task CreateInviteAsync()
    {
        // Drives IsBusy on both the create and "Generate another" buttons, since only one of them
        // is rendered at a time.
        _inviteBusy = true;
        try
        {
            var invite = await Chat.CreateInviteAsync();
            // A null invite leaves _invite unchanged, so an earlier link stays visible.
            if (invite is null)
            {
                Notifications.Notify(NotificationSeverity.Warning, "Could not create invite", "Server didn't return a link.", duration: 4000);
                return;
            }

            // Setting the field switches the Invite tab from the create button to the link card on
            // the next render.
            _invite = invite;
            Notifications.Notify(NotificationSeverity.Success, "Invite link created", "Share it with the person you want to add.", duration: 2500);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Create invite failed");
            Notifications.Notify(NotificationSeverity.Error, "Create invite failed", ex.Message, duration: 5000);
        }
        finally
        {
            _inviteBusy = false;
        }
    }

    private async Task CopyAsync(string text)
    {
        try
        {
            // Calls the browser Clipboard API through JS interop and awaits its promise; a
            // rejection, such as denied permission or a non-secure page, arrives as an exception
            // caught below.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            Notifications.Notify(NotificationSeverity.Info, "Copied", duration: 1500);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Clipboard copy failed");
            // A warning, not an error: the links stay visible in the read-only text boxes, so the
            // user can still copy them by hand.
            Notifications.Notify(NotificationSeverity.Warning, "Couldn't copy", "Your browser refused clipboard access — select the text manually.", duration: 5000);
        }
    }

    /// <summary>
    /// Web URL to the invite page for this token.
    /// Built from the current Nav.BaseUri authority (scheme + host + port) so the
    /// share URL matches whichever instance is currently serving us.
    /// </summary>
    private string WebInviteUrl(ContactInviteDto inv)
    {
        // GetLeftPart(Authority) keeps only scheme, host and port, so any path in BaseUri (for
        // example an app mounted under /app/) is dropped from the link. The token is escaped, so
        // "a+b/c" becomes "a%2Bb%2Fc" and can't add path segments.
        var baseUri = new Uri(Nav.BaseUri);
        var origin = baseUri.GetLeftPart(UriPartial.Authority);
        return $"{origin}/chat/invite/{Uri.EscapeDataString(inv.Token)}";
    }
}
