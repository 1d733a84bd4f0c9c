/*
 * Decides from the current address whether the routed page may be shown, and renders a notice in
 * its place when it may not. Three checks run on each render, in this order: read-only licence on
 * the drop screen, corporate screens outside the plan, and the permissions listed in Guards. The
 * first check that applies chooses the notice; otherwise Body is rendered. OnInitialized
 * subscribes to the auth, licence and navigation events so that the layout re-renders and the
 * checks run again; Dispose removes those subscriptions. The approval, renewal and buy overlays
 * are rendered after the main area on every render, whichever branch was chosen.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.Layout;

/// <summary>
/// The app shell: side navigation, top bar, and the notices shown instead of a page
/// when it is blocked by the plan, the subscription or a missing permission.
/// </summary>
public class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private TemplateService Templates { get; set; } = default!;
    [Inject] private LicenceService Licence { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private CatalogueService Catalogue { get; set; } = default!;
    [Inject] private StoreSettingsService Store { get; set; } = default!;

    // The screens a signed-in user might open from the address bar that are behind a
    // permission. Dashboard and drop stay open to everyone.
    internal static readonly (string Path, Permission Needed)[] Guards =
    {
        ("settings/users",     Permission.ManageUsers),
        ("settings/items",     Permission.EditPrices),
        ("settings/templates", Permission.EditPrices),
        ("settings",           Permission.OpenSettings),
        ("reports",            Permission.ViewReports),
        ("closing",            Permission.DailyClosing),
        ("expenses",           Permission.CashExpense),
    };

    /// <summary>
    /// Returns the permission the signed-in user lacks for the current page, or null when the page
    /// is not guarded or the user has it. The first matching entry in Guards wins, so nested paths
    /// must come before their parent: "settings/users/5" matches "settings/users" and needs
    /// ManageUsers, not OpenSettings.
    /// </summary>
    private Permission? Blocked
    {
        get
        {
            // Normalises the address to a bare lowercase path, for example
            // "/Reports/Daily?day=1#top" becomes "reports/daily". The dashboard at the root
            // becomes "", which matches no guard.
            var page = Nav.ToBaseRelativePath(Nav.Uri).Split('?', '#')[0].Trim('/').ToLowerInvariant();
            // FirstOrDefault on this tuple array returns a default tuple with a null Path when
            // nothing matches, so the pattern separates a real hit from no hit. The trailing "/"
            // stops "reportsx" from matching "reports".
            return Guards.FirstOrDefault(g => page == g.Path || page.StartsWith(g.Path + "/")) is { Path: not null } hit
                ? (Auth.Can(hit.Needed) ? null : hit.Needed)
                : null;
        }
    }

    // Corporate (estimates, invoices, accounts) is part of "Corporate & automation" only.
    // Off plan, every screen under it is blocked.
    private bool NotInPlan
    {
        get
        {
            // With the feature licensed, the page is never blocked and the path is not parsed.
            if (Licence.HasFeature("corporate"))
                return false;
            var page = Nav.ToBaseRelativePath(Nav.Uri).Split('?', '#')[0].Trim('/').ToLowerInvariant();
            // "settings/corporate" is not under "corporate/", so it is listed on its own. It would
            // also match the "settings" guard, but BuildRenderTree checks NotInPlan before
            // Blocked.
            return page == "corporate" || page.StartsWith("corporate/") || page == "settings/corporate";
        }
    }

    // Read-only mode: the drop screen is replaced by a notice; old orders can still be handled.
    private bool NewOrdersBlocked
    {
        get
        {
            // Outside read-only mode, drop opens normally.
            if (!Licence.IsReadOnly)
                return false;
            var page = Nav.ToBaseRelativePath(Nav.Uri).Split('?', '#')[0].Trim('/').ToLowerInvariant();
            return page == "drop" || page.StartsWith("drop/");
        }
    }

    /// <summary>
    /// Handler for the "Manager approval" button on the permission notice; the label comes from the
    /// permission's entry in Permissions.All.
    /// </summary>
    private async Task AskApproval(Permission permission)
    {
        var info = Models.Permissions.All.FirstOrDefault(p => p.Permission == permission);
        // Falls back to a generic title when the permission has no entry in Permissions.All.
        await Auth.EnsureAsync(permission, info?.Title ?? "Open this screen");
        // Re-renders after the approval flow so Blocked is evaluated again with whatever
        // permission state EnsureAsync leaves.
        StateHasChanged();
    }

    /// <summary>
    /// A developer session goes straight to the subscription settings page; any other session gets
    /// the licence notice instead.
    /// </summary>
    private void OpenSubscription()
    {
        if (Auth.IsDeveloperSession)
        {
            Nav.NavigateTo("/settings/subscription", forceLoad: false);
        }
        else
        {
            Licence.ShowNotice();
        }
    }

    protected override void OnInitialized()
    {
        // Each of these subscriptions is removed in Dispose, so the sources stop calling into this
        // component after it is gone.
        Auth.Changed += OnChanged;
        Licence.Changed += OnLicenceChanged;
        Nav.LocationChanged += OnLocationChanged;
        // Also called from OnLicenceChanged, so a licence change can bring up the notice after
        // startup as well.
        Licence.ShowStartupNoticeIfDue();
        Templates.StartAutoPublish();
    }

    /// <summary>
    /// The events can fire outside the renderer's context, so the re-render is dispatched through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// On a licence change, first checks whether the startup notice is due, then re-renders so
    /// NotInPlan and NewOrdersBlocked are read again.
    /// </summary>
    private void OnLicenceChanged() => InvokeAsync(() => { Licence.ShowStartupNoticeIfDue(); StateHasChanged(); });
    /// <summary>
    /// Every address change re-renders, because all three checks read the current Uri.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e) => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Auth.Changed -= OnChanged;
        Licence.Changed -= OnLicenceChanged;
        Nav.LocationChanged -= OnLocationChanged;
    }

    /// <summary>
    /// Sequence numbers are fixed per branch (10s, 30s, 50s, 70), so the diff can tell apart the
    /// notices and the page body.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-shell");
        builder.OpenComponent<SideNav>(2);
        builder.CloseComponent();

        builder.OpenElement(3, "main");
        builder.AddAttribute(4, "class", "main-area");
        builder.OpenComponent<TopBar>(5);
        builder.CloseComponent();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "wv-themed");
        builder.AddAttribute(8, "style", "display:contents");

        // Read-only is checked first, so on the drop screen the subscription notice wins over any
        // permission notice.
        if (NewOrdersBlocked)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "dx-page");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "dx-coming");
            builder.AddMarkupContent(14, "<div class=\"dx-coming-icon\">🔑</div>");
            builder.OpenElement(15, "h1");
            builder.AddContent(16, Lang.T("No new orders"));
            builder.CloseElement();
            builder.OpenElement(17, "p");
            // Shows the licence's own warning when it has one, otherwise a generic message.
            builder.AddContent(18, Licence.Warning ?? Lang.T("The subscription is not active."));
            builder.CloseElement();
            builder.OpenElement(19, "p");
            builder.AddContent(20, Lang.T("Old orders can still be viewed, paid and collected."));
            builder.CloseElement();
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "type", "button");
            builder.AddAttribute(23, "class", "dx-big-button");
            // OpenSubscription chooses the settings page or the licence notice depending on the
            // session.
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSubscription));
            builder.AddMarkupContent(25, "🔑 ");
            builder.AddContent(26, Lang.T("Subscription"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (NotInPlan)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "dx-page");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "dx-coming");
            builder.AddMarkupContent(34, "<div class=\"dx-coming-icon\">🏢</div>");
            builder.OpenElement(35, "h1");
            builder.AddContent(36, Lang.T("Corporate"));
            builder.CloseElement();
            builder.OpenElement(37, "p");
            builder.AddContent(38, Lang.T("Corporate customers (estimates, invoices and statements) are part of the DorviNor Pro plan."));
            builder.CloseElement();
            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "type", "button");
            builder.AddAttribute(41, "class", "dx-big-button");
            // Returns to the root, which is the dashboard and is not guarded.
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/", forceLoad: false)));
            builder.AddMarkupContent(43, "← ");
            builder.AddContent(44, Lang.T("Back to Dashboard"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (Blocked is Permission needed)
        {
            // Reached only when the page is within the plan and not blocked by read-only mode, but
            // the user lacks the guard's permission.
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "dx-page");
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "dx-coming");
            builder.AddMarkupContent(54, "<div class=\"dx-coming-icon\">🔒</div>");
            builder.OpenElement(55, "h1");
            builder.AddContent(56, Lang.T("Not allowed"));
            builder.CloseElement();
            builder.OpenElement(57, "p");
            // With no current user, the name is null and the role shown falls back to Cashier.
            builder.AddContent(58, Lang.T("{0} ({1}) can't open this screen.",
                Auth.Current?.Name, Models.Permissions.RoleName(Auth.Current?.Role ?? UserRole.Cashier)));
            builder.CloseElement();
            builder.OpenElement(59, "button");
            builder.AddAttribute(60, "type", "button");
            builder.AddAttribute(61, "class", "dx-big-button");
            // The lambda captures the permission matched on this render, so approval is asked for
            // the permission that blocked this page.
            builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskApproval(needed)));
            builder.AddMarkupContent(63, "🔑 ");
            builder.AddContent(64, Lang.T("Manager approval"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // The routed page renders only when none of the three checks blocked it.
            builder.AddContent(70, Body);
        }

        // Closes, in order, the themed wrapper, the main element and the app-shell div.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The overlay hosts sit outside the main area and are rendered whichever branch above was
        // taken, so their dialogs can appear over any notice.
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "wv-themed");
        builder.AddAttribute(82, "style", "display:contents");
        builder.OpenComponent<ApprovalHost>(83);
        builder.CloseComponent();
        builder.OpenComponent<RenewNotice>(84);
        builder.CloseComponent();
        builder.OpenComponent<BuyDialog>(85);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
