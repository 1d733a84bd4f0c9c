/*
 * Shows the shop name and date, a GettingStartedCard, a row of figure tiles once
 * OrderService.DashboardAsync has returned them, and shortcut buttons to the counter screens.
 * Figures load on initialisation and again whenever OrderService raises Changed, until Dispose
 * removes the handler. When a load fails, the error is logged and the figures already on screen
 * stay, or the tiles stay absent if none loaded.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.pages;

/// <summary>
/// The home screen: today's figures from the orders database, the getting-started checklist for a
/// new shop, and the counter screens one tap away. Open to every signed-in user.
/// </summary>
[Route("/")]
public class Dashboard : ComponentBase, IDisposable
{
    [Inject] private OrderService OrderDb { get; set; } = default!;
    [Inject] private StoreSettingsService Store { get; set; } = default!;
    [Inject] private LicenceService Licence { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// Null until the first successful load. The tiles are rendered only when it holds a value.
    /// </summary>
    private DashboardFigures? today;

    private sealed record Shortcut(string Icon, string Title, string Path);

    /// <summary>
    /// Titles are translation keys passed to Lang.T. The Corporate shortcut is filtered out at
    /// render time when the licence lacks the feature.
    /// </summary>
    private static readonly Shortcut[] Shortcuts =
    [
        new("➕", "New order", "/drop"),
        new("✅", "Collection", "/ready"),
        new("📋", "Orders", "/orders"),
        new("👥", "Customers", "/customers"),
        new("💳", "Payments", "/payments"),
        new("⏸", "Held orders", "/hold"),
        new("🏢", "Corporate", "/corporate"),
    ];

    protected override async Task OnInitializedAsync()
    {
        // The handler is subscribed before the first load, so a change raised during that load
        // still triggers a reload.
        OrderDb.Changed += OnOrdersChanged;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A failed read leaves the figures out; the shortcuts still work.
        try { today = await OrderDb.DashboardAsync(); }
        catch (Exception ex) { ErrorLog.Write("Dashboard: today's figures", ex); }
    }

    /// <summary>
    /// Changed may be raised off the renderer's context, so the reload and the re-render run
    /// through InvokeAsync. StateHasChanged comes after the await so that the new figures are
    /// drawn.
    /// </summary>
    private void OnOrdersChanged() => InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); });

    public void Dispose() => OrderDb.Changed -= OnOrdersChanged;

    /// <summary>
    /// The invariant culture with "0.##" shows at most two decimals and no trailing zeros. For
    /// example, 3.50 becomes "3.5 kg" and 12 becomes "12 kg".
    /// </summary>
    private static string Kg(decimal kg) => kg.ToString("0.##", CultureInfo.InvariantCulture) + " kg";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dx-page dashboard");

        builder.OpenElement(2, "h1");
        builder.AddContent(3, Store.Current.DisplayName);
        builder.CloseElement();
        builder.OpenElement(4, "p");
        // Formatted with Lang.Culture, so day and month names follow the chosen language.
        builder.AddContent(5, Lang.T("Today") + " • " + DateTime.Now.ToString("dddd, dd MMMM yyyy", Lang.Culture));
        builder.CloseElement();

        builder.OpenComponent<GettingStartedCard>(6);
        builder.CloseComponent();

        if (today is { } f)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "dash-tiles");
            Tile(builder, Lang.T("Sales today"), Money.Show(f.SalesToday), Lang.T("{0} orders", f.DropsToday));
            Tile(builder, Lang.T("Received today"), Money.Show(f.ReceivedToday), Lang.T("Cash {0}", Money.Show(f.CashToday)));
            // The weight is appended only when it is above zero. For example, 18 pieces and 4.25
            // kg reads "18 pieces • 4.25 kg", while 18 pieces with no weight reads "18 pieces".
            Tile(builder, Lang.T("Drop-offs"), f.DropsToday.ToString(),
                Lang.T("{0} pieces", f.PiecesToday) + (f.DropKg > 0 ? " • " + Kg(f.DropKg) : ""));
            Tile(builder, Lang.T("Collected"), f.PickupsToday.ToString(),
                Lang.T("{0} pieces", f.PickupItems) + (f.PickupKg > 0 ? " • " + Kg(f.PickupKg) : ""));
            Tile(builder, Lang.T("Ready to collect"), f.ReadyWaiting.ToString(), Lang.T("Waiting at the counter"));
            Tile(builder, Lang.T("Due today"), f.DueToday.ToString(), Lang.T("{0} overdue", f.Overdue));
            Tile(builder, Lang.T("Outstanding"), Money.Show(f.Outstanding), Lang.T("{0} orders", f.OutstandingCount));
            builder.CloseElement();
        }

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "dash-shortcuts");
        foreach (var s in Shortcuts)
        {
            // Corporate billing is only in the plans that have it.
            if (s.Path == "/corporate" && !Licence.HasFeature("corporate")) continue;
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            // Each foreach iteration has its own s, so every button navigates to its own path.
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(s.Path)));
            builder.AddContent(14, s.Icon + " " + Lang.T(s.Title));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Each tile shows a label, a large value and a small line beneath it. The caller passes all
    /// three already translated and formatted.
    /// </summary>
    private static void Tile(RenderTreeBuilder builder, string label, string value, string sub)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "dash-tile");
        builder.OpenElement(22, "span");
        builder.AddContent(23, label);
        builder.CloseElement();
        builder.OpenElement(24, "strong");
        builder.AddContent(25, value);
        builder.CloseElement();
        builder.OpenElement(26, "small");
        builder.AddContent(27, sub);
        builder.CloseElement();
        builder.CloseElement();
    }
}
