/*
 * Lists saved orders by status chip and search text, shows the chosen order's lines, payments and
 * history, and runs counter actions on it: status change, ready-date edit, payment, void, cancel,
 * write-off, reprint and WhatsApp. All state lives in fields. LoadAsync refills list and counts
 * from OrderDb for the current filter and search. SelectAsync refills selected and events for one
 * order number. Each action calls OrderDb, then reselects by number so the detail shows stored
 * data. At most one dialog is open, named by the dialog string, and it renders only while an order
 * is selected. The page reloads its list whenever OrderDb raises Changed, until Dispose unhooks
 * the handler.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.pages;

/// <summary>
/// Served at /orders. The q, filter and number query values are not bound as parameters;
/// OnInitializedAsync reads them by hand through ReadQuery.
/// </summary>
[Route("/orders")]
public class Orders : ComponentBase, IDisposable
{
    /// <summary>
    /// Chips shown above the list, in this order. Each Key is sent as the filter to
    /// OrderDb.SearchAsync and is also looked up in counts for the number on the chip. A key
    /// missing from counts shows 0.
    /// </summary>
    private static readonly List<FilterInfo> Filters =
    [
        new("active", "Active orders"),
        new("inprocess", "In Process"),
        new("ready", "Ready"),
        new("overdue", "Overdue"),
        new("unpaid", "Unpaid"),
        new("collected", "Collected"),
        new("all", "All")
    ];

    /// <summary>
    /// Key of the chip in use. Chip clicks change it, the filter query value changes it, and typing
    /// a search while it is "active" widens it to "all".
    /// </summary>
    private string filter = "active";
    /// <summary>
    /// Raw search box text, sent untrimmed to SearchAsync. It is also part of the list scroller's
    /// ResetKey.
    /// </summary>
    private string search = "";
    /// <summary>
    /// Orders from the last LoadAsync, in the order OrderDb returned them.
    /// </summary>
    private List<SavedOrder> list = [];
    /// <summary>
    /// Per-chip totals from CountsAsync. They are loaded without the search text, so typing does
    /// not change the chip numbers.
    /// </summary>
    private Dictionary<string, int> counts = [];
    /// <summary>
    /// Order shown in the preview panel. When null, the panel shows a hint, and RenderDialog is
    /// skipped even if dialog is set.
    /// </summary>
    private SavedOrder? selected;
    /// <summary>
    /// History of the selected order. It is replaced whenever SelectAsync runs, and emptied when no
    /// order is found.
    /// </summary>
    private List<OrderEvent> events = [];
    /// <summary>
    /// Starts true so the first render shows "Loading…" instead of the empty-list text. RenderRows
    /// shows it only while list is still empty.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// busy disables the action and dialog buttons while an OrderDb or printer call is awaited.
    /// messageBad switches the message box to its "bad" style.
    /// </summary>
    private bool busy, messageBad;
    /// <summary>
    /// Status line shown under the action buttons. Actions assign it; SendWhatsAppAsync appends to
    /// it. It only shows while an order is selected.
    /// </summary>
    private string message = "";
    /// <summary>
    /// Debounce counter for the search box; see SearchTypedAsync.
    /// </summary>
    private int searchVersion;

    // dialogs: "pay" | "void" | "cancel" | "due" | "writeoff"
    private string? dialog;
    /// <summary>
    /// Error shown inside the open dialog. Each Ask/Open method clears it and CloseDialog clears
    /// it. A failed save keeps the dialog open with this text.
    /// </summary>
    private string dialogError = "";
    /// <summary>
    /// Cancel reason typed in the cancel dialog. Its confirm button stays disabled while this is
    /// blank or whitespace.
    /// </summary>
    private string cancelReason = "";
    /// <summary>
    /// Void reason. The void button stays disabled while it is blank.
    /// </summary>
    private string voidReason = "";
    /// <summary>
    /// Write-off reason. AskWriteOffAsync prefills it, and the confirm button stays disabled if the
    /// user empties it.
    /// </summary>
    private string writeOffReason = "";
    /// <summary>
    /// Payment picked for voiding. The "void" case of RenderDialog draws nothing inside the dialog
    /// box while this is null.
    /// </summary>
    private OrderPayment? voiding;

    // new ready date (30-minute steps)
    private DateTime dueDay = DateTime.Today;
    /// <summary>
    /// Minutes after midnight: 18 * 60 = 1080, which is 18:00. NewDue adds this to dueDay, and
    /// AskDueAsync overwrites it from the order before the dialog shows.
    /// </summary>
    private int dueMinutes = 18 * 60;

    /// <summary>
    /// Startup order matters. The handler is hooked first, then the link's query is applied, then
    /// the list loads, and only then is the linked order selected.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Hooked before the first load, so a change saved elsewhere while the page is loading
        // still triggers a reload.
        OrderDb.Changed += OnOrdersChanged;

        // Arrive filtered + highlighted from a link:
        //   /orders?filter=ready&q=ACC-3&number=ACC-007
        Dictionary<string, string> query = ReadQuery();
        // A q value sets search and widens the filter to "all".
        if (query.TryGetValue("q", out string? q))
        {
            search = q;
            filter = "all";   // a search covers every order, whatever the chip says
        }
        // This check runs after the q check, so an explicit filter overrides the "all" that q
        // sets: ?q=ACC&filter=ready searches only Ready orders. An empty "filter=" is ignored.
        if (query.TryGetValue("filter", out string? f) && f.Length > 0)
            filter = f;

        // The list loads before the number lookup, so the matching row can already be highlighted
        // when the preview opens.
        await LoadAsync();

        // Selection goes through GetAsync by number, not through list. The linked order opens even
        // if the current filter hides its row.
        if (query.TryGetValue("number", out string? number))
            await SelectAsync(number);
    }

    /// <summary>
    /// Parses the query of the current address into a dictionary. Pairs without "=" are skipped.
    /// Only the first "=" splits, so values may contain "=". A repeated key keeps its last value.
    /// Keys are not unescaped.
    /// </summary>
    private Dictionary<string, string> ReadQuery()
    {
        Dictionary<string, string> query = [];
        // Nav.Uri is absolute, so Uri can parse it. Query keeps its leading "?", which is trimmed
        // before splitting.
        string queryString = new Uri(Nav.Uri).Query.TrimStart('?');
        foreach (string pair in queryString.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = pair.Split('=', 2);
            if (parts.Length == 2)
                query[parts[0]] = Uri.UnescapeDataString(parts[1].Replace('+', ' '));
        }
        return query;
    }

    /// <summary>
    /// Changed can be raised outside the renderer's context. InvokeAsync moves the reload onto it,
    /// and StateHasChanged is called by hand because no UI event triggered this render. The task is
    /// discarded so the raiser is not held up. Only the list and counts reload; the selected order
    /// and its history do not.
    /// </summary>
    private void OnOrdersChanged() =>
        _ = InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); });

    /// <summary>
    /// Unhooks the handler so the service no longer calls a page that has gone away.
    /// </summary>
    public void Dispose() => OrderDb.Changed -= OnOrdersChanged;

    /// <summary>
    /// Fetches rows for the current filter and search, then the chip counts, one after the other,
    /// and clears loading only after both. The error check comes after both calls. A clean load
    /// does not clear an older message.
    /// </summary>
    private async Task LoadAsync()
    {
        loading = true;
        // A new OrderQuery is built from the current fields on each call, so changes to filter or
        // search take effect on the next load.
        list = await OrderDb.SearchAsync(new OrderQuery { Filter = filter, Text = search });
        counts = await OrderDb.CountsAsync();
        loading = false;

        // LastError is read after both calls. A database problem replaces message and marks it
        // bad; no error leaves message as it was.
        string? error = OrderDb.LastError;
        if (error is not null)
        {
            message = Lang.T("Database problem: {0}", error);
            messageBad = true;
        }
    }

    /// <summary>
    /// Chip click. The search text and the selected order are kept; only the rows and counts
    /// reload.
    /// </summary>
    private async Task SetFilterAsync(string key)
    {
        filter = key;
        await LoadAsync();
    }

    /// <summary>
    /// Debounce: every keystroke bumps searchVersion and waits 250 ms, and only a call whose
    /// version is still the latest goes on to load. Typing "A" then "B" quickly makes versions 1
    /// and 2; call 1 wakes, sees 2, and returns, so the list loads once.
    /// </summary>
    private async Task SearchTypedAsync()
    {
        int version = ++searchVersion;
        await Task.Delay(250);
        if (version != searchVersion) return;

        // Widening happens only from the "active" chip; any other chip picked by the user is kept.
        // Clearing the search box does not switch back to "active".
        if (search.Trim().Length > 0 && filter == "active")
            filter = "all";   // searching should be able to find an old order
        await LoadAsync();
    }

    /// <summary>
    /// Target of the search box's oninput binder. The text is stored before the debounce starts, so
    /// the debounce checks and the list's ResetKey see the new value.
    /// </summary>
    private Task SearchChangedAsync(string value)
    {
        search = value;
        return SearchTypedAsync();
    }

    // ---------- selection ----------

    private async Task SelectAsync(string number)
    {
        // Clearing message here is why each action sets its result message only after reselecting.
        // A message set before SelectAsync would be wiped.
        message = "";
        // If the number is not found, selected becomes null and events empty, so the preview panel
        // falls back to its hint.
        selected = await OrderDb.GetAsync(number);
        events = selected is null ? [] : await OrderDb.EventsAsync(selected.Id);
    }

    private async Task ReloadSelectedAsync()
    {
        if (selected is not null)
            await SelectAsync(selected.Number);
    }

    // ---------- actions ----------

    private async Task ChangeStatusAsync(OrderStatus status)
    {
        if (selected is null) return;
        busy = true;
        // The number is taken before the await because SelectAsync later replaces selected with a
        // freshly loaded object.
        string number = selected.Number;
        // An empty reason is passed; only cancel and write-off send one.
        string? error = await OrderDb.SetStatusAsync(selected, status, Auth.Current?.Name ?? "", "");
        busy = false;
        // Reselects even when saving failed, so the panel shows the status actually stored.
        await SelectAsync(number);
        message = error ?? (status == OrderStatus.Ready
            ? Lang.T("{0} is ready ✓", number)
            : Lang.T("Saved ✓"));
        messageBad = error is not null;

        // The "ready" message goes out only after a successful change to Ready. With quiet false,
        // any reason for not sending is appended to the status line.
        if (error is null && status == OrderStatus.Ready)
            await SendWhatsAppAsync("ready", quiet: false);
    }

    // Opens this order on the Ready page.
    private void OpenInReadyCollection()
    {
        if (selected is null) return;
        // The order number is escaped because it goes into a query string.
        Nav.NavigateTo("/ready?number=" + Uri.EscapeDataString(selected.Number));
    }

    // Which message suits this order right now.
    private string WhatsAppKeyNow(SavedOrder o)
    {
        // Picked by priority. Ready wins. Then an unpaid balance on a non-corporate order gives
        // "payment_reminder". Anything else gives "order_received". For example, an in-process
        // corporate order with a balance still gets "order_received".
        if (o.Status == OrderStatus.Ready) return "ready";
        if (o.Balance > 0 && !o.IsCorporate) return "payment_reminder";
        return "order_received";
    }

    private async Task WhatsAppButtonAsync()
    {
        if (selected is null) return;
        // Cleared first because SendWhatsAppAsync appends to message instead of replacing it.
        message = "";
        await SendWhatsAppAsync(WhatsAppKeyNow(selected), quiet: false);
    }

    /// <summary>
    /// Three gates, in order: the message key must be enabled, the phone must normalize to
    /// something non-empty, and the send itself must succeed. quiet suppresses only the notes from
    /// the first two gates; the send result is always appended. Only a successful send is recorded
    /// as a "whatsapp" event carrying the key.
    /// </summary>
    private async Task SendWhatsAppAsync(string key, bool quiet)
    {
        if (selected is null) return;
        // The order is held in a local so the same order is messaged and noted even if the
        // selection changes during the awaits.
        SavedOrder o = selected;

        if (!WhatsApp.CanSend(key))
        {
            if (quiet) return;
            // IsOn tells apart WhatsApp switched off as a whole from this one message switched
            // off.
            message += " " + (WhatsApp.IsOn
                ? Lang.T("(This WhatsApp message is switched off — Settings → WhatsApp.)")
                : Lang.T("(WhatsApp is off — Settings → WhatsApp.)"));
            return;
        }
        // Checks the normalized phone. The WhatsApp button is shown whenever the raw phone is
        // non-blank, so this is where unusable numbers are caught.
        if (WhatsApp.NormalizePhone(o.CustomerPhone).Length == 0)
        {
            if (quiet) return;
            message += " " + Lang.T("(No mobile number on this order — WhatsApp not sent.)");
            return;
        }

        WhatsAppContext context = new(o.CustomerDisplay, o.CustomerPhone, o.Number,
            o.PieceCount, o.GrandTotal, o.Paid, o.Balance, o.ReadyAt ?? o.DueAt);
        WhatsAppResult result = await WhatsApp.SendAsync(key, context);
        message += " 💬 " + result.Message;
        // A failed send marks the line bad and returns before NoteAsync, so history lists only
        // sent messages.
        if (!result.Ok)
        {
            messageBad = true;
            return;
        }
        await OrderDb.NoteAsync(o, "whatsapp", key, Auth.Current?.Name ?? "");
    }

    /// <summary>
    /// Opens the cancel dialog. An order holding payments is refused before any permission prompt,
    /// with a message that sends the user to void the payments first.
    /// </summary>
    private async Task AskCancelAsync()
    {
        SavedOrder? order = selected;
        if (order is not null && order.Paid > 0)
        {
            message = Lang.T("This order has payments ({0}). Void the payment(s) first (manager / admin), then cancel the order.", Money.Show(order.Paid));
            messageBad = true;
            return;
        }
        // If EnsureAsync returns false the method stops and no dialog opens.
        if (!await Auth.EnsureAsync(Permission.ClearOrder, "Cancel an order")) return;
        cancelReason = "";
        dialog = "cancel";
    }

    /// <summary>
    /// Eight day chips: today plus the next seven days. The list is rebuilt on every read, so after
    /// midnight the chips start from the new day.
    /// </summary>
    private static IEnumerable<DateTime> DueDays =>
        Enumerable.Range(0, 8).Select(i => DateTime.Today.AddDays(i));

    /// <summary>
    /// The equality checks work because both sides carry a midnight time: DateTime.Today, and chips
    /// built from DateTime.Today.AddDays. Other days are formatted as "ddd dd MMM" in the UI
    /// culture.
    /// </summary>
    private static string DayName(DateTime d)
    {
        if (d == DateTime.Today) return Lang.T("Today");
        if (d == DateTime.Today.AddDays(1)) return Lang.T("Tomorrow");
        return d.ToString("ddd dd MMM", Lang.Culture);
    }

    /// <summary>
    /// Day chip plus time stepper. For example, tomorrow with dueMinutes 630 gives tomorrow at
    /// 10:30.
    /// </summary>
    private DateTime NewDue => dueDay.AddMinutes(dueMinutes);

    /// <summary>
    /// Seeds the dialog from the order's current due time. A date already past is moved to today,
    /// because the chips start at today. The minutes are the old time of day, truncated to whole
    /// minutes: a due of yesterday at 17:45 opens as today with dueMinutes 1065.
    /// </summary>
    private async Task AskDueAsync()
    {
        if (selected is null) return;
        if (!await Auth.EnsureAsync(Permission.EditDueDate, "Change the ready date")) return;
        dueDay = selected.DueAt.Date < DateTime.Today ? DateTime.Today : selected.DueAt.Date;
        dueMinutes = (int)selected.DueAt.TimeOfDay.TotalMinutes;
        dialogError = "";
        dialog = "due";
    }

    /// <summary>
    /// On error the dialog stays open and shows dialogError. On success the dialog closes, the
    /// order reloads, and a confirmation is shown. With reprint, ReprintAsync then replaces that
    /// confirmation with its own result.
    /// </summary>
    private async Task SaveDueAsync(bool reprint)
    {
        if (selected is null) return;
        busy = true;
        string number = selected.Number;
        // NewDue is read before the await so the message names the exact value that was saved.
        DateTime due = NewDue;
        string? error = await OrderDb.SetDueAsync(selected, due, Auth.Current?.Name ?? "");
        busy = false;
        if (error is not null)
        {
            dialogError = error;
            return;
        }
        dialog = null;
        await SelectAsync(number);
        message = Lang.T("Ready date changed to {0}.", due.ToString(Dates.F(), Lang.Culture)); messageBad = false;

        if (reprint)
            await ReprintAsync();
    }

    // ---------- write off ----------

    private int WriteOffDays => Math.Max(1, Pos.Current.Storage.WriteOffAfterDays);

    /// <summary>
    /// Counts whole calendar days from the date the order became ready, or its due date if none, up
    /// to today. Time of day is ignored. A date still in the future counts as 0. Ready on the 10th
    /// at 23:00 and today the 13th gives 3.
    /// </summary>
    private static int DaysWaiting(SavedOrder o) =>
        Math.Max(0, (DateTime.Today - (o.ReadyAt ?? o.DueAt).Date).Days);

    /// <summary>
    /// "is InProcess or Ready" is one pattern, so this reads as (open status) &amp;&amp; (waited
    /// long enough). With WriteOffDays 30, a Ready order that has waited 30 days qualifies and one
    /// that has waited 29 does not.
    /// </summary>
    private bool CanWriteOff(SavedOrder o) =>
        o.Status is OrderStatus.InProcess or OrderStatus.Ready
        && DaysWaiting(o) >= WriteOffDays;

    /// <summary>
    /// After the permission check, the reason is prefilled with the day count, so the dialog's
    /// confirm button is enabled at once. The user may edit the reason.
    /// </summary>
    private async Task AskWriteOffAsync()
    {
        if (selected is null) return;
        if (!await Auth.EnsureAsync(Permission.WriteOff, "Write off long storage")) return;
        writeOffReason = Lang.T("Not collected for {0} days", DaysWaiting(selected));
        dialogError = "";
        dialog = "writeoff";
    }

    /// <summary>
    /// On error the dialog stays open. On success the list and counts reload before reselecting,
    /// because a written-off order leaves the waiting lists and changes the chip counts.
    /// </summary>
    private async Task WriteOffAsync()
    {
        if (selected is null) return;
        busy = true;
        string number = selected.Number;
        // The reason is trimmed here; the dialog only checks that it is not blank.
        string? error = await OrderDb.SetStatusAsync(selected, OrderStatus.WrittenOff,
            Auth.Current?.Name ?? "", writeOffReason.Trim());
        busy = false;
        if (error is not null)
        {
            dialogError = error;
            return;
        }
        dialog = null;
        await LoadAsync();
        await SelectAsync(number);
        message = Lang.T("{0} written off.", number); messageBad = false;
    }

    /// <summary>
    /// Opens the void dialog for one payment. The status check runs before the permission prompt,
    /// and the no-selection case shows the same locked message. The chosen payment is kept in
    /// voiding for VoidAsync.
    /// </summary>
    private async Task AskVoidAsync(OrderPayment payment)
    {
        // Only an order still in process can have a payment voided.
        if (selected is null || selected.Status != OrderStatus.InProcess)
        {
            message = Lang.T("Ready and collected orders are locked — payments can't be voided.");
            messageBad = true;
            return;
        }

        if (!await Auth.EnsureAsync(Permission.Refund, "Void payment")) return;
        voiding = payment;
        voidReason = "";
        dialogError = "";
        dialog = "void";
    }

    private async Task VoidAsync()
    {
        // Needs both an order and a chosen payment; otherwise it does nothing.
        if (selected is null || voiding is null) return;
        busy = true;
        string number = selected.Number;
        // The amount is copied before the await so the confirmation can show it after voiding is
        // cleared.
        decimal amount = voiding.Amount;
        // voidReason is passed as typed, while the cancel and write-off reasons are trimmed first.
        string? error = await OrderDb.VoidPaymentAsync(selected, voiding, voidReason, Auth.Current?.Name ?? "");
        busy = false;
        if (error is not null)
        {
            dialogError = error;
            return;
        }
        // voiding is cleared only on success. After an error the dialog stays on the same payment.
        dialog = null;
        voiding = null;
        await SelectAsync(number);
        message = Lang.T("Payment {0} voided.", Money.Show(amount)); messageBad = false;
    }

    /// <summary>
    /// Closes the dialog whether or not the save worked, reselects, and then reports either the
    /// error or the confirmation in the status line. This differs from the other dialogs, which
    /// keep themselves open and show dialogError.
    /// </summary>
    private async Task CancelAsync()
    {
        if (selected is null) return;
        busy = true;
        string number = selected.Number;
        string? error = await OrderDb.SetStatusAsync(selected, OrderStatus.Cancelled,
            Auth.Current?.Name ?? "", cancelReason.Trim());
        busy = false;
        dialog = null;
        await SelectAsync(number);
        message = error ?? Lang.T("{0} cancelled.", number); messageBad = error is not null;
    }

    private void CloseDialog()
    {
        // voiding, the reasons and the payment fields are left as they are. Each Ask/Open method
        // resets the fields its dialog uses.
        dialog = null;
        dialogError = "";
    }

    // ---------- take payment ----------

    private IEnumerable<PaymentMethodSetting> PayMethods =>
        Pos.Current.Payments.Methods.Where(m => m.Enabled && m.Kind != PaymentMethod.PayLater);

    /// <summary>
    /// Method chosen in the pay dialog. OpenPaymentAsync sets it to the first enabled method that
    /// is not PayLater. It is null when none exist, which hides the amount field and disables
    /// Confirm.
    /// </summary>
    private PaymentMethodSetting? payMethod;
    /// <summary>
    /// Amount text as typed. Entered parses it again on every read.
    /// </summary>
    private string payText = "";
    /// <summary>
    /// Reference text for card, bank or other methods that ask for one. It is trimmed before use.
    /// </summary>
    private string payReference = "";

    /// <summary>
    /// False when no method is chosen.
    /// </summary>
    private bool IsCash => payMethod?.Kind == PaymentMethod.Cash;

    /// <summary>
    /// Balance of the selected order, or 0 with none selected.
    /// </summary>
    private decimal Balance => selected?.Balance ?? 0m;

    /// <summary>
    /// The amount a cash payer owes. When the CashRounding setting is on it is Money.CashRound of
    /// the balance; otherwise it is the balance itself.
    /// </summary>
    private decimal CashDue => Pos.Current.Payments.CashRounding
        ? Money.CashRound(Balance) : Balance;

    /// <summary>
    /// Commas are stripped, then the text is parsed with the invariant culture, so "1,250.50" reads
    /// as 1250.50. Text that does not parse gives 0, and a negative value is clamped to 0.
    /// </summary>
    private decimal Entered =>
        decimal.TryParse(payText.Replace(",", ""), NumberStyles.Number,
            CultureInfo.InvariantCulture, out decimal v) ? Math.Max(0, v) : 0m;

    /// <summary>
    /// For cash only, the excess over the rounded amount due: CashDue 47.50 with 50 entered gives
    /// 2.50. It is never negative.
    /// </summary>
    private decimal ChangeDue => IsCash ? Math.Max(0, Entered - CashDue) : 0m;

    /// <summary>
    /// After the permission check, the dialog starts on the first method, clears the reference and
    /// any old error, and prefills the amount before it opens.
    /// </summary>
    private async Task OpenPaymentAsync()
    {
        if (!await Auth.EnsureAsync(Permission.TakePayment, "Take a payment")) return;
        payMethod = PayMethods.FirstOrDefault();
        payReference = "";
        dialogError = "";
        SetDefaultAmount();
        dialog = "pay";
    }

    /// <summary>
    /// Switching method refills the amount for that method, so a typed amount is discarded.
    /// </summary>
    private void ChooseMethod(PaymentMethodSetting m)
    {
        payMethod = m;
        dialogError = "";
        SetDefaultAmount();
    }

    /// <summary>
    /// Cash prefills the rounded CashDue; other methods prefill the exact Balance. The "0.00"
    /// invariant format parses back through Entered unchanged.
    /// </summary>
    private void SetDefaultAmount() =>
        payText = (IsCash ? CashDue : Balance).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Checks run in this order: a positive amount, a required reference, the cash or non-cash
    /// split, then the part-payment rule. Any failure sets dialogError and leaves the dialog open.
    /// Only then is the payment built and saved.
    /// </summary>
    private async Task ConfirmPaymentAsync()
    {
        if (selected is null || payMethod is null) return;

        decimal amount = Entered;
        if (amount <= 0)
        {
            dialogError = Lang.T("Enter the amount received.");
            return;
        }

        // The reference is trimmed before the required check, so whitespace alone counts as
        // missing.
        string reference = payReference.Trim();
        if (payMethod.RequireReference && reference.Length == 0)
        {
            dialogError = Lang.T("Enter the {0}.", Lang.T(payMethod.ReferenceLabel));
            return;
        }

        decimal applied;
        decimal change = 0m;
        decimal rounding = 0m;

        // Cash may exceed what is owed. Anything at or above CashDue settles the whole Balance.
        // For example, Balance 47.47 and CashDue 47.50 with 50 handed over gives applied 47.47,
        // change 2.50 and rounding 0.03.
        if (IsCash)
        {
            if (amount >= CashDue)
            {
                // Enough given — the balance is settled; the extra cash is change.
                applied = Balance;
                change = amount - CashDue;
                rounding = CashDue - Balance;
            }
            else
                applied = amount;
        }
        else
        {
            // Non-cash methods cannot overpay. Exactly the balance is accepted; even 0.01 more is
            // refused.
            if (amount > Balance)
            {
                dialogError = Lang.T("Amount is more than the balance ({0}).", Money.Show(Balance));
                return;
            }
            applied = amount;
        }

        // Runs after applied is known. With part payment off, Balance 100 and 60 in cash, applied
        // is 60 and the payment is refused.
        if (!Pos.Current.Payments.AllowPartPayment && applied < Balance)
        {
            dialogError = Lang.T("Full payment is required (part payment is switched off in Settings).");
            return;
        }

        // Amount is what counts toward the balance; Tendered is what was entered. The surcharge is
        // a percent of the applied amount, rounded to 2 places by Math.Round's default to-even
        // rule: 200 at 2.5% gives 5.00.
        OrderPayment payment = new()
        {
            MethodId = payMethod.Id,
            MethodName = payMethod.Name,
            Method = payMethod.Kind,
            Amount = applied,
            Tendered = amount,
            Change = change,
            RoundingAdjustment = rounding,
            Surcharge = payMethod.SurchargePercent > 0
                ? Math.Round(applied * payMethod.SurchargePercent / 100m, 2) : 0m,
            Reference = reference,
            PaidAt = DateTime.Now,
            TakenBy = Auth.Current?.Name ?? ""
        };

        busy = true;
        // The number is kept before the await because SelectAsync replaces selected.
        string number = selected.Number;
        string? error = await OrderDb.AddPaymentAsync(selected, payment);
        busy = false;
        if (error is not null)
        {
            dialogError = error;
            return;
        }

        // The confirmation is set after SelectAsync, which clears message. It shows the tendered
        // amount and, for cash with change, the change to give.
        dialog = null;
        await SelectAsync(number);
        message = Lang.T("Order {0} • Received {1} by {2}.", number, Money.Show(amount), Lang.T(payMethod.Name))
                  + (change > 0 ? " " + Lang.T("Give change {0}.", Money.Show(change)) : "");
        messageBad = false;

        // The drawer opens only after a saved cash payment, with the setting on and a printer
        // configured. A drawer failure is appended as a warning and does not mark the line bad.
        if (IsCash && Pos.Current.Receipts.OpenDrawerOnCash && Printer.HasPrinter)
        {
            string? draw = await Printer.OpenDrawerAsync();
            if (draw is not null)
                message += " ⚠ " + Lang.T("Cash drawer: {0}", draw);
        }
    }

    // ---------- reprint ----------

    private async Task ReprintAsync()
    {
        // Needs a configured printer; otherwise it shows a hint and stops. The receipt is built
        // from the order as currently loaded and printed with the "REPRINT" copy label.
        if (selected is null) return;
        if (!Printer.HasPrinter)
        {
            message = Lang.T("(No receipt printer set — Settings → Receipts & Printing.)");
            messageBad = true;
            return;
        }

        SavedOrder o = selected;
        ReceiptData data = new(
            o.Number, o.CustomerDisplay, o.CustomerPhone, o.CreatedAt, o.DueAt,
            o.Lines, o.Subtotal, o.Discount, o.GrandTotal, o.Paid, o.Balance, o.Payments,
            o.CreatedBy);

        busy = true;
        string? error = await Printer.PrintOrderAsync(data, copyLabel: "REPRINT");
        busy = false;
        // Replaces message in both outcomes, including any text an earlier step set.
        message = error ?? Lang.T("Receipt printed ✓"); messageBad = error is not null;

        // Only a successful reprint is recorded.
        if (error is null)
            await OrderDb.NoteAsync(o, "reprint", "", Auth.Current?.Name ?? "");
    }

    // ---------- display helpers ----------

    private static string ShownName(SavedOrder o) =>
        string.IsNullOrWhiteSpace(o.CustomerName) ? Lang.T("Walk-In Customer") : o.CustomerName;

    /// <summary>
    /// Statuses matched by name come first. The overdue check only reaches orders not matched
    /// above, so an overdue Ready order still shows "approved". Anything left over shows
    /// "estimate".
    /// </summary>
    private static string PillClass(SavedOrder o) => o.Status switch
    {
        OrderStatus.Ready => "approved",
        OrderStatus.Collected => "paid",
        OrderStatus.Cancelled => "cancelled",
        OrderStatus.WrittenOff => "cancelled",
        _ when o.IsOverdue => "overdue",
        _ => "estimate"
    };

    /// <summary>
    /// Uses the same arms as PillClass so the pill's text and its style agree; keep the two in
    /// step.
    /// </summary>
    private static string PillText(SavedOrder o) => o.Status switch
    {
        OrderStatus.Ready => Lang.T("Ready"),
        OrderStatus.Collected => Lang.T("Collected"),
        OrderStatus.Cancelled => Lang.T("Cancelled"),
        OrderStatus.WrittenOff => Lang.T("Written off"),
        _ when o.IsOverdue => Lang.T("Overdue"),
        _ => Lang.T("In Process")
    };
    /// <summary>
    /// Leaves out express lines and lines whose category is in the express exclusion list
    /// (case-insensitive). It groups the rest by unit, sums each group's Measure, and joins the
    /// results with " + ". For example, kg lines of 2.5 and 1.25 plus a pcs line of 3 give "3.75 kg
    /// + 3 pcs". Groups keep first-appearance order. No remaining lines give an empty string.
    /// </summary>
    private string QuantitySummary(SavedOrder order)
    {
        var groups = order.Lines
            .Where(l => !l.IsExpress && !Pos.Current.Express.ExcludedCategories.Any(c => string.Equals(c, l.Category, StringComparison.OrdinalIgnoreCase)))
            .GroupBy(l => l.Unit);
        return string.Join(" + ", groups.Select(g => $"{g.Sum(l => l.Measure):0.##} {g.Key}"));
    }
    /// <summary>
    /// The permission prompt appears only when an order is selected. The editor is opened with the
    /// escaped order number.
    /// </summary>
    private async Task EditTicketAsync()
    {
        if (selected is not null && await Auth.EnsureAsync(Permission.EditTicket, "Edit ticket"))
            Nav.NavigateTo("/drop?edit=" + Uri.EscapeDataString(selected.Number));
    }

    /// <summary>
    /// Express lines show only the bolt. kg uses "0.0#", so 2 shows as "2.0 kg" and 2.125 as "2.13
    /// kg". sqft uses "0.##". set and pair show a whole count, a short unit label and the unit
    /// price. Any other unit shows count × price.
    /// </summary>
    private static string Measure(OrderLine l)
    {
        if (l.IsExpress) return "⚡";
        return l.Unit switch
        {
            "kg" => $"{l.Measure:0.0#} kg",
            "sqft" => $"{l.Measure:0.##} sq ft",
            "set" or "pair" => $"{l.Measure:0} {Units.Short(l.Unit, l.Measure)} × {Money.Show(l.UnitPrice)}",
            _ => $"{l.Measure:0} × {Money.Show(l.UnitPrice)}"
        };
    }

    // Event text goes through the dictionary at display time, so switching the
    // language renames what is already shown.
    private string EventText(OrderEvent e) => e.Kind switch
    {
        "created" => Lang.T("Order saved") + (e.Detail.Length > 0 ? " • " + Lang.T(e.Detail) : ""),
        "updated" => Lang.T("Order updated"),
        "payment" => Lang.T("Payment") + " • " + e.Detail,
        "void" => "✕ " + Lang.T("Payment voided") + " • " + e.Detail,
        "due" => "📅 " + Lang.T("Ready date changed") + " • " + e.Detail,
        "reprint" => Lang.T("Receipt reprinted"),
        "whatsapp" => "💬 " + Lang.T("WhatsApp sent") + " • " + WhatsAppTitle(e.Detail),
        "status" => Lang.T("Status") + " • " + StatusText(e.Detail),
        _ => e.Kind + " " + e.Detail
    };

    // The history stores the message key; look the template up so its title
    // is shown in the current language.
    private string WhatsAppTitle(string key)
    {
        // Uses the first template with a matching key. If the key is no longer in the settings,
        // the stored key itself is shown.
        WhatsAppMessage? template = Pos.Current.WhatsApp.Messages.FirstOrDefault(m => m.Key == key);
        return template is null ? key : Lang.T(template.Title);
    }

    // "Ready" / "InProcess", optionally followed by the reason for the change.
    private static string StatusText(string detail)
    {
        // Splits on the first " — " only, so a reason containing the same separator stays whole.
        // Only the status part is translated; any other first part is shown as stored. For
        // example, "Cancelled — customer left" shows the translated "Cancelled" followed by " —
        // customer left".
        string[] parts = detail.Split(" — ", 2);
        string status = parts[0] switch
        {
            nameof(OrderStatus.InProcess) => Lang.T("In Process"),
            nameof(OrderStatus.Ready) => Lang.T("Ready"),
            nameof(OrderStatus.Collected) => Lang.T("Collected"),
            nameof(OrderStatus.Cancelled) => Lang.T("Cancelled"),
            _ => parts[0]
        };
        // Without a reason part, only the status word is returned.
        return parts.Length > 1 ? status + " — " + parts[1] : status;
    }

    // ---------- layout ----------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Builds the page by hand. Each sequence number is a fixed constant tied to one call site,
        // and Blazor's diff pairs frames by these numbers, so one number sequence runs through all
        // the helpers: header 5–14, filters 16–26, list 30–86 and so on. Frames inside loops reuse
        // their numbers on every pass.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wv-themed");
        // display:contents keeps the wrapper out of the layout while its class still applies.
        builder.AddAttribute(2, "style", "display:contents");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "storebranch-screen");
        RenderHeader(builder);
        builder.AddMarkupContent(15, " ");
        RenderFilters(builder);
        builder.AddMarkupContent(27, " ");

        builder.OpenElement(28, "main");
        builder.AddAttribute(29, "class", "corp-layout");
        RenderListPanel(builder);
        builder.AddMarkupContent(87, " ");
        RenderPreviewPanel(builder);
        builder.CloseElement();
        builder.CloseElement();

        // The dialog sits inside the outer wrapper but outside the main layout, and is drawn only
        // while an order is selected.
        if (dialog is not null && selected is not null)
            RenderDialog(builder, selected);

        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        // Static title and hint, translated on every render.
        builder.OpenElement(5, "header");
        builder.AddAttribute(6, "class", "storebranch-header");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "storebranch-header-left");
        builder.OpenElement(9, "div");
        builder.OpenElement(10, "h1");
        builder.AddContent(11, Lang.T("Orders"));
        builder.CloseElement();
        builder.AddMarkupContent(12, " ");
        builder.OpenElement(13, "p");
        builder.AddContent(14, Lang.T("In Process → Ready → Collected. Search by order no., name or phone."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// One button per chip. The count comes from counts, falling back to "0". The chip whose key
    /// equals filter gets the "on" class.
    /// </summary>
    private void RenderFilters(RenderTreeBuilder builder)
    {
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "corp-summary ord-filters");
        foreach (FilterInfo chip in Filters)
        {
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "type", "button");
            builder.AddAttribute(20, "class", filter == chip.Key ? "corp-sum on" : "corp-sum");
            // The foreach variable is a fresh copy each pass, so each button's lambda keeps its
            // own chip key.
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilterAsync(chip.Key)));
            builder.OpenElement(22, "span");
            builder.AddContent(23, Lang.T(chip.Label));
            builder.CloseElement();
            builder.AddMarkupContent(24, " ");
            builder.OpenElement(25, "strong");
            builder.AddContent(26, counts.TryGetValue(chip.Key, out int count) ? count.ToString() : "0");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Search box and the scrolling list of rows.
    /// </summary>
    private void RenderListPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(30, "section");
        builder.AddAttribute(31, "class", "storebranch-panel corp-list-panel");

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "corp-search");
        builder.OpenElement(34, "input");
        builder.AddAttribute(35, "type", "text");
        builder.AddAttribute(36, "placeholder", Lang.T("Order no., name or phone…"));
        // The value is written through BindConverter, and SetUpdatesAttributeName tells the
        // renderer the browser edits "value", so typed text is not overwritten between renders.
        builder.AddAttribute(37, "value", BindConverter.FormatValue(search));
        // oninput fires on every keystroke; SearchChangedAsync does the debouncing.
        builder.AddAttribute(38, "oninput", EventCallback.Factory.CreateBinder(this, SearchChangedAsync, search));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(39, " ");

        builder.OpenComponent<TouchScroller>(40);
        builder.AddComponentParameter(41, "BodyClass", "corp-list");
        // Passes filter and search joined as ResetKey, so the value changes whenever the chip or
        // the search text changes.
        builder.AddComponentParameter(42, "ResetKey", filter + search);
        // Passed as a method group, so the rows read the fields at the moment the scroller renders
        // them.
        builder.AddComponentParameter(43, "ChildContent", (RenderFragment)RenderRows);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// "Loading…" appears only while no rows are held, so a reload keeps the old rows on screen.
    /// The "No orders yet" text is used only with an empty search on the All chip; every other
    /// empty result shows "Nothing here."
    /// </summary>
    private void RenderRows(RenderTreeBuilder builder)
    {
        if (loading && list.Count == 0)
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "rp-empty");
            builder.AddContent(46, Lang.T("Loading…"));
            builder.CloseElement();
        }
        else if (list.Count == 0)
        {
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "rp-empty");
            builder.AddContent(49, string.IsNullOrWhiteSpace(search) && filter == "all"
                ? Lang.T("No orders yet. Orders appear here after Print or Payment on New Drop Order.")
                : Lang.T("Nothing here."));
            builder.CloseElement();
        }

        foreach (SavedOrder order in list)
        {
            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "type", "button");
            // Highlighting compares numbers because selected comes from GetAsync and is a separate
            // object from the list rows.
            builder.AddAttribute(52, "class", selected?.Number == order.Number ? "corp-row on" : "corp-row");
            // Each lambda captures its own order from the loop and selects it by number.
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(order.Number)));

            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "corp-row-main");
            builder.OpenElement(56, "strong");
            builder.AddContent(57, order.Number);
            builder.CloseElement();
            builder.AddMarkupContent(58, " ");
            builder.OpenElement(59, "span");
            builder.AddContent(60, order.IsCorporate ? "🏢 " : "");
            builder.AddContent(61, ShownName(order));
            builder.AddContent(62, " ");
            builder.AddContent(63, string.IsNullOrWhiteSpace(order.CustomerPhone) ? "" : "• " + order.CustomerPhone);
            builder.CloseElement();
            builder.AddMarkupContent(64, " ");
            builder.OpenElement(65, "small");
            builder.AddContent(66, order.CreatedAt.ToString(Dates.F(), Lang.Culture));
            builder.AddMarkupContent(67, " • ");
            builder.AddContent(68, Lang.T("{0} items", order.PieceCount));
            builder.AddMarkupContent(69, " • ");
            // The row shows the due time under the "Ready" label, even after the order has been
            // collected.
            builder.AddContent(70, Lang.T("Ready"));
            builder.AddContent(71, " ");
            builder.AddContent(72, order.DueAt.ToString(Dates.F(), Lang.Culture));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(73, " ");

            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "corp-row-side");
            builder.OpenElement(76, "strong");
            builder.AddContent(77, Money.Show(order.GrandTotal));
            builder.CloseElement();
            builder.AddMarkupContent(78, " ");
            builder.OpenElement(79, "span");
            builder.AddAttribute(80, "class", "corp-pill " + PillClass(order));
            builder.AddContent(81, PillText(order));
            builder.CloseElement();
            // The balance tag is skipped for corporate and cancelled orders.
            if (order.Balance > 0 && !order.IsCorporate && order.Status != OrderStatus.Cancelled)
            {
                builder.OpenElement(82, "small");
                builder.AddAttribute(83, "class", "ord-due");
                builder.AddContent(84, Lang.T("Bal"));
                builder.AddContent(85, " ");
                builder.AddContent(86, Money.Show(order.Balance));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
    }

    /// <summary>
    /// Shows either the hint or the selected order: actions, the status line, then the scrolling
    /// detail. The detail's ResetKey is the order number, which changes when another order is
    /// picked.
    /// </summary>
    private void RenderPreviewPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(88, "section");
        builder.AddAttribute(89, "class", "storebranch-panel corp-preview-panel");

        if (selected is null)
        {
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "corp-empty");
            builder.AddMarkupContent(92, "<div>📋</div> ");
            builder.OpenElement(93, "strong");
            builder.AddContent(94, Lang.T("Tap an order on the left"));
            builder.CloseElement();
            builder.AddMarkupContent(95, " ");
            builder.OpenElement(96, "span");
            builder.AddContent(97, Lang.T("to see the items and payments, reprint the receipt, or open it in Collection."));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            SavedOrder o = selected;
            // Action buttons are drawn before the status line. The line is shown only when message
            // is non-empty.
            RenderActions(builder, o);

            if (!string.IsNullOrEmpty(message))
            {
                builder.OpenElement(158, "div");
                builder.AddAttribute(159, "class", messageBad ? "corp-msg bad" : "corp-msg");
                builder.AddContent(160, message);
                builder.CloseElement();
            }

            builder.OpenComponent<TouchScroller>(161);
            builder.AddComponentParameter(162, "BodyClass", "ord-detail");
            builder.AddComponentParameter(163, "ResetKey", o.Number);
            // The lambda captures the local o, so the detail renders the order that was selected
            // when this frame was built.
            builder.AddComponentParameter(164, "ChildContent", (RenderFragment)(inner => RenderDetail(inner, o)));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Buttons are shown by status. Reprint is always shown. Collection appears for InProcess and
    /// Ready. Ready date and Cancel appear only for InProcess. Back to In Process appears only for
    /// Ready. Write off appears when CanWriteOff holds. Every button is disabled while busy.
    /// </summary>
    private void RenderActions(RenderTreeBuilder builder, SavedOrder o)
    {
        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "corp-actions");

        // OrderService decides whether the ticket may still be edited.
        if (OrderService.CanEditTicket(o))
        {
            builder.OpenElement(100, "button");
            builder.AddAttribute(101, "type", "button");
            builder.AddAttribute(102, "disabled", busy);
            builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EditTicketAsync));
            builder.AddMarkupContent(104, "✎ ");
            builder.AddContent(105, Lang.T("Edit Ticket"));
            builder.CloseElement();
        }

        if (o.Status is OrderStatus.InProcess or OrderStatus.Ready)
        {
            builder.OpenElement(106, "button");
            builder.AddAttribute(107, "type", "button");
            builder.AddAttribute(108, "class", "main");
            builder.AddAttribute(109, "disabled", busy);
            builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenInReadyCollection));
            builder.AddMarkupContent(111, "📦 ");
            builder.AddContent(112, Lang.T("Collection"));
            builder.CloseElement();
        }

        if (o.Status == OrderStatus.InProcess)
        {
            builder.OpenElement(113, "button");
            builder.AddAttribute(114, "type", "button");
            builder.AddAttribute(115, "disabled", busy);
            builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskDueAsync));
            builder.AddMarkupContent(117, "📅 ");
            builder.AddContent(118, Lang.T("Ready date"));
            builder.CloseElement();
        }

        // Take Payment needs an unpaid balance on a non-corporate order that is neither Ready nor
        // Cancelled.
        if (o.Balance > 0 && !o.IsCorporate && o.Status is not (OrderStatus.Ready or OrderStatus.Cancelled))
        {
            builder.OpenElement(119, "button");
            builder.AddAttribute(120, "type", "button");
            builder.AddAttribute(121, "disabled", busy);
            builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPaymentAsync));
            builder.AddMarkupContent(123, "💳 ");
            builder.AddContent(124, Lang.T("Take Payment"));
            builder.CloseElement();
        }

        // Always shown; ReprintAsync itself reports a missing printer.
        builder.OpenElement(125, "button");
        builder.AddAttribute(126, "type", "button");
        builder.AddAttribute(127, "disabled", busy);
        builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReprintAsync));
        builder.AddMarkupContent(129, "🧾 ");
        builder.AddContent(130, Lang.T("Reprint"));
        builder.CloseElement();

        // Shown when the order is not cancelled and has a non-blank phone. SendWhatsAppAsync
        // checks the normalized number.
        if (o.Status != OrderStatus.Cancelled && !string.IsNullOrWhiteSpace(o.CustomerPhone))
        {
            builder.OpenElement(131, "button");
            builder.AddAttribute(132, "type", "button");
            builder.AddAttribute(133, "class", "whatsapp");
            builder.AddAttribute(134, "disabled", busy);
            builder.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, WhatsAppButtonAsync));
            builder.AddMarkupContent(136, "💬 ");
            builder.AddContent(137, Lang.T("WhatsApp"));
            builder.CloseElement();
        }

        if (o.Status == OrderStatus.Ready)
        {
            builder.OpenElement(138, "button");
            builder.AddAttribute(139, "type", "button");
            builder.AddAttribute(140, "disabled", busy);
            // The only status change offered from this panel is back to InProcess.
            builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeStatusAsync(OrderStatus.InProcess)));
            builder.AddMarkupContent(142, "↩ ");
            builder.AddContent(143, Lang.T("Back to In Process"));
            builder.CloseElement();
        }

        if (o.Status == OrderStatus.InProcess)
        {
            builder.OpenElement(144, "button");
            builder.AddAttribute(145, "type", "button");
            builder.AddAttribute(146, "class", "danger");
            builder.AddAttribute(147, "disabled", busy);
            builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskCancelAsync));
            builder.AddMarkupContent(149, "✕ ");
            builder.AddContent(150, Lang.T("Cancel"));
            builder.CloseElement();
        }

        if (CanWriteOff(o))
        {
            builder.OpenElement(151, "button");
            builder.AddAttribute(152, "type", "button");
            builder.AddAttribute(153, "class", "danger");
            builder.AddAttribute(154, "disabled", busy);
            builder.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskWriteOffAsync));
            builder.AddMarkupContent(156, "🗃 ");
            builder.AddContent(157, Lang.T("Write off"));
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Detail in six blocks: head, facts, item summary, numbered lines, totals with payments, and
    /// history.
    /// </summary>
    private void RenderDetail(RenderTreeBuilder builder, SavedOrder o)
    {
        // head
        builder.OpenElement(165, "div");
        builder.AddAttribute(166, "class", "ord-head");
        builder.OpenElement(167, "div");
        builder.OpenElement(168, "h2");
        builder.AddContent(169, o.Number);
        builder.AddContent(170, " ");
        builder.OpenElement(171, "span");
        builder.AddAttribute(172, "class", "corp-pill " + PillClass(o));
        builder.AddContent(173, PillText(o));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(174, " ");
        builder.OpenElement(175, "p");
        builder.AddContent(176, o.IsCorporate ? "🏢 " : "");
        builder.AddContent(177, ShownName(o));
        builder.AddContent(178, " ");
        builder.AddContent(179, string.IsNullOrWhiteSpace(o.CustomerPhone) ? "" : "• " + o.CustomerPhone);
        builder.CloseElement();
        builder.CloseElement();
        // The customer link appears only when the order carries a customer id. The Guid is written
        // in its default format.
        if (o.CustomerId is Guid customerId)
        {
            builder.OpenElement(180, "button");
            builder.AddAttribute(181, "type", "button");
            builder.AddAttribute(182, "class", "ord-link");
            builder.AddAttribute(183, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Nav.NavigateTo("/customers?id=" + customerId.ToString())));
            builder.AddMarkupContent(184, "👤 ");
            builder.AddContent(185, Lang.T("Customer"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(186, " ");

        // facts
        builder.OpenElement(187, "div");
        builder.AddAttribute(188, "class", "ord-facts ord-facts-inline");
        builder.OpenElement(189, "div");
        builder.OpenElement(190, "small");
        builder.AddContent(191, Lang.T("Dropped"));
        builder.CloseElement();
        builder.OpenElement(192, "strong");
        builder.AddContent(193, o.CreatedAt.ToString(Dates.F(), Lang.Culture));
        builder.CloseElement();
        builder.OpenElement(194, "span");
        builder.AddContent(195, o.CreatedBy);
        builder.CloseElement();
        builder.CloseElement();

        // A collection time takes the place of the ready-by fact. Ready-by, with its overdue
        // warning, appears only for open orders.
        if (o.CollectedAt is DateTime collectedAt)
        {
            builder.OpenElement(196, "div");
            builder.OpenElement(197, "small");
            builder.AddContent(198, Lang.T("Collected"));
            builder.CloseElement();
            builder.OpenElement(199, "strong");
            builder.AddContent(200, collectedAt.ToString(Dates.F(), Lang.Culture));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (o.Status is OrderStatus.InProcess or OrderStatus.Ready)
        {
            builder.OpenElement(201, "div");
            builder.OpenElement(202, "small");
            builder.AddContent(203, Lang.T("Ready by"));
            builder.CloseElement();
            builder.OpenElement(204, "strong");
            builder.AddContent(205, o.DueAt.ToString(Dates.F(), Lang.Culture));
            builder.CloseElement();
            if (o.IsOverdue)
            {
                builder.OpenElement(206, "span");
                builder.AddAttribute(207, "class", "bad");
                builder.AddMarkupContent(208, "⚠ ");
                builder.AddContent(209, Lang.T("Overdue"));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Cancelled and written-off orders share CancelledAt and CancelReason; the label is chosen
        // by status.
        if (o.CancelledAt is DateTime cancelledAt)
        {
            builder.OpenElement(210, "div");
            builder.OpenElement(211, "small");
            builder.AddContent(212, o.Status == OrderStatus.WrittenOff ? Lang.T("Written off") : Lang.T("Cancelled"));
            builder.CloseElement();
            builder.OpenElement(213, "strong");
            builder.AddContent(214, cancelledAt.ToString(Dates.F(), Lang.Culture));
            builder.CloseElement();
            builder.OpenElement(215, "span");
            builder.AddContent(216, o.CancelReason);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(217, " ");

        // item summary
        builder.OpenElement(218, "div");
        builder.AddAttribute(219, "class", "ord-item-summary");
        builder.OpenElement(220, "strong");
        builder.AddContent(221, Lang.T("Total items"));
        builder.AddContent(222, ": ");
        builder.AddContent(223, o.PieceCount);
        builder.CloseElement();
        builder.AddMarkupContent(224, " ");
        builder.OpenElement(225, "span");
        builder.AddContent(226, Lang.T("Qty"));
        builder.AddContent(227, ": ");
        builder.AddContent(228, QuantitySummary(o));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(229, " ");

        // lines
        builder.OpenElement(230, "div");
        builder.AddAttribute(231, "class", "ord-lines ord-numbered");
        // Line numbers start at 1 and follow the order of o.Lines.
        int lineNumber = 0;
        foreach (OrderLine line in o.Lines)
        {
            builder.OpenElement(232, "div");
            builder.AddAttribute(233, "class", "ord-line");
            builder.OpenElement(234, "span");
            builder.AddAttribute(235, "class", "ord-line-number");
            builder.AddContent(236, ++lineNumber);
            builder.AddContent(237, ".");
            builder.CloseElement();
            builder.AddMarkupContent(238, " ");
            builder.OpenElement(239, "div");
            builder.OpenElement(240, "strong");
            builder.AddContent(241, line.ItemName);
            builder.CloseElement();
            builder.AddMarkupContent(242, " ");
            builder.OpenElement(243, "small");
            builder.AddContent(244, line.ServiceName);
            if (!string.IsNullOrWhiteSpace(line.Colour))
            {
                builder.AddMarkupContent(245, " • ");
                // The colour goes through the dictionary; the brand and the notes are shown as
                // stored.
                builder.AddContent(246, Lang.T(line.Colour));
            }
            if (!string.IsNullOrWhiteSpace(line.Brand))
            {
                builder.AddMarkupContent(247, " • ");
                builder.AddContent(248, line.Brand);
            }
            foreach (string note in line.Notes)
            {
                builder.AddMarkupContent(249, " • ");
                builder.AddContent(250, note);
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(251, " ");
            builder.OpenElement(252, "span");
            builder.AddContent(253, Measure(line));
            builder.CloseElement();
            builder.AddMarkupContent(254, " ");
            builder.OpenElement(255, "strong");
            builder.AddContent(256, Money.Show(line.Total));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(257, " ");

        // totals
        builder.OpenElement(258, "div");
        builder.AddAttribute(259, "class", "ord-totals");
        builder.OpenElement(260, "div");
        builder.OpenElement(261, "span");
        builder.AddContent(262, Lang.T("Subtotal"));
        builder.CloseElement();
        builder.OpenElement(263, "strong");
        builder.AddContent(264, Money.Show(o.Subtotal));
        builder.CloseElement();
        builder.CloseElement();

        // The discount and storage-charge rows are drawn only when their amounts are above zero.
        if (o.Discount > 0)
        {
            builder.OpenElement(265, "div");
            builder.OpenElement(266, "span");
            builder.AddContent(267, Lang.T("Discount"));
            builder.CloseElement();
            builder.OpenElement(268, "strong");
            builder.AddContent(269, "- ");
            builder.AddContent(270, Money.Show(o.Discount));
            builder.CloseElement();
            builder.CloseElement();
        }

        if (o.StorageFee > 0)
        {
            builder.OpenElement(271, "div");
            builder.OpenElement(272, "span");
            builder.AddContent(273, Lang.T("Storage charge"));
            builder.CloseElement();
            builder.OpenElement(274, "strong");
            builder.AddContent(275, Money.Show(o.StorageFee));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(276, "div");
        builder.AddAttribute(277, "class", "big");
        builder.OpenElement(278, "span");
        builder.AddContent(279, Lang.T("TOTAL"));
        builder.CloseElement();
        builder.OpenElement(280, "strong");
        builder.AddContent(281, Money.Show(o.GrandTotal));
        builder.CloseElement();
        builder.CloseElement();

        // Each payment shows its applied Amount. The Void button appears only on in-process
        // orders, matching the check in AskVoidAsync, and its lambda captures that payment.
        foreach (OrderPayment pay in o.Payments)
        {
            builder.OpenElement(282, "div");
            builder.AddAttribute(283, "class", "pay");
            builder.OpenElement(284, "span");
            builder.AddMarkupContent(285, "✓ ");
            builder.AddContent(286, Lang.T(pay.MethodName));
            builder.AddMarkupContent(287, " • ");
            builder.AddContent(288, pay.PaidAt.ToString(Dates.F(), Lang.Culture));
            builder.AddContent(289, " ");
            builder.AddContent(290, string.IsNullOrWhiteSpace(pay.Reference) ? "" : "• " + pay.Reference);
            builder.CloseElement();
            builder.AddMarkupContent(291, " ");
            builder.OpenElement(292, "span");
            builder.AddAttribute(293, "class", "ord-pay-side");
            builder.OpenElement(294, "strong");
            builder.AddContent(295, Money.Show(pay.Amount));
            builder.CloseElement();
            if (o.Status == OrderStatus.InProcess)
            {
                builder.OpenElement(296, "button");
                builder.AddAttribute(297, "type", "button");
                builder.AddAttribute(298, "class", "ord-void");
                builder.AddAttribute(299, "disabled", busy);
                builder.AddAttribute(300, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskVoidAsync(pay)));
                builder.AddMarkupContent(301, "✕ ");
                builder.AddContent(302, Lang.T("Void"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Corporate orders show their invoice number instead of a balance.
        if (o.IsCorporate)
        {
            builder.OpenElement(303, "div");
            builder.AddAttribute(304, "class", "big");
            builder.OpenElement(305, "span");
            builder.AddContent(306, Lang.T("Billed by invoice"));
            builder.CloseElement();
            builder.OpenElement(307, "strong");
            builder.AddContent(308, o.CorporateDocNumber);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(309, "div");
            // A positive balance is styled bad; zero or less is styled ok.
            builder.AddAttribute(310, "class", o.Balance > 0 ? "big bad" : "big ok");
            builder.OpenElement(311, "span");
            builder.AddContent(312, Lang.T("BALANCE"));
            builder.CloseElement();
            builder.OpenElement(313, "strong");
            builder.AddContent(314, Money.Show(o.Balance));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // history, oldest first
        builder.OpenElement(587, "div");
        builder.AddAttribute(588, "class", "ord-history");
        builder.OpenElement(589, "h3");
        builder.AddContent(590, Lang.T("History"));
        builder.CloseElement();
        // Rows follow the order of events as SelectAsync loaded them; no sorting is done here.
        foreach (OrderEvent e in events)
        {
            builder.OpenElement(591, "div");
            builder.OpenElement(592, "small");
            builder.AddContent(593, Dates.DateAndTime(e.At));
            // The user part is added only when By is not blank.
            builder.AddContent(594, string.IsNullOrWhiteSpace(e.By) ? "" : " • " + e.By);
            builder.CloseElement();
            builder.AddMarkupContent(595, " ");
            builder.OpenElement(596, "span");
            builder.AddContent(597, EventText(e));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Overlay and dialog box wrapping whichever dialog is named. An unknown name, or "void"
    /// without a payment, leaves the box empty.
    /// </summary>
    private void RenderDialog(RenderTreeBuilder builder, SavedOrder order)
    {
        builder.OpenElement(315, "div");
        builder.AddAttribute(316, "class", "dxpos-overlay");
        builder.OpenElement(317, "div");
        builder.AddAttribute(318, "class", "corp-dialog wide");

        switch (dialog)
        {
            case "pay":
                RenderPayDialog(builder, order);
                break;
            case "due":
                RenderDueDialog(builder, order);
                break;
            case "writeoff":
                RenderWriteOffDialog(builder, order);
                break;
            case "void":
                if (voiding is not null)
                    RenderVoidDialog(builder, order, voiding);
                break;
            case "cancel":
                RenderCancelDialog(builder, order);
                break;
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The balance heading uses the order passed in. Method chips are always shown. The amount and
    /// reference fields, and the change line, appear only after a method is chosen.
    /// </summary>
    private void RenderPayDialog(RenderTreeBuilder builder, SavedOrder order)
    {
        builder.OpenElement(319, "h2");
        builder.AddMarkupContent(320, "💳 ");
        builder.AddContent(321, Lang.T("Take Payment"));
        builder.AddMarkupContent(322, " — ");
        builder.AddContent(323, order.Number);
        builder.CloseElement();
        builder.AddMarkupContent(324, " ");
        builder.OpenElement(325, "p");
        builder.AddContent(326, Lang.T("Balance due"));
        builder.AddContent(327, " ");
        builder.OpenElement(328, "strong");
        builder.AddContent(329, Money.Show(order.Balance));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(330, " ");

        builder.OpenElement(331, "div");
        builder.AddAttribute(332, "class", "set-chips");
        foreach (PaymentMethodSetting method in PayMethods)
        {
            builder.OpenElement(333, "button");
            builder.AddAttribute(334, "type", "button");
            // Chips are compared by Id, since PayMethods yields the setting objects and payMethod
            // holds one of them.
            builder.AddAttribute(335, "class", payMethod?.Id == method.Id ? "set-chip on" : "set-chip");
            builder.AddAttribute(336, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseMethod(method)));
            builder.AddContent(337, method.Icon);
            builder.AddContent(338, " ");
            builder.AddContent(339, Lang.T(method.Name));
            builder.CloseElement();
        }
        builder.CloseElement();

        if (payMethod is not null)
        {
            builder.OpenElement(340, "div");
            builder.AddAttribute(341, "class", "storebranch-two-col");

            builder.OpenElement(342, "div");
            builder.AddAttribute(343, "class", "storebranch-field");
            builder.OpenElement(344, "label");
            builder.AddContent(345, IsCash ? Lang.T("Cash received") : Lang.T("Amount paid"));
            builder.CloseElement();
            builder.AddMarkupContent(346, " ");
            builder.OpenElement(347, "input");
            builder.AddAttribute(348, "type", "text");
            builder.AddAttribute(349, "inputmode", "decimal");
            builder.AddAttribute(350, "maxlength", "12");
            builder.AddAttribute(351, "value", BindConverter.FormatValue(payText));
            // Updated on every keystroke, so the change line below recomputes while the user
            // types.
            builder.AddAttribute(352, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => payText = value, payText));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            // The rounded amount hint appears only for cash, and only when rounding actually
            // changed the amount.
            if (IsCash && CashDue != order.Balance)
            {
                builder.OpenElement(353, "small");
                builder.AddAttribute(354, "class", "set-help");
                builder.AddContent(355, Lang.T("Amount due (rounded)"));
                builder.AddContent(356, " ");
                builder.AddContent(357, Money.Show(CashDue));
                builder.CloseElement();
            }
            builder.CloseElement();

            // The reference field appears when the method requires one, and is offered as optional
            // for card and bank transfer.
            if (payMethod.RequireReference || payMethod.Kind is PaymentMethod.Card or PaymentMethod.BankTransfer)
            {
                builder.OpenElement(358, "div");
                builder.AddAttribute(359, "class", "storebranch-field");
                builder.OpenElement(360, "label");
                builder.AddContent(361, Lang.T(payMethod.ReferenceLabel));
                builder.AddContent(362, " ");
                builder.AddContent(363, payMethod.RequireReference ? Lang.T("(required)") : Lang.T("(optional)"));
                builder.CloseElement();
                builder.AddMarkupContent(364, " ");
                builder.OpenElement(365, "input");
                builder.AddAttribute(366, "type", "text");
                builder.AddAttribute(367, "maxlength", "40");
                builder.AddAttribute(368, "value", BindConverter.FormatValue(payReference));
                builder.AddAttribute(369, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => payReference = value, payReference));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            if (IsCash && ChangeDue > 0)
            {
                builder.OpenElement(370, "div");
                builder.AddAttribute(371, "class", "corp-msg");
                builder.AddContent(372, Lang.T("Change"));
                builder.AddContent(373, " ");
                builder.AddContent(374, Money.Show(ChangeDue));
                builder.CloseElement();
            }
        }

        if (!string.IsNullOrEmpty(dialogError))
        {
            builder.OpenElement(375, "div");
            builder.AddAttribute(376, "class", "rp-empty error");
            builder.AddContent(377, dialogError);
            builder.CloseElement();
        }

        builder.OpenElement(378, "div");
        builder.AddAttribute(379, "class", "corp-dialog-actions");
        builder.OpenElement(380, "button");
        builder.AddAttribute(381, "type", "button");
        builder.AddAttribute(382, "disabled", busy);
        builder.AddAttribute(383, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
        builder.AddContent(384, Lang.T("Back"));
        builder.CloseElement();
        builder.AddMarkupContent(385, " ");
        builder.OpenElement(386, "button");
        builder.AddAttribute(387, "type", "button");
        builder.AddAttribute(388, "class", "ok");
        // Confirm stays disabled until a method is chosen.
        builder.AddAttribute(389, "disabled", busy || payMethod is null);
        builder.AddAttribute(390, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmPaymentAsync));
        builder.AddMarkupContent(391, "✓ ");
        builder.AddContent(392, Lang.T("Confirm Payment"));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Day chips, a time stepper in 30-minute steps, and a preview of the resulting time. Both save
    /// buttons are disabled while the result lies before now.
    /// </summary>
    private void RenderDueDialog(RenderTreeBuilder builder, SavedOrder order)
    {
        builder.OpenElement(393, "h2");
        builder.AddMarkupContent(394, "📅 ");
        builder.AddContent(395, Lang.T("Change ready date — {0}", order.Number));
        builder.CloseElement();
        builder.AddMarkupContent(396, " ");
        builder.OpenElement(397, "p");
        builder.AddContent(398, Lang.T("Now"));
        builder.AddContent(399, " ");
        builder.OpenElement(400, "strong");
        builder.AddContent(401, order.DueAt.ToString(Dates.F(), Lang.Culture));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(402, " ");
        builder.OpenElement(403, "label");
        builder.AddAttribute(404, "class", "set-label");
        builder.AddContent(405, Lang.T("Day"));
        builder.CloseElement();
        builder.AddMarkupContent(406, " ");

        builder.OpenElement(407, "div");
        builder.AddAttribute(408, "class", "set-chips");
        foreach (DateTime day in DueDays)
        {
            builder.OpenElement(409, "button");
            builder.AddAttribute(410, "type", "button");
            builder.AddAttribute(411, "class", dueDay == day ? "set-chip on" : "set-chip");
            // Each chip's lambda captures its own day and only sets dueDay; nothing is saved until
            // Save.
            builder.AddAttribute(412, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => dueDay = day));
            builder.AddContent(413, DayName(day));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(414, " ");

        builder.OpenElement(415, "label");
        builder.AddAttribute(416, "class", "set-label");
        builder.AddContent(417, Lang.T("Time"));
        builder.CloseElement();
        builder.AddMarkupContent(418, " ");
        builder.OpenComponent<TimeStepper>(419);
        builder.AddComponentParameter(420, "StepMinutes", 30);
        builder.AddComponentParameter(421, "Value", dueMinutes);
        // The stepper reports changes through ValueChanged, which writes dueMinutes; the next
        // render passes it back as Value.
        builder.AddComponentParameter(422, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) => dueMinutes = value));
        builder.CloseComponent();
        builder.AddMarkupContent(423, " ");

        builder.OpenElement(424, "p");
        builder.AddAttribute(425, "class", "ord-due-new");
        builder.AddContent(426, Lang.T("New ready date"));
        builder.AddContent(427, " ");
        builder.OpenElement(428, "strong");
        builder.AddContent(429, NewDue.ToString(Dates.F(), Lang.Culture));
        builder.CloseElement();
        builder.CloseElement();

        // Checked at render time against the clock. Since the chips start at today, only an
        // earlier time today can be in the past: picking today 15:00 at 16:20 disables saving.
        bool inPast = NewDue < DateTime.Now;
        if (inPast)
        {
            builder.OpenElement(430, "div");
            builder.AddAttribute(431, "class", "rp-empty error");
            builder.AddContent(432, Lang.T("This time has already passed today."));
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(dialogError))
        {
            builder.OpenElement(433, "div");
            builder.AddAttribute(434, "class", "rp-empty error");
            builder.AddContent(435, dialogError);
            builder.CloseElement();
        }

        builder.OpenElement(436, "div");
        builder.AddAttribute(437, "class", "corp-dialog-actions");
        builder.OpenElement(438, "button");
        builder.AddAttribute(439, "type", "button");
        builder.AddAttribute(440, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
        builder.AddContent(441, Lang.T("Back"));
        builder.CloseElement();
        builder.AddMarkupContent(442, " ");
        builder.OpenElement(443, "button");
        builder.AddAttribute(444, "type", "button");
        builder.AddAttribute(445, "class", "ok");
        builder.AddAttribute(446, "disabled", busy || inPast);
        builder.AddAttribute(447, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveDueAsync(false)));
        builder.AddMarkupContent(448, "✓ ");
        builder.AddContent(449, Lang.T("Save"));
        builder.CloseElement();
        builder.AddMarkupContent(450, " ");
        builder.OpenElement(451, "button");
        builder.AddAttribute(452, "type", "button");
        builder.AddAttribute(453, "class", "main");
        builder.AddAttribute(454, "disabled", busy || inPast);
        builder.AddAttribute(455, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveDueAsync(true)));
        builder.AddMarkupContent(456, "🧾 ");
        builder.AddContent(457, Lang.T("Save & reprint"));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows what the write-off does: the paid part stays in sales, and the unpaid balance is shown
    /// as the loss.
    /// </summary>
    private void RenderWriteOffDialog(RenderTreeBuilder builder, SavedOrder order)
    {
        builder.OpenElement(458, "h2");
        builder.AddMarkupContent(459, "🗃 ");
        builder.AddContent(460, Lang.T("Write off {0}?", order.Number));
        builder.CloseElement();
        builder.AddMarkupContent(461, " ");
        builder.OpenElement(462, "p");
        // The day count is computed again here from today's date, like the prefilled reason.
        builder.AddContent(463, Lang.T("Not collected for {0} days. The order is closed as WRITTEN OFF — it leaves the waiting lists and the unpaid balance.", DaysWaiting(order)));
        builder.CloseElement();
        builder.AddMarkupContent(464, " ");

        builder.OpenElement(465, "div");
        builder.AddAttribute(466, "class", "ord-facts");
        builder.OpenElement(467, "div");
        builder.OpenElement(468, "small");
        builder.AddContent(469, Lang.T("Paid"));
        builder.CloseElement();
        builder.OpenElement(470, "strong");
        builder.AddContent(471, Money.Show(order.Paid));
        builder.CloseElement();
        builder.OpenElement(472, "span");
        builder.AddContent(473, Lang.T("stays in the sales"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(474, " ");
        builder.OpenElement(475, "div");
        builder.OpenElement(476, "small");
        builder.AddContent(477, Lang.T("Not paid"));
        builder.CloseElement();
        builder.OpenElement(478, "strong");
        builder.AddAttribute(479, "class", order.Balance > 0 ? "bad" : "");
        builder.AddContent(480, Money.Show(order.Balance));
        builder.CloseElement();
        builder.OpenElement(481, "span");
        builder.AddContent(482, Lang.T("written off (loss)"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(483, " ");

        builder.OpenElement(484, "div");
        builder.AddAttribute(485, "class", "storebranch-field");
        builder.OpenElement(486, "label");
        builder.AddContent(487, Lang.T("Reason"));
        builder.CloseElement();
        builder.AddMarkupContent(488, " ");
        builder.OpenElement(489, "input");
        builder.AddAttribute(490, "type", "text");
        builder.AddAttribute(491, "maxlength", "80");
        builder.AddAttribute(492, "value", BindConverter.FormatValue(writeOffReason));
        builder.AddAttribute(493, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => writeOffReason = value, writeOffReason));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrEmpty(dialogError))
        {
            builder.OpenElement(494, "div");
            builder.AddAttribute(495, "class", "rp-empty error");
            builder.AddContent(496, dialogError);
            builder.CloseElement();
        }

        builder.OpenElement(497, "div");
        builder.AddAttribute(498, "class", "corp-dialog-actions");
        builder.OpenElement(499, "button");
        builder.AddAttribute(500, "type", "button");
        builder.AddAttribute(501, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
        builder.AddContent(502, Lang.T("Back"));
        builder.CloseElement();
        builder.AddMarkupContent(503, " ");
        builder.OpenElement(504, "button");
        builder.AddAttribute(505, "type", "button");
        builder.AddAttribute(506, "class", "danger");
        // Disabled while blank, so a cleared reason blocks the write-off.
        builder.AddAttribute(507, "disabled", busy || string.IsNullOrWhiteSpace(writeOffReason));
        builder.AddAttribute(508, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, WriteOffAsync));
        builder.AddMarkupContent(509, "🗃 ");
        builder.AddContent(510, Lang.T("Write off"));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the payment's method, time and amount, a warning about its effect, and a reason field
    /// the void needs.
    /// </summary>
    private void RenderVoidDialog(RenderTreeBuilder builder, SavedOrder order, OrderPayment payment)
    {
        builder.OpenElement(511, "h2");
        builder.AddMarkupContent(512, "✕ ");
        builder.AddContent(513, Lang.T("Void payment — {0}", order.Number));
        builder.CloseElement();
        builder.AddMarkupContent(514, " ");
        builder.OpenElement(515, "p");
        builder.AddContent(516, Lang.T(payment.MethodName));
        builder.AddMarkupContent(517, " • ");
        builder.AddContent(518, payment.PaidAt.ToString(Dates.F(), Lang.Culture));
        builder.AddMarkupContent(519, " • ");
        builder.OpenElement(520, "strong");
        builder.AddContent(521, Money.Show(payment.Amount));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(522, " ");
        builder.OpenElement(523, "div");
        builder.AddAttribute(524, "class", "rp-empty error");
        builder.AddContent(525, Lang.T("The payment no longer counts in sales, cash or the closing. Give the money back to the customer if it was paid."));
        builder.CloseElement();
        builder.AddMarkupContent(526, " ");

        builder.OpenElement(527, "div");
        builder.AddAttribute(528, "class", "storebranch-field");
        builder.OpenElement(529, "label");
        builder.AddContent(530, Lang.T("Reason"));
        builder.CloseElement();
        builder.AddMarkupContent(531, " ");
        builder.OpenElement(532, "input");
        builder.AddAttribute(533, "type", "text");
        builder.AddAttribute(534, "maxlength", "80");
        builder.AddAttribute(535, "placeholder", Lang.T("e.order. wrong amount, customer changed their mind"));
        builder.AddAttribute(536, "value", BindConverter.FormatValue(voidReason));
        builder.AddAttribute(537, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => voidReason = value, voidReason));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrEmpty(dialogError))
        {
            builder.OpenElement(538, "div");
            builder.AddAttribute(539, "class", "rp-empty error");
            builder.AddContent(540, dialogError);
            builder.CloseElement();
        }

        builder.OpenElement(541, "div");
        builder.AddAttribute(542, "class", "corp-dialog-actions");
        builder.OpenElement(543, "button");
        builder.AddAttribute(544, "type", "button");
        builder.AddAttribute(545, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
        builder.AddContent(546, Lang.T("Back"));
        builder.CloseElement();
        builder.AddMarkupContent(547, " ");
        builder.OpenElement(548, "button");
        builder.AddAttribute(549, "type", "button");
        builder.AddAttribute(550, "class", "danger");
        // A non-blank reason is required before voiding.
        builder.AddAttribute(551, "disabled", busy || string.IsNullOrWhiteSpace(voidReason));
        builder.AddAttribute(552, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VoidAsync));
        builder.AddMarkupContent(553, "✕ ");
        builder.AddContent(554, Lang.T("Void payment"));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// There is no dialogError block here, because CancelAsync closes the dialog and reports any
    /// error in the page's status line.
    /// </summary>
    private void RenderCancelDialog(RenderTreeBuilder builder, SavedOrder order)
    {
        builder.OpenElement(555, "h2");
        builder.AddMarkupContent(556, "✕ ");
        builder.AddContent(557, Lang.T("Cancel order {0}?", order.Number));
        builder.CloseElement();
        builder.AddMarkupContent(558, " ");
        builder.OpenElement(559, "p");
        builder.AddContent(560, Lang.T("It stays in the list marked CANCELLED. The number is not used again."));
        builder.CloseElement();
        builder.AddMarkupContent(561, " ");

        builder.OpenElement(562, "div");
        builder.AddAttribute(563, "class", "storebranch-field");
        builder.OpenElement(564, "label");
        builder.AddContent(565, Lang.T("Reason"));
        builder.CloseElement();
        builder.AddMarkupContent(566, " ");
        builder.OpenElement(567, "input");
        builder.AddAttribute(568, "type", "text");
        builder.AddAttribute(569, "maxlength", "80");
        builder.AddAttribute(570, "value", BindConverter.FormatValue(cancelReason));
        builder.AddAttribute(571, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => cancelReason = value, cancelReason));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(572, " ");

        builder.OpenElement(573, "div");
        builder.AddAttribute(574, "class", "corp-dialog-actions");
        builder.OpenElement(575, "button");
        builder.AddAttribute(576, "type", "button");
        builder.AddAttribute(577, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
        builder.AddContent(578, Lang.T("Back"));
        builder.CloseElement();
        builder.AddMarkupContent(579, " ");
        builder.OpenElement(580, "button");
        builder.AddAttribute(581, "type", "button");
        builder.AddAttribute(582, "class", "danger");
        // A non-blank reason is required; CancelAsync trims it before saving.
        builder.AddAttribute(583, "disabled", busy || string.IsNullOrWhiteSpace(cancelReason));
        builder.AddAttribute(584, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
        builder.AddMarkupContent(585, "✕ ");
        builder.AddContent(586, Lang.T("Cancel It"));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Services are set by injection before OnInitializedAsync runs. Their default! starting values
    /// only satisfy nullable checks.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private WhatsAppService WhatsApp { get; set; } = default!;
    [Inject] private PrinterService Printer { get; set; } = default!;
    [Inject] private PosSettingsService Pos { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private OrderService OrderDb { get; set; } = default!;

    /// <summary>
    /// A chip's filter key and its untranslated label.
    /// </summary>
    private sealed record FilterInfo(string Key, string Label);
}
