using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace DorviNor.Desktop.Components.Layout;

/// <summary>Minimal layout: renders only the page body inside a plain "pdf-host" wrapper.</summary>
public class BlankLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The wrapper class is the only markup around the page body, so styling of saved pages
        // keys off "pdf-host".
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pdf-host");
        builder.AddContent(2, Body);
        builder.CloseElement();
    }
}
