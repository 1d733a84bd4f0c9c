using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components;

/// <summary>
/// The barcode-scanner listener: scanners type like a keyboard, ending with Enter, so
/// JS tells the difference between a scan and a person typing and calls
/// <see cref="OnScan"/> for scans, which passes the code to <see cref="ScannerService"/>.
/// Living in the MainLayout, it works on every screen.
/// </summary>
public class ScannerListener : ComponentBase, IDisposable
{
    [Inject] private ScannerService Scanner { get; set; } = default!;
    [Inject] private PosSettingsService Pos { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    private DotNetObjectReference<ScannerListener>? self;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // JS interop is only available after the first render, so setup waits for it and happens
        // once. The object reference created here is what JS calls OnScan on.
        if (!firstRender) return;
        self = DotNetObjectReference.Create(this);
        Pos.Changed += OnSettingsChanged;
        await ConfigureAsync();
    }

    /// <summary>
    /// Settings changes may arrive off the renderer's thread, so reconfiguring goes through
    /// InvokeAsync and calls start again with the new values.
    /// </summary>
    private void OnSettingsChanged() => InvokeAsync(ConfigureAsync);

    private async Task ConfigureAsync()
    {
        ScannerSettings s = Pos.Current.Devices.Scanner;
        try
        {
            // Only Enabled, MinLength and MaxGapMs reach JS; JS uses them to tell a scan from
            // typing.
            await JS.InvokeVoidAsync("dorvinorScanner.start", self, s.Enabled, s.MinLength, s.MaxGapMs);
            // Also switches the on-screen keyboard on or off.
            await JS.InvokeVoidAsync("dorvinorKeyboard.setEnabled", Pos.Current.SystemSetup.OnScreenKeyboard);
        }
        catch { /* a missing listener is a setting problem, not a crash */ }
    }

    /// <summary>Called from JS when a code has been scanned.</summary>
    [JSInvokable]
    public Task OnScan(string code) => InvokeAsync(() => Scanner.Report(code));

    public void Dispose()
    {
        Pos.Changed -= OnSettingsChanged;
        // The stop call is fired and not awaited, because Dispose is synchronous. Its task is
        // discarded, so a later failure is not observed here.
        try { _ = JS.InvokeVoidAsync("dorvinorScanner.stop"); } catch { }
        self?.Dispose();
    }
}
