using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.Layout;

// "Buy plan" popup. Shows the signed-in shop's status and pays through the
// server: plan + months → a HitPay invoice → the payment page opens in the PC's
// DEFAULT BROWSER → once the server finds it paid, this dialog switches itself
// to "Paid ✓".
//
// An offer that cannot be bought comes back with its reason — the words explain,
// and the same popup covers "Renew" once the licence has run out.
public partial class BuyDialog : ComponentBase, IDisposable
{
    [Inject] LicenceService Licence { get; set; } = default!;

    private BuyOffer? offer;
    private bool loading;
    private bool busy;
    private string? message;
    private bool messageBad;

    private string planCode = "";
    private int months = 1;

    // How the camera reads the code. A phone points at the screen nicely; the PC
    // holding this window cannot feed its own webcam back into itself while the
    // payment page is open beside it.
    private bool showQr;

    // Payment code drawn for the open payment, so the picture is made only once
    // per invoice.
    private Guid qrInvoice;
    private string qrPicture = "";

    private BuyPlan[] Plans => offer?.Plans ?? [];
    private BuyTerm[] Terms => offer?.Terms ?? [];

    private BuyPlan? Selected => Plans.FirstOrDefault(p => p.Code == planCode);

    private BuyPrice? PriceOf(int m) => Selected?.Prices?.FirstOrDefault(x => x.Months == m);

    protected override void OnInitialized()
    {
        Licence.Changed += OnChanged;
        Opened();
    }

    /// <summary>
    /// Unsubscribing keeps the service from calling back into a disposed dialog.
    /// </summary>
    public void Dispose() => Licence.Changed -= OnChanged;

    /// <summary>
    /// Changed can be raised off the render thread, so the work is marshalled through InvokeAsync
    /// before touching state.
    /// </summary>
    private void OnChanged() => InvokeAsync(() => { Opened(); StateHasChanged(); });

    // Fetch the prices and plans as the dialog opens.
    private bool wasVisible;

    private void Opened()
    {
        var now = Licence.BuyVisible;
        // Reload only when the dialog goes from hidden to shown. Changed fires for other reasons
        // too, and refetching on each one would wipe the user's pick and message.
        if (now && !wasVisible) { message = null; _ = LoadAsync(); }
        wasVisible = now;
    }

    private async Task LoadAsync()
    {
        // A fetch already in flight wins, so a second open or "Try again" never starts an
        // overlapping request.
        if (loading) { return; }
        loading = true;
        message = null;
        offer = null;
        StateHasChanged();

        // Each shop sees its own price, so the offer is fetched for the signed-in
        // licence.
        var (next, error) = await Licence.GetOfferAsync();
        offer = next;
        message = error;
        messageBad = error != null;

        if (next != null)
        {

            // Default to the shop's own plan, and to a term it can actually pick.
            var current = Plans.FirstOrDefault(p => p.Current && p.Allowed)
                          ?? Plans.FirstOrDefault(p => p.Allowed);
            // When no plan is allowed, planCode is empty, Selected is null and PayAsync does
            // nothing.
            planCode = current?.Code ?? "";
            // Keep the months already chosen if the new offer still has that term; otherwise take
            // the first term, or 1 when there are none.
            if (!Terms.Any(x => x.Months == months))
            {
                months = Terms.FirstOrDefault()?.Months ?? 1;
            }
        }

        loading = false;
        StateHasChanged();
    }

    private void Choose(BuyPlan p)
    {
        // A disallowed plan is ignored even if a click gets through.
        if (!p.Allowed) { return; }
        planCode = p.Code;
        message = null;
    }

    /// <summary>
    /// Matching ignores case, and a plan with no feature list has none of the features.
    /// </summary>
    private static bool Has(BuyPlan p, string feature) =>
        (p.Features ?? []).Any(f => string.Equals(f, feature, StringComparison.OrdinalIgnoreCase));

    // The features that mark a plan apart. Compare every plan on these rows.
    private sealed record FeatureRow(string Code, string Label);

    private static readonly FeatureRow[] FeatureRows =
    [
        new("multi-branch", "Several branches under one account"),
        new("owner-dashboard", "Owner dashboard on your phone"),
        new("corporate", "Corporate customers and monthly invoices"),
        new("whatsapp-api", "Automatic WhatsApp messages"),
    ];

    private static string TermLabel(int m) => m switch
    {
        1 => Lang.T("1 month"),
        12 => Lang.T("12 months"),
        _ => Lang.T("{0} months", m),
    };

    /// <summary>
    /// Whole amounts drop the cents and others keep two, with invariant grouping: 1200 gives "RM
    /// 1,200" and 30.5 gives "RM 30.50".
    /// </summary>
    private static string Money(decimal v) =>
        "RM " + v.ToString(v == decimal.Truncate(v) ? "N0" : "N2", CultureInfo.InvariantCulture);

    private static string Day(DateTime utc) => utc.ToLocalTime().ToString("d MMM yyyy", Lang.Culture);

    private string QrFor(BuyInvoice invoice)
    {
        // Redraw the picture only when the invoice changes, since rendering calls this on every
        // pass.
        if (qrInvoice != invoice.Id)
        {
            qrInvoice = invoice.Id;
            qrPicture = LicenceService.QrPicture(invoice.PayUrl ?? "");
        }
        return qrPicture;
    }

    // Make the payment: the server asks HitPay for an invoice; the payment code
    // and a button are drawn from its reply.
    private async Task PayAsync()
    {
        // busy stops a second click from starting a second invoice while the first request is
        // pending.
        if (busy || Selected == null) { return; }

        busy = true;
        message = null;
        var error = await Licence.StartBuyAsync(planCode, months);
        message = error;
        messageBad = error != null;
        busy = false;

        if (error == null)
        {
            // The page goes in the PC's DEFAULT BROWSER, and the code is kept as a
            // second way in. If the page cannot be opened the code is shown at once.
            var invoice = Licence.PendingInvoice;
            if (invoice != null)
            {
                // The code is shown only when the browser could not be opened.
                showQr = !LicenceService.OpenInBrowser(invoice.PayUrl ?? "");
                if (showQr)
                {
                    message = Lang.T("The payment page could not be opened on this PC. Please scan the code with a phone.");
                }
            }
        }
    }

    private async Task CheckNowAsync()
    {
        if (busy) { return; }
        busy = true;
        message = null;
        message = await Licence.CheckPendingNowAsync();
        // The check reply is shown as a plain note, not an error, even when the invoice is still
        // unpaid.
        messageBad = false;
        busy = false;
    }

    private void OpenBrowser(BuyInvoice invoice)
    {
        if (!LicenceService.OpenInBrowser(invoice.PayUrl ?? ""))
        {
            showQr = true;
            message = Lang.T("The payment page could not be opened on this PC. Please scan the code with a phone.");
            messageBad = true;
        }
    }

    private void Back()
    {
        message = null;
        // Dropping the pending invoice brings back the plan picker.
        Licence.ForgetPendingInvoice();
    }

    private void Close()
    {
        message = null;
        Licence.CloseBuy();
    }
}
