/*
 * A routed Blazor page that shows money owed on unpaid orders and money taken on one chosen day
 * from the last seven. On start it subscribes to the order service's Changed event and loads both
 * lists, and each later change reloads them on the renderer's context before re-rendering; Dispose
 * removes the subscription. The "due" view lists unpaid orders oldest first, filtered by the
 * search box, and each row with a phone can send a WhatsApp payment reminder, which is noted on
 * the order only when the send succeeds. The "received" view lists the selected day's payments,
 * while the summary cards above show the totals, counts and the four largest per-method subtotals.
 * The markup is built by hand in BuildRenderTree with fixed sequence numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.pages;

[Route("/payments")]
public class Payments : ComponentBase, IDisposable
{
    /// <summary>
    /// The framework sets these before OnInitializedAsync runs; the null! initializers only quiet
    /// nullability warnings.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private WhatsAppService WhatsApp { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;
    [Inject] private OrderService OrderDb { get; set; } = null!;

    /// <summary>
    /// Only "due" and "received" are set; the panel tests tab == "due", so any other value falls
    /// into the received branch.
    /// </summary>
    private string tab = "due";
    /// <summary>
    /// Bound through oninput, so it changes on every keystroke and DueShown filters again on the
    /// next render.
    /// </summary>
    private string search = "";

    private List<SavedOrder> due = new();
    private List<PaymentRow> received = new();
    /// <summary>
    /// Starts at midnight today and is only ever set from DateTime.Today-based values, so plain
    /// equality against chip dates and DateTime.Today works.
    /// </summary>
    private DateTime day = DateTime.Today;
    /// <summary>
    /// Shown above the due list; RemindAsync clears it at the start of each attempt, and switching
    /// tabs leaves it in place.
    /// </summary>
    private string message = "";

    /// <summary>
    /// Subscribing before the first load means a change raised while that load is running still
    /// queues a reload.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        OrderDb.Changed += OnOrdersChanged;
        await LoadAsync();
    }

    /// <summary>
    /// Without this the service keeps a reference to the component and keeps calling into it after
    /// the page has gone.
    /// </summary>
    public void Dispose() => OrderDb.Changed -= OnOrdersChanged;

    /// <summary>
    /// The event may be raised off the render context, so the reload goes through InvokeAsync; the
    /// returned task is discarded, and StateHasChanged is needed because this is not a component
    /// event callback that re-renders on its own.
    /// </summary>
    void OnOrdersChanged() => _ = InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); });

    /// <summary>
    /// Refreshes both lists whatever tab is active, so the counts on both cards stay current; the
    /// unpaid query is capped at 2000 orders, so the list and DueTotal cover only what that query
    /// returns.
    /// </summary>
    private async Task LoadAsync()
    {
        var unpaid = await OrderDb.SearchAsync(new OrderQuery { Filter = "unpaid", Limit = 2000 });
        due = unpaid.OrderBy(o => o.CreatedAt).ToList();
        // The range runs from the chosen midnight to the next midnight.
        received = await OrderDb.PaymentsAsync(day, day.AddDays(1));
    }

    /// <summary>
    /// The button's EventCallback awaits this and then re-renders, so the new tab appears with
    /// freshly loaded data.
    /// </summary>
    private async Task SetTabAsync(string key)
    {
        tab = key;
        await LoadAsync();
    }

    /// <summary>
    /// Only the payments list is reloaded here; the due list is left as it was.
    /// </summary>
    private async Task SetDayAsync(DateTime d)
    {
        day = d;
        received = await OrderDb.PaymentsAsync(day, day.AddDays(1));
    }

    /// <summary>
    /// Recomputed on each enumeration from DateTime.Today: i = 0 is labelled Today, i = 1
    /// Yesterday, and i = 2 to 6 use the weekday and date format, giving seven chips going back six
    /// days.
    /// </summary>
    private IEnumerable<DayChoice> Days => Enumerable.Range(0, 7).Select(i =>
    {
        var d = DateTime.Today.AddDays(-i);
        return new DayChoice(d, i == 0 ? Lang.T("Today") : i == 1 ? Lang.T("Yesterday") : d.ToString("ddd dd MMM", Lang.Culture));
    });

    /// <summary>
    /// Matches the chip wording for today and yesterday but uses a shorter format without the
    /// weekday for older days.
    /// </summary>
    private string DayLabel => day == DateTime.Today ? Lang.T("Today")
        : day == DateTime.Today.AddDays(-1) ? Lang.T("Yesterday")
        : day.ToString("dd MMM", Lang.Culture);

    /// <summary>
    /// Sums over every loaded unpaid order, not only those the search shows, just as the card count
    /// uses due.Count.
    /// </summary>
    private decimal DueTotal => due.Sum(o => o.Balance);
    private decimal ReceivedTotal => received.Sum(p => p.Amount);

    // Money received, broken down by payment method
    private List<MethodTotal> ByMethod => received.GroupBy(p => p.MethodName)
        .Select(g => new MethodTotal(g.Key, g.Sum(p => p.Amount), g.Count()))
        .OrderByDescending(m => m.Total).ToList();

    /// <summary>
    /// A blank or whitespace search returns the due list instance itself; otherwise an order
    /// matches on its number or name as a case-insensitive substring, or on phone digits. Phone
    /// matching uses only the digits of the query and needs at least three of them: "55 12" gives
    /// "5512", which is found in the digits "5551234567" of "(555) 123-4567", while "5" alone never
    /// matches by phone.
    /// </summary>
    private List<SavedOrder> DueShown
    {
        get
        {
            var q = search.Trim();
            if (q.Length == 0) return due;
            var digits = new string(q.Where(char.IsDigit).ToArray());
            return due.Where(o =>
                    o.Number.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    o.CustomerName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    (digits.Length >= 3 && new string(o.CustomerPhone.Where(char.IsDigit).ToArray()).Contains(digits)))
                .ToList();
        }
    }

    /// <summary>
    /// Ready orders open the ready screen and all other statuses open the orders screen; the number
    /// is escaped because it goes into a query string.
    /// </summary>
    private void Open(SavedOrder o) =>
        Nav.NavigateTo((o.Status == OrderStatus.Ready ? "/ready?number=" : "/orders?number=") + Uri.EscapeDataString(o.Number));

    /// <summary>
    /// Works on one order: checks the "payment_reminder" template can be sent, sends it with the
    /// order's figures, then records a note only when the result is Ok.
    /// </summary>
    private async Task RemindAsync(SavedOrder o)
    {
        message = "";
        messageBad = false;
        // IsOn picks between two texts, one for WhatsApp being off as a whole and one for only
        // this message being switched off.
        if (!WhatsApp.CanSend("payment_reminder")) {
            message = WhatsApp.IsOn ? Lang.T("(This WhatsApp message is switched off — Settings → WhatsApp.)") : Lang.T("(WhatsApp is off — Settings → WhatsApp.)");
            messageBad = true;
            return;
        }
        // Set before the await, so the render that runs while the send is pending shows every
        // reminder button disabled.
        busy = true;
        // ReadyAt is passed when set, otherwise DueAt.
        var r = await WhatsApp.SendAsync("payment_reminder", new WhatsAppContext(o.CustomerDisplay, o.CustomerPhone, o.Number, o.PieceCount, o.GrandTotal, o.Paid, o.Balance, o.ReadyAt ?? o.DueAt));
        busy = false;
        // The order number is prefixed so the message still names the order after the list has
        // changed.
        message = o.Number + ": 💬 " + r.Message;
        messageBad = !r.Ok;
        // An empty name is stored when nobody is signed in.
        if (r.Ok) await OrderDb.NoteAsync(o, "whatsapp", "payment_reminder", Auth.Current?.Name ?? "");
    }

    /// <summary>
    /// One flag for the whole page, so one pending send disables the reminder button on every row.
    /// </summary>
    private bool busy;
    private bool messageBad;

    /// <summary>
    /// Null, empty or whitespace names show as a walk-in customer.
    /// </summary>
    private static string ShownName(SavedOrder o) => string.IsNullOrWhiteSpace(o.CustomerName) ? Lang.T("Walk-In Customer") : o.CustomerName;

    /// <summary>
    /// Every status other than the three named ones, including any added later, shows as "In
    /// Process".
    /// </summary>
    private static string StatusName(SavedOrder o) => o.Status switch
    {
        OrderStatus.Ready => Lang.T("Ready"),
        OrderStatus.Collected => Lang.T("Collected"),
        OrderStatus.WrittenOff => Lang.T("Written off"),
        _ => Lang.T("In Process"),
    };

    /// <summary>
    /// Sequence numbers are tied to positions in this code, not to items, so loop bodies reuse the
    /// same numbers on every pass and the diff matches rows by position because no keys are set;
    /// when editing, keep each number unique and constant for its position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wv-themed");
        builder.AddAttribute(2, "style", "display:contents");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "storebranch-screen");

        // Header
        builder.OpenElement(5, "header");
        builder.AddAttribute(6, "class", "storebranch-header");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "storebranch-header-left");
        builder.OpenElement(9, "div");
        builder.OpenElement(10, "h1");
        builder.AddContent(11, Lang.T("Payments"));
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n                ");
        builder.OpenElement(13, "p");
        builder.AddContent(14, Lang.T("Balances to collect and money received."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n\n    ");

        // Summary tabs
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "corp-summary pay-tabs");

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        // The "on" class marks the active tab; the same test on the second button keeps exactly
        // one highlighted.
        builder.AddAttribute(20, "class", tab == "due" ? "corp-sum on" : "corp-sum");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTabAsync("due")));
        builder.OpenElement(22, "span");
        builder.AddMarkupContent(23, "⏳ ");
        builder.AddContent(24, Lang.T("Balances due"));
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n            ");
        builder.OpenElement(26, "strong");
        builder.AddContent(27, Money.Show(DueTotal, "0.00"));
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n            ");
        builder.OpenElement(29, "small");
        builder.AddContent(30, Lang.T("{0} orders", due.Count));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n        ");

        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "button");
        builder.AddAttribute(34, "class", tab == "received" ? "corp-sum on" : "corp-sum");
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTabAsync("received")));
        builder.OpenElement(36, "span");
        builder.AddMarkupContent(37, "💰 ");
        builder.AddContent(38, Lang.T("Received"));
        builder.AddMarkupContent(39, " • ");
        builder.AddContent(40, DayLabel);
        builder.CloseElement();
        builder.AddMarkupContent(41, "\n            ");
        builder.OpenElement(42, "strong");
        builder.AddContent(43, Money.Show(ReceivedTotal, "0.00"));
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n            ");
        builder.OpenElement(45, "small");
        builder.AddContent(46, Lang.T("{0} payment(s)", received.Count));
        builder.CloseElement();
        builder.CloseElement();

        // Only the four largest methods by total get cards; smaller ones still count in
        // ReceivedTotal. ByMethod is regrouped on every render.
        foreach (var method in ByMethod.Take(4))
        {
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "corp-sum pay-method");
            builder.OpenElement(49, "span");
            builder.AddContent(50, Lang.T(method.Name));
            builder.CloseElement();
            builder.AddMarkupContent(51, "\n                ");
            builder.OpenElement(52, "strong");
            builder.AddContent(53, Money.Show(method.Total, "0.00"));
            builder.CloseElement();
            builder.AddMarkupContent(54, "\n                ");
            builder.OpenElement(55, "small");
            builder.AddContent(56, Lang.T("{0} payment(s)", method.Count));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(57, "\n\n    ");

        // Panel
        builder.OpenElement(58, "section");
        builder.AddAttribute(59, "class", "storebranch-panel pay-panel");
        // The search box, message and due list exist only in this branch, so the search input is
        // not rendered while payments are shown.
        if (tab == "due")
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "corp-search");
            builder.OpenElement(62, "input");
            builder.AddAttribute(63, "type", "text");
            builder.AddAttribute(64, "placeholder", Lang.T("Order no., name or phone…"));
            builder.AddAttribute(65, "value", BindConverter.FormatValue(search));
            // CreateBinder with SetUpdatesAttributeName is the hand-built form of binding value on
            // the input event, keeping the field and the input in step while typing.
            builder.AddAttribute(66, "oninput", EventCallback.Factory.CreateBinder(this, value => search = value, search));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            if (!string.IsNullOrEmpty(message))
            {
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", messageBad ? "corp-msg bad" : "corp-msg");
                builder.AddContent(69, message);
                builder.CloseElement();
            }

            builder.OpenComponent<TouchScroller>(70);
            builder.AddComponentParameter(71, "BodyClass", "corp-list");
            // The key changes whenever the tab or the search text changes.
            builder.AddComponentParameter(72, "ResetKey", tab + search);
            builder.AddAttribute(73, "ChildContent", (RenderFragment)(list =>
            {
                // Read once per list render so the empty check and the loop use the same filtered
                // result.
                var shown = DueShown;
                // The same empty text shows when nothing is owed and when the search simply
                // matches nothing.
                if (shown.Count == 0)
                {
                    list.OpenElement(74, "div");
                    list.AddAttribute(75, "class", "rp-empty");
                    list.AddMarkupContent(76, "✓ ");
                    list.AddContent(77, Lang.T("No balances to collect."));
                    list.CloseElement();
                }
                foreach (var order in shown)
                {
                    list.OpenElement(78, "div");
                    list.AddAttribute(79, "class", "rc-row");

                    list.OpenElement(80, "button");
                    list.AddAttribute(81, "type", "button");
                    list.AddAttribute(82, "class", "corp-row");
                    // A foreach variable is new on each pass, so each row's closure opens its own
                    // order.
                    list.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(order)));

                    list.OpenElement(84, "div");
                    list.AddAttribute(85, "class", "corp-row-main");
                    list.OpenElement(86, "strong");
                    list.AddContent(87, order.Number);
                    list.AddContent(88, " ");
                    list.OpenElement(89, "span");
                    // Collected maps to the "overdue" pill, Ready to "approved", and every other
                    // status to "estimate".
                    list.AddAttribute(90, "class", "corp-pill " + (order.Status == OrderStatus.Collected ? "overdue" : order.Status == OrderStatus.Ready ? "approved" : "estimate"));
                    list.AddContent(91, StatusName(order));
                    list.CloseElement();
                    list.CloseElement();
                    list.AddMarkupContent(92, "\n                                ");
                    list.OpenElement(93, "span");
                    list.AddContent(94, ShownName(order));
                    list.AddContent(95, " ");
                    list.AddContent(96, string.IsNullOrWhiteSpace(order.CustomerPhone) ? "" : "• " + order.CustomerPhone);
                    list.CloseElement();
                    list.AddMarkupContent(97, "\n                                ");
                    list.OpenElement(98, "small");
                    list.AddContent(99, order.CreatedAt.ToString("dd MMM yyyy", Lang.Culture));
                    list.AddMarkupContent(100, " • ");
                    list.AddContent(101, Lang.T("Total"));
                    list.AddContent(102, " ");
                    list.AddContent(103, Money.Show(order.GrandTotal, "0.00"));
                    list.AddMarkupContent(104, " • ");
                    list.AddContent(105, Lang.T("Paid"));
                    list.AddContent(106, " ");
                    list.AddContent(107, Money.Show(order.Paid, "0.00"));
                    list.CloseElement();
                    list.CloseElement();
                    list.AddMarkupContent(108, "\n                            ");

                    list.OpenElement(109, "div");
                    list.AddAttribute(110, "class", "corp-row-side");
                    list.OpenElement(111, "strong");
                    list.AddAttribute(112, "class", "ord-due");
                    list.AddContent(113, Money.Show(order.Balance, "0.00"));
                    list.CloseElement();
                    list.AddMarkupContent(114, "\n                                ");
                    list.OpenElement(115, "small");
                    // Counts calendar days from the creation date to today, so an order created
                    // earlier today shows 0.
                    list.AddContent(116, Lang.T("{0} day(s) ago", (DateTime.Today - order.CreatedAt.Date).Days));
                    list.CloseElement();
                    list.CloseElement();
                    list.CloseElement();

                    // No reminder button is drawn for a missing or blank phone, since there is no
                    // number to send to.
                    if (!string.IsNullOrWhiteSpace(order.CustomerPhone))
                    {
                        list.OpenElement(117, "button");
                        list.AddAttribute(118, "type", "button");
                        list.AddAttribute(119, "class", "pay-remind");
                        list.AddAttribute(120, "disabled", busy);
                        list.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemindAsync(order)));
                        list.AddMarkupContent(122, "💬");
                        list.CloseElement();
                    }
                    list.CloseElement();
                }
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "set-chips");
            foreach (var choice in Days)
            {
                builder.OpenElement(125, "button");
                builder.AddAttribute(126, "type", "button");
                // Chip and day are both midnight values from DateTime.Today, so equality marks the
                // selected chip.
                builder.AddAttribute(127, "class", day == choice.Date ? "set-chip on" : "set-chip");
                // Each chip's closure holds its own choice, so clicking sets exactly that date and
                // reloads only payments.
                builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDayAsync(choice.Date)));
                builder.AddContent(129, choice.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(130, "\n            ");

            builder.OpenComponent<TouchScroller>(131);
            builder.AddComponentParameter(132, "BodyClass", "corp-list");
            // The date part makes the key change whenever another day is picked.
            builder.AddComponentParameter(133, "ResetKey", tab + day.ToString("yyyyMMdd"));
            builder.AddAttribute(134, "ChildContent", (RenderFragment)(list =>
            {
                // An empty day shows this text and the loop below renders nothing.
                if (received.Count == 0)
                {
                    list.OpenElement(135, "div");
                    list.AddAttribute(136, "class", "rp-empty");
                    list.AddContent(137, Lang.T("No payments on this day."));
                    list.CloseElement();
                }
                foreach (var row in received)
                {
                    list.OpenElement(138, "button");
                    list.AddAttribute(139, "type", "button");
                    list.AddAttribute(140, "class", "corp-row");
                    // Payment rows always open the orders screen, unlike Open, which sends ready
                    // orders to the ready screen.
                    list.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/orders?number=" + Uri.EscapeDataString(row.OrderNumber))));

                    list.OpenElement(142, "div");
                    list.AddAttribute(143, "class", "corp-row-main");
                    list.OpenElement(144, "strong");
                    list.AddContent(145, row.At.ToString(Dates.F(""), Lang.Culture));
                    list.AddMarkupContent(146, " • ");
                    list.AddContent(147, row.OrderNumber);
                    list.CloseElement();
                    list.AddMarkupContent(148, "\n                            ");
                    list.OpenElement(149, "span");
                    list.AddContent(150, string.IsNullOrWhiteSpace(row.CustomerName) ? Lang.T("Walk-In Customer") : row.CustomerName);
                    list.AddContent(151, " ");
                    list.AddContent(152, string.IsNullOrWhiteSpace(row.CustomerPhone) ? "" : "• " + row.CustomerPhone);
                    list.CloseElement();
                    list.AddMarkupContent(153, "\n                            ");
                    list.OpenElement(154, "small");
                    list.AddContent(155, Lang.T(row.MethodName));
                    list.AddContent(156, " ");
                    list.AddContent(157, string.IsNullOrWhiteSpace(row.Reference) ? "" : "• " + row.Reference);
                    list.AddMarkupContent(158, " • ");
                    list.AddContent(159, row.TakenBy);
                    list.CloseElement();
                    list.CloseElement();
                    list.AddMarkupContent(160, "\n                        ");

                    list.OpenElement(161, "div");
                    list.AddAttribute(162, "class", "corp-row-side");
                    list.OpenElement(163, "strong");
                    list.AddContent(164, Money.Show(row.Amount, "0.00"));
                    list.CloseElement();
                    // The fee line appears only for a positive surcharge, shown apart from the
                    // amount.
                    if (row.Surcharge > 0m)
                    {
                        list.OpenElement(165, "small");
                        list.AddContent(166, "+ ");
                        list.AddContent(167, Lang.T("fee"));
                        list.AddContent(168, " ");
                        list.AddContent(169, Money.Show(row.Surcharge, "0.00"));
                        list.CloseElement();
                    }
                    list.CloseElement();
                    list.CloseElement();
                }
            }));
            builder.CloseComponent();
        }
        // Closes the panel section; the next two calls close the screen div and the outer themed
        // wrapper opened at the start.
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// DayChoice pairs a chip's midnight date with its label; MethodTotal holds a method name with
    /// the sum and number of its payments.
    /// </summary>
    private sealed record DayChoice(DateTime Date, string Label);
    private sealed record MethodTotal(string Name, decimal Total, int Count);
}
