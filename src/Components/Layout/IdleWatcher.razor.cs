using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.Layout;

/// <summary>
/// Invisible helper: watches keyboard/mouse activity, and calls
/// AuthService.Lock() once the configured idle period has passed.
/// </summary>
public class IdleWatcher : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;

    private DotNetObjectReference<IdleWatcher>? self;
    private Timer? timer;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;

        self = DotNetObjectReference.Create(this);
        try
        {
            await JS.InvokeVoidAsync("dorvinor.watchActivity", self);
        }
        catch
        {
            // The page script may be missing; the idle check below still runs.
        }

        timer = new Timer(_ => _ = InvokeAsync(Check), null,
            TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
    }

    /// <summary>Called from JS on every mouse/keyboard/wheel event (throttled there).</summary>
    [JSInvokable]
    public void Activity() => Auth.Touch();

    private void Check()
    {
        var minutes = Auth.Data.AutoLockMinutes;
        if (minutes <= 0 || !Auth.IsLoggedIn || Auth.IsDeveloperSession)
            return;

        if (DateTime.Now - Auth.LastActivity >= TimeSpan.FromMinutes(minutes))
            Auth.Lock();
    }

    public void Dispose()
    {
        timer?.Dispose();
        self?.Dispose();
    }
}
