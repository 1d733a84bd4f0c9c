/*
 * Renders a setup checklist card for users who may open Settings, for as long as GettingStarted
 * reports it visible. Initialization subscribes to the GettingStarted and Licence change events
 * and, only if the card is shown, reads the order counts once into two fields. The step list is
 * rebuilt on every render from those counts and the current settings, and a plan step is appended
 * during a trial. Rendering counts the finished steps for the progress line and bar, and gives
 * each unfinished step a button that shows a tip through JS and then navigates. Dispose removes
 * the two handlers added at initialization.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components;

/// <summary>
/// The "getting started" checklist, shown until staff hide it. Every step checks
/// itself, and an unfinished step has a "Show me" button that opens the page and
/// points at the right button.
/// </summary>
public class GettingStartedCard : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private LicenceService Licence { get; set; } = default!;
    [Inject] private OrderService OrderDb { get; set; } = default!;
    [Inject] private PosSettingsService Pos { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;

    /// <summary>
    /// Order totals are set only in OnInitializedAsync, so they stay 0, and the order and collect
    /// steps stay unfinished, when the card was hidden at start or counting failed.
    /// </summary>
    private int orders;
    private int collected;

    /// <summary>Shown only to those who may open Settings, and only until it is hidden.</summary>
    private bool Show => GettingStarted.Visible && Auth.Can(Permission.OpenSettings);

    /// <summary>
    /// The steps, as there and then. The order-dependent ones check themselves from
    /// the order counts (loaded when the card appears); the settings checks re-run
    /// on every render.
    /// </summary>
    private List<Step> Steps => WithPlan([
        new("prices", "💰", Lang.T("Check your prices"),
            Lang.T("Change any price you charge differently. Every item and service is in Items & Pricing."),
            GettingStarted.IsDone("prices"), "/settings/items", ".ip-items .ip-tile",
            Lang.T("Tap an item, then a service on the right, then ✎ Edit to change its price.")),
        new("staff", "👥", Lang.T("Add your staff"),
            Lang.T("Each staff member gets their own name and PIN, so you can see who served each order."),
            Auth.ActiveUsers.Count() > 1, "/settings/users", ".pm-add",
            Lang.T("Tap ＋ Add to add a staff member and choose their PIN.")),
        new("printer", "🧾", Lang.T("Connect the receipt printer"),
            Lang.T("Choose the printer and print a test ticket."),
            PrinterService.IsSet(Pos.Current.Receipts), "/settings/printing", ".rp-panel",
            Lang.T("Choose your printer here, then tap Print Test.")),
        new("order", "🧺", Lang.T("Make your first order"),
            Lang.T("Try a test order: tap an item, choose the service, set the ready date and print the ticket."),
            orders > 0, "/drop", ".dxpos-item-grid",
            Lang.T("Tap an item to start. Then choose the service, and tap Print or Payment.")),
        new("collect", "📦", Lang.T("Hand an order back"),
            Lang.T("At Collection, scan the ticket's barcode (or type the order number) and tap Collect."),
            collected > 0, "/ready", ".rc-search",
            Lang.T("Scan the ticket's barcode here, or type the order number.")),
    ]);

    /// <summary>
    /// A plan step is added only when the licence is a trial and Info is non-null. Its Done is
    /// always false and it has no route, so its button is handled by the plan branch of
    /// ShowMeAsync.
    /// </summary>
    private List<Step> WithPlan(List<Step> baseSteps) => Licence.IsTrial && Licence.Info is { } info
        ? [.. baseSteps, new Step("plan", "🛒", Lang.T("Choose your plan"),
            Lang.T("Your free trial ends on {0}. Buy a plan before then and DorviNor keeps working without a break.",
                info.ExpiresAt.ToLocalTime().ToString(Dates.F("dd MMM yyyy"), System.Globalization.CultureInfo.InvariantCulture)),
            false)]
        : baseSteps;

    protected override async Task OnInitializedAsync()
    {
        // Both handlers are subscribed before the Show check, so a card that starts hidden still
        // re-renders when visibility or the licence changes.
        GettingStarted.Changed += OnChanged;
        Licence.Changed += OnChanged;
        if (!Show) return;

        try
        {
            // Missing "all" or "collected" keys read as 0 through GetValueOrDefault. Any exception
            // is logged and the counts keep their previous values.
            var counts = await OrderDb.CountsAsync();
            orders = counts.GetValueOrDefault("all");
            collected = counts.GetValueOrDefault("collected");
        }
        catch (Exception ex) { ErrorLog.Write("Getting started: counting orders", ex); }
    }

    /// <summary>Opens the step's page and points a tip at the button, so staff know
    /// exactly where to tap. The plan step opens the buy screen instead.</summary>
    private async Task ShowMeAsync(Step s)
    {
        // The plan step is tested first because it has no route and would otherwise fall into the
        // early return below.
        if (s.Key == "plan") { Licence.ShowBuy(); return; }
        if (s.Route is null) return;
        if (s.Selector is not null)
            try { await JS.InvokeVoidAsync("dorvinorTip.show", s.Selector, s.Tip ?? s.Title); } catch { /* never let a tip break the tour */ }
        Nav.NavigateTo(s.Route);
    }

    private void Hide() => GettingStarted.Hide();

    /// <summary>
    /// InvokeAsync moves the re-render onto the renderer's synchronization context, because the
    /// events may be raised from elsewhere.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Without these removals the event sources would keep calling StateHasChanged on a
        // disposed component.
        GettingStarted.Changed -= OnChanged;
        Licence.Changed -= OnChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Show) return;

        // Steps builds a new list on each access, so it is read once here and the count, progress
        // and rows all see the same snapshot.
        var steps = Steps;
        int done = steps.Count(step => step.Done);
        // During a trial the plan step is never done, so allDone stays false and the header shows
        // Hide instead of Close.
        bool allDone = done == steps.Count;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "wv-start");

        // Title, progress line and the hide button
        builder.OpenElement(2, "header");
        builder.OpenElement(3, "div");
        builder.OpenElement(4, "h2");
        builder.AddMarkupContent(5, "🚀 ");
        builder.AddContent(6, Lang.T("Getting started"));
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n");
        builder.OpenElement(8, "p");
        builder.AddContent(9, allDone
            ? Lang.T("All done — DorviNor is ready for your customers. 🎉")
            : Lang.T("{0} of {1} done • a few minutes each", done, steps.Count));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n");
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "wv-start-hide");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Hide));
        builder.AddContent(15, allDone ? "✓ " + Lang.T("Close") : Lang.T("Hide"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n");

        // Progress bar
        int percent = steps.Count == 0 ? 0 : done * 100 / steps.Count;
        // The width comes from the integer division just above, which truncates: 2 of 5 steps
        // gives 200 / 5 = 40%, and 1 of 6 gives 100 / 6 = 16%.
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "wv-start-bar");
        builder.OpenElement(19, "i");
        builder.AddAttribute(20, "style", "width:" + percent.ToString() + "%");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n");

        // The steps themselves
        builder.OpenElement(22, "ol");
        foreach (var step in steps)
        {
            builder.OpenElement(23, "li");
            // An empty class string is used for unfinished steps, so only finished rows get the
            // done style.
            builder.AddAttribute(24, "class", step.Done ? "done" : "");
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "wv-start-ic");
            builder.AddContent(27, step.Done ? "✓" : step.Icon);
            builder.CloseElement();
            builder.AddMarkupContent(28, "\n");
            builder.OpenElement(29, "div");
            builder.OpenElement(30, "strong");
            builder.AddContent(31, step.Title);
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n");
            builder.OpenElement(33, "small");
            builder.AddContent(34, step.Text);
            builder.CloseElement();
            builder.CloseElement();
            if (!step.Done)
            {
                builder.OpenElement(35, "button");
                builder.AddAttribute(36, "type", "button");
                // A C# foreach gives each iteration a fresh step variable, so each lambda opens
                // its own step rather than the last one.
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowMeAsync(step)));
                builder.AddContent(38, Lang.T("Show me"));
                builder.AddMarkupContent(39, " →");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private sealed record Step(string Key, string Icon, string Title, string Text, bool Done,
        string? Route = null, string? Selector = null, string? Tip = null);
}
