using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components;

/// <summary>
/// Passes the current display mode, theme and keyboard setting to the page script
/// after the first render and whenever the display settings change.
/// </summary>
public class DeviceHost : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private DisplayService Display { get; set; } = null!;

    private bool ready;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        ready = true;
        Display.Changed += OnChanged;
        await SendAsync();
    }

    private void OnChanged() => _ = InvokeAsync(SendAsync);

    private async Task SendAsync()
    {
        if (!ready)
        {
            return;
        }

        try
        {
            await JS.InvokeVoidAsync("dorvinorDevice.set", Display.Mode, Display.Theme, Display.Keyboard);
        }
        catch
        {
            // failures from the page script are ignored
        }
    }

    public void Dispose() => Display.Changed -= OnChanged;
}
