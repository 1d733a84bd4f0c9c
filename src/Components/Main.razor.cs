/*
 * Logs each screen error before the standard error boundary shows its fallback, and keeps the main
 * layout current: on init it hooks one handler to four change events, re-renders through the
 * renderer's dispatcher, and unhooks them on dispose. Recover resets the boundary and returns to
 * the dashboard.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components;

/// <summary>Catches render errors instead of showing a white screen.</summary>
public class LoggingErrorBoundary : ErrorBoundary
{
    /// <summary>
    /// Past this count the base boundary treats errors as fatal, so a high limit keeps it catching
    /// across many recoveries.
    /// </summary>
    public LoggingErrorBoundary() => MaximumErrorCount = 1000;

    protected override Task OnErrorAsync(Exception exception)
    {
        ErrorLog.Write("Screen error", exception);
        return base.OnErrorAsync(exception);
    }
}

public partial class Main : IDisposable
{
    [Inject] private LicenceService Licence { get; set; } = default!;
    [Inject] private StoreSettingsService Store { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    private LoggingErrorBoundary? boundary;

    protected override void OnInitialized()
    {
        Auth.Changed += OnAuthChanged;
        Lang.Changed += OnAuthChanged;
        SetupState.Changed += OnAuthChanged;
        Licence.Changed += OnAuthChanged;
    }

    /// <summary>
    /// InvokeAsync is used because these events may fire off the renderer's thread.
    /// </summary>
    private void OnAuthChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Lang and SetupState are reached by type name, so their handlers are removed here to avoid
    /// holding a disposed component.
    /// </summary>
    public void Dispose()
    {
        Auth.Changed -= OnAuthChanged;
        Lang.Changed -= OnAuthChanged;
        SetupState.Changed -= OnAuthChanged;
        Licence.Changed -= OnAuthChanged;
    }

    private void Recover()
    {
        // Clear the captured error and go back to the dashboard.
        boundary?.Recover();
        Nav.NavigateTo("/");
    }
}
