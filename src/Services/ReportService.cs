/*
 * Turns the orders, order lines, payments, order events, customers and expenses tables into report
 * figures for a date range. Each public method opens its own SQLite connection on a background
 * task and reads aggregate queries into a model. ReportAsync is the main path: it fills one
 * ReportData with order totals, line volumes, payment-timing buckets, takings by method and by
 * staff, and per-day rows for ranges over a day, then adds the cash service's expenses.
 * DraftClosingAsync runs ReportAsync for a single day and copies its figures into an unsaved
 * closing record. Failures go to the error log and their message is kept in LastError, which all
 * the methods share, while the partly filled or empty result is still returned.
 */
using Microsoft.Data.Sqlite;
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

/// <summary>
/// Builds the management reports straight off the tables. The queries are plain SQL —
/// GROUP BY the service, GROUP BY the line, GROUP BY the day — so a number here can be
/// checked by running one SELECT by hand. Every period is half-open:
/// created_at &gt;= from AND created_at &lt; to.
/// </summary>
public sealed class ReportService
{
    private readonly OrderService _orders;
    private readonly CashService _cash;
    private readonly CatalogueService _catalogue;

    public ReportService(OrderService orders, CashService cash, CatalogueService catalogue)
    {
        _orders = orders;
        _cash = cash;
        _catalogue = catalogue;
    }

    internal OrderService Orders => _orders;
    internal CashService Cash => _cash;
    internal CatalogueService Catalogue => _catalogue;

    /// <summary>
    /// Message of the most recent failure in any of the report methods. Only ReportAsync clears it
    /// again, and only on a run that completes.
    /// </summary>
    public string? LastError { get; private set; }

    public async Task<ReportData> ReportAsync(DateTime from, DateTime to)
    {
        // From and To are set before the try, so even a failed run returns the requested range.
        var data = new ReportData { From = from, To = to };

        try
        {
            // All SQL runs on one connection, opened inside the background task and disposed at
            // its end.
            await Task.Run(() =>
            {
                using var c = Database.Open();

                // Both bounds go in as text parameters $f and $t, so the range tests compare the
                // stored text against what Database.Text produces.
                string f = Database.Text(from), t = Database.Text(to);
                const int statusCancelled = (int)OrderStatus.Cancelled;
                const int kindCash = (int)PaymentMethodKind.Cash;
                const int statusCollected = (int)OrderStatus.Collected;

                // Shared filter for orders taken in the period that are neither deleted nor
                // cancelled. It names $f and $t, so every query that embeds it must pass both
                // parameters. The status number is written into the SQL text itself.
                string period = $"o.deleted = 0 AND o.status <> {statusCancelled} AND o.created_at >= $f AND o.created_at < $t";

                // One row of order totals. Unpaid counts a balance only when the order has no
                // corporate account and is not yet collected, so a collected or corporate order
                // adds nothing. IFNULL turns the SUM over no rows into 0 instead of NULL.
                using (var cmd = Database.Command(c,
                    "SELECT COUNT(*) AS n,"
                    // What the customer sees on the till: the storage fee is part of the bill.
                    + "\n       IFNULL(SUM(CAST(o.total AS REAL) + CAST(o.storage_fee AS REAL)), 0) AS sales,"
                    + "\n       IFNULL(SUM(CAST(o.subtotal AS REAL)), 0) AS subtotal,"
                    + "\n       IFNULL(SUM(CAST(o.discount AS REAL)), 0) AS discount,"
                    + "\n       IFNULL(SUM(CAST(o.storage_fee AS REAL)), 0) AS storage,"
                    + $"\n       IFNULL(SUM(CASE WHEN o.corporate_account_id = '' AND o.status <> {statusCollected} THEN CAST(o.balance AS REAL) ELSE 0 END), 0) AS unpaid"
                    + $"\nFROM orders o WHERE {period}", null, ("$f", f), ("$t", t)))
                using (var r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        data.Orders = Database.Int(r, "n");
                        data.Sales = Math.Round(Database.Dec(r, "sales"), 2);
                        data.Subtotal = Math.Round(Database.Dec(r, "subtotal"), 2);
                        data.Discounts = Math.Round(Database.Dec(r, "discount"), 2);
                        data.StorageFees = Math.Round(Database.Dec(r, "storage"), 2);
                        data.UnpaidNew = Math.Round(Database.Dec(r, "unpaid"), 2);
                    }
                }

                // Cancelled orders are counted on their own because period excludes them. Their
                // value is the plain total, without the storage fee.
                using (var cmd = Database.Command(c,
                    "SELECT COUNT(*) AS n, IFNULL(SUM(CAST(total AS REAL)), 0) AS value FROM orders"
                    + $"\nWHERE deleted = 0 AND status = {statusCancelled} AND created_at >= $f AND created_at < $t",
                    null, ("$f", f), ("$t", t)))
                using (var r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        data.Cancelled = Database.Int(r, "n");
                        data.CancelledValue = Math.Round(Database.Dec(r, "value"), 2);
                    }
                }

                const int kindStorageFee = (int)PaymentMethodKind.StorageFee;

                // Collected goes by collected_at, not created_at, so an order taken last month and
                // picked up in the range counts here. COUNT comes back as a long, hence the 0L
                // fallback and the Convert.
                data.Collected = Convert.ToInt32(Database.Scalar(c,
                    $"SELECT COUNT(*) FROM orders WHERE deleted = 0 AND collected_at >= $f AND collected_at < $t",
                    null, ("$f", f), ("$t", t)) ?? 0L, System.Globalization.CultureInfo.InvariantCulture);

                // Not tied to the range at all. It is the open balance, at the moment of the
                // query, of every undeleted order that is not cancelled, not collected and not on
                // a corporate account.
                data.OutstandingNow = Math.Round(Convert.ToDecimal(Database.Scalar(c,
                    $"SELECT IFNULL(SUM(CAST(balance AS REAL)), 0) FROM orders WHERE deleted = 0 AND status NOT IN ({statusCancelled}, {statusCollected}) AND corporate_account_id = ''")
                    ?? 0.0, System.Globalization.CultureInfo.InvariantCulture), 2);

                // Who sells what: lines of orders that still stand, are not cancelled
                // and were taken in the period.
                var lineArgs = new List<(string, object?)> { ("$f", f), ("$t", t) };
                // ItemSql builds a predicate on the line alias l and receives lineArgs, so any
                // parameters it needs travel with $f and $t in the list the line queries below
                // pass.
                string linePredicate = _orders.ItemSql("l", lineArgs);

                // Label for a line in the category grouping. Every express line falls into one '⚡
                // Express' bucket; otherwise NULLIF turns an empty value into NULL and COALESCE
                // shows '—'.
                static string Unit(string sql) =>
                    "CASE WHEN l.is_express = 1 THEN '⚡ Express' ELSE COALESCE(NULLIF(" + sql + ", ''), '—') END";

                // For the service grouping, a line without a service name falls back to its
                // category, then to its item name. Only the top-items grouping applies
                // linePredicate; the service and category groupings take every undeleted line of
                // the period's orders. LIMIT keeps the 50 or 500 names with the largest amounts.
                data.ByService = ByNameSql($"CASE WHEN l.is_express = 1 THEN '⚡ Express' ELSE COALESCE(NULLIF(l.service_name, ''), NULLIF(l.category, ''), l.item_name) END", "", 50);
                data.ByCategory = ByNameSql(Unit("l.category"), "", 50);
                data.TopItems = ByNameSql("l.item_name", "AND " + linePredicate, 500);

                // Local helper, so the three groupings share the connection, the period and the
                // argument list.
                List<ServiceTotal> ByNameSql(string nameSql, string where, int limit)
                    => AddServiceTotals(c, period, nameSql, where, lineArgs, limit);

                // Items counts a pcs, set or pair line by its measure and any other line as one,
                // while kg sums the measure of kg lines. Example: a 3-pcs line plus a 4.5 kg line
                // gives items 4 and kg 4.5.
                using (var cmd = Database.Command(c,
                    $"SELECT IFNULL(SUM(CASE WHEN l.unit IN ({PieceUnits}) THEN CAST(l.measure AS REAL) ELSE 1 END), 0) AS items,\n       IFNULL(SUM(CASE WHEN l.unit = 'kg' THEN CAST(l.measure AS REAL) ELSE 0 END), 0) AS kg\n"
                    + $"FROM order_lines l JOIN orders o ON o.id = l.order_id\nWHERE {linePredicate} AND {period}",
                    null, lineArgs.ToArray()))
                using (var r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        // Math.Round on a decimal rounds halves to even, so a summed 2.5 becomes 2
                        // items.
                        data.Items = (int)Math.Round(Database.Dec(r, "items"));
                        data.Kg = Math.Round(Database.Dec(r, "kg"), 1);
                    }
                }

                // What the till takes: pieces by number, kg lines by the bag, everything
                // else by the square foot.
                using (var cmd = Database.Command(c,
                    $"SELECT IFNULL(SUM(CASE WHEN l.unit IN ({PieceUnits}) THEN CAST(l.measure AS REAL) ELSE 0 END), 0) AS pcs,\n       IFNULL(SUM(CASE WHEN l.unit = 'kg' THEN 1 ELSE 0 END), 0) AS bags,\n       IFNULL(SUM(CASE WHEN l.unit NOT IN ({PieceUnits}, 'kg') THEN 1 ELSE 0 END), 0) AS sqft_items,\n       IFNULL(SUM(CASE WHEN l.unit NOT IN ({PieceUnits}, 'kg') THEN CAST(l.measure AS REAL) ELSE 0 END), 0) AS sqft\n"
                    + $"FROM order_lines l JOIN orders o ON o.id = l.order_id\nWHERE {linePredicate} AND {period}",
                    null, lineArgs.ToArray()))
                using (var r = cmd.ExecuteReader())
                {
                    // Bags counts kg lines, not kilograms, so two kg lines of 3 and 5 kg make 2
                    // bags. sqft_items and sqft take every line whose unit is neither a piece unit
                    // nor kg.
                    if (r.Read())
                    {
                        data.Pieces = Math.Round(Database.Dec(r, "pcs"), 1);
                        data.KgBags = Database.Int(r, "bags");
                        data.SqftItems = Database.Int(r, "sqft_items");
                        data.SqftArea = Math.Round(Database.Dec(r, "sqft"), 1);
                    }
                }

                // Express is counted per order, not per line: a five-piece express order
                // is five lines but only one express order.
                data.ExpressOrders = Convert.ToInt32(Database.Scalar(c,
                    "SELECT COUNT(DISTINCT o.id) FROM orders o JOIN order_lines l ON l.order_id = o.id\n"
                    + "WHERE l.deleted = 0 AND l.is_express = 1 AND " + period,
                    null, ("$f", f), ("$t", t)) ?? 0L, System.Globalization.CultureInfo.InvariantCulture);

                // Three ways to pay: prepaid is the whole bill paid at drop-off; a deposit
                // is something down on account; pay-later is nothing at drop-off.
                using (var cmd = Database.Command(c,
                    "SELECT CAST(o.total AS REAL) AS total, CAST(o.balance AS REAL) AS balance,"
                    + $"\n       IFNULL((SELECT SUM(CAST(p.amount AS REAL)) FROM payments p"
                    + $"\n               WHERE p.order_id = o.id AND p.deleted = 0 AND p.method_kind <> {kindStorageFee}"
                    + "\n                 AND julianday(p.paid_at) - julianday(o.created_at) < 2.0 / 24), 0) AS at_drop"
                    + $"\nFROM orders o WHERE {period} AND o.corporate_account_id = ''",
                    null, ("$f", f), ("$t", t)))
                using (var r = cmd.ExecuteReader())
                {
                    // Each order's at_drop is the sum of its undeleted, non-storage-fee payments
                    // made less than two hours after creation. julianday differences are in days,
                    // so 2.0/24 is two hours. Only orders without a corporate account are read.
                    while (r.Read())
                    {
                        // Bucket example for a total of 100. An at_drop of 0 is pay-later and adds
                        // 100 to PayLaterAmount. An at_drop of 99.998 passes the 0.004 tolerance
                        // as prepaid and adds 99.998. An at_drop of 40 is a deposit: it adds 40,
                        // plus the order's current balance to DepositBalance.
                        decimal total = Database.Dec(r, "total"), dropped = Database.Dec(r, "at_drop");

                        // A small tolerance, so a float error in the summed amounts does not
                        // push an order into the wrong bucket.
                        if (dropped <= 0.004m) { data.PayLaterCount++; data.PayLaterAmount += total; }
                        else if (dropped >= total - 0.004m) { data.PrepaidCount++; data.PrepaidAmount += dropped; }
                        else { data.DepositCount++; data.DepositAmount += dropped; data.DepositBalance += Database.Dec(r, "balance"); }
                    }
                }

                // The amounts are summed unrounded per order and rounded once here.
                data.PrepaidAmount = Math.Round(data.PrepaidAmount, 2);
                data.DepositAmount = Math.Round(data.DepositAmount, 2);
                data.DepositBalance = Math.Round(data.DepositBalance, 2);
                data.PayLaterAmount = Math.Round(data.PayLaterAmount, 2);

                // "When" is when the money was taken (paid_at), not when the order was
                // created, and the storage fee is not a sale.
                using (var cmd = Database.Command(c,
                    "SELECT p.method_name AS name, p.method_kind AS kind, COUNT(*) AS n,"
                    + "\n       IFNULL(SUM(CAST(p.amount AS REAL)), 0) AS amount, IFNULL(SUM(CAST(p.surcharge AS REAL)), 0) AS surcharge"
                    + $"\nFROM payments p JOIN orders o ON o.id = p.order_id\nWHERE p.deleted = 0 AND o.deleted = 0 AND p.method_kind <> {kindStorageFee} AND p.paid_at >= $f AND p.paid_at < $t"
                    + "\nGROUP BY p.method_name, p.method_kind ORDER BY amount DESC",
                    null, ("$f", f), ("$t", t)))
                using (var r = cmd.ExecuteReader())
                {
                    // Rows arrive grouped by method name and kind, and zero-amount groups are
                    // skipped. Received, Surcharges and CashReceived are built from the same rows,
                    // so CashReceived is the part of Received whose kind is Cash. Received holds
                    // the amounts alone; surcharges are totalled separately.
                    while (r.Read())
                    {
                        decimal amount = Math.Round(Database.Dec(r, "amount"), 2);
                        if (amount == 0) continue; // nothing was taken
                        data.ByMethod.Add(new NameTotal(Database.Str(r, "name"), Database.Int(r, "n"), amount));
                        data.Received += amount;
                        data.Surcharges += Math.Round(Database.Dec(r, "surcharge"), 2);
                        if (Database.Int(r, "kind") == kindCash) data.CashReceived += amount;
                    }
                }

                // The SQL grouped by name and kind, so one name booked under two kinds arrives as
                // two rows. This step merges them by name, adding their counts and amounts, and
                // sorts again by amount.
                data.ByMethod = data.ByMethod
                    .GroupBy(m => m.Name)
                    .Select(g => new NameTotal(g.Key, g.Sum(x => x.Count), g.Sum(x => x.Amount)))
                    .OrderByDescending(m => m.Amount).ToList();

                // A value is "at pickup" when it settles a bill rather than opens one:
                // over two hours after drop-off, so an order carried to the till the
                // same minute it was taken is the same transaction and not counted here.
                data.PaidAtPickup = Math.Round(Convert.ToDecimal(Database.Scalar(c,
                    $"SELECT IFNULL(SUM(CAST(p.amount AS REAL)), 0) FROM payments p JOIN orders o ON o.id = p.order_id\n"
                    + $"WHERE p.deleted = 0 AND o.deleted = 0 AND p.method_kind <> {kindStorageFee} AND p.paid_at >= $f AND p.paid_at < $t\n"
                    + $"  AND julianday(p.paid_at) - julianday(o.created_at) >= 2.0 / 24",
                    null, ("$f", f), ("$t", t)) ?? 0.0, System.Globalization.CultureInfo.InvariantCulture), 2);

                // Keyed without regard to case. The orders pass fills Orders and Sales. The
                // payments pass then adds Payments and Received, and creates an entry for anyone
                // who took money but took no order.
                var staff = new Dictionary<string, StaffTotal>(StringComparer.OrdinalIgnoreCase);

                using (var cmd = Database.Command(c,
                    "SELECT o.created_by AS name, COUNT(*) AS n, IFNULL(SUM(CAST(o.total AS REAL) + CAST(o.storage_fee AS REAL)), 0) AS sales"
                    + "\nFROM orders o WHERE " + period + " GROUP BY o.created_by",
                    null, ("$f", f), ("$t", t)))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string name = Database.Str(r, "name");
                        // Sales covers orders this person created in the period, storage fee
                        // included. The payment fields start at zero for the next pass.
                        staff[name] = new StaffTotal(name, Database.Int(r, "n"),
                            Math.Round(Database.Dec(r, "sales"), 2), 0, 0);
                    }
                }

                using (var cmd = Database.Command(c,
                    $"SELECT p.taken_by AS name, COUNT(*) AS n, IFNULL(SUM(CAST(p.amount AS REAL)), 0) AS amount\n"
                    + $"FROM payments p JOIN orders o ON o.id = p.order_id\nWHERE p.deleted = 0 AND o.deleted = 0 AND p.method_kind <> {kindStorageFee} AND p.paid_at >= $f AND p.paid_at < $t\nGROUP BY p.taken_by",
                    null, ("$f", f), ("$t", t)))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string name = Database.Str(r, "name");
                        var cur = staff.TryGetValue(name, out var v) ? v : new StaffTotal(name, 0, 0, 0, 0);
                        // with copies the record and replaces only the payment fields, keeping
                        // Orders and Sales from the first pass.
                        staff[name] = cur with
                        {
                            Payments = Database.Int(r, "n"),
                            Received = Math.Round(Database.Dec(r, "amount"), 2)
                        };
                    }
                }

                // Ranked by combined work, sales plus money taken.
                data.ByStaff = staff.Values.OrderByDescending(s => s.Sales + s.Received).ToList();

                // Per day, when the range is more than a day wide.
                if ((to - from).TotalDays > 1.01)
                {
                    // Keyed by the first ten characters of the timestamp, so order rows (by
                    // created_at) and payment rows (by paid_at) for the same date land in one
                    // DayTotal.
                    var days = new Dictionary<string, DayTotal>();

                    using (var cmd = Database.Command(c,
                        "SELECT substr(o.created_at, 1, 10) AS day, COUNT(*) AS n,"
                        + "\n       IFNULL(SUM(CAST(o.total AS REAL) + CAST(o.storage_fee AS REAL)), 0) AS sales"
                        + "\nFROM orders o WHERE " + period + " GROUP BY day", null, ("$f", f), ("$t", t)))
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            string key = Database.Str(r, "day");
                            // DayOf returns the existing row or a zeroed one, so either pass can
                            // be first to fill a day.
                            days[key] = DayOf(key, days) with
                            {
                                Orders = Database.Int(r, "n"),
                                Sales = Math.Round(Database.Dec(r, "sales"), 2)
                            };
                        }
                    }

                    using (var cmd = Database.Command(c,
                        "SELECT substr(p.paid_at, 1, 10) AS day, IFNULL(SUM(CAST(p.amount AS REAL)), 0) AS amount"
                        + $"\nFROM payments p JOIN orders o ON o.id = p.order_id\nWHERE p.deleted = 0 AND o.deleted = 0 AND p.method_kind <> {kindStorageFee} AND p.paid_at >= $f AND p.paid_at < $t"
                        + "\nGROUP BY day", null, ("$f", f), ("$t", t)))
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            string key = Database.Str(r, "day");
                            days[key] = DayOf(key, days) with { Received = Math.Round(Database.Dec(r, "amount"), 2) };
                        }
                    }

                    // ByDay is assigned only when the range is wider than 1.01 days. A range of
                    // exactly one day stays under that cutoff and gets no per-day rows.
                    data.ByDay = days.Values.ToList();
                }

            });

            // Money that went out, kept apart from the till and read once for the whole range.
            data.ExpenseList = await _cash.ExpensesAsync(from, to);
            // Voided expenses stay in ExpenseList but are left out of every total below.
            var kept = data.ExpenseList.Where(e => !e.IsVoid).ToList();
            data.Expenses = kept.Sum(e => e.Amount);
            // Only expenses marked FromDrawer count toward the cash figure.
            data.CashExpenses = kept.Where(e => e.FromDrawer).Sum(e => e.Amount);
            data.ByExpense = kept.GroupBy(e => e.Category)
                .Select(g => new NameTotal(g.Key, g.Count(), g.Sum(e => e.Amount))).OrderByDescending(x => x.Amount).ToList();

            // Same cutoff as before, so ByDay was filled. Each expense day is merged into its row
            // by calendar date, and a day with expenses but no orders or payments gets a new row
            // with zero sales and receipts.
            if ((to - from).TotalDays > 1.01)
            {
                foreach (var day in kept.GroupBy(e => e.SpentAt.Date))
                {
                    int i = data.ByDay.FindIndex(d => d.Date == day.Key);
                    if (i >= 0) data.ByDay[i] = data.ByDay[i] with { Expenses = day.Sum(e => e.Amount) };
                    else data.ByDay.Add(new DayTotal(day.Key, 0, 0, 0, day.Sum(e => e.Amount)));
                }

                // Newest day first.
                data.ByDay = data.ByDay.OrderByDescending(d => d.Date).ToList();
            }

            // Cleared only after the whole report, expenses included, has been read.
            LastError = null;
        }
        catch (Exception ex) { ErrorLog.Write("Report", ex); LastError = ex.Message; }

        // On failure this is the partly filled data, with every figure not yet reached left at its
        // default.
        return data;
    }

    /// <summary>
    /// Today's sheet as the till would close it now: every line the day's ledger can
    /// produce, on the same definitions the report uses, with the float that would be
    /// kept. Read-only — calling it books nothing, so opening the Close tab repeatedly
    /// is harmless. The report is returned with it.
    /// </summary>
    public async Task<(ClosingRecord draft, ReportData report)> DraftClosingAsync(DateTime day)
    {
        // Reduced to midnight so the report covers exactly that calendar day, [day, day+1).
        day = day.Date;
        var report = await ReportAsync(day, day.AddDays(1));

        var last = await _cash.LastClosingBeforeAsync(day);
        var draft = new ClosingRecord { BusinessDate = day };

        // The opening float is carried over from the float kept at the last closing before this
        // day. With no earlier closing, the configured first-day float is used.
        draft.OpeningFloat = last?.FloatKept ?? _cash.Settings.FirstDayFloat;
        // CashReceived is the cash-kind payments taken that day, and CashExpenses the expenses
        // paid from the drawer.
        draft.CashSales = report.CashReceived;
        draft.CashExpenses = report.CashExpenses;
        draft.SalesTotal = report.Sales;
        draft.ReceivedTotal = report.Received;
        draft.OrdersCount = report.Orders;

        draft.Details = new ClosingDetails
        {
            Payments = report.ByMethod,
            Expenses = report.ByExpense,
            Items = report.Items,
            Kg = report.Kg,
            Collected = report.Collected,
            Discounts = report.Discounts,
            Cancelled = report.Cancelled,
            UnpaidNew = report.UnpaidNew,
            OtherExpenses = report.OtherExpenses
        };

        // Until it is changed, the float kept equals the opening float.
        draft.FloatKept = draft.OpeningFloat;

        return (draft, report);
    }

    /// <summary>How many orders were taken, and for how much, at each hour of the day
    /// and on each weekday. Cancelled orders are left out.</summary>
    public async Task<(List<HourTotal> Hours, List<HourTotal> Days)> SalesByHourAsync(DateTime from, DateTime to)
    {
        // Both lists stay empty on failure. Only slots that have orders appear, so an hour with no
        // orders has no entry rather than a zero.
        var hours = new List<HourTotal>();
        var days = new List<HourTotal>();

        try
        {
            await Task.Run(() =>
            {
                using var c = Database.Open();

                // Same range and cancellation filter as the period in ReportAsync.
                string where = "deleted = 0 AND status <> " + (int)OrderStatus.Cancelled + " AND created_at >= $f AND created_at < $t";

                // substr(created_at, 12, 2) reads the hour straight off the stored
                // string — no datetime() call, and no dependence on the engine's locale.
                void SlotsInto(string slotSql, List<HourTotal> into)
                {
                    using var cmd = Database.Command(c,
                        "SELECT " + slotSql + " AS slot, COUNT(*) AS n, IFNULL(SUM(CAST(total AS REAL) + CAST(storage_fee AS REAL)), 0) AS sales"
                        + "\nFROM orders WHERE " + where + " GROUP BY slot ORDER BY slot",
                        null, ("$f", Database.Text(from)), ("$t", Database.Text(to)));
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                        into.Add(new HourTotal(Database.Int(r, "slot"), Database.Int(r, "n"), Math.Round(Database.Dec(r, "sales"), 2)));
                }

                // The hour is the two characters from position 12 of the stored timestamp, so a
                // time of 14:05 gives 14.
                SlotsInto("CAST(substr(created_at, 12, 2) AS INTEGER)", hours);
                // strftime('%w') numbers the weekdays from 0 for Sunday to 6 for Saturday.
                SlotsInto("CAST(strftime('%w', substr(created_at, 1, 10)) AS INTEGER)", days);
            });
        }
        catch (Exception ex) { ErrorLog.Write("Sales by hour", ex); LastError = ex.Message; }

        return (hours, days);
    }

    /// <summary>
    /// Who did what, read off the order events, the payments and the expenses.
    /// </summary>
    public async Task<List<StaffActivity>> StaffActivityAsync(DateTime from, DateTime to)
    {
        // One entry per person, regardless of case, shared by the event pass, the payment pass and
        // the expense loop.
        var map = new Dictionary<string, StaffActivity>(StringComparer.OrdinalIgnoreCase);

        try
        {
            await Task.Run(() =>
            {
                using var c = Database.Open();

                // Looks up the entry, or creates and stores it, in one step.
                StaffActivity Get(string name) =>
                    map.TryGetValue(name, out var v) ? v : map[name] = new StaffActivity { Name = name };

                using (var cmd = Database.Command(c,
                    "SELECT by_user, kind, detail, COUNT(*) AS n FROM order_events"
                    + "\nWHERE at >= $f AND at < $t AND kind IN ('created', 'status')"
                    + "\nGROUP BY by_user, kind, detail", null, ("$f", Database.Text(from)), ("$t", Database.Text(to))))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Events arrive counted per user, kind and detail. A created event counts
                        // an order taken; a status event is sorted by how its detail text begins,
                        // and any other beginning is ignored.
                        var s = Get(Database.Str(r, "by_user"));
                        int n = Database.Int(r, "n"); string detail = Database.Str(r, "detail");
                        if (Database.Str(r, "kind") == "created") s.OrdersTaken += n;
                        else if (detail.StartsWith("Ready")) s.MarkedReady += n;
                        else if (detail.StartsWith("Collected")) s.Collected += n;
                        else if (detail.StartsWith("Cancelled")) s.Cancelled += n;
                    }
                }

                const int kindStorageFee = (int)PaymentMethodKind.StorageFee;

                // Reversals are the clerk's work and must come off the total, or a member
                // of staff whose order came undone looks busier than one who saw it through.
                using (var cmd = Database.Command(c,
                    $"SELECT taken_by, COUNT(*) AS n, IFNULL(SUM(CAST(amount AS REAL)), 0) AS amount FROM payments\nWHERE deleted = 0 AND method_kind <> {kindStorageFee} AND paid_at >= $f AND paid_at < $t\nGROUP BY taken_by",
                    null, ("$f", Database.Text(from)), ("$t", Database.Text(to))))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Storage-fee payments are left out here too, as in the takings of
                        // ReportAsync.
                        var s = Get(Database.Str(r, "taken_by"));
                        s.Payments += Database.Int(r, "n"); s.Received += Math.Round(Database.Dec(r, "amount"), 2);
                    }
                }
            });

            // Expenses recorded by each member of staff; voided ones are left out.
            var expenses = await _cash.ExpensesAsync(from, to);
            foreach (var e in expenses.Where(e => !e.IsVoid))
            {
                // The same look-up as Get, written out again because Get lives inside the
                // background lambda.
                var s = map.TryGetValue(e.RecordedBy, out var v) ? v : map[e.RecordedBy] = new StaffActivity { Name = e.RecordedBy };
                s.Expenses++; s.ExpenseAmount += e.Amount;
            }
        }
        catch (Exception ex) { ErrorLog.Write("Staff activity", ex); LastError = ex.Message; }

        // Sorted by name; the collection expression builds a new list.
        return [.. map.Values.OrderBy(a => a.Name)];
    }

    /// <summary>Every customer with their order count, spend and open balance — over
    /// the given range when there is one, otherwise over all time.</summary>
    public async Task<List<CustomerStat>> CustomerStatsAsync(DateTime? from, DateTime? to)
    {
        try
        {
            return await Task.Run(() =>
            {
                using var c = Database.Open();

                const int statusCancelled = (int)OrderStatus.Cancelled;

                // With no from date there is no window, and the LEFT JOIN keeps customers who
                // never ordered, with zero orders. With a from date, the inner JOIN drops
                // customers who ordered nothing in the range. to is used only when from is set,
                // and becomes DateTime.MaxValue when missing.
                var window = "";

                if (from != null) window = " AND o.created_at >= $f AND o.created_at < $t";

                var join = from == null ? "LEFT JOIN" : "JOIN";

                const int statusCollected = (int)OrderStatus.Collected;

                // COUNT(o.id) counts only matched orders, so a customer without any gets 0.
                // Balance adds every uncollected order's balance, corporate ones included.
                using var cmd = Database.Command(c,
                    "SELECT c.id, c.name, c.phone, c.created_at,"
                    + "\n       COUNT(o.id) AS n,"
                    + $"\n       IFNULL(SUM(CAST(o.total AS REAL) + CAST(o.storage_fee AS REAL)), 0) AS spent,"
                    + $"\n       IFNULL(SUM(CASE WHEN o.status = {statusCollected} THEN 0 ELSE CAST(o.balance AS REAL) END), 0) AS balance,"
                    + "\n       MIN(o.created_at) AS first_at, MAX(o.created_at) AS last_at"
                    + "\nFROM customers c" + $"\n{join} orders o ON o.customer_id = c.id AND o.deleted = 0 AND o.status <> {statusCancelled}{window}"
                    + "\nWHERE c.deleted = 0"
                    + "\nGROUP BY c.id, c.name, c.phone, c.created_at",
                    null, ("$f", Database.Text(from ?? DateTime.MinValue)), ("$t", Database.Text(to ?? DateTime.MaxValue)));
                using var r = cmd.ExecuteReader();
                var rows = new List<CustomerStat>();
                while (r.Read())
                    rows.Add(new CustomerStat
                    {
                        Id = Database.Str(r, "id"), Name = Database.Str(r, "name"),
                        Phone = Database.Str(r, "phone"),
                        CreatedAt = Database.Date(r, "created_at"),
                        Orders = Database.Int(r, "n"),
                        Spent = Math.Round(Database.Dec(r, "spent"), 2),
                        Balance = Math.Round(Database.Dec(r, "balance"), 2),
                        FirstOrder = Database.DateOrNull(r, "first_at"),
                        LastOrder = Database.DateOrNull(r, "last_at")
                    });
                return rows;
            });
        }
        catch (Exception ex) { ErrorLog.Write("Customer report", ex); LastError = ex.Message; return []; }
    }

    /// <summary>
    /// Units counted by quantity. They are spliced into IN lists in several queries, so each entry
    /// must stay a quoted SQL literal.
    /// </summary>
    private const string PieceUnits = "'pcs', 'set', 'pair'";

    // Totals per name for the lines of the period: pieces, kg and other lines apart,
    // and the amount they came to.
    private static List<ServiceTotal> AddServiceTotals(SqliteConnection c, string period, string nameSql, string where,
        List<(string, object?)> lineArgs, int limit)
    {
        // Callers pass where with its own leading AND, or an empty string; l.deleted = 0 and
        // period always apply. Rows are ordered by amount, so LIMIT keeps the highest earners.
        // lineArgs must hold every parameter that period and where mention.
        using var cmd = Database.Command(c,
            $"SELECT {nameSql} AS name,"
            + $"\n       IFNULL(SUM(CASE WHEN l.unit IN ({PieceUnits}) THEN CAST(l.measure AS REAL) ELSE 0 END), 0) AS pcs,"
            + "\n       IFNULL(SUM(CASE WHEN l.unit = 'kg' THEN CAST(l.measure AS REAL) ELSE 0 END), 0) AS kg,"
            + $"\n       IFNULL(SUM(CASE WHEN l.unit NOT IN ({PieceUnits}, 'kg') THEN 1 ELSE 0 END), 0) AS others,"
            + "\n       IFNULL(SUM(CAST(l.total AS REAL)), 0) AS amount"
            + "\nFROM order_lines l JOIN orders o ON o.id = l.order_id"
            + $"\nWHERE l.deleted = 0 AND {period} {where}"
            + $"\nGROUP BY name ORDER BY amount DESC LIMIT {limit}",
            null, lineArgs.ToArray());

        using var r = cmd.ExecuteReader();
        var list = new List<ServiceTotal>();
        // pcs and kg are rounded to one decimal and amount to two, while others is a count of
        // lines.
        while (r.Read())
            list.Add(new ServiceTotal(Database.Str(r, "name"),
                Math.Round(Database.Dec(r, "pcs"), 1), Math.Round(Database.Dec(r, "kg"), 1),
                Database.Int(r, "others"), Math.Round(Database.Dec(r, "amount"), 2)));
        return list;
    }

    private static DayTotal DayOf(string key, Dictionary<string, DayTotal> days)
    {
        // The key is the first ten characters of a stored timestamp. ParseExact throws if they are
        // not in yyyy-MM-dd form, and that exception reaches the catch in ReportAsync.
        return days.TryGetValue(key, out var d)
            ? d
            : new DayTotal(DateTime.ParseExact(key, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), 0, 0, 0, 0);
    }

}
