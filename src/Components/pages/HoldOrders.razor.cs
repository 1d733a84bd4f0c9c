/*
 * Blazor page at /hold that lists the orders held in HoldService and draws all of its markup by
 * hand with RenderTreeBuilder instead of a Razor template. It subscribes to Holds.Changed in
 * OnInitialized and unsubscribes in Dispose, so the list redraws whenever the service reports a
 * change. Each card either navigates to New Drop Order with the order number in the query string
 * or starts a two-step delete. In that delete, AskDelete checks permission and sets deleteNumber,
 * which makes BuildRenderTree add the confirmation dialog. DeleteAsync then asks the service to
 * delete and either clears deleteNumber to close the dialog or keeps it open with the returned
 * error.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.pages;

/// <summary>Held New Drop Order payments. A cashier parks an order on screen and
/// serves the next customer; this list holds each parked ticket until its customer
/// returns and pays. Backed by HoldService.</summary>
[Route("/hold")]
public class HoldOrders : ComponentBase, IDisposable
{
    /// <summary>
    /// Filled by the framework's injection before OnInitialized runs, and null! only silences
    /// nullability warnings until then.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;
    [Inject] private HoldService Holds { get; set; } = null!;

    /// <summary>Order pending delete confirmation (null = no dialog).</summary>
    private string? deleteNumber;

    /// <summary>
    /// Message from the last failed delete, shown only inside the dialog. AskDelete clears it
    /// before a new dialog opens, so an earlier failure's text never appears for a different order.
    /// </summary>
    private string error = "";

    /// <summary>
    /// Paired with the unsubscribe in Dispose; without it the service would keep a reference to
    /// this component and call it after the page is gone.
    /// </summary>
    protected override void OnInitialized()
        => Holds.Changed += OnChanged;

    /// <summary>
    /// Changed may be raised off the renderer's synchronization context, so InvokeAsync moves
    /// StateHasChanged onto it. The returned task is not awaited.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>Resume a held order — New Drop Order reopens with it.</summary>
    private void Continue(string number)
        => Nav.NavigateTo("/drop?resume=" + Uri.EscapeDataString(number));

    /// <summary>Ask before deleting — needs ClearOrder, then the dialog confirms.</summary>
    private async Task AskDelete(string number)
    {
        // When EnsureAsync returns false the method stops here, so no dialog opens and the current
        // error and deleteNumber stay untouched.
        if (!await Auth.EnsureAsync(Permission.ClearOrder, "Delete a held order")) return;
        error = "";
        deleteNumber = number;
    }

    private async Task DeleteAsync()
    {
        // Guards a confirm click that arrives after the dialog was already closed.
        if (deleteNumber is null) return;
        // The service returns null on success or a message string on failure.
        var err = await Holds.DeleteAsync(deleteNumber);
        // On failure deleteNumber is kept, so the dialog stays open and shows the message under
        // its text.
        if (err is not null) { error = err; return; }
        // Clearing this closes the dialog on the render that follows the click handler.
        deleteNumber = null;
    }

    /// <summary>How long an order has been parked — keeps short-lived holds readable
    /// and shows the date for older ones.</summary>
    private static string Ago(DateTime at)
    {
        // Measured against local time. A HeldAt later than now gives a negative span, which is
        // below one minute and so reads "just now".
        var span = DateTime.Now - at;
        if (span.TotalMinutes < 1) return Lang.T("just now");
        // The casts truncate rather than round: 59.9 minutes shows "59 min ago", and 90 minutes
        // falls to the next branch as "1 h ago".
        if (span.TotalMinutes < 60) return Lang.T("{0} min ago", (int)span.TotalMinutes);
        if (span.TotalHours < 24) return Lang.T("{0} h ago", (int)span.TotalHours);
        // Holds of 24 hours or more show only day and abbreviated month in Lang.Culture, with no
        // year or time.
        return at.ToString("dd MMM", Lang.Culture);
    }

    public void Dispose() => Holds.Changed -= OnChanged;

    /// <summary>
    /// The integers passed to builder are Blazor sequence numbers that the renderer uses to match
    /// frames between renders, so each call site keeps a fixed literal.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // display:contents lets this wrapper carry the theme class without adding a layout box of
        // its own.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wv-themed");
        builder.AddAttribute(2, "style", "display:contents");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "storebranch-screen");
        RenderHeader(builder);
        builder.AddMarkupContent(5, "\n\n    ");

        builder.OpenElement(6, "section");
        builder.AddAttribute(7, "class", "storebranch-panel hold-panel");
        if (Holds.Count == 0)
        {
            RenderEmpty(builder);
        }
        else
        {
            // The ChildContent fragment enumerates Holds.Orders when TouchScroller renders it, so
            // it reads the service's list as it stands at that render.
            builder.OpenComponent<TouchScroller>(8);
            builder.AddComponentParameter(9, "BodyClass", "hold-list");
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(list =>
            {
                foreach (HeldOrder held in Holds.Orders)
                    RenderCard(list, held);
            }));
            builder.CloseComponent();
        }
        builder.CloseElement(); // section
        builder.CloseElement(); // screen

        // The dialog sits outside the screen element but inside the themed wrapper, and it appears
        // only while a delete is pending.
        if (deleteNumber != null)
            RenderDeleteDialog(builder);

        builder.CloseElement(); // themed wrapper
    }

    /// <summary>
    /// Static because it uses no component state, only translated constant text.
    /// </summary>
    private static void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "storebranch-header");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "storebranch-header-left");
        builder.OpenElement(4, "div");

        builder.OpenElement(5, "h1");
        builder.AddContent(6, Lang.T("Hold Orders"));
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n                ");
        builder.OpenElement(8, "p");
        builder.AddContent(9, Lang.T("Orders parked with the Hold button. Tap Continue to finish one."));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private static void RenderEmpty(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "corp-empty");
        // AddMarkupContent inserts raw markup, and only constant strings are passed to it here.
        builder.AddMarkupContent(2, "<div>⏸</div>\n                ");
        builder.OpenElement(3, "strong");
        builder.AddContent(4, Lang.T("No orders on hold"));
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n                ");
        builder.OpenElement(6, "span");
        builder.AddContent(7, Lang.T("On New Drop Order, tap ⏸ Hold to park an order and serve the next customer."));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// held is captured by both button lambdas, so each card's buttons act on that card's own order
    /// number.
    /// </summary>
    private void RenderCard(RenderTreeBuilder builder, HeldOrder held)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "hold-card");

        // Number, age, customer and contents
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "hold-main");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "hold-top");
        builder.OpenElement(6, "strong");
        builder.AddContent(7, held.Number);
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n                                ");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "corp-pill estimate");
        builder.AddMarkupContent(11, "⏸ ");
        builder.AddContent(12, Ago(held.HeldAt));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(13, "\n                            ");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "hold-customer");
        builder.AddContent(16, held.CustomerDisplay);
        builder.AddContent(17, " ");
        // The phone and its bullet separator are added only when the phone is not blank, so
        // customers without one show just the name.
        builder.AddContent(18, string.IsNullOrWhiteSpace(held.CustomerPhone) ? "" : "• " + held.CustomerPhone);
        builder.CloseElement();

        builder.AddMarkupContent(19, "\n                            ");
        builder.OpenElement(20, "small");
        builder.AddContent(21, held.ItemsSummary);
        builder.CloseElement();

        builder.AddMarkupContent(22, "\n                            ");
        builder.OpenElement(23, "small");
        builder.AddContent(24, Lang.T("{0} line(s) • {1} pcs • Ready {2}",
            held.Lines.Count, held.Pieces, held.DueAt.ToString(Dates.F(""), Lang.Culture)));
        builder.AddMarkupContent(25, "\n                                ");
        // The "held by" part is added only when HeldBy is not blank.
        builder.AddContent(26, string.IsNullOrWhiteSpace(held.HeldBy) ? "" : "• " + Lang.T("held by {0}", held.HeldBy));
        builder.CloseElement();

        builder.CloseElement(); // hold-main

        // Total and any part payment
        builder.AddMarkupContent(27, "\n                        ");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "hold-money");
        builder.OpenElement(30, "strong");
        builder.AddContent(31, Money.Symbol);
        builder.AddContent(32, " ");
        // ToString without a culture formats with the current thread culture, unlike the dates on
        // this card, which use Lang.Culture.
        builder.AddContent(33, held.Total.ToString("0.00"));
        builder.CloseElement();
        // The paid and balance line appears only for a positive Paid; zero or below shows the
        // total alone.
        if (held.Paid > 0m)
        {
            builder.OpenElement(34, "small");
            builder.AddContent(35, Lang.T("Paid"));
            builder.AddContent(36, " ");
            builder.AddContent(37, Money.Symbol);
            builder.AddContent(38, " ");
            builder.AddContent(39, held.Paid.ToString("0.00"));
            builder.AddMarkupContent(40, " • ");
            builder.AddContent(41, Lang.T("Bal"));
            builder.AddContent(42, " ");
            builder.AddContent(43, Money.Symbol);
            builder.AddContent(44, " ");
            builder.AddContent(45, held.Balance.ToString("0.00"));
            builder.CloseElement();
        }
        builder.CloseElement(); // hold-money

        // Actions
        builder.AddMarkupContent(46, "\n                        ");
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "hold-actions");

        builder.OpenElement(49, "button");
        builder.AddAttribute(50, "type", "button");
        builder.AddAttribute(51, "class", "ok");
        builder.AddAttribute(52, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Continue(held.Number)));
        builder.AddMarkupContent(53, "▶ ");
        builder.AddContent(54, Lang.T("Continue"));
        builder.CloseElement();

        builder.AddMarkupContent(55, "\n                            ");
        builder.OpenElement(56, "button");
        builder.AddAttribute(57, "type", "button");
        builder.AddAttribute(58, "class", "danger");
        builder.AddAttribute(59, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => AskDelete(held.Number)));
        builder.AddMarkupContent(60, "🗑");
        builder.CloseElement();

        builder.CloseElement(); // hold-actions
        builder.CloseElement(); // hold-card
    }

    private void RenderDeleteDialog(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dxpos-overlay");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "corp-dialog");

        builder.OpenElement(4, "h2");
        // This is only called when deleteNumber is non-null, so the null-forgiving operator holds.
        builder.AddContent(5, Lang.T("Delete held order {0}?", deleteNumber!));
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n            ");
        builder.OpenElement(7, "p");
        builder.AddContent(8, Lang.T("The items are removed and can't be brought back. The order number is not used again."));
        builder.CloseElement();

        // An empty string means no failure yet, so no error box is drawn.
        if (!string.IsNullOrEmpty(error))
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "rp-empty error");
            builder.AddContent(11, error);
            builder.CloseElement();
        }

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "corp-dialog-actions");

        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => { deleteNumber = null; }));
        builder.AddContent(17, Lang.T("Back"));
        builder.CloseElement();

        builder.AddMarkupContent(18, "\n                ");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "type", "button");
        builder.AddAttribute(21, "class", "danger");
        builder.AddAttribute(22, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAsync));
        builder.AddMarkupContent(23, "🗑 ");
        builder.AddContent(24, Lang.T("Delete"));
        builder.CloseElement();

        builder.CloseElement(); // actions
        builder.CloseElement(); // dialog
        builder.CloseElement(); // overlay
    }
}
