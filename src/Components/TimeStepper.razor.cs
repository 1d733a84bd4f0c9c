using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components;

/// <summary>A minus ‹time› plus control for a time of day, held as minutes after midnight and
/// moved by <see cref="StepMinutes"/>. It stays within the one day (00:00 .. the last step).</summary>
public class TimeStepper : ComponentBase
{
    [Parameter] public int Value { get; set; }
    [Parameter] public EventCallback<int> ValueChanged { get; set; }
    [Parameter] public int StepMinutes { get; set; } = 15;

    private const int Day = 24 * 60;

    private async Task Change(int delta)
    {
        var next = Math.Clamp(Value + delta, 0, Day - StepMinutes);
        if (next == Value) return;
        // Shown at once, as Stepper does, even if the parent does not bind the value.
        Value = next;
        await ValueChanged.InvokeAsync(next);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dx-stepper");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "disabled", Value <= 0);
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Change(-StepMinutes)));
        builder.AddMarkupContent(6, "−");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "dx-stepper-value");
        builder.OpenElement(10, "strong");
        // FormatMinutes follows the shop's 12/24-hour setting.
        builder.AddContent(11, TurnaroundRules.FormatMinutes(Value));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");

        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "type", "button");
        builder.AddAttribute(15, "disabled", Value >= Day - StepMinutes);
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Change(StepMinutes)));
        builder.AddContent(17, "+");
        builder.CloseElement();

        builder.CloseElement();
    }
}
