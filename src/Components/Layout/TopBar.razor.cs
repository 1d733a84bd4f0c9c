/*
 * Builds the application's top bar by hand as a Blazor render tree. It holds global search, a live
 * clock, a branch label whose form depends on licence state, a connection badge, and a profile
 * block that locks the session when clicked. The component subscribes to store-settings and
 * licence change events when it initializes and removes both handlers in Dispose. The branch label
 * shows a licence warning if there is one, otherwise a days-left subscription chip, otherwise a
 * plain link to the store settings.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.Layout;

public class TopBar : ComponentBase, IDisposable
{
    [Inject] private LicenceService Licence { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private StoreSettingsService Store { get; set; } = default!;

    protected override void OnInitialized()
    {
        Store.Changed += OnStoreChanged;
        Licence.Changed += OnStoreChanged;
    }

    /// <summary>
    /// Both Changed events share this handler, and InvokeAsync runs StateHasChanged on the
    /// component's dispatcher even when the event is raised elsewhere.
    /// </summary>
    private void OnStoreChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Top-bar licence chip: a developer session goes to the subscription page;
    /// everyone else gets the licence notice.
    /// </summary>
    private void OpenSubscription()
    {
        if (Auth.IsDeveloperSession)
        {
            Nav.NavigateTo("/settings/subscription");
            return;
        }
        Licence.ShowNotice();
    }

    /// <summary>
    /// Takes the upper-cased first character of the current user's name, so "maria" gives "M"; a
    /// missing user or an empty name gives "?".
    /// </summary>
    private string Initial => !string.IsNullOrEmpty(Auth.Current?.Name)
        ? Auth.Current!.Name!.Substring(0, 1).ToUpperInvariant()
        : "?";

    /// <summary>
    /// Unsubscribes the same handler from both services, so a disposed component is no longer asked
    /// to re-render by them.
    /// </summary>
    public void Dispose()
    {
        Store.Changed -= OnStoreChanged;
        Licence.Changed -= OnStoreChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "topbar");

        builder.OpenComponent<GlobalSearch>(2);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n    ");
        builder.OpenComponent<LiveClock>(4);
        builder.CloseComponent();

        // A short warning takes precedence, and the days-left label is consulted only when it is
        // null.
        var warning = Licence.ShortWarning;
        if (warning != null)
        {
            // The region gives RenderFlaggedBranch its own sequence-number scope. Both branches
            // can then reuse the helper's numbers 0–11 without clashing with this method's
            // numbers, and the distinct region numbers 5 and 17 keep the two branches apart when
            // diffing.
            builder.OpenRegion(5);
            RenderFlaggedBranch(builder, "branch-label has-flag", Licence.Warning,
                "lic-flag " + (Licence.IsReadOnly ? "bad" : ""), "⚠ ", warning);
            builder.CloseRegion();
        }
        else if (Licence.DaysLeftLabel is { } daysLeft)
        {
            builder.OpenRegion(17);
            RenderFlaggedBranch(builder, "branch-label has-flag calm", Lang.T("Subscription"),
                "lic-flag ok", "🔑 ", daysLeft);
            builder.CloseRegion();
        }
        else
        {
            // With no warning and no days-left label, the branch name links straight to the store
            // settings page.
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "branch-label");
            builder.AddAttribute(31, "title", Lang.T("Change in Settings → Store & Branch"));
            builder.AddAttribute(32, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/settings/store")));
            builder.AddContent(33, Store.Current.DisplayName);
            builder.CloseElement();
        }

        builder.OpenComponent<ConnectionBadge>(34);
        builder.CloseComponent();
        builder.AddMarkupContent(35, "\n\n    ");

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "admin-profile");
        builder.AddAttribute(38, "title", Lang.T("Tap to lock / switch user"));
        builder.AddAttribute(39, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Auth.Lock()));

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "admin-avatar");
        builder.AddContent(42, Initial);
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n        ");

        builder.OpenElement(44, "div");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "admin-name");
        builder.AddContent(47, Auth.Current?.Name ?? "");
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n            ");
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "admin-role");
        // With no current user, the role line falls back to the Cashier role name.
        builder.AddContent(51, Permissions.RoleName(Auth.Current?.Role ?? UserRole.Cashier));
        builder.AddMarkupContent(52, " • 🔒 ");
        builder.AddContent(53, Lang.T("Lock"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits a clickable label that routes through OpenSubscription. It wraps the store name and a
    /// small flag, and the caller's region supplies the sequence scope.
    /// </summary>
    private void RenderFlaggedBranch(RenderTreeBuilder builder, string labelClass, string? title,
        string flagClass, string icon, string flagText)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", labelClass);
        builder.AddAttribute(2, "title", title);
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSubscription));

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "branch-name");
        builder.AddContent(6, Store.Current.DisplayName);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n            ");

        builder.OpenElement(8, "small");
        builder.AddAttribute(9, "class", flagClass);
        // The icon is inserted as raw markup, while flagText goes in as text content.
        builder.AddMarkupContent(10, icon);
        builder.AddContent(11, flagText);
        builder.CloseElement();

        builder.CloseElement();
    }
}
