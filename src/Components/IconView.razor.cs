using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace DorviNor.Desktop.Components;

/// <summary>
/// Shows a catalogue item's icon - an emoji or a picture - in any of the places items
/// are displayed. Pictures are stored as a data URI; everything else is the emoji/text itself.
/// </summary>
public class IconView : ComponentBase
{
    [Parameter] public string? Value { get; set; }

    /// <summary>Whether an item's icon holds a picture rather than an emoji or text.</summary>
    public static bool IsPicture(string? value) =>
        !string.IsNullOrEmpty(value) && value.StartsWith("data:image", StringComparison.OrdinalIgnoreCase);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Anything that does not start with "data:image", including null or an empty string, is
        // written as plain text, so an emoji or short label shows as it is.
        if (!IsPicture(Value))
        {
            builder.AddContent(5, Value);
            return;
        }

        // The empty alt keeps the picture decorative next to the item's name, and draggable false
        // stops a tap-and-drag from lifting the image off a tile.
        builder.OpenElement(0, "img");
        builder.AddAttribute(1, "class", "dx-iconimg");
        builder.AddAttribute(2, "src", Value);
        builder.AddAttribute(3, "alt");
        builder.AddAttribute(4, "draggable", "false");
        builder.CloseElement();
    }
}
