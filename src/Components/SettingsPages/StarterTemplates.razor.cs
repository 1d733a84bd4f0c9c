/*
 * Code-behind for a settings page where this PC turns publishing of its price list on or off,
 * publishes on demand, or saves a built-in copy. On init it reads the master flag, subscribes to
 * the template service's Published event and loads the server's published template info. Each
 * publish, whether from the button or the event, reloads that info. statusText and statusKind hold
 * the latest result for display, and Dispose removes the event handler.
 */
using Microsoft.AspNetCore.Components;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.SettingsPages;

/// <summary>
/// PC → New Shops: turn publishing of this PC's price list on/off and publish now.
/// </summary>
public partial class StarterTemplates : IDisposable
{
    [Inject] private LicenceService Licence { get; set; } = null!;
    [Inject] private CatalogueService Catalogue { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;
    [Inject] private TemplateService Templates { get; set; } = null!;

    private bool isMaster;
    private bool busy;
    private string statusText = "";
    private string statusKind = "";

    private FullTemplateInfo? server;
    private bool serverLoaded;

    /// <summary>
    /// Counts items across all categories; ToggleMasterAsync refuses to turn publishing on when
    /// this is zero.
    /// </summary>
    private int LocalItems => Catalogue.Current.Categories.Sum(c => c.Items.Count);
    /// <summary>
    /// Counts services over every item, e.g. two items with 3 and 4 services give 7.
    /// </summary>
    private int LocalPrices => Catalogue.Current.Categories.Sum(c => c.Items.Sum(i => i.Services.Count));

    /// <summary>
    /// Three states: "Checking…" while loading, a fallback message when the server returned null,
    /// otherwise the counts plus the publish time in local time.
    /// </summary>
    private string ServerText => serverLoaded
        ? server is null
            ? Lang.T("Nothing published yet (the built-in copy is used)")
            : Lang.T("{0} items • {1} prices", server.Items, server.Prices)
              + " • " + server.PublishedAt.ToLocalTime().ToString(Dates.F(""), System.Globalization.CultureInfo.InvariantCulture)
        : Lang.T("Checking…");

    private string BuiltInText
    {
        get
        {
            var file = Templates.BuiltInFull();
            return file is null ? Lang.T("None") : Lang.T("{0} items • {1} prices", file.ItemCount, file.PriceCount);
        }
    }

    protected override async Task OnInitializedAsync()
    {
        isMaster = TemplateService.IsMaster;
        Templates.Published += OnPublished;
        statusText = isMaster ? Lang.T("This PC publishes") : Lang.T("This PC does not publish");
        await LoadServerAsync();
    }

    private async Task LoadServerAsync()
    {
        // Reset first so ServerText shows "Checking…" for the duration of the fetch.
        serverLoaded = false;
        server = await Licence.FullTemplateInfoAsync();
        serverLoaded = true;
    }

    private async Task ToggleMasterAsync()
    {
        // Only switching on is blocked; switching off is allowed even with an empty list.
        if (!isMaster && LocalItems == 0)
        {
            statusText = Lang.T("This PC's price list is empty — fill it first.");
            statusKind = "error";
            return;
        }

        isMaster = !isMaster;
        await Templates.SetMasterAsync(isMaster);
        statusText = isMaster ? Lang.T("This PC publishes") : Lang.T("This PC does not publish");
        statusKind = isMaster ? "ok" : "";
    }

    private async Task PublishNowAsync()
    {
        busy = true;
        var error = await Templates.PublishNowAsync();
        busy = false;
        statusKind = error is null ? "ok" : "error";
        statusText = error ?? Lang.T("Published ✓");
        await LoadServerAsync();
    }

    private async Task SaveBuiltInAsync()
    {
        busy = true;
        var error = await Templates.SaveBuiltInAsync("Laundry & Dry Cleaning", "Laundry Business", 10, new TemplateApplyOptions());
        busy = false;
        statusKind = error is null ? "ok" : "error";
        statusText = error ?? Lang.T("Built-in copy updated ✓ — Rebuild to use it");
    }

    private void OnPublished()
    {
        // The event may fire outside the component's render context, so the reload and re-render
        // go through InvokeAsync; the returned task is discarded.
        _ = InvokeAsync(async () =>
        {
            await LoadServerAsync();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Unsubscribing stops the service from calling back into a disposed component.
    /// </summary>
    public void Dispose() => Templates.Published -= OnPublished;
}
