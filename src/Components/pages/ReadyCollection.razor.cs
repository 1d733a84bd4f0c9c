/*
 * Runs the counter's collection screen as a hand-built Blazor component: it lists orders by status
 * tab or search, previews one order with its live storage charge and balance, and records its
 * collection with a payment, or marks orders ready one at a time or in bulk. A scan, a ?number=
 * address or Enter in the search box all go through OpenNumberAsync, which sets the tab and the
 * focus fields, calls LoadAsync to fill list, then SelectAsync to fetch the order and work out
 * fee. The collect dialog reads the same selected, fee and feeWaived state through Fee and
 * AmountDue, so the preview and the payment always agree; PayAndCollectAsync or
 * CollectPayLaterAsync then hand off to CollectAsync, which stores the collection, prints, sends
 * WhatsApp and leaves the page on a clean run. Store, scanner and navigation events are subscribed
 * in OnInitializedAsync and removed in Dispose, and every handler re-enters the renderer through
 * InvokeAsync before touching state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.pages;

// Collection.
//
// This page is where staff meet the customer, so it is built the way the
// POS is: scan first, then take the money, then collect — all on one screen.
[Route("/ready")]
public class ReadyCollection : ComponentBase, IDisposable
{
    /// <summary>
    /// Blazor sets these injected services before OnInitializedAsync runs, so the null!
    /// initializers are never read as null by the methods below.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ScannerService Scanner { get; set; } = null!;
    [Inject] private WhatsAppService WhatsApp { get; set; } = null!;
    [Inject] private PrinterService Printer { get; set; } = null!;
    [Inject] private PosSettingsService Pos { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;
    [Inject] private OrderService OrderDb { get; set; } = null!;

    /// <summary>
    /// One of "ready", "inprocess" or "collected"; any other value falls through to the ready query
    /// in LoadAsync and the "ready" label in BuildList. It also decides whether the bulk tick
    /// controls appear.
    /// </summary>
    private string tab = "ready";
    /// <summary>
    /// Bound to the search input. While it is non-empty, LoadAsync ignores both the tab filter and
    /// the one-customer focus and searches every status.
    /// </summary>
    private string search = "";
    /// <summary>
    /// The rows on the left. LoadAsync replaces it as a whole on every call, and bulk marking and
    /// the open-order count read it as it stands.
    /// </summary>
    private List<SavedOrder> list = new();
    /// <summary>
    /// Tab badge counts keyed by "ready", "inprocess" and "collectedtoday", refreshed on every
    /// LoadAsync; Count shows "0" for a missing key.
    /// </summary>
    private Dictionary<string, int> counts = new();

    /// <summary>
    /// Status line under the action buttons. It is rendered only while an order is selected, and
    /// messageBad both picks the "bad" style and stops CollectAsync from leaving the page.
    /// </summary>
    private string message = "";
    private bool messageBad;
    /// <summary>
    /// Error text shown inside the collect dialog; it is cleared whenever the dialog opens, the
    /// method changes or a collect starts.
    /// </summary>
    private string dialogError = "";

    /// <summary>
    /// Always fetched fresh from OrderDb in SelectAsync rather than taken from list, so it carries
    /// the stored payments and status. fee is worked out at the same moment, and only for a
    /// non-corporate order not yet collected; otherwise it is null.
    /// </summary>
    private SavedOrder? selected;
    private StorageFee? fee;
    /// <summary>
    /// SelectAsync resets this to false, so a waiver never carries over from one order to the next.
    /// </summary>
    private bool feeWaived;
    /// <summary>
    /// True only while a store call runs in CollectAsync, MarkReadyAsync or MarkPickedReadyAsync;
    /// the action buttons bind their disabled attribute to it.
    /// </summary>
    private bool busy;

    // ?number= restricts the screen to one customer's orders: the whole point
    // is to collect a trolley, not to hunt through the branch's list.
    private bool Focused => onlyNumber != null;
    /// <summary>
    /// onlyCustomerName comes from the scanned order in OpenNumberAsync. onlyCustomerDue is
    /// recomputed in LoadAsync's focused branch as the sum of the non-corporate balances in list.
    /// </summary>
    private string onlyCustomerName = "";
    private decimal onlyCustomerDue;
    // A receipt can hold several orders; the ticked ones are billed and
    // ready together.
    private readonly HashSet<string> picked = new();

    // ----- picking orders up in process

    // Anything not yet collected or cancelled — what a customer at the counter
    // is "still owed". Money still owing on a collected corporate order is not
    // something to dump on the customer as they leave.
    private static bool IsOpenOrder(SavedOrder o) =>
        o.Status is OrderStatus.InProcess or OrderStatus.Ready
        || (o.Status == OrderStatus.Collected && !o.IsCorporate && o.Balance > 0);

    /// <summary>
    /// Clears the focus but keeps tab, search and the current selection, so the preview stays while
    /// the list falls back to the tab or the search.
    /// </summary>
    private async Task ShowAllAsync()
    {
        onlyCustomer = null;
        onlyNumber = null;
        await LoadAsync();
    }

    /// <summary>
    /// Navigating to /ready again with a different query reuses this instance without re-running
    /// initialization, which is why LocationChanged is subscribed here as well. The address is read
    /// after the first load, so a link that arrives with ?number= opens its order straight away.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        OrderDb.Changed += OnOrdersChanged;
        Scanner.Scanned += OnScanned;
        Nav.LocationChanged += OnLocationChanged;
        await LoadAsync();
        await OpenFromAddressAsync();
    }

    /// <summary>
    /// Removes the three handlers; without this the services would keep a reference to the page and
    /// go on calling StateHasChanged on it after it has left the screen.
    /// </summary>
    public void Dispose()
    {
        OrderDb.Changed -= OnOrdersChanged;
        Scanner.Scanned -= OnScanned;
        Nav.LocationChanged -= OnLocationChanged;
    }

    /// <summary>
    /// The store's Changed event is raised outside the component's render cycle, so the reload runs
    /// through InvokeAsync on the renderer's context and StateHasChanged is called by hand, because
    /// a render does not follow automatically.
    /// </summary>
    private void OnOrdersChanged() =>
        InvokeAsync(async () =>
        {
            await LoadAsync();
            StateHasChanged();
        });

    // The POS opens ?number=X on this page.
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e) =>
        InvokeAsync(async () =>
        {
            // Re-reads the query on every navigation, including a move to this page with no
            // number; in that case OpenFromAddressAsync finds nothing and the screen keeps its
            // state.
            await OpenFromAddressAsync();
            StateHasChanged();
        });

    /// <summary>
    /// Null for a corporate order, so the focused list then holds only the scanned order and none
    /// of the customer's others.
    /// </summary>
    private Guid? onlyCustomer;
    private string? onlyNumber;

    /// <summary>
    /// Parses the query by hand: pairs without '=' and keys other than the exact lower-case
    /// "number" are skipped. Each number pair is opened in turn, so with several only the last one
    /// stays on screen. Example: "?number=A%2012&amp;x=1" opens "A 12".
    /// </summary>
    private async Task OpenFromAddressAsync()
    {
        foreach (var pair in new Uri(Nav.Uri).Query.TrimStart('?')
                     .Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // A count of 2 keeps a value that itself contains '=' in one piece.
            var kv = pair.Split('=', 2);
            if (kv.Length != 2 || kv[0] != "number") continue;
            await OpenNumberAsync(Uri.UnescapeDataString(kv[1]));
        }
    }

    /// <summary>
    /// Trimmed because a barcode wedge usually ends its code with whitespace or a newline, which
    /// would make an exact lookup miss.
    /// </summary>
    private void OnScanned(string code) =>
        InvokeAsync(async () =>
        {
            await OpenNumberAsync(code.Trim());
            StateHasChanged();
        });

    // The one path a scan, a ?number= link and the search box all share.
    //
    // Server first, then the filter: exact number first, then phone for the
    // rest. That keeps "everything found” and "this order” behaving
    // differently, which is what staff expect of a barcode wedge.
    private async Task OpenNumberAsync(string number)
    {
        // An empty code, such as a scan of only whitespace, does nothing at all.
        if (number.Length == 0) return;
        // An exact lookup comes first; only when it fails does the text go to the wider search.
        var order = await OrderDb.GetAsync(number);
        // Not an order number: the text is put in the search box so LoadAsync lists partial, phone
        // or name matches across every status, and the red message says the exact lookup failed.
        // The tab and focus are left as they were, but the non-empty search overrides them in
        // LoadAsync.
        if (order is null)
        {
            search = number;
            await LoadAsync();
            message = Lang.T("Order {0} was not found.", number);
            messageBad = true;
            return;
        }

        // Show the order in its own tab, so it is not hidden behind another
        // tab's list.
        tab = order.Status switch
        {
            OrderStatus.InProcess => "inprocess",
            OrderStatus.Collected => "collected",
            _ => "ready",
        };
        // Cleared so that LoadAsync takes its focused branch; with text still in the box the
        // search branch would win. Cancelled and written-off orders fall to the "ready" tab in the
        // switch above.
        search = "";

        // One customer's orders per receipt, so the queue shows all of them
        // and the sale is still cashed up one order at a time.
        onlyCustomer = order.IsCorporate ? null : order.CustomerId;
        onlyNumber = order.Number;
        onlyCustomerName = order.CustomerDisplay;

        await LoadAsync();
        // Selected after the load, so the preview is a fresh fetch and the row highlight matches a
        // row that is actually in the new list.
        await SelectAsync(order.Number);

        // Counted over the whole focused list, the scanned order included when it is open.
        // Example: a scanned Ready order plus one In Process order for the same customer gives 2.
        var others = list.Count(IsOpenOrder);
        // The dialog opens by itself only when the list holds nothing but the scanned order and
        // that order is Ready; any other row for the customer produces the reminder instead, and
        // an In Process order alone only gets selected.
        if (list.Any(x => x.Number != order.Number))
        {
            message = Lang.T("{0} has {1} open orders — check them all before collecting.",
                onlyCustomerName, others);
            messageBad = false;
        }
        else if (order.Status == OrderStatus.Ready)
        {
            // One order only and it is already Ready — the "scan and collect"
            // case — so take the money and hand it over in one step.
            OpenCollect();
        }
    }

    /// <summary>
    /// Three branches: a focused load with an empty search builds the customer's queue and returns
    /// early; otherwise a non-empty search queries every status, and an empty one queries the
    /// current tab. On the in-process tab the result, search results included, is sorted by due
    /// date, and picks that are no longer listed are dropped.
    /// </summary>
    private async Task LoadAsync()
    {
        counts = await OrderDb.CountsAsync();

        // Only the trimmed text decides the branch, so spaces alone count as no search here.
        var text = search.Trim();

        // Scanned: the whole order, whatever its status — collect it, or
        // mark it ready if the counter has that belief.
        if (onlyNumber is not null && text.Length == 0)
        {
            // The customer's whole list first, so the preview can say
            // “3 open orders here”; the scanned one is fetched directly and
            // put in, so it shows even when its status has no tab of its own.
            var theirs = onlyCustomer is { } cid
                ? (await OrderDb.SearchAsync(new()
                {
                    Filter = "all", CustomerId = cid, Limit = 300,
                })).Where(IsOpenOrder).ToList()
                : [];
            // theirs holds the customer's open orders, at most 300 from the query, or is empty for
            // a corporate scan, in which case the scanned order is the one that gets fetched
            // below.
            var scanned = onlyNumber;

            // The scanned order is kept even once another person has taken
            // it, so the screen can say why rather than look empty. Orders
            // already collected and paid drop off — this is a queue to
            // clear.
            if (theirs.All(x => x.Number != scanned))
            {
                // Added whatever its status, so a scanned order that is collected and paid, or
                // cancelled, still shows. If the fetch returns null the list can end up empty.
                var fetched = await OrderDb.GetAsync(scanned!);
                if (fetched is not null) theirs.Add(fetched);
            }

            // false sorts before true, so uncollected orders come first and each group runs from
            // the earliest due date.
            list = theirs
                .OrderBy(x => x.Status == OrderStatus.Collected)
                .ThenBy(x => x.DueAt)
                .ToList();
            // Corporate balances are left out because they are billed by invoice and not taken at
            // the counter.
            onlyCustomerDue = list.Where(x => !x.IsCorporate).Sum(x => x.Balance);
            // Bulk ticks are hidden while focused, so any picks left from an earlier screen are
            // cleared instead of being run unseen.
            picked.Clear();
            // Returning here skips the in-process sort and the pick pruning below, since the
            // focused list has its own order.
            return;
        }

        // A search is capped at 100 rows and ignores the tab, so for instance a phone number finds
        // that customer's collected orders too.
        if (text.Length > 0)
        {
            // A search looks across the branch's whole work, every status.
            list = await OrderDb.SearchAsync(new()
            {
                Filter = "all",
                Text = text,
                Limit = 100,
            });
        }
        else
        {
            // The collected tab starts at DateTime.Today, local midnight, so it shows only today's
            // collections; the default arm serves "ready" and any unknown tab key.
            list = tab switch
            {
                // Filtered on the server, so a busy collected day is never
                // cut short by a client-side cap.
                "inprocess" => await OrderDb.SearchAsync(new()
                {
                    Filter = "inprocess", Limit = 500,
                }),
                "collected" => await OrderDb.SearchAsync(new()
                {
                    Filter = "collected", From = DateTime.Today, Limit = 500,
                }),
                _ => await OrderDb.SearchAsync(new()
                {
                    Filter = "ready", Limit = 500,
                }),
            };
        }

        // In Process is the queue to work down: oldest first, so nothing
        // stays in the back indefinitely.
        if (tab == "inprocess")
            list = list.OrderBy(x => x.DueAt).ToList();

        // A ticked order that is no longer shown in this tab stays ticked
        // only until the next refresh drops it.
        picked.RemoveWhere(n => list.All(x => x.Number != n));
    }

    /// <summary>
    /// Missing keys read as "0", so a badge still renders before the first counts arrive or when
    /// the store leaves a status out.
    /// </summary>
    private string Count(string key) => counts.TryGetValue(key, out var c) ? c.ToString() : "0";

    /// <summary>
    /// Leaving for another tab ends the focus, the search and any ticks, but keeps the selected
    /// order in the preview.
    /// </summary>
    private async Task SetTabAsync(string key)
    {
        tab = key;
        search = "";
        onlyCustomer = null;
        onlyNumber = null;
        picked.Clear();
        await LoadAsync();
    }

    // Debounced, so a fast typist does not query for every key.
    private int searchVersion;

    /// <summary>
    /// Every keystroke bumps the version and waits 250 ms; only the call whose version is still
    /// current reloads. Example: keys at 0, 100 and 200 ms make versions 1, 2 and 3, and only
    /// version 3 loads, at about 450 ms. The counter is touched only on the renderer's context, so
    /// the increments do not race.
    /// </summary>
    private async Task SearchTypedAsync()
    {
        int version = ++searchVersion;
        await Task.Delay(250);
        if (version != searchVersion) return;
        await LoadAsync();
    }

    /// <summary>
    /// Keys other than Enter return at once, so this handler does not add to the typing cost that
    /// the debounce is there to avoid.
    /// </summary>
    private async Task SearchKeyAsync(KeyboardEventArgs e)
    {
        if (e.Key != "Enter") return;

        // Enter acts on what is being looked at: an exact number opens
        // that order; a single match selects it; several matches
        // just filter the list for the counter to choose from.
        var text = search.Trim();
        // Compared without regard to case, but the stored number is passed on, so the exact lookup
        // in OpenNumberAsync receives the order's own spelling.
        if (list.FirstOrDefault(x => x.Number.Equals(text, StringComparison.OrdinalIgnoreCase)) is { } exact)
        {
            await OpenNumberAsync(exact.Number);
            return;
        }

        // One match is only selected, without focusing on its customer; several or none go to
        // OpenNumberAsync with the raw text, which returns at once for empty text and otherwise
        // tries an exact lookup before falling back to the search.
        if (list.Count == 1)
            await SelectAsync(list[0].Number);
        else
            await OpenNumberAsync(text); // phone/name exact match
    }

    /// <summary>
    /// Clears message first, which is why callers that want a status line set it only after this
    /// call. The storage charge is worked out from the storage settings, the order total and the
    /// ready date, or the due date when the order was never marked ready, up to now. An unknown
    /// number leaves selected and fee both null.
    /// </summary>
    private async Task SelectAsync(string number)
    {
        message = "";
        selected = await OrderDb.GetAsync(number);
        feeWaived = false;
        fee = selected is { IsCorporate: false, Status: not OrderStatus.Collected }
            ? StorageFeeCalculator.Calculate(
                Pos.Current.Storage,
                selected.Total,
                selected.ReadyAt ?? selected.DueAt,
                DateTime.Now)
            : null;
    }

    // ----- collection

    // The charge can be waived, which is a discount and needs someone with the
    // right to give one.
    private decimal Fee => selected is { IsCorporate: false } && fee is not null && !feeWaived
        ? fee.Amount
        : 0;

    // What the visit either owes right now or still recorded as unpaid. The
    // charge is added at this moment even before it has been taken, so it is
    // the live figure and not just the stored balance.
    private decimal AmountDue => selected is { IsCorporate: false }
        ? Math.Max(0, selected.Total + Fee - selected.Paid)
        : 0;

    /// <summary>
    /// Only enabled methods, and never the pay-later kind, which has its own button; their order
    /// follows the settings, and the first one becomes the default in OpenCollect.
    /// </summary>
    private IEnumerable<PaymentMethodSetting> PayMethods =>
        Pos.Current.Payments.Methods.Where(m => m.Enabled && m.Kind != PaymentMethod.PayLater);

    // The method chip chosen for this payment.
    private PaymentMethodSetting? payMethod;

    // What is typed into the amount box — text, because a blank box must not
    // look like a pound of payment.
    private string payText = "";
    /// <summary>
    /// The reference typed for card, bank transfer or any method that asks for one; it is trimmed
    /// before use and cleared each time the dialog opens.
    /// </summary>
    private string payReference = "";

    /// <summary>
    /// False while no method is chosen, so change and rounding count only for a chosen cash method.
    /// </summary>
    private bool IsCash => payMethod?.Kind == PaymentMethod.Cash;

    // What the customer actually hands over when cash rounding is on.
    private decimal CashDue => Pos.Current.Payments.CashRounding
        ? Money.CashRound(AmountDue)
        : AmountDue;

    /// <summary>
    /// Parsed with the invariant culture after every comma is removed; text that does not parse
    /// gives 0 and a negative figure is raised to 0. Example: "1,250.50" reads as 1250.50.
    /// </summary>
    private decimal Entered =>
        decimal.TryParse(payText.Replace(",", ""),
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture,
            out var v)
            ? Math.Max(0, v)
            : 0;

    // Change only exists for cash, and only above the rounded amount due.
    private decimal ChangeDue => IsCash ? Math.Max(0, Entered - CashDue) : 0;

    /// <summary>
    /// Only opens the dialog; BuildRenderTree also requires selected to be non-null before drawing
    /// it.
    /// </summary>
    private bool showCollect;

    /// <summary>
    /// Resets everything the last dialog left behind. When no method is enabled, payMethod stays
    /// null, so the amount box is not drawn and Pay &amp; Collect stays disabled; pay later and
    /// plain collect remain available.
    /// </summary>
    private void OpenCollect()
    {
        if (selected is null) return;
        dialogError = "";
        payReference = "";
        payMethod = PayMethods.FirstOrDefault();
        SetDefaultAmount();
        showCollect = true;
    }

    // Changing method re-states the pre-filled amount, since cash can be
    // handed back and the others not.
    private void ChooseMethod(PaymentMethodSetting m)
    {
        // Any amount already typed is replaced with the default for the new method, because cash
        // may be due at the rounded figure while the other methods take the exact one.
        payMethod = m;
        dialogError = "";
        SetDefaultAmount();
    }

    // Opens full: the customer pays what is due, which is how a counter
    // settles most orders. Part payment is simply typing a lower figure.
    private void SetDefaultAmount() => payText = (IsCash ? CashDue : AmountDue)
        .ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    // Waiving is a discount, so it needs discount permission.
    private async Task ToggleWaiveAsync()
    {
        // Permission is asked only when switching the waiver on; putting the charge back needs
        // none.
        var waive = !feeWaived;
        if (waive && !await Auth.EnsureAsync(Permission.GiveDiscount, "Waive the storage charge")) return;

        // The amount box is refilled because AmountDue has just moved by the charge, and a stale
        // figure would turn into a part payment or an overpayment.
        feeWaived = !feeWaived;
        SetDefaultAmount();
    }

    // Take the money and collect, recording a real payment with the method,
    // the amount and the surcharge the setup applies.
    private async Task PayAndCollectAsync()
    {
        // Both guards mirror the render, where the Pay & Collect button is disabled without a
        // method.
        if (selected is null || payMethod is null) return;
        // Permission is checked before the figures, so someone without it never gets as far as the
        // amount and reference checks.
        if (!await Auth.EnsureAsync(Permission.TakePayment, "Take a payment")) return;

        var amount = Entered;
        if (amount <= 0)
        {
            dialogError = Lang.T("Enter the amount received.");
            return;
        }

        // A reference of only spaces counts as empty.
        var reference = payReference.Trim();
        if (payMethod.RequireReference && reference.Length == 0)
        {
            dialogError = Lang.T("Enter the {0}.", Lang.T(payMethod.ReferenceLabel));
            return;
        }

        // Read once, so the applied amount, the rounding and the change below all come from the
        // same due figure, storage charge included unless waived.
        var due = AmountDue;
        decimal change = 0, rounding = 0, applied;

        // Cash tendered at or above the rounded amount settles the whole balance. Example: due
        // 10.03, CashDue 10.05, 20.00 handed over gives applied 10.03, change 9.95 and rounding
        // 0.02.
        if (IsCash)
        {
            if (amount >= CashDue)
            {
                applied = due;
                change = amount - CashDue;
                rounding = CashDue - due;
            }
            else
            {
                // Below the rounded amount the whole tender is booked with no change and no
                // rounding, and the remaining balance is decided by the pay-later check below.
                applied = amount; // a part payment, no change
            }
        }
        else
        {
            // Card or other methods cannot give change, so anything above the balance is refused
            // rather than stored as an overpayment.
            if (amount > due)
            {
                dialogError = Lang.T("Amount is more than the balance ({0}).",
                    Money.Show(due, "0.00"));
                return;
            }
            applied = amount;
        }

        // Anything short of the full balance needs the pay-later right; without it the dialog
        // stays open with an error and nothing is stored.
        if (applied < due)
        {
            // Part payment — only with pay-later permission, and then
            // the rest stays owing on the order.
            if (!await Auth.EnsureAsync(Permission.PayLater, "Pay Later"))
            {
                dialogError = Lang.T("The full amount must be paid to collect.");
                return;
            }
        }

        // Amount is what counts against the balance, and Tendered is what was handed over. The
        // surcharge is a percentage of the applied amount, rounded to two places with the default
        // to-even rounding, so 40.00 at 2.5% gives 1.00.
        var payment = new OrderPayment
        {
            MethodId = payMethod.Id,
            MethodName = payMethod.Name,
            Method = payMethod.Kind,
            Amount = applied,
            Tendered = amount,
            Change = change,
            RoundingAdjustment = rounding,
            Surcharge = payMethod.SurchargePercent > 0
                ? Math.Round(applied * payMethod.SurchargePercent / 100, 2)
                : 0,
            Reference = reference,
            PaidAt = DateTime.Now,
            TakenBy = Auth.Current?.Name ?? "",
        };

        // Every check has passed at this point; CollectAsync owns the store call, the printing and
        // the leaving of the page.
        await CollectAsync(payment);

        // Appended only after a clean collect; when the store refused, the dialog error is showing
        // instead.
        if (!messageBad && change > 0)
            message += " " + Lang.T("Give change {0}.", Money.Show(change, "0.00"));
    }

    // Pay later — only with that permission; the full balance stays owing on
    // the order at the agreed terms.
    private async Task CollectPayLaterAsync()
    {
        // The full balance stays owing, and a null payment means CollectAsync neither prints nor
        // opens the drawer.
        if (!await Auth.EnsureAsync(Permission.PayLater, "Pay Later")) return;
        await CollectAsync(null);
    }

    // CollectAsync owns the collect-only path (payment null).
    private async Task CollectAsync(OrderPayment? payment)
    {
        // Also the entry point for the plain Collect button when nothing is due, with a null
        // payment.
        if (selected is null) return;
        // Kept in a local because SelectAsync below replaces selected with a fresh fetch.
        var o = selected;
        busy = true;
        dialogError = "";
        // The remark is set only when a positive charge was actually waived; Fee is already 0 in
        // that case, so the store sees both the zero and the reason.
        var feeRemark = fee is { Amount: > 0 } && feeWaived ? "(waived)" : "";
        // Returns error text, or null on success.
        var error = await OrderDb.CollectAsync(
            o, Fee, feeRemark, payment, Auth.Current?.Name ?? "");
        busy = false;

        // On failure the dialog stays open with the store's text and the selection is left as it
        // was.
        if (error is not null)
        {
            dialogError = error;
            return;
        }

        // Re-fetched so the receipt and the preview show the stored payment, balance and Collected
        // status.
        showCollect = false;
        await SelectAsync(o.Number);
        // Set after SelectAsync, which would otherwise clear it.
        message = Lang.T("{0} collected ✓", o.Number);
        messageBad = false;

        // The two outputs follow the setup, but only for the counter that has
        // the printer and the drawer attached — a phone or a tablet must
        // never fire a drawer that is not there.
        var receipt = Pos.Current.Receipts;
        // Only a collect with a payment reaches the printer or the drawer, and only on a machine
        // where a printer is attached; a pay-later collect goes straight to the WhatsApp step.
        if (payment is not null && selected is not null && Printer.HasPrinter)
        {
            // The drawer opens only for a cash payment and only when the receipt settings ask for
            // it.
            var openDrawer = payment.Method == PaymentMethod.Cash && receipt.OpenDrawerOnCash;
            // With printing on, the drawer request travels with the print job; with printing off,
            // a cash drawer is still opened on its own.
            if (receipt.PrintOnCollection)
            {
                var s = selected;
                // Built from the re-fetched order, so the receipt lists the payment just taken.
                var data = new ReceiptData(
                    s.Number, s.CustomerDisplay, s.CustomerPhone,
                    s.CreatedAt, s.DueAt, s.Lines,
                    s.Subtotal, s.Discount, s.GrandTotal,
                    s.Paid, s.Balance, s.Payments,
                    Auth.Current?.Name ?? "");

                // A non-null result is a warning; it is appended with ⚠, which keeps the page open
                // below.
                var result = await Printer.PrintOrderAsync(data, openDrawer, false, "COLLECTED");
                if (result is not null) message += " ⚠ " + result;
            }
            else if (openDrawer)
            {
                var result = await Printer.OpenDrawerAsync();
                if (result is not null) message += " ⚠ " + Lang.T("Cash drawer: {0}", result);
            }
        }

        // Quiet, so a collect on an order with no phone or with the message switched off adds
        // nothing to the status line.
        await SendWhatsAppAsync("collected", quiet: true);

        // The page goes home only after a clean run: a failed WhatsApp sets messageBad, and
        // printer or drawer trouble adds ⚠. Either keeps staff on the screen to read it.
        if (!messageBad && !message.Contains('⚠'))
            Nav.NavigateTo("/");
    }

    // ----- ready, one by one or a whole receipt

    private async Task MarkReadyAsync()
    {
        // Reached only from the Mark Ready button, which is drawn only for an In Process order.
        if (selected is null) return;

        busy = true;
        // Captured before the store call because SelectAsync replaces selected.
        var number = selected.Number;
        var error = await OrderDb.SetStatusAsync(selected, OrderStatus.Ready, Auth.Current?.Name ?? "");
        busy = false;

        // The order is re-fetched even on failure, so the preview shows what the store actually
        // holds.
        await SelectAsync(number);
        // The store's error text when it fails, otherwise the success line; a failure also skips
        // the WhatsApp step.
        message = error ?? Lang.T("{0} is ready ✓", number);
        messageBad = error is not null;

        if (error is not null) return;

        // WhatsApp — only where the setup allows it, and noted on the order.
        await SendWhatsAppAsync("ready", quiet: false);
    }

    /// <summary>
    /// Remove returns false when the number was not ticked, so one call either clears or adds it.
    /// </summary>
    private void TogglePick(string number)
    {
        if (!picked.Remove(number)) picked.Add(number);
    }

    /// <summary>
    /// Any tick at all clears everything; only with nothing ticked does it tick every row now
    /// listed.
    /// </summary>
    private void SelectAllToggle()
    {
        if (picked.Count > 0) { picked.Clear(); return; }
        foreach (var o in list) picked.Add(o.Number);
    }

    /// <summary>
    /// Works through the listed orders that are ticked, in list order. An order the store refuses
    /// is skipped and left out of the count, with no message of its own.
    /// </summary>
    private async Task MarkPickedReadyAsync()
    {
        busy = true;
        // In Process only here — picking up never touches a collected order
        // or one already at the counter.
        var done = 0;
        var sent = 0;
        // Read once before the loop, so every order in the run gets the same automatic-message
        // decision.
        var auto = WhatsApp.IsAutomatic("ready");
        foreach (var o in list.Where(x => picked.Contains(x.Number)).ToList())
        {
            var error = await OrderDb.SetStatusAsync(o, OrderStatus.Ready, Auth.Current?.Name ?? "");
            if (error is not null) continue;
            done++;
            // An order with no usable phone is marked ready without a message; only sends that
            // succeed are counted and noted on the order.
            if (auto && WhatsApp.NormalizePhone(o.CustomerPhone).Length > 0)
            {
                var r = await WhatsApp.SendAsync("ready", Context(o));
                if (r.Ok)
                {
                    sent++;
                    await OrderDb.NoteAsync(o, "whatsapp", "ready", Auth.Current?.Name ?? "");
                }
            }
        }
        busy = false;
        picked.Clear();
        // With automatic sending on, the line reports how many messages went; with manual sending
        // allowed, it says how to send each one by hand; with the message off, it adds nothing.
        message = Lang.T("{0} order(s) marked ready ✓", done)
                 + (auto ? " " + Lang.T("{0} WhatsApp sent.", sent)
                    : WhatsApp.CanSend("ready")
                        ? " " + Lang.T("Open each order in Ready to collect and tap 💬 to tell the customer.")
                        : "");
        messageBad = false;
        // Reloaded after the whole run, so orders now Ready leave the In Process list and the
        // badge counts update.
        await LoadAsync();
    }

    /// <summary>
    /// The ready date falls back to the due date for an order that was never marked ready.
    /// </summary>
    private static WhatsAppContext Context(SavedOrder o) => new(
        o.CustomerDisplay, o.CustomerPhone, o.Number, o.PieceCount,
        o.GrandTotal, o.Paid, o.Balance, o.ReadyAt ?? o.DueAt);

    // The 💬 button: a reminder once the order has waited a day, otherwise
    // the ready message.
    private async Task ReminderAsync()
    {
        // Cleared first because SendWhatsAppAsync only appends to message.
        if (selected is null) return;
        message = "";
        messageBad = false;
        // Same rule as the button's label: any waiting day past the ready date sends the
        // "uncollected" message instead of "ready".
        await SendWhatsAppAsync(DaysWaiting(selected) > 0 ? "uncollected" : "ready", quiet: false);
    }

    // quiet calls (right after a collect) say nothing when there is nothing
    // to send; the 💬 button states why nothing went.
    private async Task SendWhatsAppAsync(string key, bool quiet)
    {
        // Always works on the selected order; callers select the order before calling.
        if (selected is null) return;
        var o = selected;

        // IsOn tells a WhatsApp that is switched off entirely apart from this one message being
        // switched off, so the hint points at the right setting.
        if (!WhatsApp.CanSend(key))
        {
            if (!quiet)
                message += " " + (WhatsApp.IsOn
                    ? Lang.T("(This WhatsApp message is switched off — Settings → WhatsApp.)")
                    : Lang.T("(WhatsApp is off — Settings → WhatsApp.)"));
            return;
        }
        // Uses the service's normalised number, so a phone field holding only spaces or symbols is
        // treated as no number.
        if (WhatsApp.NormalizePhone(o.CustomerPhone).Length == 0)
        {
            if (!quiet) message += " " + Lang.T("(No mobile number on this order — WhatsApp not sent.)");
            return;
        }

        // The service's text is shown either way; a failure marks the line bad, which also stops
        // CollectAsync from leaving, and only a success is noted on the order.
        var result = await WhatsApp.SendAsync(key, Context(o));
        message += " 💬 " + result.Message;
        if (!result.Ok) messageBad = true;
        else await OrderDb.NoteAsync(o, "whatsapp", key, Auth.Current?.Name ?? "");
    }

    /// <summary>
    /// Counts calendar days and ignores the time of day: ready yesterday at 23:50 gives 1 today. No
    /// ready date gives 0, and a future date is raised to 0.
    /// </summary>
    private static int DaysWaiting(SavedOrder o) =>
        o.ReadyAt is { } r ? Math.Max(0, (DateTime.Today - r.Date).Days) : 0;

    // ----- display

    private string RowNote(SavedOrder o) => (o.Status switch
    {
        OrderStatus.Ready => Lang.T("Ready since {0}",
            (o.ReadyAt ?? o.DueAt).ToString("dd MMM", Lang.Culture))
            + (DaysWaiting(o) > 0 ? " • " + Lang.T("{0} day(s) waiting", DaysWaiting(o)) : ""),
        OrderStatus.Collected => Lang.T("Collected") + " " + (o.CollectedAt ?? DateTime.Now).ToString(Dates.F(), Lang.Culture),
        _ => (o.IsOverdue ? "⚠ " + Lang.T("Overdue") + " • " : "")
            + Lang.T("Ready by") + " " + o.DueAt.ToString(Dates.F(), Lang.Culture),
    }) + " • " + Lang.T("{0} items", o.PieceCount);

    // An order can be taken without a name — the till's CustomerName is
    // simply blank when no customer is attached.
    private static string ShownName(SavedOrder o) =>
        string.IsNullOrWhiteSpace(o.CustomerName) ? Lang.T("Walk-In Customer") : o.CustomerName;

    /// <summary>
    /// Cancelled and written-off share a style; In Process and any other status are styled by
    /// IsOverdue alone.
    /// </summary>
    private static string PillClass(SavedOrder o) => o.Status switch
    {
        OrderStatus.Ready => "approved",
        OrderStatus.Collected => "paid",
        OrderStatus.Cancelled => "cancelled",
        OrderStatus.WrittenOff => "cancelled",
        _ => o.IsOverdue ? "overdue" : "estimate",
    };

    /// <summary>
    /// Falls back the same way as PillClass, so the pill's text and colour always agree.
    /// </summary>
    private static string PillText(SavedOrder o) => o.Status switch
    {
        OrderStatus.Ready => Lang.T("Ready"),
        OrderStatus.Collected => Lang.T("Collected"),
        OrderStatus.Cancelled => Lang.T("Cancelled"),
        OrderStatus.WrittenOff => Lang.T("Written off"),
        _ => o.IsOverdue ? Lang.T("Overdue") : Lang.T("In Process"),
    };

    // The measure line under a bill row reads differently per unit and has
    // to say something at every kind of row, including the 0-quantity lines
    // an express service uses as a covering charge.
    private static string Measure(OrderLine l)
    {
        // Checked before the unit, so an express line shows only ⚡ and never a "0 ×" for its zero
        // quantity.
        if (l.IsExpress) return "⚡";
        // Examples: kg 2.456 shows "2.46 kg" and 3 shows "3.0 kg"; sqft 12 shows "12 sq ft"; any
        // other unit, such as pieces, shows "3 × " and the unit price.
        return l.Unit switch
        {
            "kg" => $"{l.Measure:0.0#} kg",
            "sqft" => $"{l.Measure:0.##} sq ft",
            "set" or "pair" => $"{l.Measure:0} {Units.Short(l.Unit, l.Measure)} × {Money.Show(l.UnitPrice, "0.00")}",
            _ => $"{l.Measure:0} × {Money.Show(l.UnitPrice, "0.00")}",
        };
    }

    // ----- layout

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The outer div uses display:contents, so it carries the theme class without adding a
        // layout box. The sequence numbers are fixed literals the renderer uses to match frames
        // between renders; a new frame needs a number of its own, not a reused neighbour's.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wv-themed");
        builder.AddAttribute(2, "style", "display:contents");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "storebranch-screen");

        // Title, and the one search box a scanner types into.
        builder.OpenElement(5, "header");
        builder.AddAttribute(6, "class", "storebranch-header");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "storebranch-header-left");
        builder.OpenElement(9, "div");
        builder.OpenElement(10, "h1");
        builder.AddContent(11, Lang.T("Collection"));
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");
        builder.OpenElement(13, "p");
        builder.AddContent(14, Lang.T("Scan the receipt barcode, or type the order no., phone or name."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "rc-search");
        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "type", "text");
        builder.AddAttribute(20, "class", "rc-search");
        builder.AddAttribute(21, "placeholder", Lang.T("🔍 Scan or type…"));
        // Enter acts on the list as it stands, which can still be the list from before the last
        // keystroke while the debounce waits.
        builder.AddAttribute(22, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, SearchKeyAsync));
        // A hand-written two-way binding: value shows search, the binder writes each keystroke
        // back and starts the debounced load, and SetUpdatesAttributeName tells the renderer that
        // the browser updates value itself.
        builder.AddAttribute(23, "value", BindConverter.FormatValue(search));
        builder.AddAttribute(24, "oninput", EventCallback.Factory.CreateBinder(this, async (string? value) =>
        {
            search = value ?? "";
            await SearchTypedAsync();
        }, search));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The three tabs with their counts.
        builder.AddMarkupContent(25, "\n");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "corp-summary rc-tabs");

        // The class of each tab button follows tab, so the highlight moves as soon as SetTabAsync
        // sets it, even before the load finishes.
        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "type", "button");
        builder.AddAttribute(30, "class", tab == "ready" ? "corp-sum on" : "corp-sum");
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTabAsync("ready")));
        builder.OpenElement(32, "span");
        builder.AddMarkupContent(33, "✅ ");
        builder.AddContent(34, Lang.T("Ready to collect"));
        builder.CloseElement();
        builder.OpenElement(35, "strong");
        builder.AddContent(36, Count("ready"));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(37, "\n");
        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "type", "button");
        builder.AddAttribute(40, "class", tab == "inprocess" ? "corp-sum on" : "corp-sum");
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTabAsync("inprocess")));
        builder.OpenElement(42, "span");
        builder.AddMarkupContent(43, "🧺 ");
        builder.AddContent(44, Lang.T("In Process"));
        builder.CloseElement();
        builder.OpenElement(45, "strong");
        builder.AddContent(46, Count("inprocess"));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(47, "\n");
        builder.OpenElement(48, "button");
        builder.AddAttribute(49, "type", "button");
        builder.AddAttribute(50, "class", tab == "collected" ? "corp-sum on" : "corp-sum");
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTabAsync("collected")));
        builder.OpenElement(52, "span");
        builder.AddMarkupContent(53, "📦 ");
        builder.AddContent(54, Lang.T("Collected today"));
        builder.CloseElement();
        builder.OpenElement(55, "strong");
        // The collected tab's badge reads the "collectedtoday" key, not "collected".
        builder.AddContent(56, Count("collectedtoday"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // The list on the left, the chosen order on the right.
        builder.AddMarkupContent(57, "\n");
        builder.OpenElement(58, "main");
        builder.AddAttribute(59, "class", "corp-layout");
        builder.OpenElement(60, "section");
        builder.AddAttribute(61, "class", "storebranch-panel corp-list-panel");

        // Same condition as LoadAsync's focused branch, so the banner shows exactly when the list
        // is one customer's queue; the outstanding part is shown only when there is something
        // owing.
        if (Focused && search.Length == 0)
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "rc-customer");
            builder.OpenElement(64, "div");
            builder.OpenElement(65, "strong");
            builder.AddMarkupContent(66, "👤 ");
            builder.AddContent(67, onlyCustomerName);
            builder.CloseElement();
            builder.AddMarkupContent(68, "\n");
            builder.OpenElement(69, "span");
            builder.AddContent(70, Lang.T("{0} open order(s)", list.Count(IsOpenOrder)));
            builder.AddContent(71, onlyCustomerDue > 0
                ? " · " + Lang.T("Outstanding {0}", Money.Show(onlyCustomerDue, "0.00"))
                : "");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(72, "\n");
            builder.OpenElement(73, "button");
            builder.AddAttribute(74, "type", "button");
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAllAsync));
            builder.AddMarkupContent(76, "✕ ");
            builder.AddContent(77, Lang.T("Show all"));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Bulk controls only on the unfocused, unsearched In Process list; BuildList draws the
        // tick boxes under the same condition, so the two must change together.
        if (tab == "inprocess" && search.Length == 0 && !Focused)
        {
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "rc-bulk");
            builder.OpenElement(80, "button");
            builder.AddAttribute(81, "type", "button");
            builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectAllToggle));
            builder.AddContent(83, picked.Count > 0 ? "☐ " + Lang.T("Clear") : "☑ " + Lang.T("Select all"));
            builder.CloseElement();
            builder.AddMarkupContent(84, "\n");
            builder.OpenElement(85, "button");
            builder.AddAttribute(86, "type", "button");
            builder.AddAttribute(87, "class", "ok");
            // Disabled with nothing ticked, or while another store call is running.
            builder.AddAttribute(88, "disabled", picked.Count == 0 || busy);
            builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MarkPickedReadyAsync));
            builder.AddMarkupContent(90, "✓ ");
            builder.AddContent(91, Lang.T("Mark Ready ({0})", picked.Count));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<TouchScroller>(92);
        builder.AddComponentParameter(93, "BodyClass", "corp-list");
        // Built from tab, search and onlyNumber, so the key changes whenever any of them does.
        builder.AddComponentParameter(94, "ResetKey", tab + search + onlyNumber);
        builder.AddAttribute(95, "ChildContent", (RenderFragment)BuildList);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(137, "\n");
        builder.OpenElement(138, "section");
        builder.AddAttribute(139, "class", "storebranch-panel corp-preview-panel");
        // message is drawn only in the branch below, so a status line set while nothing is
        // selected is not shown.
        if (selected is null)
        {
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "corp-empty");
            builder.AddMarkupContent(142, "<div>📦</div>\n");
            builder.OpenElement(143, "strong");
            builder.AddContent(144, Lang.T("Scan or tap an order"));
            builder.CloseElement();
            builder.AddMarkupContent(145, "\n");
            builder.OpenElement(146, "span");
            builder.AddContent(147, Lang.T("The storage charge and the balance to pay are worked out for you."));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            var o = selected;
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "corp-actions");
            // Collect is offered for In Process as well as Ready orders; for an In Process order
            // the dialog carries a warning.
            if (o.Status is OrderStatus.Ready or OrderStatus.InProcess)
            {
                builder.OpenElement(150, "button");
                builder.AddAttribute(151, "type", "button");
                builder.AddAttribute(152, "class", "ok");
                builder.AddAttribute(153, "disabled", busy);
                builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCollect));
                builder.AddMarkupContent(155, "📦 ");
                builder.AddContent(156, Lang.T("Collect"));
                builder.CloseElement();
            }
            if (o.Status == OrderStatus.InProcess)
            {
                builder.OpenElement(157, "button");
                builder.AddAttribute(158, "type", "button");
                builder.AddAttribute(159, "class", "main");
                builder.AddAttribute(160, "disabled", busy);
                builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MarkReadyAsync));
                builder.AddMarkupContent(162, "✓ ");
                builder.AddContent(163, Lang.T("Mark Ready"));
                builder.CloseElement();
            }
            // A ready order with a non-blank phone; the label switches to Reminder under the same
            // waiting-day rule that ReminderAsync uses to pick the message.
            if (o.Status == OrderStatus.Ready && !string.IsNullOrWhiteSpace(o.CustomerPhone))
            {
                builder.OpenElement(164, "button");
                builder.AddAttribute(165, "type", "button");
                builder.AddAttribute(166, "class", "whatsapp");
                builder.AddAttribute(167, "disabled", busy);
                builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReminderAsync));
                builder.AddMarkupContent(169, "💬 ");
                builder.AddContent(170, DaysWaiting(o) > 0 ? Lang.T("Reminder") : Lang.T("WhatsApp"));
                builder.CloseElement();
            }
            builder.OpenElement(171, "button");
            builder.AddAttribute(172, "type", "button");
            builder.AddAttribute(173, "disabled", busy);
            // The number is escaped, so one with spaces or symbols survives the ?number= lookup on
            // the orders page.
            builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Nav.NavigateTo("/orders?number=" + Uri.EscapeDataString(o.Number))));
            builder.AddMarkupContent(175, "📋 ");
            builder.AddContent(176, Lang.T("Order details"));
            builder.CloseElement();
            builder.CloseElement();

            if (!string.IsNullOrEmpty(message))
            {
                builder.OpenElement(177, "div");
                builder.AddAttribute(178, "class", messageBad ? "corp-msg bad" : "corp-msg");
                builder.AddContent(179, message);
                builder.CloseElement();
            }

            builder.OpenComponent<TouchScroller>(180);
            builder.AddComponentParameter(181, "BodyClass", "ord-detail");
            // Keyed on the order number, so the key changes whenever another order is shown.
            builder.AddComponentParameter(182, "ResetKey", o.Number);
            // The lambda captures this render's order, not the field, so the detail belongs to the
            // same order as the buttons above it.
            builder.AddAttribute(183, "ChildContent", (RenderFragment)(inner => BuildDetail(inner, o)));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Drawn after the two panels, inside the outer div, so the overlay covers them.
        if (showCollect && selected is not null)
            BuildCollectDialog(builder, selected);

        builder.CloseElement();
    }

    // One row per order, with a tick box while bulk-marking In Process.
    private void BuildList(RenderTreeBuilder rows)
    {
        // The empty text depends on the search before the tab, so a search with no result says
        // "Nothing found." on any tab.
        if (list.Count == 0)
        {
            rows.OpenElement(96, "div");
            rows.AddAttribute(97, "class", "rp-empty");
            rows.AddContent(98, search.Length > 0 ? Lang.T("Nothing found.")
                : tab == "ready" ? Lang.T("No orders waiting for collection.")
                : tab == "inprocess" ? Lang.T("No orders in process.")
                : Lang.T("Nothing collected today yet."));
            rows.CloseElement();
        }

        foreach (var order in list)
        {
            var ticked = picked.Contains(order.Number);
            rows.OpenElement(99, "div");
            rows.AddAttribute(100, "class", "rc-row");
            // Tick boxes appear under the same condition as the bulk bar in BuildRenderTree.
            if (tab == "inprocess" && search.Length == 0 && !Focused)
            {
                rows.OpenElement(101, "button");
                rows.AddAttribute(102, "type", "button");
                rows.AddAttribute(103, "class", ticked ? "rc-tick on" : "rc-tick");
                rows.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TogglePick(order.Number)));
                rows.AddContent(105, ticked ? "✓" : "");
                rows.CloseElement();
            }

            rows.OpenElement(106, "button");
            rows.AddAttribute(107, "type", "button");
            // Highlighted by number, since selected is a separate fetch and not the same object as
            // the row.
            rows.AddAttribute(108, "class", selected?.Number == order.Number ? "corp-row on" : "corp-row");
            // A row click only selects; it does not start or end a one-customer focus.
            rows.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(order.Number)));

            rows.OpenElement(110, "div");
            rows.AddAttribute(111, "class", "corp-row-main");
            rows.OpenElement(112, "strong");
            rows.AddContent(113, order.Number);
            rows.CloseElement();
            rows.AddMarkupContent(114, "\n");
            rows.OpenElement(115, "span");
            rows.AddContent(116, order.IsCorporate ? "🏢 " : "");
            rows.AddContent(117, ShownName(order));
            rows.AddContent(118, " ");
            rows.AddContent(119, string.IsNullOrWhiteSpace(order.CustomerPhone) ? "" : "• " + order.CustomerPhone);
            rows.CloseElement();
            rows.AddMarkupContent(120, "\n");
            rows.OpenElement(121, "small");
            rows.AddContent(122, RowNote(order));
            rows.CloseElement();
            rows.CloseElement();

            rows.AddMarkupContent(123, "\n");
            rows.OpenElement(124, "div");
            rows.AddAttribute(125, "class", "corp-row-side");
            rows.OpenElement(126, "strong");
            rows.AddContent(127, Money.Show(order.GrandTotal, "0.00"));
            rows.CloseElement();
            // Non-corporate rows show either the balance or Paid; corporate rows show neither,
            // since they are billed by invoice.
            if (order.Balance > 0 && !order.IsCorporate)
            {
                rows.OpenElement(128, "small");
                rows.AddAttribute(129, "class", "ord-due");
                rows.AddContent(130, Lang.T("Bal"));
                rows.AddContent(131, " ");
                rows.AddContent(132, Money.Show(order.Balance, "0.00"));
                rows.CloseElement();
            }
            else if (!order.IsCorporate)
            {
                rows.OpenElement(133, "small");
                rows.AddAttribute(134, "class", "rc-paid");
                rows.AddMarkupContent(135, "✓ ");
                rows.AddContent(136, Lang.T("Paid"));
                rows.CloseElement();
            }
            rows.CloseElement();

            rows.CloseElement();
            rows.CloseElement();
        }
    }

    // The chosen order: head, facts, lines and the money owed.
    private void BuildDetail(RenderTreeBuilder detail, SavedOrder o)
    {
        detail.OpenElement(184, "div");
        detail.AddAttribute(185, "class", "ord-head");
        detail.OpenElement(186, "div");
        detail.OpenElement(187, "h2");
        detail.AddContent(188, o.Number);
        detail.AddContent(189, " ");
        detail.OpenElement(190, "span");
        detail.AddAttribute(191, "class", "corp-pill " + PillClass(o));
        detail.AddContent(192, PillText(o));
        detail.CloseElement();
        detail.CloseElement();
        detail.AddMarkupContent(193, "\n");
        detail.OpenElement(194, "p");
        detail.AddContent(195, o.IsCorporate ? "🏢 " : "");
        detail.AddContent(196, ShownName(o));
        detail.AddContent(197, " ");
        detail.AddContent(198, string.IsNullOrWhiteSpace(o.CustomerPhone) ? "" : "• " + o.CustomerPhone);
        detail.CloseElement();
        detail.CloseElement();
        detail.CloseElement();

        detail.AddMarkupContent(199, "\n");
        detail.OpenElement(200, "div");
        detail.AddAttribute(201, "class", "ord-facts");
        detail.OpenElement(202, "div");
        detail.OpenElement(203, "small");
        detail.AddContent(204, Lang.T("Dropped"));
        detail.CloseElement();
        detail.OpenElement(205, "strong");
        detail.AddContent(206, o.CreatedAt.ToString(Dates.F(), Lang.Culture));
        detail.CloseElement();
        detail.CloseElement();
        detail.AddMarkupContent(207, "\n");
        detail.OpenElement(208, "div");
        detail.OpenElement(209, "small");
        detail.AddContent(210, Lang.T("Ready by"));
        detail.CloseElement();
        detail.OpenElement(211, "strong");
        detail.AddContent(212, o.DueAt.ToString(Dates.F(), Lang.Culture));
        detail.CloseElement();
        detail.CloseElement();
        // Shown only once the order has a ready date, with the same calendar-day count as the row
        // note.
        if (o.ReadyAt is { } readyAt)
        {
            detail.OpenElement(213, "div");
            detail.OpenElement(214, "small");
            detail.AddContent(215, Lang.T("Ready since"));
            detail.CloseElement();
            detail.OpenElement(216, "strong");
            detail.AddContent(217, readyAt.ToString(Dates.F(), Lang.Culture));
            detail.CloseElement();
            detail.OpenElement(218, "span");
            detail.AddContent(219, Lang.T("{0} day(s) waiting", DaysWaiting(o)));
            detail.CloseElement();
            detail.CloseElement();
        }
        detail.OpenElement(220, "div");
        detail.OpenElement(221, "small");
        detail.AddContent(222, Lang.T("Items"));
        detail.CloseElement();
        detail.OpenElement(223, "strong");
        detail.AddContent(224, Lang.T("{0} items", o.PieceCount));
        detail.CloseElement();
        detail.OpenElement(225, "span");
        // The line count sits next to the piece count, which can differ because one line may hold
        // several pieces.
        detail.AddContent(226, o.Lines.Count);
        detail.AddContent(227, " ");
        detail.AddContent(228, Lang.T("line(s)"));
        detail.CloseElement();
        detail.CloseElement();
        detail.CloseElement();

        detail.AddMarkupContent(229, "\n");
        detail.OpenElement(230, "div");
        detail.AddAttribute(231, "class", "ord-lines");
        foreach (var line in o.Lines)
        {
            detail.OpenElement(232, "div");
            detail.AddAttribute(233, "class", "ord-line");
            detail.OpenElement(234, "div");
            detail.OpenElement(235, "strong");
            detail.AddContent(236, line.ItemName);
            detail.CloseElement();
            detail.AddMarkupContent(237, "\n");
            detail.OpenElement(238, "small");
            detail.AddContent(239, line.ServiceName);
            detail.AddContent(240, " ");
            detail.AddContent(241, string.IsNullOrWhiteSpace(line.Colour) ? "" : "• " + Lang.T(line.Colour));
            detail.AddContent(242, " ");
            detail.AddContent(243, string.IsNullOrWhiteSpace(line.Brand) ? "" : "• " + line.Brand);
            detail.CloseElement();
            detail.CloseElement();
            detail.AddMarkupContent(244, "\n");
            detail.OpenElement(245, "span");
            detail.AddContent(246, Measure(line));
            detail.CloseElement();
            detail.AddMarkupContent(247, "\n");
            detail.OpenElement(248, "strong");
            detail.AddContent(249, Money.Show(line.Total, "0.00"));
            detail.CloseElement();
            detail.CloseElement();
        }
        detail.CloseElement();

        detail.AddMarkupContent(250, "\n");
        detail.OpenElement(251, "div");
        detail.AddAttribute(252, "class", "ord-totals");
        detail.OpenElement(253, "div");
        detail.OpenElement(254, "span");
        detail.AddContent(255, Lang.T("Order total"));
        detail.CloseElement();
        detail.OpenElement(256, "strong");
        detail.AddContent(257, Money.Show(o.Total, "0.00"));
        detail.CloseElement();
        detail.CloseElement();

        // An uncollected non-corporate order shows the live charge, 0 when waived; a collected or
        // corporate order shows only the charge stored on it, and only when it is positive.
        if (!o.IsCorporate && o.Status != OrderStatus.Collected)
        {
            detail.OpenElement(258, "div");
            // Styled as a fee only when something will actually be charged.
            detail.AddAttribute(259, "class", Fee > 0 ? "fee" : "");
            detail.OpenElement(260, "span");
            detail.AddContent(261, Lang.T("Storage charge"));
            detail.AddContent(262, " ");
            // The note says waived, or the days waited when a positive charge applies; otherwise
            // it is blank.
            detail.AddContent(263, feeWaived
                ? "(" + Lang.T("waived") + ")"
                : fee is { Amount: > 0 } charged
                    ? "• " + Lang.T("waited {0} days", charged.DaysWaiting)
                    : "");
            detail.CloseElement();
            detail.AddMarkupContent(264, "\n");
            detail.OpenElement(265, "strong");
            detail.AddContent(266, Money.Show(Fee, "0.00"));
            detail.CloseElement();
            detail.CloseElement();
        }
        else if (o.StorageFee > 0)
        {
            detail.OpenElement(267, "div");
            detail.AddAttribute(268, "class", "fee");
            detail.OpenElement(269, "span");
            detail.AddContent(270, Lang.T("Storage charge"));
            detail.CloseElement();
            detail.OpenElement(271, "strong");
            detail.AddContent(272, Money.Show(o.StorageFee, "0.00"));
            detail.CloseElement();
            detail.CloseElement();
        }

        // Each recorded payment is shown as a deduction from the total.
        foreach (var p in o.Payments)
        {
            detail.OpenElement(273, "div");
            detail.AddAttribute(274, "class", "pay");
            detail.OpenElement(275, "span");
            detail.AddMarkupContent(276, "✓ ");
            detail.AddContent(277, Lang.T(p.MethodName));
            detail.AddMarkupContent(278, " • ");
            detail.AddContent(279, p.PaidAt.ToString(Dates.F(), Lang.Culture));
            detail.CloseElement();
            detail.OpenElement(280, "strong");
            detail.AddContent(281, "- ");
            detail.AddContent(282, Money.Show(p.Amount, "0.00"));
            detail.CloseElement();
            detail.CloseElement();
        }

        // Corporate orders show the invoice document number in place of a figure to pay.
        if (o.IsCorporate)
        {
            detail.OpenElement(283, "div");
            detail.AddAttribute(284, "class", "big");
            detail.OpenElement(285, "span");
            detail.AddContent(286, Lang.T("Billed by invoice"));
            detail.CloseElement();
            detail.OpenElement(287, "strong");
            detail.AddContent(288, o.CorporateDocNumber);
            detail.CloseElement();
            detail.CloseElement();
        }
        else
        {
            detail.OpenElement(289, "div");
            // Red while anything, the live charge included, is still due; green at zero.
            detail.AddAttribute(290, "class", AmountDue > 0 ? "big bad" : "big ok");
            detail.OpenElement(291, "span");
            detail.AddContent(292, Lang.T("TO PAY"));
            detail.CloseElement();
            detail.OpenElement(293, "strong");
            detail.AddContent(294, Money.Show(AmountDue, "0.00"));
            detail.CloseElement();
            detail.CloseElement();
        }
        detail.CloseElement();
    }

    // The collect dialog: storage charge, method chips, amount and change.
    private void BuildCollectDialog(RenderTreeBuilder builder, SavedOrder order)
    {
        builder.OpenElement(295, "div");
        builder.AddAttribute(296, "class", "dxpos-overlay");
        builder.OpenElement(297, "div");
        builder.AddAttribute(298, "class", "corp-dialog wide");
        builder.OpenElement(299, "h2");
        builder.AddMarkupContent(300, "📦 ");
        builder.AddContent(301, Lang.T("Collect {0}", order.Number));
        builder.CloseElement();
        builder.AddMarkupContent(302, "\n");
        builder.OpenElement(303, "p");
        builder.AddContent(304, ShownName(order));
        builder.AddContent(305, " ");
        builder.AddContent(306, string.IsNullOrWhiteSpace(order.CustomerPhone) ? "" : "• " + order.CustomerPhone);
        builder.CloseElement();

        // A warning only; collecting an In Process order is not blocked.
        if (order.Status == OrderStatus.InProcess)
        {
            builder.OpenElement(307, "div");
            builder.AddAttribute(308, "class", "rp-empty error");
            builder.AddContent(309, Lang.T("This order is not marked Ready yet. Check the clothes are really done."));
            builder.CloseElement();
        }

        // Shown only for a positive charge, with 0 in place of the amount while it is waived.
        if (!order.IsCorporate && fee is { Amount: > 0 } charge)
        {
            builder.OpenElement(310, "div");
            builder.AddAttribute(311, "class", "rc-fee");
            builder.OpenElement(312, "div");
            builder.OpenElement(313, "strong");
            builder.AddMarkupContent(314, "🗄 ");
            builder.AddContent(315, Lang.T("Storage charge"));
            builder.AddContent(316, " ");
            // The Waive and Charge it button flips feeWaived through ToggleWaiveAsync, which also
            // refills the amount box.
            builder.AddContent(317, Money.Show(feeWaived ? 0 : charge.Amount, "0.00"));
            builder.CloseElement();
            builder.AddMarkupContent(318, "\n");
            builder.OpenElement(319, "small");
            builder.AddContent(320, Lang.T("Collected {0} day(s) after the ready date.", charge.DaysWaiting));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(321, "\n");
            builder.OpenElement(322, "button");
            builder.AddAttribute(323, "type", "button");
            builder.AddAttribute(324, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleWaiveAsync));
            builder.AddContent(325, feeWaived ? "↺ " + Lang.T("Charge it") : "✕ " + Lang.T("Waive"));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Method chips and amount fields appear only while something is due; waiving a charge that
        // was the only thing due leaves just the fully-paid line.
        if (!order.IsCorporate && AmountDue > 0)
        {
            builder.OpenElement(326, "p");
            builder.AddAttribute(327, "class", "rc-due");
            builder.AddContent(328, Lang.T("To pay"));
            builder.AddContent(329, " ");
            builder.OpenElement(330, "strong");
            builder.AddContent(331, Money.Show(AmountDue, "0.00"));
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(332, "\n");
            builder.OpenElement(333, "div");
            builder.AddAttribute(334, "class", "set-chips");
            foreach (var method in PayMethods)
            {
                builder.OpenElement(335, "button");
                builder.AddAttribute(336, "type", "button");
                // Chips are matched by Id, so the highlight holds even when the settings hand back
                // new method objects.
                builder.AddAttribute(337, "class", payMethod?.Id == method.Id ? "set-chip on" : "set-chip");
                // Each chip's lambda captures its own loop variable, so a tap chooses that chip's
                // method.
                builder.AddAttribute(338, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseMethod(method)));
                builder.AddContent(339, method.Icon);
                builder.AddContent(340, " ");
                builder.AddContent(341, Lang.T(method.Name));
                builder.CloseElement();
            }
            builder.CloseElement();

            if (payMethod is not null)
            {
                builder.OpenElement(342, "div");
                builder.AddAttribute(343, "class", "storebranch-two-col");
                builder.OpenElement(344, "div");
                builder.AddAttribute(345, "class", "storebranch-field");
                builder.OpenElement(346, "label");
                builder.AddContent(347, IsCash ? Lang.T("Cash received") : Lang.T("Amount paid"));
                builder.CloseElement();
                builder.AddMarkupContent(348, "\n");
                builder.OpenElement(349, "input");
                builder.AddAttribute(350, "type", "text");
                builder.AddAttribute(351, "inputmode", "decimal");
                builder.AddAttribute(352, "maxlength", "12");
                builder.AddAttribute(353, "value", BindConverter.FormatValue(payText));
                // Stores the raw text only; Entered parses it again on each render and when
                // paying, so the change line follows the typing.
                builder.AddAttribute(354, "oninput", EventCallback.Factory.CreateBinder(this,
                    (string? value) => { payText = value ?? ""; }, payText));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                // The rounded figure is shown only when cash rounding actually moves it away from
                // the exact balance.
                if (IsCash && CashDue != AmountDue)
                {
                    builder.OpenElement(355, "small");
                    builder.AddAttribute(356, "class", "set-help");
                    builder.AddContent(357, Lang.T("Amount due (rounded)"));
                    builder.AddContent(358, " ");
                    builder.AddContent(359, Money.Show(CashDue, "0.00"));
                    builder.CloseElement();
                }
                builder.CloseElement();

                // Required references always get a field; card and bank transfer also get one
                // marked optional.
                if (payMethod.RequireReference
                    || payMethod.Kind is PaymentMethod.Card or PaymentMethod.BankTransfer)
                {
                    builder.OpenElement(360, "div");
                    builder.AddAttribute(361, "class", "storebranch-field");
                    builder.OpenElement(362, "label");
                    builder.AddContent(363, Lang.T(payMethod.ReferenceLabel));
                    builder.AddContent(364, " ");
                    builder.AddContent(365, payMethod.RequireReference ? Lang.T("(required)") : Lang.T("(optional)"));
                    builder.CloseElement();
                    builder.AddMarkupContent(366, "\n");
                    builder.OpenElement(367, "input");
                    builder.AddAttribute(368, "type", "text");
                    builder.AddAttribute(369, "maxlength", "40");
                    builder.AddAttribute(370, "value", BindConverter.FormatValue(payReference));
                    builder.AddAttribute(371, "oninput", EventCallback.Factory.CreateBinder(this,
                        (string? value) => { payReference = value ?? ""; }, payReference));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                // Change uses the same rounded cash figure that PayAndCollectAsync uses for the
                // change it reports.
                if (IsCash && ChangeDue > 0)
                {
                    builder.OpenElement(372, "div");
                    builder.AddAttribute(373, "class", "corp-msg");
                    builder.AddContent(374, Lang.T("Change"));
                    builder.AddContent(375, " ");
                    builder.AddContent(376, Money.Show(ChangeDue, "0.00"));
                    builder.CloseElement();
                }
            }
        }
        else if (!order.IsCorporate)
        {
            // A non-corporate order with nothing due gets a plain collect; a corporate order shows
            // neither this line nor the payment fields.
            builder.OpenElement(377, "div");
            builder.AddAttribute(378, "class", "corp-msg");
            builder.AddMarkupContent(379, "✓ ");
            builder.AddContent(380, Lang.T("Fully paid — nothing to pay."));
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(dialogError))
        {
            builder.OpenElement(381, "div");
            builder.AddAttribute(382, "class", "rp-empty error");
            builder.AddContent(383, dialogError);
            builder.CloseElement();
        }

        builder.OpenElement(384, "div");
        builder.AddAttribute(385, "class", "corp-dialog-actions");
        builder.OpenElement(386, "button");
        builder.AddAttribute(387, "type", "button");
        builder.AddAttribute(388, "disabled", busy);
        // Back only hides the dialog; the typed amount and reference stay until OpenCollect resets
        // them.
        builder.AddAttribute(389, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showCollect = false; }));
        builder.AddContent(390, Lang.T("Back"));
        builder.CloseElement();
        // With money due the choice is pay later or pay now; otherwise a single Collect calls
        // CollectAsync with no payment.
        if (!order.IsCorporate && AmountDue > 0)
        {
            builder.OpenElement(391, "button");
            builder.AddAttribute(392, "type", "button");
            builder.AddAttribute(393, "disabled", busy);
            builder.AddAttribute(394, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CollectPayLaterAsync));
            builder.AddMarkupContent(395, "🕒 ");
            builder.AddContent(396, Lang.T("Collect, pay later"));
            builder.CloseElement();
            builder.AddMarkupContent(397, "\n");
            builder.OpenElement(398, "button");
            builder.AddAttribute(399, "type", "button");
            builder.AddAttribute(400, "class", "ok");
            // Pay & Collect also needs a chosen method, matching the guard at the start of
            // PayAndCollectAsync.
            builder.AddAttribute(401, "disabled", busy || payMethod is null);
            builder.AddAttribute(402, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PayAndCollectAsync));
            builder.AddMarkupContent(403, "✓ ");
            builder.AddContent(404, Lang.T("Pay & Collect"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(405, "button");
            builder.AddAttribute(406, "type", "button");
            builder.AddAttribute(407, "class", "ok");
            builder.AddAttribute(408, "disabled", busy);
            builder.AddAttribute(409, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CollectAsync(null)));
            builder.AddMarkupContent(410, "✓ ");
            builder.AddContent(411, Lang.T("Collect"));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
