using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using SelviVia.Client.Services;

namespace SelviVia.Client.Components;

/// <summary>
/// The /chat sidebar: every direct conversation and group, most recent first. A click selects the
/// entry; the list re-renders whenever the chat state changes.
/// </summary>
public class ConversationList : ComponentBase, IDisposable
{
    [Inject] private ChatStateService State { get; set; } = default!;

    protected override void OnInitialized() => State.OnChanged += HandleChanged;

    public void Dispose() => State.OnChanged -= HandleChanged;

    // OnChanged can be raised from hub callbacks outside the renderer's sync context.
    private void HandleChanged() => _ = InvokeAsync(StateHasChanged);

    private Task OpenAsync(ConversationListItem item) => item.Kind == ConversationKind.Group
        ? State.SelectGroupAsync(item.Id)
        : State.SelectAsync(item.Id);

    private bool IsSelected(ConversationListItem item) => item.Kind == ConversationKind.Group
        ? State.SelectedGroupId == item.Id
        : State.SelectedConversationId == item.Id;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var items = State.AllConversations;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "conversation-list");
        if (items.Count == 0)
        {
            AddText(builder, 2, TextStyle.Body2, "No conversations yet. Start one from Contacts.");
        }
        foreach (var item in items)
        {
            builder.OpenElement(3, "div");
            builder.SetKey(item.Id);
            builder.AddAttribute(4, "class", IsSelected(item) ? "conversation-item selected" : "conversation-item");
            builder.AddAttribute(5, "style", "cursor:pointer;padding:0.5rem;border-radius:4px;"
                + (IsSelected(item) ? "background:var(--rz-base-200, #eee);" : ""));
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(item)));

            builder.OpenComponent<RadzenStack>(7);
            builder.AddComponentParameter(8, "Orientation", Orientation.Horizontal);
            builder.AddComponentParameter(9, "JustifyContent", JustifyContent.SpaceBetween);
            builder.AddComponentParameter(10, "AlignItems", AlignItems.Center);
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(row =>
            {
                AddText(row, 0, TextStyle.Subtitle2, item.Label);
                if (item.UnreadCount > 0)
                {
                    row.OpenComponent<RadzenBadge>(4);
                    row.AddComponentParameter(5, "BadgeStyle", BadgeStyle.Primary);
                    row.AddComponentParameter(6, "Text", item.UnreadCount.ToString());
                    row.CloseComponent();
                }
            }));
            builder.CloseComponent();

            AddText(builder, 12, TextStyle.Caption, item.LastMessagePreview);
            AddText(builder, 16, TextStyle.Caption, item.LastActivityAt.ToLocalTime().ToString("g"));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private static void AddText(RenderTreeBuilder builder, int sequence, TextStyle style, string text)
    {
        builder.OpenComponent<RadzenText>(sequence);
        builder.AddComponentParameter(sequence + 1, "TextStyle", style);
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
    }
}
