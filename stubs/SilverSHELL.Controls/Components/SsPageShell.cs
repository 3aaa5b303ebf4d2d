// Stand-in for the maker's page-shell control SsPageShell (SilverSHELL.Controls), which is not
// published anywhere. It renders the same two panes from the parameters the chat page sets: a
// filter pane of the given width, opened and closed by a button, beside the body.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SilverSHELL.Controls.Components;

/// <summary>Two-pane page layout: a collapsible filter pane on the left, the body on the right.</summary>
public class SsPageShell : ComponentBase
{
    [Parameter] public string? FilterTitle { get; set; }
    [Parameter] public string? FilterIcon { get; set; }
    [Parameter] public int FilterWidth { get; set; } = 280;
    [Parameter] public bool DefaultFilterOpen { get; set; }
    [Parameter] public RenderFragment? FilterContent { get; set; }
    [Parameter] public RenderFragment? BodyContent { get; set; }

    private bool? _open;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var open = _open ?? DefaultFilterOpen;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ss-page-shell");
        builder.AddAttribute(2, "style", "display:flex;gap:1rem;align-items:stretch;");

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "ss-filter-toggle");
        builder.AddAttribute(6, "title", open ? "Hide " + FilterTitle : "Show " + FilterTitle);
        builder.AddAttribute(7, "aria-expanded", open ? "true" : "false");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = !open));
        builder.AddAttribute(9, "style", "align-self:flex-start;");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "rzi");
        builder.AddContent(12, FilterIcon);
        builder.CloseElement();
        builder.CloseElement();

        if (open)
        {
            builder.OpenElement(13, "aside");
            builder.AddAttribute(14, "class", "ss-filter-pane");
            builder.AddAttribute(15, "style", $"flex:0 0 {FilterWidth}px;width:{FilterWidth}px;");
            builder.OpenElement(16, "h3");
            builder.AddContent(17, FilterTitle);
            builder.CloseElement();
            builder.AddContent(18, FilterContent);
            builder.CloseElement();
        }

        builder.OpenElement(19, "main");
        builder.AddAttribute(20, "class", "ss-page-body");
        builder.AddAttribute(21, "style", "flex:1 1 auto;min-width:0;");
        builder.AddContent(22, BodyContent);
        builder.CloseElement();

        builder.CloseElement();
    }
}
