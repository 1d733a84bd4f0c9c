/*
 * Shows the connectivity service's current state as a clickable badge. The component subscribes to
 * the service's Changed event on initialization and unsubscribes in Dispose. Each change triggers
 * a re-render through InvokeAsync. A click asks the service to check again, and any new state
 * comes back through the same event. The CSS class, title and subtitle are all mapped from the
 * state, and any unlisted state shows as checking.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.Layout;

public class ConnectionBadge : ComponentBase, IDisposable
{
    [Inject] private ConnectivityService Connectivity { get; set; } = default!;

    protected override void OnInitialized()
        => Connectivity.Changed += OnChanged;

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's renderer context, because the event may
    /// be raised from another thread.
    /// </summary>
    private void OnChanged()
        => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Only starts the check; the badge updates when the service raises Changed.
    /// </summary>
    private async Task CheckNow() => await Connectivity.CheckNowAsync();

    /// <summary>
    /// Any state not listed falls through to the "checking" look, as the title and subtitle do.
    /// </summary>
    private string CssClass => Connectivity.State switch
    {
        ConnectionState.Online     => "sync-status state-online",
        ConnectionState.NoInternet => "sync-status state-nointernet",
        ConnectionState.Offline    => "sync-status state-offline",
        _                          => "sync-status state-checking",
    };

    private string Title => Connectivity.State switch
    {
        ConnectionState.Online     => Lang.T("Online"),
        ConnectionState.NoInternet => Lang.T("No Internet"),
        ConnectionState.Offline    => Lang.T("Offline"),
        _                          => Lang.T("Checking…"),
    };

    private string Subtitle => Connectivity.State switch
    {
        ConnectionState.Online     => Lang.T("Internet connected"),
        ConnectionState.NoInternet => Lang.T("Network found, no internet"),
        ConnectionState.Offline    => Lang.T("Working locally"),
        _                          => Lang.T("Testing connection"),
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", CssClass);
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckNow));
        builder.AddAttribute(3, "title", Lang.T("Tap to check the connection again"));
        builder.AddMarkupContent(4, "<span class=\"status-dot\"></span>\n");
        builder.OpenElement(5, "div");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "sync-title");
        builder.AddContent(8, Title);
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "sync-subtitle");
        builder.AddContent(12, Subtitle);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Unsubscribing stops the service from holding a reference to the disposed component and
    /// calling it.
    /// </summary>
    public void Dispose()
        => Connectivity.Changed -= OnChanged;
}
