/*
 * Renders a minus button, the formatted value with an optional prefix and translated suffix, and a
 * plus button. Each button calls Change with plus or minus Step, and Change clamps the sum to
 * [Min, Max], updates the local Value and raises ValueChanged only when the value really moves. A
 * button is disabled at its limit or when the whole control is Disabled.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components;

/// <summary>A minus ‹value› plus control that moves by <see cref="Step"/>.
/// The value clamps to [Min .. Max].</summary>
public class Stepper : ComponentBase
{
    [Parameter] public decimal Value { get; set; }
    [Parameter] public EventCallback<decimal> ValueChanged { get; set; }
    [Parameter] public decimal Min { get; set; }
    [Parameter] public decimal Max { get; set; } = 999;
    [Parameter] public decimal Step { get; set; } = 1;
    [Parameter] public string Prefix { get; set; } = "";
    [Parameter] public string Suffix { get; set; } = "";
    [Parameter] public string Format { get; set; } = "0.##";
    [Parameter] public bool Disabled { get; set; }

    private async Task Change(decimal delta)
    {
        // Math.Clamp throws when Min exceeds Max. For example, Value 997 plus Step 5 with Max 999
        // gives 1002, which clamps to 999.
        var next = Math.Clamp(Value + delta, Min, Max);
        // At a limit the clamped value equals the current one, so no change event is raised.
        if (next == Value) return;
        // Setting Value here updates the display at once; the parent's next parameter set
        // overwrites it.
        Value = next;
        await ValueChanged.InvokeAsync(next);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dx-stepper " + (Disabled ? "disabled" : ""));

        // Minus
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "disabled", Disabled || Value <= Min);
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Change(-Step)));
        builder.AddMarkupContent(6, "−");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n");

        // The value, with its prefix and optional unit
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "dx-stepper-value");
        builder.OpenElement(10, "strong");
        builder.AddContent(11, Prefix);
        // The default "0.##" format shows at most two decimals: 2.5 shows as "2.5" and 3 as "3".
        // The current culture is used.
        builder.AddContent(12, Value.ToString(Format));
        builder.CloseElement();
        if (!string.IsNullOrEmpty(Suffix))
        {
            builder.OpenElement(13, "small");
            builder.AddContent(14, Lang.T(Suffix));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n");

        // Plus
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "disabled", Disabled || Value >= Max);
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Change(Step)));
        builder.AddContent(20, "+");
        builder.CloseElement();

        builder.CloseElement();
    }
}
