/*
 * Turns a report number, a period and optional settings into a finished ReportDoc of tiles,
 * sections, rows and a note, using data fetched from ReportService. BuildAsync looks the number up
 * with Find, creates one Builder that carries the text function and culture, and fills in the
 * document's code, title and period line. It then fetches the data that report needs and hands it
 * to one private method per report, and each method adds its tiles and sections to that same
 * document. The Builder turns column specs such as "Amount|R" into columns, adds normal and total
 * rows, and formats the period line. The end date `to` is exclusive throughout: filters use `>=
 * from` and `< to`, and the period line shows the day before it.
 */
using System.Globalization;
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

/// <summary>
/// The built-in reports: report numbers (101-605) under six report types, and
/// each one turns the shop's data into a document.
///
/// Adding a report: put its number and title in <see cref="All"/>, build its
/// document in <see cref="BuildAsync"/>, and say which of the selected
/// controls it uses — date range, an inactive period, a storage period, a
/// statement's party, or nothing at all.
/// </summary>
public static class ReportBook
{
    /// <summary>The report types, each one grouping the reports below it.</summary>
    public static readonly ReportGroup[] Groups =
    [
        new("Sales", "1", "▥", "Sales",
            "What was sold: summary, every order, by item, category, service."),
        new("Counter", "2", "💰", "Counter",
            "Money in and out: payments, cash, expenses, summary statement."),
        new("Ticket", "3", "🎫", "Ticket",
            "Orders waiting, unpaid balances, cancelled orders."),
        new("Price", "4", "🏷", "Price", "The price list."),
        new("Employee", "5", "👤", "Employee",
            "What each staff member did, and the daily closings."),
        new("Customer", "6", "👥", "Customer",
            "Best customers, how often they come, inactive and new customers.")
    ];

    /// <summary>Every report the Report Maker offers.</summary>
    public static readonly ReportInfo[] All =
    [
        new("101", "Sales", "Sales Summary", "dates",
            "Sales, items, prepaid & deposit, payments, expenses."),
        new("102", "Sales", "Sales Journal", "dates",
            "Every order, one line each."),
        new("103", "Sales", "Sales by Item", "dates",
            "Which items sold, how many, how much."),
        new("104", "Sales", "Sales by Category", "dates",
            "Laundry, household, carpet …"),
        new("105", "Sales", "Sales by Service", "dates",
            "Wash & fold, dry clean, press …"),
        new("106", "Sales", "Sales by Hour", "dates",
            "Busy hours and busy days — the peak times."),

        new("201", "Counter", "Payment Journal", "dates",
            "Every payment, one line each."),
        new("202", "Counter", "Payment Details", "dates",
            "Payments by method: cash, card, QR …"),
        new("203", "Counter", "Cash Payment", "dates",
            "Cash payments only, one line each."),
        new("204", "Counter", "Cash Expenses", "dates",
            "All expenses and by category."),
        new("205", "Counter", "Summary Statement", "statement",
            "Whole shop, one customer or a corporate account — summary or detail."),
        new("206", "Counter", "Voided Payments", "dates",
            "Payments cancelled by a manager, and why."),

        new("301", "Ticket", "Aged Tickets", "now", "Orders not collected yet, by age."),
        new("302", "Ticket", "Unpaid Balances", "now", "Orders that still owe money."),
        new("303", "Ticket", "Cancelled Tickets", "dates", "Cancelled orders and why."),
        new("304", "Ticket", "Long Storage", "storage",
            "Never collected (paid or not) — write off."),

        new("401", "Price", "Price List", "now", "All items, services and prices."),

        new("501", "Employee", "Employee Activity", "dates",
            "Orders, ready, collected, payments per person."),
        new("502", "Employee", "Sales by Employee", "dates",
            "Sales and payments per person."),
        new("503", "Employee", "Closing", "dates",
            "Daily closings: counted, short, over."),

        new("601", "Customer", "Most Valuable Customers", "dates",
            "Customers who spent the most."),
        new("602", "Customer", "Customer's Visiting Frequencies", "dates",
            "How often each customer comes."),
        new("603", "Customer", "Inactive Customers", "inactive",
            "Customers who have not come back."),
        new("604", "Customer", "New Customers", "dates",
            "Customers registered in the period."),
        new("605", "Customer", "Current Customers", "dates",
            "Customers who came in the period.")
    ];

    /// <summary>
    /// Falls back to report 205 when the code matches nothing. Find("999") returns the Summary
    /// Statement entry, so BuildAsync always has a report to build and the document's Code shows
    /// "205", not the code asked for.
    /// </summary>
    public static ReportInfo Find(string code) =>
        All.FirstOrDefault(r => r.Code == code) ?? All.First(r => r.Code == "205");

    // ─── Builder ──────────────────────────────────────────────────────────

    private sealed class Builder(Func<string, string> tr, CultureInfo culture)
    {
        /// <summary>
        /// The text lookup every label and column title goes through before it is shown.
        /// </summary>
        public Func<string, string> Tr { get; } = tr;
        /// <summary>
        /// Used only for dates and day names. Counts and percentages are formatted with the
        /// invariant culture, so digits look the same in every language.
        /// </summary>
        public CultureInfo Culture { get; } = culture;

        /// <summary>
        /// With no values the text comes back from Tr as it is and is never passed to
        /// string.Format, so a brace in plain text is safe. With values, the looked-up text is the
        /// format string and the values are inserted invariantly. L("{0} orders", 5) gives Tr("{0}
        /// orders") with 5 in place of {0}.
        /// </summary>
        public string L(string english, params object[] values) =>
            values.Length == 0
                ? Tr(english)
                : string.Format(CultureInfo.InvariantCulture, Tr(english), values);

        /// <summary>"Price|R" = a right-aligned price column.</summary>
        public List<ReportColumn> Cols(params string[] titles) => titles.Select(t =>
        {
            // The "|R" suffix is checked ordinally and case-sensitively, so "|r" stays part of the
            // title.
            bool right = t.EndsWith("|R", StringComparison.Ordinal);
            // `t[..^2]` drops the two suffix characters: "Price|R" becomes "Price".
            string raw = right ? t[..^2] : t;
            // An empty title stays empty and is never passed to Tr, so label-and-value sections
            // built with "" column titles show no headers.
            return new ReportColumn(raw.Length == 0 ? "" : Tr(raw), right);
        }).ToList();

        /// <summary>
        /// All section builders pass their column specs through Cols, so the "|R" rule and the Tr
        /// lookup apply to every column title here.
        /// </summary>
        public ReportSection Section(string title, params string[] columns)
        {
            // The special case below is checked on the built columns: two columns whose titles
            // ended up empty.
            var cols = Cols(columns);
            // A label and a number: the number goes at the right.
            if (cols.Count == 2 && cols.All(c => c.Title.Length == 0)) cols[1] = cols[1] with { Right = true };
            // As with columns, an empty section title stays "" without going through Tr. Several
            // reports use "" for their single untitled table.
            return new ReportSection { Title = title.Length == 0 ? "" : Tr(title), Columns = cols };
        }

        /// <summary>
        /// Rows get the default style of ReportRow. Callers that need Muted, Highlight, Warning or
        /// a link build ReportRow directly instead.
        /// </summary>
        public void Row(ReportSection s, params string[] cells) => s.Rows.Add(new ReportRow(cells));
        /// <summary>
        /// Total rows are just rows with RowStyle.Total. They are added in the order called, so
        /// callers put them after the rows they sum.
        /// </summary>
        public void Total(ReportSection s, params string[] cells) =>
            s.Rows.Add(new ReportRow(cells, RowStyle.Total));

        /// <summary>
        /// `to` is the exclusive end, so every range shown ends at to.AddDays(-1). A period from
        /// midnight to midnight one day later is shown as the single day's date. A month-long
        /// period is shown as its first day → its last day.
        /// </summary>
        public string PeriodText(DateTime from, DateTime to)
        {
            // A start at or before AllTimeStart means "no start", so only the end day is shown
            // after "All time".
            if (from <= AllTimeStart) return L("All time") + " → " + to.AddDays(-1).ToString(Dates.F("dd/MM/yyyy"), Culture);
            // The 1.01 allowance treats any span of about one day as a single day. The same
            // threshold decides manyDays for report 106.
            if ((to - from).TotalDays <= 1.01) return from.ToString(Dates.F("dddd, dd/MM/yyyy"), Culture);
            // For longer spans both ends use the day/month/year pattern, passed through Dates.F.
            return from.ToString(Dates.F("dd/MM/yyyy"), Culture) + " → " + to.AddDays(-1).ToString(Dates.F("dd/MM/yyyy"), Culture);
        }
    }

    /// <summary>"Everything", for the reports that are not about a period.</summary>
    public static readonly DateTime AllTimeStart = new(2000, 1, 1);

    /// <summary>Orders not collected, grouped by how long they have waited: the
    /// week just begun, then the month, then months.</summary>
    private static readonly (int From, int To, string Title)[] Ages =
    [
        (0, 7, "0 – 7 days"),
        (8, 30, "8 – 30 days"),
        (31, 60, "31 – 60 days"),
        (61, 90, "61 – 90 days"),
        (91, int.MaxValue, "Over 90 days")
    ];

    // Every report is built here. ────────────────────────────────────────────

    public static async Task<ReportDoc> BuildAsync(ReportService service, string code,
        DateTime from, DateTime to, Func<string, string> tr, CultureInfo culture,
        int inactiveDays = 60, ReportParty? party = null)
    {
        // The code in `info` may differ from `code` when Find fell back to 205, so everything
        // below uses info.Code.
        var info = Find(code);
        // One Builder per call, so every helper below formats with the same text function and
        // culture.
        var b = new Builder(tr, culture);
        // The period line depends on the report's mode. Date reports show the range. "inactive"
        // and "storage" both show the inactiveDays threshold, which report 304 also uses as its
        // storage cut-off. Any other mode shows the current time as "As at".
        var doc = new ReportDoc
        {
            Code = info.Code,
            Title = info.Code + " " + tr(info.Title),
            Period = info.UsesDates ? b.PeriodText(from, to)
                : info.Mode == "inactive" ? b.L("No visit for {0} days or more", inactiveDays)
                : info.Mode == "storage" ? b.L("Not collected for {0} days or more", inactiveDays)
                : b.L("As at {0}", DateTime.Now.ToString(Dates.F(""), culture))
        };

        // Each case fetches only what its report needs and then fills `doc` in place. No case
        // returns early, so the method always ends at the single return below.
        switch (info.Code)
        {
            // Reports 101, 103, 104, 105, 205 (without a party), 502 and the default case all read
            // the same ReportAsync summary for the period.
            case "101": SalesSummary(doc, b, await service.ReportAsync(from, to)); break;
            // Hours and weekdays come back from one call, so both tables describe the same orders.
            case "106":
            {
                var (hours, weekdays) = await service.SalesByHourAsync(from, to);
                // Passes whether the period covers more than a day (the same 1.01 rule as
                // PeriodText). SalesByHour shows weekday tiles and the weekday table only when
                // this is true.
                SalesByHour(doc, b, hours, weekdays, (to - from).TotalDays > 1.01);
                break;
            }
            // Report 205 has two shapes: no party means the whole shop from the summary data, and
            // a party means that customer's or corporate account's own statement.
            case "205":
                // Only this path uses SummaryStatement. The party path below does its own order
                // search.
                if (party is null) SummaryStatement(doc, b, await service.ReportAsync(from, to));
                else await StatementAsync(doc, b, service, party, from, to);
                // Both 205 paths end here, so nothing else is added to the statement document.
                break;
            // The "all" filter includes cancelled orders. SalesJournal counts them and shows them
            // muted. At most 2000 orders are fetched.
            case "102": SalesJournal(doc, b, await service.Orders.SearchAsync(new OrderQuery { Filter = "all", From = from, To = to, Limit = 2000 })); break;
            // Reports 103, 104 and 105 share ByGroup and differ only in which list of the summary
            // they pass and in the first column's title.
            case "103":
            {
                // r.Sales goes along so ByGroup can show after-discount sales next to the group
                // total.
                var r = await service.ReportAsync(from, to);
                // TopItems groups by item.
                ByGroup(doc, b, r.TopItems, "Item", r.Sales);
                break;
            }
            // Same summary as 103, grouped by category.
            case "104":
            {
                var r = await service.ReportAsync(from, to);
                // ByCategory's rows are shown with a "Category" first column.
                ByGroup(doc, b, r.ByCategory, "Category", r.Sales);
                break;
            }
            // Same summary as 103, grouped by service.
            case "105":
            {
                var r = await service.ReportAsync(from, to);
                // ByService's rows are shown with a "Service" first column.
                ByGroup(doc, b, r.ByService, "Service", r.Sales);
                break;
            }

            // Reports 201, 202 and 203 all read the payments through PaymentsOf, so pay-later and
            // zero-amount entries never appear in them.
            case "201": PaymentJournal(doc, b, await PaymentsOf(service, from, to)); break;
            // The same payment list, grouped by method in PaymentDetails.
            case "202": PaymentDetails(doc, b, await PaymentsOf(service, from, to)); break;
            // The same payment list. CashPayment keeps only cash.
            case "203": CashPayment(doc, b, await PaymentsOf(service, from, to)); break;
            // Expenses come straight from the cash service. CashExpenses splits out the voided
            // ones itself.
            case "204": CashExpenses(doc, b, await service.Cash.ExpensesAsync(from, to)); break;
            // Voided payments for the period go to VoidedPayments as they are.
            case "206": VoidedPayments(doc, b, await service.Orders.VoidedPaymentsAsync(from, to)); break;

            // ── 30x · Ticket ───────────────────────────────────────────
            case "301":
                // Waiting OR ready — not collected yet either way.
                AgedTickets(doc, b, await service.Orders.SearchAsync(new OrderQuery { Filter = "active", Limit = 2000 }));
                // "active" is searched without From or To, so report 301 shows every open order no
                // matter which period was picked.
                break;
            // Unpaid balances are also searched without a period: the report shows what is owed
            // now.
            case "302":
                // Any order the "unpaid" filter returns is listed. Unpaid adds no extra test on
                // the balance.
                Unpaid(doc, b, await service.Orders.SearchAsync(new OrderQuery { Filter = "unpaid", Limit = 2000 }));
                // The period line for 302 is the "As at" time, not a range.
                break;
            // The cancelled filter takes no period, so the range is applied below in memory.
            case "303":
            {
                // At most 2000 cancelled orders are fetched, and the period is applied only to
                // those.
                var cancelled = await service.Orders.SearchAsync(new OrderQuery { Filter = "cancelled", Limit = 2000 });
                // An order counts in the period by its cancel time, or by its creation time when
                // no cancel time is stored, in the half-open range [from, to).
                Cancelled(doc, b, cancelled.Where(o => (o.CancelledAt ?? o.CreatedAt) >= from && (o.CancelledAt ?? o.CreatedAt) < to).ToList());
                // The period line for 303 is the date range like other date reports.
                break;
            }
            // Storage length is measured from ready or due dates, not from the chosen period, so
            // neither search below takes From or To.
            case "304":
            {
                // Open orders only; the ones already written off are listed apart.
                var active = await service.Orders.SearchAsync(new OrderQuery { Filter = "active", Limit = 2000 });
                // Written-off orders are capped at 300, and the "Written off so far" tile counts
                // only those.
                var writtenOff = await service.Orders.SearchAsync(new OrderQuery { Filter = "writtenoff", Limit = 300 });
                // inactiveDays doubles as the storage threshold in days, the same value the
                // "storage" period line shows.
                LongStorage(doc, b, active, writtenOff, inactiveDays);
                break;
            }

            // The catalogue is read as it is now, with no await and no period.
            case "401": PriceList(doc, b, service.Catalogue.Current); break;

            // ── 50x · Employee ─────────────────────────────────────────
            case "501": EmployeeActivity(doc, b, await service.StaffActivityAsync(from, to)); break;
            // Per-person sales come from the ByStaff part of the period summary.
            case "502": SalesByEmployee(doc, b, await service.ReportAsync(from, to)); break;
            // Closings are fetched for the chosen period and listed by business day.
            case "503": Closings(doc, b, await service.Cash.ClosingsAsync(from, to)); break;

            // ── 60x · Customer ─────────────────────────────────────────
            case "601": MostValuable(doc, b, await service.CustomerStatsAsync(from, to)); break;
            // The same period stats as 601, sorted by visits in Frequency.
            case "602": Frequency(doc, b, await service.CustomerStatsAsync(from, to)); break;
            // Passing no period gives every customer's history, so "last visit" means the last one
            // ever and not the last one inside the picked range.
            case "603": Inactive(doc, b, await service.CustomerStatsAsync(null, null), inactiveDays); break;
            // New customers need the full history too, then are cut to those registered in the
            // period.
            case "604":
            {
                // Stats are fetched without a period so each customer's orders and spending cover
                // all time.
                var all = await service.CustomerStatsAsync(null, null);
                // Registration time in the half-open range [from, to) decides who is new. Orders
                // and Spent stay all-time figures.
                NewCustomers(doc, b, all.Where(c => c.CreatedAt >= from && c.CreatedAt < to).ToList());
                break;
            }
            // Customers with at least one order in the period; CurrentCustomers drops the rest.
            case "605": CurrentCustomers(doc, b, await service.CustomerStatsAsync(from, to)); break;

            default: SummaryStatement(doc, b, await service.ReportAsync(from, to)); break;
        }

        // The document comes back fully filled; the helpers add nothing after this point.
        return doc;
    }

    /// <summary>
    /// Pay-later entries and zero amounts are dropped, and the rest is sorted by payment time. The
    /// per-method lists in PaymentDetails and the cash list in CashPayment keep this time order.
    /// </summary>
    private static async Task<List<PaymentRow>> PaymentsOf(ReportService s, DateTime from, DateTime to) =>
        (await s.Orders.PaymentsAsync(from, to))
            .Where(p => p.Kind != PaymentMethod.PayLater && p.Amount != 0)
            .OrderBy(p => p.At).ToList();

    // ── 1xx Sales ─────────────────────────────────────────────────────────

    private static void SalesSummary(ReportDoc doc, Builder b, ReportData d)
    {
        // Counts and decimals in this report use the invariant culture; only day names follow
        // b.Culture.
        var inv = CultureInfo.InvariantCulture;
        // Each tile is a label, a main value and a smaller line under it, such as the order count
        // under sales.
        doc.Tiles.Add(new ReportTile(b.L("Sales"), Money.Show(d.Sales), b.L("{0} orders", d.Orders)));
        // The cash part of what was received is shown under the total received.
        doc.Tiles.Add(new ReportTile(b.L("Received"), Money.Show(d.Received), b.L("Cash {0}", Money.Show(d.CashReceived))));
        // Net cash from the summary data is shown under the cash expenses.
        doc.Tiles.Add(new ReportTile(b.L("Cash expenses"), Money.Show(d.CashExpenses), b.L("Net cash {0}", Money.Show(d.NetCash))));
        // Guards against a period with no orders. Sales of 1000 over 8 orders show 125.00; zero
        // orders show 0.
        doc.Tiles.Add(new ReportTile(b.L("Average per order"), Money.Show(d.Orders == 0 ? 0 : Math.Round(d.Sales / d.Orders, 2)), ""));
        // The collected count is shown with the cancelled count under it.
        doc.Tiles.Add(new ReportTile(b.L("Collected"), d.Collected.ToString(inv), b.L("{0} cancelled", d.Cancelled)));

        // Sales.
        var s = b.Section("Sales", "", "");
        // Sales is built up as before-discount minus discounts plus storage charges, with the
        // total row from the summary's own Sales figure.
        b.Row(s, b.L("Before discount"), Money.Show(d.Subtotal));
        // The minus sign is added as text, so the discount amount itself is passed as a positive
        // number.
        b.Row(s, b.L("Discounts"), "− " + Money.Show(d.Discounts));
        b.Row(s, b.L("Storage charges"), Money.Show(d.StorageFees));
        b.Total(s, b.L("Sales"), Money.Show(d.Sales));
        // Cancelled orders are shown as count and value after the total, so they are not part of
        // the Sales line.
        b.Row(s, b.L("Cancelled orders"), d.Cancelled + " • " + Money.Show(d.CancelledValue));
        // What new orders in the period still owe.
        b.Row(s, b.L("Still to pay (new orders)"), Money.Show(d.UnpaidNew));
        doc.Sections.Add(s);

        // Items.
        var items = b.Section("Items", "", "");
        // Pieces can be fractional; "0.#" shows at most one decimal and drops ".0", so 12.0 shows
        // as 12.
        b.Row(items, b.L("Pieces (pcs)"), d.Pieces.ToString("0.#", inv));
        // Weight and bag count share one row.
        b.Row(items, b.L("By weight (kg)"), d.Kg.ToString("0.#", inv) + " kg • " + b.L("{0} bag(s)", d.KgBags));
        // The square-foot row appears only when some sized item was sold, so shops without carpets
        // never see it.
        if (d.SqftItems > 0)
            b.Row(items, b.L("By size (sq ft)"), d.SqftArea.ToString("0.#", inv) + " sq ft • " + b.L("{0} item(s)", d.SqftItems));
        // Express orders are counted alongside the quantities.
        b.Row(items, b.L("Express orders"), d.ExpressOrders.ToString(inv));
        // The total is the summary's item count, not a sum of the rows above, which mix pieces,
        // kilograms and square feet.
        b.Total(items, b.L("Total items"), d.Items.ToString(inv));
        // Orders dropped come after the total so they are not read as part of it.
        b.Row(items, b.L("Orders dropped"), d.Orders.ToString(inv));
        doc.Sections.Add(items);

        // Paid at drop-off.
        var drop = b.Section("Paid at drop-off", "", "");
        // Each row shows count • amount for one way of paying at drop-off.
        b.Row(drop, b.L("Prepaid (paid in full)"), d.PrepaidCount + " • " + Money.Show(d.PrepaidAmount));
        b.Row(drop, b.L("Deposit (part paid)"), d.DepositCount + " • " + Money.Show(d.DepositAmount));
        // What deposit orders still owe after their part payment.
        b.Row(drop, b.L("Deposit orders still to pay"), Money.Show(d.DepositBalance));
        // Orders where nothing was paid at drop-off.
        b.Row(drop, b.L("Pay later (nothing paid)"), d.PayLaterCount + " • " + Money.Show(d.PayLaterAmount));
        // The total is prepaid plus deposit only. Pay-later orders brought in nothing at drop-off.
        b.Total(drop, b.L("Taken at drop-off"), Money.Show(d.PrepaidAmount + d.DepositAmount));
        // Money taken later is listed after the total, apart from drop-off money.
        b.Row(drop, b.L("Paid at pickup / later"), Money.Show(d.PaidAtPickup));
        doc.Sections.Add(drop);

        // Payments.
        var pays = b.Section("Payment methods", "Method", "Payments|R", "Amount|R");
        // The section's Empty text is shown when no rows are added.
        pays.Empty = b.L("No payments.");
        // Method names come from data and are passed through Tr so they show in the user's
        // language.
        foreach (var m in d.ByMethod) b.Row(pays, b.Tr(m.Name), m.Count.ToString(inv), Money.Show(m.Amount));
        // The total row appears only when some method has payments. Its count is the sum of method
        // counts, and its amount is the summary's Received figure.
        if (d.ByMethod.Count > 0) b.Total(pays, b.L("Total received"), d.ByMethod.Sum(m => m.Count).ToString(inv), Money.Show(d.Received));
        doc.Sections.Add(pays);

        // Expenses.
        var exp = b.Section("Cash expenses", "Category", "Expenses|R", "Amount|R");
        // Shown when no expense category has rows.
        exp.Empty = b.L("No expenses.");
        // Category names come from data and go through Tr like method names.
        foreach (var c in d.ByExpense) b.Row(exp, b.Tr(c.Name), c.Count.ToString(inv), Money.Show(c.Amount));
        // The total expenses figure comes from the summary, not from adding the category rows.
        if (d.ByExpense.Count > 0) b.Total(exp, b.L("Total expenses"), d.ByExpense.Sum(x => x.Count).ToString(inv), Money.Show(d.Expenses));
        // The row for expenses paid from outside the drawer sits under the total, showing part of
        // it, and only when there are any.
        if (d.OtherExpenses > 0) b.Row(exp, b.L("of which not from the drawer"), "", Money.Show(d.OtherExpenses));
        doc.Sections.Add(exp);

        // Cash.
        var cash = b.Section("Cash drawer", "", "");
        // Cash in, cash out with a minus sign, then the net.
        b.Row(cash, b.L("Cash received"), Money.Show(d.CashReceived));
        b.Row(cash, b.L("Cash expenses"), "− " + Money.Show(d.CashExpenses));
        // Net cash comes from the summary data.
        b.Total(cash, b.L("Net cash"), Money.Show(d.NetCash));
        doc.Sections.Add(cash);

        // The daily table is left out entirely when the summary has no days, rather than shown
        // with an Empty text.
        if (d.ByDay.Count > 0)
        {
            // Five columns, all but the day right-aligned.
            var days = b.Section("Each day", "Day", "Orders|R", "Sales|R", "Received|R", "Expenses|R");
            // Rows are built directly so the day can be formatted with b.Culture, using a fixed
            // pattern not passed through Dates.F.
            foreach (var day in d.ByDay)
                days.Rows.Add(new ReportRow([day.Date.ToString("ddd dd MMM", b.Culture), day.Orders.ToString(inv),
                    Money.Show(day.Sales), Money.Show(day.Received), Money.Show(day.Expenses)]));
            // Added after the cash drawer section, so it is the last table.
            doc.Sections.Add(days);
        }
    }

    /// <summary>
    /// Hours and weekdays are lists of HourTotal whose Slot is an hour for `hours` and a DayOfWeek
    /// number for `weekdays`.
    /// </summary>
    private static void SalesByHour(ReportDoc doc, Builder b, List<HourTotal> hours,
        List<HourTotal> weekdays, bool manyDays)
    {
        // Counts use the invariant culture.
        var inv = CultureInfo.InvariantCulture;
        // The order count tile sums every hour.
        int orders = hours.Sum(h => h.Orders);
        // The peak is the hour with most orders, ties broken by higher sales. It is null when no
        // hour exists.
        var peak = hours.OrderByDescending(h => h.Orders).ThenByDescending(h => h.Sales).FirstOrDefault();
        // A text bar scaled to 12 blocks for the largest count: 5 orders with a maximum of 10 give
        // 6 blocks. A zero maximum gives no bar.
        string Bar(int s, int max) => max <= 0 ? "" : new string('█', (int)Math.Round(12.0 * s / max));
        // Formats an hour as start – end in the user's time format.
        string HourSlot(int hour)
        {
            // The date part is fixed and only there so the hour can be formatted as a time.
            var start = new DateTime(2000, 1, 1, hour, 0, 0);
            // An hour of 14 shows as its 14:00 start and 15:00 end in whatever pattern Dates.F("")
            // gives.
            return start.ToString(Dates.F(""), b.Culture) + " – " + start.AddHours(1).ToString(Dates.F(""), b.Culture);
        }

        // Total orders with total sales under them.
        doc.Tiles.Add(new ReportTile(b.L("Orders"), orders.ToString(inv), Money.Show(hours.Sum(h => h.Sales))));
        // No peak tile when there were no hours at all.
        if (peak is not null) doc.Tiles.Add(new ReportTile(b.L("Peak hour"), HourSlot(peak.Slot), b.L("{0} orders", peak.Orders)));

        // Busiest weekday by order count alone, with no tie-break on sales.
        var daysPeak = weekdays.OrderByDescending(d => d.Orders).FirstOrDefault();
        // A single day has only one weekday, so the busiest-day tile is left out unless the period
        // spans more than a day.
        if (manyDays && daysPeak is not null)
            doc.Tiles.Add(new ReportTile(b.L("Busiest day"), b.Culture.DateTimeFormat.GetDayName((DayOfWeek)daysPeak.Slot), b.L("{0} orders", daysPeak.Orders)));

        // The largest hourly count sets the bar scale. With no hours it is 0 and Bar draws
        // nothing.
        int max = hours.Count == 0 ? 0 : hours.Max(h => h.Orders);
        // The last column has no title; it holds the bar.
        var s = b.Section("By hour", "Hour", "Orders|R", "Sales|R", "");
        // Shown when no hours are listed.
        s.Empty = b.L("No orders.");
        // Hours keep the order they came in; the peak hour is highlighted.
        foreach (var h in hours)
            s.Rows.Add(new ReportRow([HourSlot(h.Slot), h.Orders.ToString(inv), Money.Show(h.Sales), Bar(h.Orders, max)], h == peak ? RowStyle.Highlight : RowStyle.Normal));
        // The hourly table is always added, even when empty.
        doc.Sections.Add(s);

        // The days of the week add nothing until the period is more than a day.
        if (manyDays)
        {
            // The largest weekday count sets the bar scale for this table.
            int dayMax = weekdays.Count == 0 ? 0 : weekdays.Max(d => d.Orders);
            // The same four columns as the hourly table.
            var w = b.Section("By day of the week", "Day", "Orders|R", "Sales|R", "");
            // Shown when no weekdays are listed.
            w.Empty = b.L("No orders.");
            // (Slot + 6) % 7 puts Monday first: Monday (1) gives 0, Saturday (6) gives 5, Sunday
            // (0) gives 6.
            foreach (var d in weekdays.OrderBy(d => (d.Slot + 6) % 7))
                w.Rows.Add(new ReportRow([b.Culture.DateTimeFormat.GetDayName((DayOfWeek)d.Slot), d.Orders.ToString(inv), Money.Show(d.Sales), Bar(d.Orders, dayMax)], d == daysPeak ? RowStyle.Highlight : RowStyle.Normal));
            // Added only when the period spans more than one day.
            doc.Sections.Add(w);
        }

        // The note is set last and replaces any earlier note on the document.
        doc.Note = b.L("Counted by the time the order was dropped. Use \"This month\" or \"This year\" to see the usual pattern.");
    }

    /// <summary>
    /// Fills report 205 for one party: a summary table by default, or one section per order when
    /// party.Detail is set.
    /// </summary>
    private static async Task StatementAsync(ReportDoc doc, Builder b, ReportService service,
        ReportParty party, DateTime from, DateTime to)
    {
        // Guards against a null party when called directly. BuildAsync only calls this with a
        // party.
        if (party is null) return;
        // Counts use the invariant culture.
        var inv = CultureInfo.InvariantCulture;

        // Ready, Collected and Written off get their own names; every other status, Cancelled
        // included, is shown as "In Process", though cancelled orders are filtered out below.
        string OrderStatusName(SavedOrder o) => o.Status switch
        {
            OrderStatus.Ready => b.L("Ready"),
            OrderStatus.Collected => b.L("Collected"),
            OrderStatus.WrittenOff => b.L("Written off"),
            _ => b.L("In Process")
        };

        // The party's orders dropped inside the chosen period; cancelled ones
        // are left out.
        var query = new OrderQuery { Filter = "all", From = from, To = to, Limit = 2000 };
        // A corporate party filters by account id. For a customer, the id must parse as a Guid
        // before it is used as the customer filter.
        if (party.Kind == "corporate") query.CorporateAccountId = party.Id;
        else if (Guid.TryParse(party.Id, out var customerId)) query.CustomerId = customerId;

        // The search covers the chosen period with the "all" filter, capped at 2000 orders.
        var found = await service.Orders.SearchAsync(query);
        // Cancelled orders are removed here, since the "all" filter returns them too. The rest are
        // sorted by drop-off time.
        var orders = found.Where(o => o.Status != OrderStatus.Cancelled)
            .OrderBy(o => o.CreatedAt).ToList();

        // The party's name is added to the title after the report code and title.
        doc.Title = doc.Title + " — " + party.Name;
        // The tiles use the same filtered orders as the table below.
        doc.Tiles.Add(new ReportTile(b.L("Orders"), orders.Count.ToString(inv), ""));
        // The total of all listed orders, written-off ones included.
        doc.Tiles.Add(new ReportTile(b.L("Total"), Money.Show(orders.Sum(o => o.GrandTotal)), ""));
        // What was paid on all listed orders.
        doc.Tiles.Add(new ReportTile(b.L("Paid"), Money.Show(orders.Sum(o => o.Paid)), ""));
        // The balance tile leaves out written-off orders, since their unpaid part is no longer
        // being collected.
        doc.Tiles.Add(new ReportTile(b.L("Balance"), Money.Show(orders.Where(o => o.Status != OrderStatus.WrittenOff).Sum(o => o.Balance)), ""));

        // Summary mode builds one table and returns; detail mode starts after the return.
        if (!party.Detail)
        {
            // One row per order.
            var s = b.Section("", "Date", "Order", "Status", "Items|R", "Total|R", "Paid|R", "Balance|R");
            // Shown when the party had no orders in the period.
            s.Empty = b.L("No orders in this period.");
            // One row per order, each with a link to its order page.
            foreach (var o in orders)
                s.Rows.Add(new ReportRow([
                    o.CreatedAt.ToString(Dates.F("dd/MM/yyyy"), b.Culture),
                    o.Number + (o.CorporateDocNumber.Length > 0 ? " • " + o.CorporateDocNumber : ""),
                    OrderStatusName(o),
                    o.PieceCount.ToString(inv),
                    Money.Show(o.GrandTotal), Money.Show(o.Paid), Money.Show(o.Balance)],
                    RowStyle.Normal, "/orders?number=" + Uri.EscapeDataString(o.Number)));

            // The total row appears only with at least one order; its balance sums every listed
            // order.
            if (orders.Count > 0)
                b.Total(s, b.L("Total"), "", "", orders.Sum(o => o.PieceCount).ToString(inv),
                    Money.Show(orders.Sum(o => o.GrandTotal)), Money.Show(orders.Sum(o => o.Paid)),
                    Money.Show(orders.Sum(o => o.Balance)));
            // Added even when empty so the Empty text shows.
            doc.Sections.Add(s);
            // Stops summary mode here so no detail sections follow.
            return;
        }

        // With details: every order's items, charges and payments.
        if (orders.Count == 0) { doc.Sections.Add(new ReportSection { Empty = b.L("No orders in this period.") }); return; }

        // Orders are fetched one at a time in drop-off order, one database call per order.
        foreach (var head in orders)
        {
            // The search rows may not carry lines and payments, so the full order is loaded by
            // number. If it is not found, the search row is used and shows whatever lines and
            // payments it has.
            var o = await service.Orders.GetAsync(head.Number) ?? head;
            // Each order becomes its own section, titled with number, date, status and any
            // corporate document number.
            var section = new ReportSection
            {
                Title = $"{o.Number} • {o.CreatedAt.ToString(Dates.F("dd/MM/yyyy"), b.Culture)} • {OrderStatusName(o)}" +
                        (o.CorporateDocNumber.Length > 0 ? " • " + o.CorporateDocNumber : ""),
                Columns = b.Cols("Item", "Service", "Quantity|R", "Amount|R")
            };

            // Each line gets a quantity text that depends on how it is billed.
            foreach (var line in o.Lines)
            {
                // An express line shows ⚡ instead of its measure. kg keeps one or two decimals
                // (2.5 shows 2.5, 2 shows 2.0). Square feet keep up to two decimals. Other units
                // use up to one decimal and Units.Short for the unit.
                var qty = line.IsExpress ? "⚡"
                    : line.Unit == "kg" ? line.Measure.ToString("0.0#", inv) + " kg"
                    : line.Unit == "sqft" ? line.Measure.ToString("0.##", inv) + " sq ft"
                    : line.Measure.ToString("0.#", inv) + " " + Units.Short(line.Unit, line.Measure);
                // Item, service, quantity and line total.
                section.Rows.Add(new ReportRow([line.ItemName, line.ServiceName, qty, Money.Show(line.Total)]));
            }
            // The discount and storage rows appear only when non-zero and are muted, so they read
            // as adjustments to the lines.
            if (o.Discount > 0) section.Rows.Add(new ReportRow([b.L("Discount"), "", "", "− " + Money.Show(o.Discount)], RowStyle.Muted));
            // Same rule as the discount row.
            if (o.StorageFee > 0) section.Rows.Add(new ReportRow([b.L("Storage charge"), "", "", Money.Show(o.StorageFee)], RowStyle.Muted));
            // The order total always shows, even for an order with no lines.
            section.Rows.Add(new ReportRow([b.L("Total"), "", "", Money.Show(o.GrandTotal)], RowStyle.Total));

            // Each payment is shown with a tick, its date and reference, and its amount with a
            // minus, so the rows read down from total to balance.
            foreach (var p in o.Payments)
                section.Rows.Add(new ReportRow(["✓ " + b.Tr(p.MethodName),
                    p.PaidAt.ToString(Dates.F("dd/MM/yyyy"), b.Culture), p.Reference, "− " + Money.Show(p.Amount)], RowStyle.Muted));

            // The balance row closes the section and carries the link to the order.
            section.Rows.Add(new ReportRow([b.L("Balance"), "", "", Money.Show(o.Balance)], RowStyle.Total,
                "/orders?number=" + Uri.EscapeDataString(o.Number)));
            // One section per order, in drop-off order.
            doc.Sections.Add(section);
        }

        // The closing totals repeat the tiles, with the balance again leaving out written-off
        // orders.
        var total = b.Section("Statement total", "", "");
        // The order count after cancelled ones were removed.
        b.Row(total, b.L("Orders"), orders.Count.ToString(inv));
        b.Row(total, b.L("Total"), Money.Show(orders.Sum(o => o.GrandTotal)));
        b.Row(total, b.L("Paid"), Money.Show(orders.Sum(o => o.Paid)));
        // The balance here leaves out written-off orders, like the tile.
        b.Total(total, b.L("Balance"), Money.Show(orders.Where(o => o.Status != OrderStatus.WrittenOff).Sum(o => o.Balance)));
        // Added last, after every order section.
        doc.Sections.Add(total);
    }

    /// <summary>
    /// Report 102 receives the search results with cancelled orders still in them.
    /// </summary>
    private static void SalesJournal(ReportDoc doc, Builder b, List<SavedOrder> orders)
    {
        // Cancelled orders are kept out of every figure but still listed in the table.
        var valid = orders.Where(o => o.Status != OrderStatus.Cancelled).ToList();
        // The cancelled count is what filtering removed: 40 found with 36 valid shows 4 cancelled.
        doc.Tiles.Add(new ReportTile(b.L("Orders"), valid.Count.ToString(CultureInfo.InvariantCulture), b.L("{0} cancelled", orders.Count - valid.Count)));
        // Sales over non-cancelled orders only.
        doc.Tiles.Add(new ReportTile(b.L("Sales"), Money.Show(valid.Sum(o => o.GrandTotal)), ""));
        // Paid over non-cancelled orders only.
        doc.Tiles.Add(new ReportTile(b.L("Paid"), Money.Show(valid.Sum(o => o.Paid)), ""));
        // The "Still to pay" tile leaves out corporate orders; the table's total balance below
        // includes them.
        doc.Tiles.Add(new ReportTile(b.L("Still to pay"), Money.Show(valid.Where(o => !o.IsCorporate).Sum(o => o.Balance)), ""));

        // The section has no title; the report title names it.
        var s = b.Section("", "Order", "Date & time", "Customer", "Items|R", "Total|R", "Balance|R");
        // Shown when the search returned no orders.
        s.Empty = b.L("No orders.");
        // Every order, cancelled ones included, in drop-off order. A cancelled row is muted and
        // shows "Cancelled" where its balance would be.
        foreach (var o in orders.OrderBy(o => o.CreatedAt))
            s.Rows.Add(new ReportRow([o.Number, o.CreatedAt.ToString(Dates.F(""), b.Culture), CustomerOf(b, o),
                o.PieceCount.ToString(CultureInfo.InvariantCulture), Money.Show(o.GrandTotal),
                o.Status == OrderStatus.Cancelled ? b.L("Cancelled") : Money.Show(o.Balance)],
                o.Status == OrderStatus.Cancelled ? RowStyle.Muted : RowStyle.Normal,
                "/orders?number=" + Uri.EscapeDataString(o.Number)));
        // The total row sums only non-cancelled orders and appears only when there are some.
        if (valid.Count > 0) b.Total(s, b.L("Total"), "", "", valid.Sum(o => o.PieceCount).ToString(CultureInfo.InvariantCulture),
            Money.Show(valid.Sum(o => o.GrandTotal)), Money.Show(valid.Sum(o => o.Balance)));
        // Added even when empty so the Empty text shows.
        doc.Sections.Add(s);
    }

    /// <summary>
    /// One row per group, with each group's share of the group total.
    /// </summary>
    private static void ByGroup(ReportDoc doc, Builder b, List<ServiceTotal> rows, string what, decimal sales)
    {
        // Shares are measured against this sum of group amounts, not against after-discount sales.
        decimal sum = rows.Sum(r => r.Amount);
        // The first column's title is the grouping name, passed through Tr by Cols.
        var s = b.Section("", what, "Quantity|R", "Share|R", "Amount|R");
        // Shown when the group list is empty.
        s.Empty = b.L("Nothing here.");
        // Rows keep the order of the list passed in.
        foreach (var r in rows)
        {
            // A blank name shows "—". Any name starting with ⚡ is shown as the single label
            // "Express".
            var name = string.IsNullOrWhiteSpace(r.Name) ? "—" : r.Name.StartsWith("⚡") ? b.L("Express") : r.Name;
            // Share is the amount over the sum, times 100, rounded to one decimal: amounts 30 and
            // 70 give 30% and 70%. A zero or negative sum gives 0%.
            b.Row(s, name, Qty(b, r), (sum <= 0 ? 0 : Math.Round(r.Amount / sum * 100, 1)).ToString("0.#", CultureInfo.InvariantCulture) + "%", Money.Show(r.Amount));
        }
        // The total row states 100% as fixed text instead of adding rounded shares, which might
        // not add up to exactly 100.
        if (rows.Count > 0) b.Total(s, b.L("Total"), "", "100%", Money.Show(sum));
        // The section goes before the tiles are added; the two are stored apart on the document.
        doc.Sections.Add(s);

        // The group total shown as a tile.
        doc.Tiles.Add(new ReportTile(b.L("Total"), Money.Show(sum), b.L("before the order discount")));
        // Side by side with the group total, this shows how far the order discount and other
        // order-level amounts move the figure.
        doc.Tiles.Add(new ReportTile(b.L("Sales"), Money.Show(sales), b.L("after discount")));
        // The note explains why the two tiles differ.
        doc.Note = b.L("Amounts are before the order discount.");
    }

    // ── 2xx Counter ───────────────────────────────────────────────────────

    private static void PaymentJournal(ReportDoc doc, Builder b, List<PaymentRow> pays)
    {
        // The first tile counts every payment; up to three more follow for the largest methods.
        doc.Tiles.Add(new ReportTile(b.L("Received"), Money.Show(pays.Sum(p => p.Amount)), b.L("{0} payment(s)", pays.Count)));
        // Methods ranked by amount taken; only the top three get their own tile.
        foreach (var m in pays.GroupBy(p => p.MethodName).OrderByDescending(g => g.Sum(p => p.Amount)).Take(3))
            doc.Tiles.Add(new ReportTile(b.Tr(m.Key), Money.Show(m.Sum(p => p.Amount)), b.L("{0} payment(s)", m.Count())));

        // One row per payment, in the time order PaymentsOf gave.
        var s = b.Section("", "Time", "Order", "Customer", "Method", "Amount|R", "Taken by");
        // Shown when there were no payments.
        s.Empty = b.L("No payments.");
        // Each row links to its order.
        foreach (var p in pays)
            s.Rows.Add(new ReportRow([p.At.ToString(Dates.F(""), b.Culture), p.OrderNumber, NameOf(b, p.CustomerName),
                b.Tr(p.MethodName) + (string.IsNullOrWhiteSpace(p.Reference) ? "" : " • " + p.Reference),
                Money.Show(p.Amount), p.TakenBy],
                RowStyle.Normal, "/orders?number=" + Uri.EscapeDataString(p.OrderNumber)));
        // The total sits in the Amount column, with blank cells before and after it.
        if (pays.Count > 0) b.Total(s, b.L("Total"), "", "", "", Money.Show(pays.Sum(p => p.Amount)), "");
        // Added even when empty so the Empty text shows.
        doc.Sections.Add(s);
    }

    /// <summary>
    /// A summary by method, then one section per method listing its payments.
    /// </summary>
    private static void PaymentDetails(ReportDoc doc, Builder b, List<PaymentRow> pays)
    {
        // Methods are sorted by amount taken, largest first. Both the summary and the per-method
        // sections below follow that order.
        var methods = pays.GroupBy(p => p.MethodName).OrderByDescending(g => g.Sum(p => p.Amount)).ToList();

        // The summary puts surcharges in their own column next to the amount.
        var summary = b.Section("All payment methods", "Method", "Payments|R", "Card / QR fees|R", "Amount|R");
        // Shown when there were no payments.
        summary.Empty = b.L("No payments.");
        // One row per method with its count, fee total and amount.
        foreach (var m in methods)
            b.Row(summary, b.Tr(m.Key), m.Count().ToString(CultureInfo.InvariantCulture),
                Money.Show(m.Sum(p => p.Surcharge)), Money.Show(m.Sum(p => p.Amount)));
        // The totals use the whole payment list. They match the rows because every payment is in
        // exactly one method group.
        if (methods.Count > 0) b.Total(summary, b.L("Total"), pays.Count.ToString(CultureInfo.InvariantCulture),
            Money.Show(pays.Sum(p => p.Surcharge)), Money.Show(pays.Sum(p => p.Amount)));
        // The summary comes first, before any per-method section.
        doc.Sections.Add(summary);

        // Groups keep their payments in PaymentsOf's time order, so each section lists its
        // payments oldest first.
        foreach (var m in methods)
        {
            // Sections are built directly so the title is the method's name through Tr.
            var s = new ReportSection
            {
                Title = b.Tr(m.Key),
                Columns = b.Cols("Time", "Order", "Customer", "Reference", "Amount|R")
            };
            // Each payment row links to its order.
            foreach (var p in m)
                s.Rows.Add(new ReportRow([p.At.ToString(Dates.F(""), b.Culture), p.OrderNumber, NameOf(b, p.CustomerName),
                    p.Reference, Money.Show(p.Amount)], RowStyle.Normal, "/orders?number=" + Uri.EscapeDataString(p.OrderNumber)));
            // Every group has at least one payment, so the total is added without a count check.
            b.Total(s, b.L("Total"), "", "", "", Money.Show(m.Sum(p => p.Amount)));
            // One section per method.
            doc.Sections.Add(s);
        }

        // The tile is added after the sections; tiles and sections are separate lists, so the
        // order of these calls does not change the layout.
        doc.Tiles.Add(new ReportTile(b.L("Received"), Money.Show(pays.Sum(p => p.Amount)), b.L("{0} payment(s)", pays.Count)));
    }

    /// <summary>
    /// Report 203 keeps only cash payments from PaymentsOf.
    /// </summary>
    private static void CashPayment(ReportDoc doc, Builder b, List<PaymentRow> pays)
    {
        // Cash is picked by the payment's Kind, not by its method name.
        var cash = pays.Where(p => p.Kind == PaymentMethod.Cash).ToList();
        // The cash total is used by both tiles and the total row.
        decimal total = cash.Sum(p => p.Amount);
        // Total cash received with the number of payments under it.
        doc.Tiles.Add(new ReportTile(b.L("Cash received"), Money.Show(total), b.L("{0} payment(s)", cash.Count)));
        // Average cash payment, 0 when there were none: 300 over 4 payments shows 75.00.
        doc.Tiles.Add(new ReportTile(b.L("Average"), Money.Show(cash.Count == 0 ? 0 : Math.Round(total / cash.Count, 2)), ""));

        // The section has no title; the report title names it.
        var s = b.Section("", "Time", "Order", "Customer", "Taken by", "Amount|R");
        // Shown when there were no cash payments.
        s.Empty = b.L("No cash payments.");
        // One row per cash payment, each linking to its order.
        foreach (var p in cash)
            s.Rows.Add(new ReportRow([p.At.ToString(Dates.F(""), b.Culture), p.OrderNumber, NameOf(b, p.CustomerName),
                p.TakenBy, Money.Show(p.Amount)], RowStyle.Normal, "/orders?number=" + Uri.EscapeDataString(p.OrderNumber)));
        // The total row appears only when there are cash payments.
        if (cash.Count > 0) b.Total(s, b.L("Total"), "", "", "", Money.Show(total));
        // Added even when empty so the Empty text shows.
        doc.Sections.Add(s);
    }

    /// <summary>
    /// Voided expenses are kept out of every figure and shown only in the full list, muted.
    /// </summary>
    private static void CashExpenses(ReportDoc doc, Builder b, List<ExpenseRecord> list)
    {
        // Every total below uses only expenses that are not voided.
        var kept = list.Where(e => !e.IsVoid).ToList();
        // Non-voided expenses with their count under them.
        doc.Tiles.Add(new ReportTile(b.L("Expenses"), Money.Show(kept.Sum(e => e.Amount)), b.L("{0} expense(s)", kept.Count)));
        // From-drawer and other-way amounts add up to the Expenses tile, since FromDrawer splits
        // the same list.
        doc.Tiles.Add(new ReportTile(b.L("From cash drawer"), Money.Show(kept.Where(e => e.FromDrawer).Sum(e => e.Amount)), ""));
        doc.Tiles.Add(new ReportTile(b.L("Paid other ways"), Money.Show(kept.Where(e => !e.FromDrawer).Sum(e => e.Amount)), ""));
        // The cancelled tile counts the voided ones: what filtering removed.
        doc.Tiles.Add(new ReportTile(b.L("Cancelled"), (list.Count - kept.Count).ToString(CultureInfo.InvariantCulture), ""));

        // Category totals come first.
        var s = b.Section("By category", "Category", "Expenses|R", "Amount|R");
        // Shown when no non-voided expense exists.
        s.Empty = b.L("No expenses.");
        // Categories are ranked by amount, largest first.
        foreach (var g in kept.GroupBy(e => e.Category).OrderByDescending(g => g.Sum(e => e.Amount)))
            b.Row(s, b.Tr(g.Key), g.Count().ToString(CultureInfo.InvariantCulture), Money.Show(g.Sum(e => e.Amount)));
        // The total row appears only when some expense is kept.
        if (kept.Count > 0) b.Total(s, b.L("Total"), kept.Count.ToString(CultureInfo.InvariantCulture), Money.Show(kept.Sum(e => e.Amount)));
        // Added even when empty so the Empty text shows.
        doc.Sections.Add(s);

        // The full list shows every expense, voided ones included, in time order.
        var all = b.Section("All expenses", "Time", "Category", "What for", "Paid from", "Amount|R", "By");
        // Shown when the period has no expenses at all.
        all.Empty = b.L("No expenses.");
        // Each row shows time, category, purpose, source, amount and who recorded it.
        foreach (var e in list.OrderBy(e => e.SpentAt))
            all.Rows.Add(new ReportRow([e.SpentAt.ToString(Dates.F(""), b.Culture), b.Tr(e.Category), e.Description +
                (e.IsVoid ? " (" + b.L("Cancelled") + ": " + e.VoidReason + ")" : ""),
                e.FromDrawer ? b.L("Cash drawer") : b.L("Other"), Money.Show(e.Amount), e.RecordedBy],
                e.IsVoid ? RowStyle.Muted : RowStyle.Normal));
        // Added after the category table.
        doc.Sections.Add(all);
    }

    /// <summary>
    /// Lists voided payments as returned, with no sorting applied here.
    /// </summary>
    private static void VoidedPayments(ReportDoc doc, Builder b, List<VoidedPaymentRow> list)
    {
        // Total voided amount with the payment count under it.
        doc.Tiles.Add(new ReportTile(b.L("Voided"), Money.Show(list.Sum(v => v.Amount)), b.L("{0} payment(s)", list.Count)));

        // The first column is the void time, not the original payment time.
        var s = b.Section("", "Voided", "Order", "Customer", "Method", "Amount|R", "Reason", "By");
        // Shown when there are no voided payments.
        s.Empty = b.L("No voided payments.");
        // One row per voided payment, each linking to its order.
        foreach (var v in list)
            s.Rows.Add(new ReportRow([v.VoidedAt.ToString(Dates.F(""), b.Culture), v.OrderNumber, NameOf(b, v.CustomerName),
                b.Tr(v.MethodName), Money.Show(v.Amount), v.Reason, v.VoidedBy],
                RowStyle.Normal, "/orders?number=" + Uri.EscapeDataString(v.OrderNumber)));
        // The total sits in the Amount column, with blanks around it.
        if (list.Count > 0) b.Total(s, b.L("Total"), "", "", "", Money.Show(list.Sum(v => v.Amount)), "", "");
        // Added even when empty so the Empty text shows.
        doc.Sections.Add(s);

        // The note sits at the foot of the document.
        doc.Note = b.L("A paid order must have its payments voided before it can be cancelled.");
    }

    /// <summary>The whole shop, using the summary report.</summary>
    private static void SummaryStatement(ReportDoc doc, Builder b, ReportData d)
    {
        // Report 205 for the whole shop, built from the same summary data as 101 but with fewer
        // sections and a closing Balances section.
        var inv = CultureInfo.InvariantCulture;
        // Sales with the order count under it.
        doc.Tiles.Add(new ReportTile(b.L("Sales"), Money.Show(d.Sales), b.L("{0} orders", d.Orders)));
        // Received with its cash part under it.
        doc.Tiles.Add(new ReportTile(b.L("Received"), Money.Show(d.Received), b.L("Cash {0}", Money.Show(d.CashReceived))));
        // The Expenses tile shows all expenses, with the drawer part under it; net cash uses only
        // the drawer part.
        doc.Tiles.Add(new ReportTile(b.L("Expenses"), Money.Show(d.Expenses), b.L("From drawer {0}", Money.Show(d.CashExpenses))));
        // Net cash with a reminder of how it is reached.
        doc.Tiles.Add(new ReportTile(b.L("Net cash"), Money.Show(d.NetCash), b.L("Cash in − cash out")));
        // Unpaid on this period's new orders, with what all orders owe now under it.
        doc.Tiles.Add(new ReportTile(b.L("Still to pay"), Money.Show(d.UnpaidNew), b.L("All unpaid now {0}", Money.Show(d.OutstandingNow))));

        // The sales block, with counts before the money rows.
        var s = b.Section("Sales", "", "");
        // The number of orders dropped in the period.
        b.Row(s, b.L("Orders dropped"), d.Orders.ToString(inv));
        // Items with the kilogram figure appended only when some weight was sold.
        b.Row(s, b.L("Items"), d.Items + (d.Kg > 0 ? " • " + d.Kg.ToString("0.#", inv) + " kg" : ""));
        // Before-discount, minus discounts, plus storage charges, then the summary's Sales as the
        // total.
        b.Row(s, b.L("Before discount"), Money.Show(d.Subtotal));
        b.Row(s, b.L("Discounts"), "− " + Money.Show(d.Discounts));
        b.Row(s, b.L("Storage charges"), Money.Show(d.StorageFees));
        // The total uses the summary's Sales figure, not a sum of the rows.
        b.Total(s, b.L("Sales"), Money.Show(d.Sales));
        // Collected and cancelled come after the total and are not part of it.
        b.Row(s, b.L("Collected"), d.Collected.ToString(inv));
        b.Row(s, b.L("Cancelled orders"), d.Cancelled + " • " + Money.Show(d.CancelledValue));
        doc.Sections.Add(s);

        // Payments by method, as in report 101.
        var pays = b.Section("Payments received", "Method", "Payments|R", "Amount|R");
        // Shown when no method has payments.
        pays.Empty = b.L("No payments.");
        // Method names go through Tr.
        foreach (var m in d.ByMethod) b.Row(pays, b.Tr(m.Name), m.Count.ToString(inv), Money.Show(m.Amount));
        // The total uses the summary's Received figure, shown only when some method has payments.
        if (d.ByMethod.Count > 0) b.Total(pays, b.L("Total received"), d.ByMethod.Sum(m => m.Count).ToString(inv), Money.Show(d.Received));
        // Card and QR fees are listed under the total as a part of it, only when any were
        // collected.
        if (d.Surcharges > 0) b.Row(pays, b.L("Card / QR fees collected"), "", Money.Show(d.Surcharges));
        doc.Sections.Add(pays);

        // Expenses by category, as in report 101.
        var exp = b.Section("Expenses", "Category", "Expenses|R", "Amount|R");
        // Shown when no category has expenses.
        exp.Empty = b.L("No expenses.");
        // Category names go through Tr.
        foreach (var c in d.ByExpense) b.Row(exp, b.Tr(c.Name), c.Count.ToString(inv), Money.Show(c.Amount));
        // The total uses the summary's Expenses figure.
        if (d.ByExpense.Count > 0) b.Total(exp, b.L("Total expenses"), d.ByExpense.Sum(x => x.Count).ToString(inv), Money.Show(d.Expenses));
        // The outside-the-drawer part is listed under the total, only when there is some.
        if (d.OtherExpenses > 0) b.Row(exp, b.L("of which not from the drawer"), "", Money.Show(d.OtherExpenses));
        doc.Sections.Add(exp);

        // The cash drawer block: cash in, cash out, net.
        var cash = b.Section("Cash drawer", "", "");
        b.Row(cash, b.L("Cash received"), Money.Show(d.CashReceived));
        b.Row(cash, b.L("Cash expenses"), "− " + Money.Show(d.CashExpenses));
        // Net cash comes from the summary data.
        b.Total(cash, b.L("Net cash"), Money.Show(d.NetCash));
        doc.Sections.Add(cash);

        // Closes with what is owed: this period's new orders, then everything unpaid now as the
        // total.
        var bal = b.Section("Balances", "", "");
        b.Row(bal, b.L("Still to pay (new orders)"), Money.Show(d.UnpaidNew));
        // The last section of the shop-wide statement.
        b.Total(bal, b.L("All unpaid now"), Money.Show(d.OutstandingNow));
        doc.Sections.Add(bal);
    }

    // ── 3xx Ticket ────────────────────────────────────────────────────────

    private static void AgedTickets(ReportDoc doc, Builder b, List<SavedOrder> orders)
    {
        // Every age band gets a tile, even with zero orders, but only bands with orders get a
        // section.
        foreach (var (lo, hi, title) in Ages)
        {
            // Bands include both ends, so an order 7 days old falls in 0 – 7 and one 8 days old in
            // 8 – 30. Age counts calendar days, so an order dropped late yesterday is 1 day old.
            var inBand = orders.Where(o => Age(o) >= lo && Age(o) <= hi).OrderBy(o => o.CreatedAt).ToList();
            // Each tile shows the band's order count with its unpaid balance under it.
            doc.Tiles.Add(new ReportTile(b.L(title), inBand.Count.ToString(CultureInfo.InvariantCulture),
                Money.Show(inBand.Sum(o => o.Balance))));
            // Skips the section for an empty band.
            if (inBand.Count == 0) continue;

            // The section is titled with the band's label.
            var s = b.Section(title, "Order", "Dropped", "Customer", "Status", "Days|R", "Balance|R");
            foreach (var o in inBand)
                s.Rows.Add(new ReportRow([o.Number, o.CreatedAt.ToString(Dates.F("dd/MM/yyyy"), b.Culture), CustomerOf(b, o),
                    o.Status == OrderStatus.Ready ? b.L("Ready") : b.L("In Process"), Age(o).ToString(CultureInfo.InvariantCulture),
                    Money.Show(o.Balance)], RowStyle.Normal,
                    (o.Status == OrderStatus.Ready ? "/ready?number=" : "/orders?number=") + Uri.EscapeDataString(o.Number)));
            // The band's total row shows the order count as its label and the summed balance.
            b.Total(s, b.L("{0} orders", inBand.Count), "", "", "", "", Money.Show(inBand.Sum(o => o.Balance)));
            // One section per band that has orders.
            doc.Sections.Add(s);
        }

        // With no open orders at all, a single section shows only the Empty text.
        if (orders.Count == 0) doc.Sections.Add(new ReportSection { Empty = b.L("No orders waiting.") });
        // The note explains how age is measured.
        doc.Note = b.L("Orders not collected yet, by how long ago they were dropped.");
    }

    private static void LongStorage(ReportDoc doc, Builder b, List<SavedOrder> active, List<SavedOrder> writtenOff, int days)
    {
        // How long each one has waited counts from when it was ready: that is
        // when the work stopped and the storage clock started. An order not
        // marked ready yet is judged from its due date.
        var open = active.Where(o => WaitDays(o) >= days).OrderByDescending(WaitDays).ToList();

        // A balance of up to 0.004 counts as paid, so rounding leftovers below half a cent do not
        // put an order in the unpaid list.
        var paid = open.Where(o => o.Balance <= 0.004m).ToList();
        // The same threshold the other way, so each open order lands in exactly one of the two
        // lists.
        var unpaid = open.Where(o => o.Balance > 0.004m).ToList();

        // All orders over the threshold, with the threshold under it.
        doc.Tiles.Add(new ReportTile(b.L("Long storage"), open.Count.ToString(CultureInfo.InvariantCulture), b.L("{0} days or more", days)));
        // The paid group shows what was paid.
        doc.Tiles.Add(new ReportTile(b.L("Paid, not collected"), paid.Count.ToString(CultureInfo.InvariantCulture), Money.Show(paid.Sum(o => o.Paid))));
        // The unpaid group shows what is still owed.
        doc.Tiles.Add(new ReportTile(b.L("Not paid"), unpaid.Count.ToString(CultureInfo.InvariantCulture), Money.Show(unpaid.Sum(o => o.Balance))));
        // The written-off tile counts the fetched written-off orders and shows their unpaid
        // balance.
        doc.Tiles.Add(new ReportTile(b.L("Written off so far"), writtenOff.Count.ToString(CultureInfo.InvariantCulture),
            Money.Show(writtenOff.Sum(o => o.Balance)) + " " + b.L("not paid")));

        // Builds one table for a group of orders; used for the paid and the unpaid groups.
        void Section(string title, List<SavedOrder> orders, string empty)
        {
            // "Ready since" shows ReadyAt, or DueAt when the order was never marked ready, the
            // same date WaitDays counts from.
            var s = b.Section(title, "Order", "Customer", "Ready since", "Days|R", "Paid|R", "Balance|R");
            // Each group's Empty text goes through b.L.
            s.Empty = b.L(empty);
            // Each row links to its order.
            foreach (var o in orders)
                s.Rows.Add(new ReportRow([o.Number, CustomerOf(b, o),
                    (o.ReadyAt ?? o.DueAt).ToString(Dates.F("dd/MM/yyyy"), b.Culture),
                    WaitDays(o).ToString(CultureInfo.InvariantCulture), Money.Show(o.Paid), Money.Show(o.Balance)],
                    RowStyle.Normal, "/orders?number=" + Uri.EscapeDataString(o.Number)));
            // The total row shows the order count as its label, then paid and balance sums.
            if (orders.Count > 0)
                b.Total(s, b.L("{0} orders", orders.Count), "", "", "", Money.Show(orders.Sum(o => o.Paid)),
                    Money.Show(orders.Sum(o => o.Balance)));
            // Added even when empty so the Empty text shows.
            doc.Sections.Add(s);
        }

        // Paid orders first, then unpaid.
        Section("Paid, not collected", paid, "None.");
        // Both groups already sorted longest wait first.
        Section("Not paid, not collected", unpaid, "None.");

        // Nothing to chase here — it is already done. Listed so it is not
        // mistaken for an order that is missing.
        var done = b.Section("Already written off", "Order", "Customer", "Written off", "Reason", "Paid|R", "Not paid|R");
        // Shown when nothing has been written off.
        done.Empty = b.L("None.");
        // The write-off time is read from CancelledAt, newest first, falling back to the creation
        // time in the date column.
        foreach (var o in writtenOff.OrderByDescending(o => o.CancelledAt))
            done.Rows.Add(new ReportRow([o.Number, CustomerOf(b, o),
                (o.CancelledAt ?? o.CreatedAt).ToString(Dates.F("dd/MM/yyyy"), b.Culture),
                o.CancelReason, Money.Show(o.Paid), Money.Show(o.Balance)],
                RowStyle.Muted, "/orders?number=" + Uri.EscapeDataString(o.Number)));
        // Added after the two open groups.
        doc.Sections.Add(done);

        // The note sits at the foot of the document.
        doc.Note = b.L("Tap an order, then 🗃 Write off (manager). Write-off days: Settings → Discounts & Charges.");
    }

    /// <summary>
    /// Report 302 lists what the "unpaid" search returned, oldest first.
    /// </summary>
    private static void Unpaid(ReportDoc doc, Builder b, List<SavedOrder> orders)
    {
        // Owed in total, with the order count under it.
        doc.Tiles.Add(new ReportTile(b.L("Still to pay"), Money.Show(orders.Sum(o => o.Balance)), b.L("{0} orders", orders.Count)));
        // The section has no title; the report title names it.
        var s = b.Section("", "Order", "Dropped", "Customer", "Total|R", "Paid|R", "Balance|R");
        // Shown when the search returned no orders.
        s.Empty = b.L("No balances to collect.");
        // Ready orders link to the ready page, others to the orders page, as in AgedTickets.
        foreach (var o in orders.OrderBy(o => o.CreatedAt))
            s.Rows.Add(new ReportRow([o.Number, o.CreatedAt.ToString(Dates.F("dd/MM/yyyy"), b.Culture), CustomerOf(b, o),
                Money.Show(o.GrandTotal), Money.Show(o.Paid), Money.Show(o.Balance)], RowStyle.Normal,
                (o.Status == OrderStatus.Ready ? "/ready?number=" : "/orders?number=") + Uri.EscapeDataString(o.Number)));
        // The total row appears only when there are orders.
        if (orders.Count > 0) b.Total(s, b.L("Total"), "", "", Money.Show(orders.Sum(o => o.GrandTotal)),
            Money.Show(orders.Sum(o => o.Paid)), Money.Show(orders.Sum(o => o.Balance)));
        // Added even when empty so the Empty text shows.
        doc.Sections.Add(s);
    }

    /// <summary>Days since the order was dropped.</summary>
    private static int Age(SavedOrder o) => (DateTime.Today - o.CreatedAt.Date).Days;

    /// <summary>
    /// Days since ready, or since due when never marked ready, counted by calendar date. A due date
    /// still ahead would give a negative number, so it is clamped to 0: due in 3 days shows 0.
    /// </summary>
    private static int WaitDays(SavedOrder o) => Math.Max(0, (DateTime.Today - (o.ReadyAt ?? o.DueAt).Date).Days);

    /// <summary>
    /// Report 303 gets orders already cut to the period by BuildAsync.
    /// </summary>
    private static void Cancelled(ReportDoc doc, Builder b, List<SavedOrder> orders)
    {
        // Count of cancelled orders with their total value.
        doc.Tiles.Add(new ReportTile(b.L("Cancelled"), orders.Count.ToString(CultureInfo.InvariantCulture), Money.Show(orders.Sum(o => o.GrandTotal))));
        // The section has no title; the report title names it.
        var s = b.Section("", "Order", "Cancelled", "Customer", "Reason", "Total|R");
        // Shown when no order was cancelled in the period.
        s.Empty = b.L("No cancelled orders.");
        // Sorted by cancel time; the date column falls back to creation time when none is stored.
        // A blank reason shows "—".
        foreach (var o in orders.OrderBy(o => o.CancelledAt))
            s.Rows.Add(new ReportRow([o.Number, (o.CancelledAt ?? o.CreatedAt).ToString(Dates.F(""), b.Culture),
                CustomerOf(b, o), string.IsNullOrWhiteSpace(o.CancelReason) ? "—" : o.CancelReason,
                Money.Show(o.GrandTotal)], RowStyle.Normal, "/orders?number=" + Uri.EscapeDataString(o.Number)));
        // The total row appears only when there are orders.
        if (orders.Count > 0) b.Total(s, b.L("Total"), "", "", "", Money.Show(orders.Sum(o => o.GrandTotal)));
        // Added even when empty so the Empty text shows.
        doc.Sections.Add(s);
    }

    // ── 4xx Price ─────────────────────────────────────────────────────────

    private static void PriceList(ReportDoc doc, Builder b, CatalogueData data)
    {
        // Running counts for the tiles: items seen, service prices listed, and prices that are
        // switched off.
        int items = 0, prices = 0, off = 0;
        // Appends "(OFF)" to a name whose own flag is off.
        string OffTag(string name, bool active) => active ? name : name + " (" + b.L("OFF") + ")";

        // Categories and the items and services under them are all listed in SortOrder.
        foreach (var c in data.Categories.OrderBy(c => c.SortOrder))
        {
            // Each category becomes one section; the title is set on the next line.
            var s = b.Section("", "Item", "Service", "Unit", "Price|R");
            // The category title gets "(OFF)" when the category itself is off.
            s.Title = c.Name + (c.Active ? "" : " (" + b.L("OFF") + ")");
            // Items inside a category follow their SortOrder.
            foreach (var item in c.Items.OrderBy(i => i.SortOrder))
            {
                // Every item counts, whether or not it has services.
                items++;
                // An item counts as off when it or its category is off, and then all its services
                // count as off.
                var parentOff = !c.Active || !item.Active;
                // Marks the first service row of each item.
                bool first = true;
                // Services inside an item follow their SortOrder.
                foreach (var sv in item.Services.OrderBy(x => x.SortOrder))
                {
                    // A price counts as switched off when its service is off or it sits under an
                    // off item or category. So an off category with 3 items of 2 services each
                    // counts 6.
                    if (parentOff || !sv.Active) off++;
                    // The item name appears only on its first service's row, so the item's
                    // services read as one block.
                    b.Row(s, first ? OffTag(item.Name, item.Active) : "", OffTag(sv.Name, sv.Active), UnitName(b, sv.BillingType), Money.Show(sv.Price));
                    // Later rows of the same item leave the item column blank.
                    first = false;
                    // One price per service row.
                    prices++;
                }
                // An item with no services still gets one row with "—", and adds nothing to the
                // price count.
                if (first) b.Row(s, OffTag(item.Name, item.Active), "—", "", "");
            }
            // A category with no items adds no section.
            if (s.Rows.Count > 0) doc.Sections.Add(s);
        }

        // No section at all means no category had items, so one section with setup advice is shown
        // instead.
        if (doc.Sections.Count == 0)
            doc.Sections.Add(new ReportSection { Empty = b.L("No items yet. Add them in Settings → Items & Pricing.") });

        // Items counted over every category, with where to edit them.
        doc.Tiles.Add(new ReportTile(b.L("Items"), items.ToString(CultureInfo.InvariantCulture), b.L("Settings → Items & Pricing")));
        // The price count with how many are off, or "all switched on" when none are.
        doc.Tiles.Add(new ReportTile(b.L("Prices"), prices.ToString(CultureInfo.InvariantCulture),
            off > 0 ? b.L("{0} switched off", off) : b.L("all switched on")));
    }

    /// <summary>
    /// Anything BillingTypes.ToUnit maps to a unit other than kg, sqft, set or pair is shown as
    /// "per piece".
    /// </summary>
    private static string UnitName(Builder b, string billingType) => BillingTypes.ToUnit(billingType) switch
    {
        "kg" => b.L("per kg"),
        "sqft" => b.L("per sq ft"),
        "set" => b.L("per set"),
        "pair" => b.L("per pair"),
        _ => b.L("per piece")
    };

    // ── 5xx Employee ──────────────────────────────────────────────────────

    private static void EmployeeActivity(ReportDoc doc, Builder b, List<StaffActivity> list)
    {
        // One row per staff member; payments and expenses show count • amount.
        var s = b.Section("", "Staff", "Orders taken|R", "Marked ready|R", "Collected|R", "Cancelled|R", "Payments|R", "Expenses|R");
        // Shown when no staff activity is listed.
        s.Empty = b.L("Nothing here.");
        // Rows keep the order of the list passed in; a blank name shows "—".
        foreach (var x in list)
            b.Row(s, string.IsNullOrWhiteSpace(x.Name) ? "—" : x.Name,
                x.OrdersTaken.ToString(CultureInfo.InvariantCulture),
                x.MarkedReady.ToString(CultureInfo.InvariantCulture),
                x.Collected.ToString(CultureInfo.InvariantCulture),
                x.Cancelled.ToString(CultureInfo.InvariantCulture),
                x.Payments + " • " + Money.Show(x.Received),
                x.Expenses + " • " + Money.Show(x.ExpenseAmount));
        // There is no total row in this report.
        doc.Sections.Add(s);
        // The note sits at the foot of the document.
        doc.Note = b.L("Payroll and clock-in / clock-out come with the Time Clock (later).");
    }

    /// <summary>
    /// Report 502 reads the ByStaff part of the period summary.
    /// </summary>
    private static void SalesByEmployee(ReportDoc doc, Builder b, ReportData d)
    {
        // Orders, sales, payments and received per person.
        var s = b.Section("", "Staff", "Orders|R", "Sales|R", "Payments|R", "Received|R");
        // Shown when ByStaff is empty.
        s.Empty = b.L("Nothing here.");
        // Rows keep the order of ByStaff; a blank name shows "—".
        foreach (var x in d.ByStaff)
            b.Row(s, string.IsNullOrWhiteSpace(x.Name) ? "—" : x.Name, x.Orders.ToString(CultureInfo.InvariantCulture),
                Money.Show(x.Sales), x.Payments.ToString(CultureInfo.InvariantCulture), Money.Show(x.Received));
        // The total row sums each column over every staff row, only when there are rows.
        if (d.ByStaff.Count > 0)
            b.Total(s, b.L("Total"), d.ByStaff.Sum(x => x.Orders).ToString(CultureInfo.InvariantCulture),
                Money.Show(d.ByStaff.Sum(x => x.Sales)), d.ByStaff.Sum(x => x.Payments).ToString(CultureInfo.InvariantCulture),
                Money.Show(d.ByStaff.Sum(x => x.Received)));
        // Added even when empty so the Empty text shows.
        doc.Sections.Add(s);
        // The note says what each column counts.
        doc.Note = b.L("Sales = orders the person dropped. Received = payments the person took.");
    }

    /// <summary>
    /// Report 503 lists daily closings for the period by business day.
    /// </summary>
    private static void Closings(ReportDoc doc, Builder b, List<ClosingRecord> list)
    {
        // Days closed is just the number of closings.
        doc.Tiles.Add(new ReportTile(b.L("Days closed"), list.Count.ToString(CultureInfo.InvariantCulture), ""));
        // Cash sent to the bank over all closings.
        doc.Tiles.Add(new ReportTile(b.L("Cash to bank"), Money.Show(list.Sum(k => k.CashToBank)), ""));
        // Shortfalls and overages are added together, so a short day and an over day of the same
        // size cancel out in the tile.
        doc.Tiles.Add(new ReportTile(b.L("Difference"), DiffText(b, list.Sum(k => k.Difference)), ""));

        // The section has no title; the report title names it.
        var s = b.Section("", "Day", "Sales|R", "Expected|R", "Counted|R", "Difference|R", "Closed by");
        // Shown when no day was closed in the period.
        s.Empty = b.L("No day closed in this period.");
        // Closings are listed oldest business day first.
        foreach (var k in list.OrderBy(k => k.BusinessDate))
            s.Rows.Add(new ReportRow([k.BusinessDate.ToString("ddd dd MMM", b.Culture), Money.Show(k.SalesTotal),
                Money.Show(k.ExpectedCash), Money.Show(k.CountedCash), DiffText(b, k.Difference), k.ClosedBy],
                k.Difference == 0 ? RowStyle.Normal : RowStyle.Warning,
                "/closing?day=" + k.BusinessDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        // Added even when empty so the Empty text shows.
        doc.Sections.Add(s);
    }

    // ── 6xx Customer ──────────────────────────────────────────────────────

    // A customer row opens their card.
    private static string CustomerLink(CustomerStat c) => "/customers?id=" + Uri.EscapeDataString(c.Id);

    /// <summary>
    /// A blank name shows "(no name)". The phone is appended only when present.
    /// </summary>
    private static string Who(Builder b, CustomerStat c) =>
        (string.IsNullOrWhiteSpace(c.Name) ? b.L("(no name)") : c.Name) +
        (string.IsNullOrWhiteSpace(c.Phone) ? "" : " • " + c.Phone);

    /// <summary>
    /// A missing date shows "—".
    /// </summary>
    private static string Day(Builder b, DateTime? d) =>
        d is { } day ? day.ToString(Dates.F("dd/MM/yyyy"), b.Culture) : "—";

    /// <summary>
    /// Report 601: customers ranked by spending in the period.
    /// </summary>
    private static void MostValuable(ReportDoc doc, Builder b, List<CustomerStat> list)
    {
        // Only customers with an order in the period are ranked, largest spend first, and only the
        // top 50 are listed.
        var ranked = list.Where(c => c.Orders > 0).OrderByDescending(c => c.Spent).Take(50).ToList();
        // The total covers the whole list, not only the 50 listed.
        decimal total = list.Sum(c => c.Spent);
        // The customer tile counts everyone with an order, which can be more than 50.
        doc.Tiles.Add(new ReportTile(b.L("Customers"), list.Count(c => c.Orders > 0).ToString(CultureInfo.InvariantCulture), ""));
        doc.Tiles.Add(new ReportTile(b.L("Sales"), Money.Show(total), ""));
        // The top ten's spend over the total, to one decimal: top ten spending 400 of 1000 shows
        // 40%. A zero or negative total shows 0%.
        doc.Tiles.Add(new ReportTile(b.L("Top 10 share"),
            (total <= 0 ? 0 : Math.Round(ranked.Take(10).Sum(c => c.Spent) / total * 100, 1)).ToString("0.#", CultureInfo.InvariantCulture) + "%", ""));

        // The first column holds the rank, starting at 1.
        var s = b.Section("", "#", "Customer", "Orders|R", "Average|R", "Spent|R");
        // Shown when nobody ordered in the period.
        s.Empty = b.L("No customers in this period.");
        // The rank counter is raised before each row is written.
        int rank = 0;
        // Each row links to the customer.
        foreach (var c in ranked)
            s.Rows.Add(new ReportRow([(++rank).ToString(CultureInfo.InvariantCulture), Who(b, c),
                c.Orders.ToString(CultureInfo.InvariantCulture), Money.Show(Math.Round(c.Spent / c.Orders, 2)),
                Money.Show(c.Spent)], RowStyle.Normal, CustomerLink(c)));
        // Added even when empty so the Empty text shows.
        doc.Sections.Add(s);
        // The note says why only 50 are listed.
        doc.Note = b.L("Top 50 customers by money spent in the period.");
    }

    /// <summary>
    /// Report 602: customers by number of visits in the period, ties broken by higher spend.
    /// </summary>
    private static void Frequency(ReportDoc doc, Builder b, List<CustomerStat> list)
    {
        // Only customers with an order in the period are listed.
        var rows = list.Where(c => c.Orders > 0).OrderByDescending(c => c.Orders).ThenByDescending(c => c.Spent).ToList();
        // The number of customers listed.
        doc.Tiles.Add(new ReportTile(b.L("Customers"), rows.Count.ToString(CultureInfo.InvariantCulture), ""));
        // Visits are orders: every visit is one order.
        doc.Tiles.Add(new ReportTile(b.L("Visits"), rows.Sum(c => c.Orders).ToString(CultureInfo.InvariantCulture), ""));
        // Customers with more than one visit.
        doc.Tiles.Add(new ReportTile(b.L("Came more than once"), rows.Count(c => c.Orders > 1).ToString(CultureInfo.InvariantCulture), ""));
        // Visits over customers to one decimal: 30 visits by 12 customers shows 2.5. With nobody
        // it shows 0.
        doc.Tiles.Add(new ReportTile(b.L("Visits per customer"),
            (rows.Count == 0 ? 0 : Math.Round((decimal)rows.Sum(c => c.Orders) / rows.Count, 1)).ToString("0.#", CultureInfo.InvariantCulture), ""));

        // The gap column shows average days between visits.
        var s = b.Section("", "Customer", "Visits|R", "Every … days|R", "First visit|R", "Last visit|R", "Spent|R");
        // Shown when nobody ordered in the period.
        s.Empty = b.L("No customers in this period.");
        // Each row links to the customer.
        foreach (var c in rows)
        {
            // Average days between visits; with one visit there is none.
            string gap = c.Orders > 1 && c.FirstOrder is { } first && c.LastOrder is { } last
                ? Math.Round((last - first).TotalDays / (c.Orders - 1), 1).ToString("0.#", CultureInfo.InvariantCulture)
                : "—";
            // First and last visit show "—" when no date is stored.
            s.Rows.Add(new ReportRow([Who(b, c), c.Orders.ToString(CultureInfo.InvariantCulture), gap,
                Day(b, c.FirstOrder), Day(b, c.LastOrder), Money.Show(c.Spent)], RowStyle.Normal, CustomerLink(c)));
        }
        // Added even when empty so the Empty text shows.
        doc.Sections.Add(s);
        // The note explains the two visit columns.
        doc.Note = b.L("Visits = orders dropped. \"Every … days\" = average days between visits.");
    }

    /// <summary>
    /// Report 603 works on all-time stats, so "last visit" is the customer's last order ever.
    /// </summary>
    private static void Inactive(ReportDoc doc, Builder b, List<CustomerStat> list, int days)
    {
        // The cut-off is midnight today minus `days`.
        var cut = DateTime.Today.AddDays(-days);
        // A last order strictly before the cut-off counts. With 60 days, a visit 61 days ago is
        // listed and one 60 days ago later than midnight is not. Customers who never ordered are
        // left out.
        var rows = list.Where(c => c.Orders > 0 && c.LastOrder is { } last && last < cut)
            .OrderByDescending(c => c.Spent).ToList();
        // The subtitle compares against everyone who has ever ordered.
        doc.Tiles.Add(new ReportTile(b.L("Inactive customers"), rows.Count.ToString(CultureInfo.InvariantCulture),
            b.L("of {0} who ever ordered", list.Count(c => c.Orders > 0))));
        // What these customers spent over all time.
        doc.Tiles.Add(new ReportTile(b.L("They spent before"), Money.Show(rows.Sum(c => c.Spent)), ""));

        // The most valuable inactive customers are listed first.
        var s = b.Section("", "Customer", "Last visit|R", "Days ago|R", "Orders|R", "Spent|R");
        // Shown when nobody is past the cut-off.
        s.Empty = b.L("No inactive customers.");
        // Each row links to the customer.
        foreach (var c in rows)
            s.Rows.Add(new ReportRow([Who(b, c), Day(b, c.LastOrder),
                (DateTime.Today - c.LastOrder!.Value.Date).Days.ToString(CultureInfo.InvariantCulture),
                c.Orders.ToString(CultureInfo.InvariantCulture), Money.Show(c.Spent)], RowStyle.Normal, CustomerLink(c)));
        // Added even when empty so the Empty text shows.
        doc.Sections.Add(s);
        // The note sits at the foot of the document.
        doc.Note = b.L("Good customers to send a WhatsApp promotion to.");
    }

    /// <summary>
    /// Report 604 gets customers already cut to those registered in the period; their orders and
    /// spend are all-time.
    /// </summary>
    private static void NewCustomers(ReportDoc doc, Builder b, List<CustomerStat> list)
    {
        // The number of customers registered in the period.
        doc.Tiles.Add(new ReportTile(b.L("New customers"), list.Count.ToString(CultureInfo.InvariantCulture), ""));
        // More than one order means they came back after their first.
        doc.Tiles.Add(new ReportTile(b.L("Came back again"), list.Count(c => c.Orders > 1).ToString(CultureInfo.InvariantCulture), ""));
        // What these customers have spent over all time.
        doc.Tiles.Add(new ReportTile(b.L("Spent so far"), Money.Show(list.Sum(c => c.Spent)), ""));

        // The section has no title; the report title names it.
        var s = b.Section("", "Customer", "Registered|R", "Orders|R", "Last visit|R", "Spent|R");
        // Shown when nobody registered in the period.
        s.Empty = b.L("No new customers in this period.");
        // Listed in registration order, each row linking to the customer.
        foreach (var c in list.OrderBy(c => c.CreatedAt))
            s.Rows.Add(new ReportRow([Who(b, c), Day(b, c.CreatedAt), c.Orders.ToString(CultureInfo.InvariantCulture),
                Day(b, c.LastOrder), Money.Show(c.Spent)], RowStyle.Normal, CustomerLink(c)));
        // Added even when empty so the Empty text shows.
        doc.Sections.Add(s);
    }

    /// <summary>
    /// Report 605: customers with at least one order in the period, by name.
    /// </summary>
    private static void CurrentCustomers(ReportDoc doc, Builder b, List<CustomerStat> list)
    {
        // Sorted by name as stored, so unnamed customers sort together.
        var rows = list.Where(c => c.Orders > 0).OrderBy(c => c.Name).ToList();
        // The number of customers listed.
        doc.Tiles.Add(new ReportTile(b.L("Customers"), rows.Count.ToString(CultureInfo.InvariantCulture), ""));
        // Spend in the period over the listed customers.
        doc.Tiles.Add(new ReportTile(b.L("Sales"), Money.Show(rows.Sum(c => c.Spent)), ""));
        // What these customers still owe, summed from each customer's Balance.
        doc.Tiles.Add(new ReportTile(b.L("Still to pay"), Money.Show(rows.Sum(c => c.Balance)), ""));

        // The section has no title; the report title names it.
        var s = b.Section("", "Customer", "Orders|R", "Last visit|R", "Spent|R", "Balance|R");
        // Shown when nobody ordered in the period.
        s.Empty = b.L("No customers in this period.");
        // Each row links to the customer.
        foreach (var c in rows)
            s.Rows.Add(new ReportRow([Who(b, c), c.Orders.ToString(CultureInfo.InvariantCulture), Day(b, c.LastOrder),
                Money.Show(c.Spent), Money.Show(c.Balance)], RowStyle.Normal, CustomerLink(c)));
        // Added even when empty so the Empty text shows.
        doc.Sections.Add(s);
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    private static string DiffText(Builder b, decimal diff) =>
        diff == 0 ? b.L("Balanced") : diff > 0 ? b.L("Over {0}", Money.Show(diff)) : b.L("Short {0}", Money.Show(-diff));

    /// <summary>
    /// An order with no customer name is shown as "Walk-In Customer", with the phone appended when
    /// present.
    /// </summary>
    private static string CustomerOf(Builder b, SavedOrder o) =>
        (string.IsNullOrWhiteSpace(o.CustomerName) ? b.L("Walk-In Customer") : o.CustomerName) +
        (string.IsNullOrWhiteSpace(o.CustomerPhone) ? "" : " • " + o.CustomerPhone);

    /// <summary>
    /// Same fallback as CustomerOf, for rows that carry only a name.
    /// </summary>
    private static string NameOf(Builder b, string name) =>
        string.IsNullOrWhiteSpace(name) ? b.L("Walk-In Customer") : name;

    /// <summary>
    /// Joins whichever measures are above zero with " • ". 3 pieces and 2.5 kg show as "3 pcs • 2.5
    /// kg".
    /// </summary>
    private static string Qty(Builder b, ServiceTotal s)
    {
        // Parts are added in fixed order: pieces, kilograms, others.
        var parts = new List<string>();
        // Pieces use up to one decimal and the "{0} pcs" text.
        if (s.Pieces > 0) parts.Add(b.L("{0} pcs", s.Pieces.ToString("0.#", CultureInfo.InvariantCulture)));
        // The kg text is added after the number without going through Tr.
        if (s.Kg > 0) parts.Add(s.Kg.ToString("0.#", CultureInfo.InvariantCulture) + " kg");
        // The count of other measures goes into the "{0} other" text.
        if (s.Others > 0) parts.Add(b.L("{0} other", s.Others));
        // A group with no positive quantity shows "—".
        return parts.Count == 0 ? "—" : string.Join(" • ", parts);
    }
}
