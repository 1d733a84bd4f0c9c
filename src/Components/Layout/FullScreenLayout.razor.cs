using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace DorviNor.Desktop.Components.Layout;

// Layout for the full-screen POS shell: the routed page plus the approval host.
public class FullScreenLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The routed page renders first and the approval host after it, so approval prompts sit
        // later in the document.
        builder.AddContent(0, Body);
        builder.AddMarkupContent(1, "\n\n");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "wv-themed");
        // display:contents makes this wrapper add the theme class without a layout box of its own.
        builder.AddAttribute(4, "style", "display:contents");
        builder.OpenComponent<ApprovalHost>(5);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
