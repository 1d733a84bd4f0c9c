/*
 * Renders the side menu as a nav of buttons, one for each entry the user may open, followed by a
 * power button that opens a PowerMenu component. Whether an entry shows depends on the licence's
 * corporate feature and on MainLayout.Guards checked with AuthService.Can. Which entry is
 * highlighted comes from comparing the current address with each entry's path. OnInitialized
 * subscribes to auth, licence and location changes and re-renders on each, and Dispose removes
 * those handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.Layout;

/// <summary>
/// The main menu beside every screen. It shows only what the signed-in user may open (the same
/// guards MainLayout applies to the address) and holds the power button.
/// </summary>
public class SideNav : ComponentBase, IDisposable
{
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private LicenceService Licence { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// Path is the navigation target. Trimmed of slashes, it is also the key compared with the
    /// guards and with the current page.
    /// </summary>
    private sealed record Entry(string Icon, string Title, string Path);

    /// <summary>
    /// The array order is the order of the buttons. Titles pass through Lang.T when rendered, so
    /// they act as translation keys.
    /// </summary>
    private static readonly Entry[] Entries =
    [
        new("🏠", "Dashboard", "/"),
        new("➕", "New order", "/drop"),
        new("📋", "Orders", "/orders"),
        new("✅", "Collection", "/ready"),
        new("👥", "Customers", "/customers"),
        new("💳", "Payments", "/payments"),
        new("⏸", "Held orders", "/hold"),
        new("💸", "Expenses", "/expenses"),
        new("🔒", "Closing", "/closing"),
        new("📊", "Reports", "/reports"),
        new("🏢", "Corporate", "/corporate"),
        new("⚙", "Settings", "/settings"),
    ];

    /// <summary>
    /// Set by the power button and cleared by PowerMenu's OnClose callback. It is passed to
    /// PowerMenu as its Visible parameter.
    /// </summary>
    private bool showPower;

    /// <summary>
    /// The current address as a lower-case path without query, fragment or outer slashes. For
    /// example, "Orders/12?x=1#top" relative to the base becomes "orders/12", and the home page
    /// becomes an empty string.
    /// </summary>
    private string Page => Nav.ToBaseRelativePath(Nav.Uri).Split('?', '#')[0].Trim('/').ToLowerInvariant();

    /// <summary>An entry is hidden when MainLayout would block its screen for this user.</summary>
    private bool Shown(Entry entry)
    {
        var path = entry.Path.Trim('/');
        if (path == "corporate" && !Licence.HasFeature("corporate")) return false;
        // The first guard whose path equals this entry's path, or is a parent of it, decides. The
        // property pattern treats a result with no Path as no match, so an entry without a guard
        // is shown. An entry with a guard is shown only when Auth.Can allows that guard's Needed
        // value.
        return MainLayout.Guards.FirstOrDefault(g => path == g.Path || path.StartsWith(g.Path + "/")) is not { Path: not null } hit
               || Auth.Can(hit.Needed);
    }

    private bool Active(Entry entry)
    {
        var path = entry.Path.Trim('/');
        // The home entry has an empty path, and every page starts with an empty string, so it is
        // active only on the home page. Other entries are active on their own page and on its
        // subpages, for example "orders" on "orders/12".
        return path.Length == 0 ? Page.Length == 0 : Page == path || Page.StartsWith(path + "/");
    }

    protected override void OnInitialized()
    {
        // Each of these handlers is removed in Dispose. The services are singletons, so a handler
        // left subscribed would keep this component reachable.
        Auth.Changed += OnChanged;
        Licence.Changed += OnChanged;
        Nav.LocationChanged += OnLocationChanged;
    }

    /// <summary>
    /// The events may be raised off the renderer's context, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e) => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Auth.Changed -= OnChanged;
        Licence.Changed -= OnChanged;
        Nav.LocationChanged -= OnLocationChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "side-nav");

        // Shown is evaluated on every render, so a sign-in or licence change takes effect on the
        // re-render that OnChanged requests.
        foreach (var entry in Entries.Where(Shown))
        {
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "class", Active(entry) ? "side-nav-item active" : "side-nav-item");
            // A foreach gives each iteration its own entry variable, so each button's lambda
            // navigates to its own path.
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(entry.Path)));
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "side-nav-icon");
            builder.AddContent(8, entry.Icon);
            builder.CloseElement();
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "side-nav-text");
            builder.AddContent(11, Lang.T(entry.Title));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "side-nav-item side-nav-power");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showPower = true; }));
        builder.AddMarkupContent(16, "<span class=\"side-nav-icon\">⏻</span>");
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "side-nav-text");
        builder.AddContent(19, Lang.T("Power"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // PowerMenu sits outside the nav element and is always in the tree. Its visibility follows
        // showPower, and its OnClose callback resets that flag.
        builder.OpenComponent<PowerMenu>(20);
        builder.AddComponentParameter(21, "Visible", showPower);
        builder.AddComponentParameter(22, "OnClose", EventCallback.Factory.Create(this, () => { showPower = false; }));
        builder.CloseComponent();
    }
}
