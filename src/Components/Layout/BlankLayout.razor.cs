using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace DorviNor.Desktop.Components.Layout;

/// <summary>Minimal layout: renders only the page body inside a plain "pdf-host" wrapper.</summary>
public class BlankLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The wrapper class is the only markup around the page body, so styling of saved pages
        // keys off "pdf-host".
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "pdf-host");
        __builder.AddContent(2, Body);
        __builder.CloseElement();
    }
}
