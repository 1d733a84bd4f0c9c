/*
 * Turns report data, analysis documents and daily-closing records into lists of receipt lines for
 * printing, with widths counted in characters. Each public builder starts from the store header
 * built by Head, adds sections divided by separator lines, and ends with the printed-at footer
 * from Foot. Most rows go through Pair, which pads a label and a value apart so the value sits at
 * the right edge of the given width. Cut truncates text to fit, and Plain swaps a few symbols for
 * plain hyphens before text reaches the printer.
 */
using System.Globalization;
using DorviNor.Desktop.Models;
namespace DorviNor.Desktop.Services;
/// <summary>Builds receipt lines for the reports and the daily closing, so they print
/// like the rest of DorviNor's prints (bold totals).</summary>
public static class ReportPrint
{
    /// <summary>
    /// Invariant culture makes counts, weights and dates format the same on any machine. For
    /// example, "0.#" always uses a dot as the decimal separator.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>Report-page layout.</summary>
    public static List<ReceiptLine> Report(ReportData d, StoreSettings store, int width, string printedBy)
    {
        var lines = Head(store, "SALES REPORT", width);
        // A span of up to 1.01 days prints as one date. Otherwise the end shown is To minus one
        // day, so To is treated as exclusive: a range from day 1 to day 8 prints as day 1 to day
        // 7.
        var one    = (d.To - d.From).TotalDays <= 1.01;
        lines.Add(new ReceiptLine(one ? d.From.ToString(Dates.F("dd/MM/yyyy"), Inv)
                                      : d.From.ToString(Dates.F("dd/MM/yyyy"), Inv) + " - " + d.To.AddDays(-1).ToString(Dates.F("dd/MM/yyyy"), Inv),
                                  ReceiptLineKind.Text, ReceiptAlign.Center));
        Sep(lines);
        Pair(lines, width, "Orders dropped", d.Orders.ToString(Inv));
        // Weight is appended only when positive, with at most one decimal: 12.34 prints as "12.3"
        // and 5 prints as "5".
        Pair(lines, width, "Items", d.Items.ToString(Inv) + (d.Kg > 0 ? " / " + d.Kg.ToString("0.#", Inv) + " kg" : ""));
        Pair(lines, width, "Before discount", ReceiptBuilder.Money(d.Subtotal));
        // The discount line is left out unless it is positive. When present, it is shown with a
        // leading minus sign.
        if (d.Discounts > 0) Pair(lines, width, "Discounts", "-" + ReceiptBuilder.Money(d.Discounts));
        if (d.StorageFees > 0) Pair(lines, width, "Storage charges", ReceiptBuilder.Money(d.StorageFees));
        Pair(lines, width, "SALES", ReceiptBuilder.Money(d.Sales), true);
        if (d.Cancelled > 0) Pair(lines, width, $"Cancelled ({d.Cancelled})", ReceiptBuilder.Money(d.CancelledValue));
        Pair(lines, width, "Collected", d.Collected.ToString(Inv));
        Pair(lines, width, "Still to pay (new)", ReceiptBuilder.Money(d.UnpaidNew));

        Sep(lines);
        lines.Add(new ReceiptLine("PAYMENTS RECEIVED", ReceiptLineKind.Text, ReceiptAlign.Left, Bold: true));
        foreach (var pm in d.ByMethod) Pair(lines, width, $"{pm.Name} ({pm.Count})", ReceiptBuilder.Money(pm.Amount));
        Pair(lines, width, "TOTAL RECEIVED", ReceiptBuilder.Money(d.Received), true);

        Sep(lines);
        lines.Add(new ReceiptLine("EXPENSES", ReceiptLineKind.Text, ReceiptAlign.Left, Bold: true));
        // "None" replaces an empty list, but the cash-drawer total below is still printed.
        if (d.ByExpense.Count == 0) lines.Add(new ReceiptLine("None"));
        foreach (var e in d.ByExpense) Pair(lines, width, $"{e.Name} ({e.Count})", ReceiptBuilder.Money(e.Amount));
        Pair(lines, width, "From cash drawer", ReceiptBuilder.Money(d.CashExpenses));
        if (d.OtherExpenses > 0) Pair(lines, width, "Paid other ways", ReceiptBuilder.Money(d.OtherExpenses));

        Sep(lines);
        Pair(lines, width, "Cash received", ReceiptBuilder.Money(d.CashReceived));
        // NET CASH is printed as supplied in the data and is not recomputed from the two lines
        // above it.
        Pair(lines, width, "Cash expenses", "-" + ReceiptBuilder.Money(d.CashExpenses));
        Pair(lines, width, "NET CASH", ReceiptBuilder.Money(d.NetCash), true);

        if (d.ByService.Count > 0)
        {
            Sep(lines);
            lines.Add(new ReceiptLine("BY SERVICE", ReceiptLineKind.Text, ReceiptAlign.Left, Bold: true));
            // At most 15 services are listed. Names are cut to width minus 12 to leave room for
            // the amount, so at width 32 a name keeps 20 characters.
            foreach (var x in d.ByService.Take(15)) Pair(lines, width, Cut(Plain(x.Name), width - 12), ReceiptBuilder.Money(x.Amount));
        }
        if (d.ByStaff.Count > 0)
        {
            Sep(lines);
            lines.Add(new ReceiptLine("BY STAFF (sales / received)", ReceiptLineKind.Text, ReceiptAlign.Left, Bold: true));
            foreach (var s in d.ByStaff)
                Pair(lines, width, Cut(string.IsNullOrWhiteSpace(s.Name) ? "-" : s.Name, width - 22), ReceiptBuilder.Money(s.Sales) + " / " + ReceiptBuilder.Money(s.Received));
        }
        Foot(lines, printedBy);
        return lines;
    }

    /// <summary>Analysis-page layout: summary tiles become aligned rows; each table becomes
    /// its title, then "label ... value" rows, with the other columns indented beneath
    /// when there are any. Struck rows carry an X so a cancelled order stands out on paper.</summary>
    public static List<ReceiptLine> Doc(ReportDoc doc, StoreSettings store, int width, string printedBy)
    {
        var lines = Head(store, doc.Title.ToUpperInvariant(), width);
        lines.Add(new ReceiptLine(Plain(doc.Period), ReceiptLineKind.Text, ReceiptAlign.Center));

        if (doc.Tiles.Count > 0)
        {
            Sep(lines);
            // Tiles become bold label/value rows, each passed through Plain.
            foreach (var t in doc.Tiles) Pair(lines, width, Plain(t.Label), Plain(t.Value), bold: true);
        }

        foreach (var section in doc.Sections)
        {
            Sep(lines);
            if (section.Title.Length > 0) lines.Add(new ReceiptLine(section.Title.ToUpperInvariant(), ReceiptLineKind.Text, ReceiptAlign.Left, Bold: true));
            // The empty-section message is added only when there are no rows and the message text
            // is non-empty.
            if (section.Rows.Count == 0 && section.Empty.Length > 0) lines.Add(new ReceiptLine(section.Empty));

            foreach (var row in section.Rows)
            {
                var cells = row.Cells;
                // Rows with no cells add nothing.
                if (cells.Length == 0) continue;
                var struck = row.Style == RowStyle.Struck;
                var total  = row.Style == RowStyle.Total;
                if (cells.Length == 1)
                {
                    // A single-cell row prints as a plain left-aligned line, without Plain
                    // applied. It gets the X marker if struck and is bold if it is a total.
                    lines.Add(new ReceiptLine((struck ? "X " : "") + cells[0], ReceiptLineKind.Text, ReceiptAlign.Left, Bold: total));
                    continue;
                }
                // The right-most non-empty value in a right-aligned column; otherwise the last cell.
                var     value      = cells[^1];
                var     valueIndex = cells.Length - 1;
                // The loop stops before index 0 so the label cell is never chosen as the value.
                // The Columns.Count check covers rows with more cells than columns. For example,
                // with cells [Name, Qty, Amount, ""] and only Amount right-aligned, the empty last
                // cell is passed over and index 2 is chosen.
                for (int i = cells.Length - 1; i > 0; i--)
                    if (i < section.Columns.Count && section.Columns[i].Right && !string.IsNullOrWhiteSpace(cells[i]))
                    { value = cells[i]; valueIndex = i; break; }
                value = Plain(value);
                // The label may take the width minus the value and one space, but never less than
                // 4 characters. At width 32 with an 8-character value, the label keeps up to 23
                // characters.
                Pair(lines, width, Cut((struck ? "X " : "") + Plain(cells[0]), Math.Max(4, width - value.Length - 1)), value, bold: total);
                // Every other non-empty cell (neither label nor chosen value) goes onto an
                // indented line, joined with " | " and cut to fit after the two-space indent.
                var extras = cells.Where((_, i) => i != 0 && i != valueIndex && !string.IsNullOrWhiteSpace(cells[i])).Select(Plain).ToList();
                if (extras.Count > 0) lines.Add(new ReceiptLine("  " + Cut(string.Join(" | ", extras), width - 2)));
            }
        }

        if (!string.IsNullOrWhiteSpace(doc.Note)) { Sep(lines); lines.Add(new ReceiptLine(doc.Note)); }
        Foot(lines, printedBy);
        return lines;
    }

    /// <summary>Closing-report layout. The opening float appears only once, in the
    /// CASH DRAWER section.</summary>
    public static List<ReceiptLine> Closing(ClosingRecord r, StoreSettings store, int width)
    {
        var lines = Head(store, "DAILY CLOSING", width);
        // The business date prints with the weekday, and the closing time and user print beneath
        // it.
        lines.Add(new ReceiptLine(r.BusinessDate.ToString(Dates.F("dddd, dd/MM/yyyy"), Inv), ReceiptLineKind.Text, ReceiptAlign.Center));
        lines.Add(new ReceiptLine($"Closed {r.ClosedAt.ToString(Dates.F(""), Inv)} by {r.ClosedBy}", ReceiptLineKind.Text, ReceiptAlign.Center));
        Sep(lines);

        Pair(lines, width, "Orders dropped", r.OrdersCount.ToString(Inv));
        Pair(lines, width, "Items", r.Details.Items.ToString(Inv) + (r.Details.Kg > 0 ? " / " + r.Details.Kg.ToString("0.#", Inv) + " kg" : ""));
        if (r.Details.Discounts > 0) Pair(lines, width, "Discounts", "-" + ReceiptBuilder.Money(r.Details.Discounts));
        Pair(lines, width, "SALES", ReceiptBuilder.Money(r.SalesTotal), true);
        Pair(lines, width, "Collected", r.Details.Collected.ToString(Inv));
        // Unlike the sales report, the closing shows only the count of cancelled orders, not their
        // value.
        if (r.Details.Cancelled > 0) Pair(lines, width, "Cancelled", r.Details.Cancelled.ToString(Inv));
        Pair(lines, width, "Still to pay (new)", ReceiptBuilder.Money(r.Details.UnpaidNew));

        Sep(lines);
        lines.Add(new ReceiptLine("PAYMENTS RECEIVED", ReceiptLineKind.Text, ReceiptAlign.Left, Bold: true));
        foreach (var pm in r.Details.Payments) Pair(lines, width, $"{pm.Name} ({pm.Count})", ReceiptBuilder.Money(pm.Amount));
        Pair(lines, width, "TOTAL RECEIVED", ReceiptBuilder.Money(r.ReceivedTotal), true);

        Sep(lines);
        lines.Add(new ReceiptLine("EXPENSES", ReceiptLineKind.Text, ReceiptAlign.Left, Bold: true));
        if (r.Details.Expenses.Count == 0) lines.Add(new ReceiptLine("None"));
        foreach (var e in r.Details.Expenses) Pair(lines, width, $"{e.Name} ({e.Count})", ReceiptBuilder.Money(e.Amount));
        if (r.Details.OtherExpenses > 0) Pair(lines, width, "(not from drawer)", ReceiptBuilder.Money(r.Details.OtherExpenses));

        Sep(lines);
        lines.Add(new ReceiptLine("CASH DRAWER", ReceiptLineKind.Text, ReceiptAlign.Left, Bold: true));
        Pair(lines, width, "Opening float", ReceiptBuilder.Money(r.OpeningFloat));
        Pair(lines, width, "+ Cash received", ReceiptBuilder.Money(r.CashSales));
        Pair(lines, width, "- Cash expenses", ReceiptBuilder.Money(r.CashExpenses));
        Pair(lines, width, "EXPECTED", ReceiptBuilder.Money(r.ExpectedCash), true);
        Pair(lines, width, "COUNTED", ReceiptBuilder.Money(r.CountedCash), true);
        var diff = r.Difference;
        // The sign picks the label. A positive difference prints as OVER with "+", a negative one
        // as SHORT with "-", and zero as DIFFERENCE with no sign. The amount passed to Money is
        // always the absolute value, so -2.5 prints as SHORT "-" followed by Money(2.5).
        Pair(lines, width, diff == 0 ? "DIFFERENCE" : diff > 0 ? "OVER" : "SHORT", (diff > 0 ? "+" : diff < 0 ? "-" : "") + ReceiptBuilder.Money(Math.Abs(diff)), true);
        Pair(lines, width, "Float kept for tomorrow", ReceiptBuilder.Money(r.FloatKept));
        Pair(lines, width, "CASH TO BANK", ReceiptBuilder.Money(r.CashToBank), true);

        // The section appears only if some denomination has a positive count, and zero-count
        // denominations are skipped.
        if (r.Details.Counted.Any(n => n.Count > 0))
        {
            Sep(lines);
            lines.Add(new ReceiptLine("NOTES & COINS", ReceiptLineKind.Text, ReceiptAlign.Left, Bold: true));
            foreach (var n in r.Details.Counted.Where(n => n.Count > 0))
                Pair(lines, width, $"{n.Value.ToString(n.Value % 1 == 0 ? "0" : "0.00", Inv)} x {n.Count}", ReceiptBuilder.Money(n.Value * n.Count));
        }
        if (!string.IsNullOrWhiteSpace(r.Notes)) { Sep(lines); lines.Add(new ReceiptLine("Notes: " + r.Notes)); }

        // Feed lines leave space above the two signature blanks.
        lines.Add(new ReceiptLine("", ReceiptLineKind.Feed));
        lines.Add(new ReceiptLine("Counted by: ____________________"));
        lines.Add(new ReceiptLine("", ReceiptLineKind.Feed));
        lines.Add(new ReceiptLine("Checked by: ____________________"));
        // The footer names the user who closed the day as the printer.
        Foot(lines, r.ClosedBy);
        return lines;
    }

    /// <summary>
    /// Always returns three lines. The branch line is still added, as an empty string, when there
    /// is no branch code.
    /// </summary>
    private static List<ReceiptLine> Head(StoreSettings store, string title, int width)
    {
        return
        [
            new(store.DisplayName ?? "", ReceiptLineKind.Text, ReceiptAlign.Center, ReceiptSize.Tall, Bold: true),
            new(string.IsNullOrWhiteSpace(store.BranchCode) ? "" : "Branch " + store.BranchCode, ReceiptLineKind.Text, ReceiptAlign.Center),
            new(title, ReceiptLineKind.Text, ReceiptAlign.Center, ReceiptSize.Wide, Bold: true),
        ];
    }

    private static void Foot(List<ReceiptLine> lines, string by)
    {
        lines.Add(new ReceiptLine("", ReceiptLineKind.Separator));
        // The footer uses the current local time, adding "by" only when a name is given.
        lines.Add(new ReceiptLine("Printed " + DateTime.Now.ToString(Dates.F(""), Inv) + (string.IsNullOrWhiteSpace(by) ? "" : " by " + by), ReceiptLineKind.Text, ReceiptAlign.Center));
    }

    private static void Sep(List<ReceiptLine> lines) => lines.Add(new ReceiptLine("", ReceiptLineKind.Separator));

    private static void Pair(List<ReceiptLine> lines, int width, string left, string right, bool bold = false)
    {
        // For example, at width 32 the label "SALES" (5) and value "1,234.00" (8) are joined by 19
        // spaces.
        var spaces = width - left.Length - right.Length;
        // When the pair does not fit, only the label is shortened, to width minus the value minus
        // one. Then exactly one space separates it from the untouched value.
        var text   = spaces >= 1 ? left + new string(' ', spaces) + right : Cut(left, Math.Max(0, width - right.Length - 1)) + " " + right;
        lines.Add(new ReceiptLine(text, ReceiptLineKind.Text, ReceiptAlign.Left, Bold: bold));
    }

    /// <summary>
    /// A negative max is treated as zero, which yields an empty string.
    /// </summary>
    private static string Cut(string s, int max) => s.Length <= max ? s : s[..Math.Max(0, max)];
    /// <summary>
    /// Null becomes empty, "⚡ " is removed, and the minus sign, arrow and en dash each become an
    /// ASCII hyphen.
    /// </summary>
    private static string Plain(string s) => (s ?? "").Replace("⚡ ", "").Replace("−", "-").Replace("→", "-").Replace("–", "-");
}
