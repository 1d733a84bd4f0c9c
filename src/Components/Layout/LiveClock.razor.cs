/*
 * Displays the current date and time. A thread-pool timer stores DateTime.Now about once a second
 * and marshals StateHasChanged onto the renderer through InvokeAsync. Dispose raises a flag before
 * stopping the timer, so callbacks that are already queued return without touching the component.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.Layout;

/// <summary>Shared live date + time display.</summary>
public class LiveClock : ComponentBase, IDisposable
{
    private Timer? timer;
    /// <summary>
    /// Volatile because the timer thread reads this flag while Dispose writes it from the
    /// component's side.
    /// </summary>
    private volatile bool disposed;
    private DateTime now = DateTime.Now;

    protected override void OnInitialized() =>
        timer = new Timer(_ => _ = TickAsync(), null, 1000, 1000);

    private async Task TickAsync()
    {
        if (disposed)
            return;

        try
        {
            now = DateTime.Now;
            await InvokeAsync(StateHasChanged);
        }
        catch
        {
            // During window/app shutdown InvokeAsync can throw a TaskCanceledException that
            // escapes the timer callback and becomes an unhandled exception. Stopping is harmless.
        }
    }

    public void Dispose()
    {
        disposed = true;
        timer?.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "datetime-display");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "current-date");
        builder.AddContent(4, now.ToString("ddd, dd MMM yyyy", Lang.Culture));
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n    ");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "current-time");
        // The time format comes from Dates.F and is rendered with the invariant culture, while the
        // date line uses Lang.Culture.
        builder.AddContent(8, now.ToString(Dates.F(""), CultureInfo.InvariantCulture));
        builder.CloseElement();
        builder.CloseElement();
    }
}
