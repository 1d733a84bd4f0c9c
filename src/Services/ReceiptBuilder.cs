/*
 * Turns one order, together with store and POS settings, into an ordered list of ReceiptLine
 * records describing text, spacing, rows and barcodes, without printing anything. Build lays out a
 * single copy from top to bottom. The shop copy replaces the customer header and footer with a
 * branch mark and the store name. Local helpers append text blocks, blank spaces and left/right
 * rows to one shared list. TestPage and GraphicTestPage return fixed calibration sheets, while
 * Money, Pair and Wrap format amounts and fit plain strings to a character width.
 */
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

public static class ReceiptBuilder
{
    /// <summary>
    /// Dates, unit prices and amounts are formatted with the invariant culture, so the decimal
    /// point and month names stay the same whatever the machine's regional settings are.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Lines come out in exactly the order the sections below run, so moving a block moves it on
    /// paper. d.Lines and d.Payments are iterated directly and must not be null, and copyLabel is
    /// printed to the right of the order number.
    /// </summary>
    public static List<ReceiptLine> Build(ReceiptData d, StoreSettings store, PosSettings pos, string copyLabel, ReceiptCopy copy = ReceiptCopy.Customer)
    {
        var R = pos.Receipts;
        bool shop = copy == ReceiptCopy.Shop;
        var lines = new List<ReceiptLine>();
        // L strips carriage returns and splits on newlines, so "A\r\nB" becomes two right-trimmed
        // Text lines "A" and "B". Null text yields one empty line.
        void L(string text, ReceiptAlign align = ReceiptAlign.Left, ReceiptSize size = ReceiptSize.Normal, bool bold = false, bool inverse = false, int gap = 0)
        {
            // The gap goes above a block's first line only; the lines after it follow directly
            bool first = true;
            foreach (var t in (text ?? "").Replace("\r","").Split('\n'))
            { lines.Add(new ReceiptLine(t.TrimEnd(), ReceiptLineKind.Text, align, size, bold, inverse, Gap: first ? gap : 0)); first = false; }
        }
        // Blank adds a Space-kind line rather than an empty Text line, so the two kinds can be
        // told apart later.
        void Blank(int gap = 0) => lines.Add(new ReceiptLine("", ReceiptLineKind.Space, Gap: gap));
        // Row carries left and right text on one line. A null rightSize leaves the right side's
        // size unset rather than copying the left size.
        void Row(string left, string right, bool bold = false, ReceiptSize size = ReceiptSize.Normal, ReceiptSize? rightSize = null, int gap = 0)
            => lines.Add(new ReceiptLine(left ?? "", ReceiptLineKind.Text, ReceiptAlign.Left, size, bold, false, right ?? "", rightSize, gap));

        // ── BRANCH COPY MARK — printed on the shop (internal) copy only, so staff can
        //    tell the two copies apart from a pile of receipts.
        if (shop && R.ShowShopCopyMark)
        {
            // A configured mark wins, and when it is blank the branch code is used instead. If
            // both are blank, the length check below prints nothing, and the padding spaces give
            // the inverse block a margin.
            var mark = string.IsNullOrWhiteSpace(R.ShopCopyMark) ? (store.BranchCode ?? "").Trim() : R.ShopCopyMark.Trim();
            if (mark.Length > 0) L($" {mark.ToUpperInvariant()} ", ReceiptAlign.Center, ReceiptSize.Huge, bold: true, inverse: true);
        }

        // ── HEADER — the shop copy keeps only the store name; the header text, company /
        //    registration, address and phone are printed on the customer copy.
        if (shop)
        {
            // The shop copy gets only the store name, at normal size, with a gap above it.
            L(store.DisplayName ?? "", ReceiptAlign.Center, ReceiptSize.Normal, bold: true, gap: 6);
        }
        else
        {
        if (!string.IsNullOrWhiteSpace(store.ReceiptHeader))
            L(store.ReceiptHeader, ReceiptAlign.Center, ReceiptSize.Normal, bold: true);

        L(store.DisplayName ?? "", ReceiptAlign.Center, ReceiptSize.Large, bold: true);

        // The legal line prints when either field is present. Name "N" with registration "R" gives
        // "N (R)", and a registration alone gives "(R)" once trimmed.
        if (R.ShowCompanyAndSsm &&
            (!string.IsNullOrWhiteSpace(store.LegalBusinessName) || !string.IsNullOrWhiteSpace(store.RegistrationNumber)))
        {
            var legal = (store.LegalBusinessName ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(store.RegistrationNumber))
                legal = (legal + " (" + store.RegistrationNumber.Trim() + ")").Trim();
            L(legal, ReceiptAlign.Center, ReceiptSize.Small);
        }

        // Address lines are split on newlines with empty entries dropped, and TrimEntries also
        // removes stray carriage returns.
        if (R.ShowAddress)
            foreach (var addr in (store.Address ?? "").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                L(addr, ReceiptAlign.Center, ReceiptSize.Small);

        if (!string.IsNullOrWhiteSpace(store.Phone))
            L("Tel: " + store.Phone, ReceiptAlign.Center, ReceiptSize.Small);
        }

        Blank();

        // ── ORDER NO + date ──
        // Order number — the thing the customer reads back and the shop finds by.
        Row(d.OrderNumber, copyLabel, bold: true, size: R.BigOrderNumber ? ReceiptSize.Huge : ReceiptSize.Big, rightSize: ReceiptSize.Normal, gap: 4);

        // Customer
        Row((string.IsNullOrWhiteSpace(d.CustomerName) ? "Walk-In Customer" : d.CustomerName.ToUpperInvariant()),
            d.CreatedAt.ToString(Dates.F("dd MMM yyyy"), Inv), bold: true, size: ReceiptSize.Large, rightSize: ReceiptSize.Normal, gap: 14);
        // The second row pairs the phone with the time. With no phone it still prints, carrying
        // only the time on the right.
        Row(d.CustomerPhone ?? "", d.CreatedAt.ToString(Dates.F("hh:mm tt"), Inv), bold: true, size: ReceiptSize.Normal, gap: 8);

        // The cashier line is skipped when the setting is off or the name is blank.
        if (R.ShowCashier && !string.IsNullOrWhiteSpace(d.CashierName))
            L("Served by: " + d.CashierName, ReceiptAlign.Left, ReceiptSize.Small, gap: 10);

        Blank(gap: 4);

        // ── ITEMS ──
        // Quantities are counted per measure, so pickups of different weights can't be summed.
        // Pieces, pairs and sets keep separate running totals; trousers never mix with shirts.
        int pieces = 0, sets = 0, pairs = 0; decimal kg = 0m, sqft = 0m;
        // An express line prints only its label and total, and continue keeps it out of the unit
        // totals and the detail line.
        foreach (var li in d.Lines)
        {
            if (li.IsExpress)
            { Row("EXPRESS SERVICE", Money(li.Total), bold: true, gap: 4); continue; }
            string qty;
            // Units are matched exactly as lowercase strings, and any other unit, null included,
            // counts as pieces. The int casts drop fractions, and a set Measure of 1 reads "1 set"
            // while 2 reads "2 sets".
            if (li.Unit == "kg")        { qty = $"{li.Measure:0.0}kg"; kg   += li.Measure; }
            else if (li.Unit == "sqft") { qty = $"{li.Measure:0.##}sqft"; sqft += li.Measure; }
            else if (li.Unit == "set")  { qty = $"{li.Measure:0} {(li.Measure==1?"set":"sets")}";   sets   += (int)li.Measure; }
            else if (li.Unit == "pair") { qty = $"{li.Measure:0} {(li.Measure==1?"pair":"pairs")}"; pairs  += (int)li.Measure; }
            else                        { qty = $"{li.Measure:0}";                                  pieces += (int)li.Measure; }
            Row(qty + " " + li.ItemName, Money(li.Total), bold: true, gap: 4);

            if (R.ShowItemDetails)
            {
                // Processing detail — service, rate, colour, brand
                var bits = new List<string> { li.ServiceName };
                // The rate is added when Units.IsCount reports false for the unit, or when more
                // than one of a counted item is on the line.
                if (!Units.IsCount(li.Unit) || li.Measure > 1) bits.Add("@ " + Models.Money.Symbol + li.UnitPrice.ToString("0.00", Inv));
                if (!string.IsNullOrWhiteSpace(li.Colour))       bits.Add(li.Colour);
                if (!string.IsNullOrWhiteSpace(li.Brand))        bits.Add(li.Brand);
                // Blank entries are filtered out, so a missing service name leaves no leading
                // comma.
                L("    " + string.Join(", ", bits.Where(x => !string.IsNullOrWhiteSpace(x))), ReceiptAlign.Left, ReceiptSize.Small);
            }
        }

        Blank(gap: 4);

        // ── QUANTITY ──
        // One quantity per unit. Loose clothing is the default, so an order with nothing
        // counted still reads as a piece count rather than as nothing.
        var measured = new List<string>();
        // The piece count is always printed when nothing else was counted. Only kg lines totalling
        // 2 give "2.0 KG", while an order with no lines or only express lines gives "0 PIECES".
        // Three pieces and one set give "3 PIECES  +  1 SET".
        if (pieces > 0 || (sets == 0 && pairs == 0 && kg == 0 && sqft == 0))
            measured.Add($"{pieces} {(pieces==1?"PIECE":"PIECES")}");
        if (sets   > 0) measured.Add($"{sets} {(sets==1?"SET":"SETS")}");
        if (pairs  > 0) measured.Add($"{pairs} {(pairs==1?"PAIR":"PAIRS")}");
        if (kg     > 0) measured.Add(kg.ToString("0.0", Inv) + " KG");
        if (sqft   > 0) measured.Add(sqft.ToString("0.##", Inv) + " SQFT");
        L(string.Join("  +  ", measured), ReceiptAlign.Left, ReceiptSize.Normal, bold: true, gap: 2);

        // ── TOTALS / PAYMENTS ──
        Row("", "SubTotal: " + Money(d.Subtotal), gap: 7);
        // The discount row appears only for a positive discount.
        if (d.Discount > 0) Row("", "Discount: -" + Money(d.Discount), gap: 7);
        Row("", "Total: " + Money(d.Total), bold: true, gap: 7);

        // Each payment prints its own row, followed by change and reference rows when those are
        // present.
        foreach (var pay in d.Payments)
        {
            var method = string.IsNullOrWhiteSpace(pay.MethodName) ? "Paid" : pay.MethodName;
            Row("", method + ": " + Money(pay.Amount), gap: 7);
            if (pay.Change > 0) Row("", "Change: " + Money(pay.Change), gap: 7);
            if (!string.IsNullOrWhiteSpace(pay.Reference)) Row("", "Ref: " + pay.Reference, rightSize: ReceiptSize.Small, gap: 7);
        }
        // With no payment records, the order's overall paid amount stands in as a single row.
        if (d.Payments.Count == 0) Row("", "Paid Amount: " + Money(d.Paid), gap: 7);
        // While money is still owed the balance is printed larger, so an unpaid order stands out.
        Row("", "Balance: " + Money(d.Balance), bold: true, size: d.Balance > 0 ? ReceiptSize.Big : ReceiptSize.Normal, gap: 7);

        Blank(gap: 6);

        // ── READY DATE / BARCODE ──
        L("READY: " + d.ReadyAt.ToString(Dates.F("dd MMM yyyy hh:mm tt"), Inv), ReceiptAlign.Center, R.BigReadyDate ? ReceiptSize.Big : ReceiptSize.Normal, bold: true, gap: 8);
        // The barcode encodes the order number itself, matching the number printed at the top.
        if (R.ShowBarcode)
            lines.Add(new ReceiptLine(d.OrderNumber, ReceiptLineKind.Barcode, ReceiptAlign.Center, ReceiptSize.Normal, Gap: 26));
        // ── TAG — a short configured instruction printed on the order itself.
        if (!string.IsNullOrWhiteSpace(R.TagText))
            L(" " + R.TagText.Trim() + " ", ReceiptAlign.Center, ReceiptSize.Large, bold: true, inverse: true, gap: 14);

        // Footer — customer copy only: footer lines, WhatsApp number, storage notice and
        // the store's receipt footer.
        if (!shop)
        {
            // first hands the 18-unit gap to whichever prints first, the first footer line or,
            // when there are none, the WhatsApp line.
            bool first = true;
            // pos.Receipts is the same settings object as R above.
            foreach (var fl in (pos.Receipts.FooterLines ?? "" ).Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            { L(fl, ReceiptAlign.Center, ReceiptSize.Normal, bold: true, gap: first ? 18 : 0); first = false; }

            if (!string.IsNullOrWhiteSpace(store.WhatsApp)) L("WHATSAPP NO : " + store.WhatsApp, ReceiptAlign.Center, ReceiptSize.Normal, bold: true, gap: first ? 18 : 0);

            if (pos.Storage.Enabled && pos.Storage.PrintNotice && !string.IsNullOrWhiteSpace(pos.Storage.NoticeText))
                L(pos.Storage.NoticeText, ReceiptAlign.Center, ReceiptSize.Small, gap: 14);

            if (!string.IsNullOrWhiteSpace(store.ReceiptFooter))
                L(store.ReceiptFooter, ReceiptAlign.Center, ReceiptSize.Small, gap: 6);
        }
        // The list is returned for the caller to render.
        return lines;
    }

    // ── PRINTER TEST — one sheet that shows what this paper width and characters-per-line
    //    setting do.
    public static List<ReceiptLine> TestPage(StoreSettings store, ReceiptSettings r, string printer)
    {
        // Every line here is fixed apart from the store name, printer name, paper settings and
        // current time.
        var lines = new List<ReceiptLine>();
        lines.Add(new ReceiptLine(store.DisplayName, ReceiptLineKind.Text, ReceiptAlign.Center, ReceiptSize.Tall, true));
        lines.Add(new ReceiptLine("PRINTER TEST", ReceiptLineKind.Text, ReceiptAlign.Center, ReceiptSize.Big, true));
        lines.Add(new ReceiptLine("", ReceiptLineKind.Separator));
        lines.Add(new ReceiptLine("Printer : " + printer, ReceiptLineKind.Text));
        lines.Add(new ReceiptLine($"Paper   : {r.PaperWidthMm} mm / {r.CharsPerLine} chars", ReceiptLineKind.Text));
        lines.Add(new ReceiptLine(DateTime.Now.ToString(Dates.F("hh:mm tt"), System.Globalization.CultureInfo.InvariantCulture), ReceiptLineKind.Text));
        // Sixty digits in groups of ten show where the printer wraps. If the line breaks inside
        // the 4s, the printer fits between 31 and 40 characters.
        lines.Add(new ReceiptLine(new string('1',10)+new string('2',10)+new string('3',10)+new string('4',10)+new string('5',10)+new string('6',10), ReceiptLineKind.Text));
        lines.Add(new ReceiptLine("", ReceiptLineKind.Separator));
        lines.Add(new ReceiptLine("Bold text", ReceiptLineKind.Text, ReceiptAlign.Left, ReceiptSize.Normal, true));
        lines.Add(new ReceiptLine("Tall text", ReceiptLineKind.Text, ReceiptAlign.Left, ReceiptSize.Tall));
        lines.Add(new ReceiptLine("BIG", ReceiptLineKind.Text, ReceiptAlign.Center, ReceiptSize.Big));
        lines.Add(new ReceiptLine(" REVERSE ", ReceiptLineKind.Text, ReceiptAlign.Center, ReceiptSize.Normal, Bold: true, Inverse: true));
        lines.Add(new ReceiptLine("PU-100001", ReceiptLineKind.Barcode, ReceiptAlign.Center));
        lines.Add(new ReceiptLine("If the line of numbers above fits on ONE line, the", ReceiptLineKind.Text, ReceiptAlign.Center));
        lines.Add(new ReceiptLine("characters-per-line setting is right.", ReceiptLineKind.Text, ReceiptAlign.Center));
        return lines;
    }

    /// <summary>
    /// Test sheet for the drawn receipt: shows the letters in use, that a left/right row
    /// reaches both paper edges, and a barcode.
    /// </summary>
    public static List<ReceiptLine> GraphicTestPage(StoreSettings store, ReceiptSettings r)
    {
        // The sheet is built as one literal list, and the font name falls back to "Verdana" when
        // the setting is blank.
        return new List<ReceiptLine>
        {
            new ReceiptLine(" DRAWN RECEIPT TEST ", ReceiptLineKind.Text, ReceiptAlign.Center, ReceiptSize.Large, Bold: true, Inverse: true),
            new ReceiptLine(store.DisplayName, ReceiptLineKind.Text, ReceiptAlign.Left, ReceiptSize.Large, Bold: true, Gap: 8),
            new ReceiptLine("Letters: " + (string.IsNullOrWhiteSpace(r.FontName) ? "Verdana" : r.FontName.Trim()), ReceiptLineKind.Text, ReceiptAlign.Left, ReceiptSize.Small),
            new ReceiptLine("", ReceiptLineKind.Separator),
            new ReceiptLine("Left side", ReceiptLineKind.Text, ReceiptAlign.Left, ReceiptSize.Normal, Bold: true, Right: "Right side"),
            new ReceiptLine("The two words above should touch both edges of the paper.", ReceiptLineKind.Text, ReceiptAlign.Left, ReceiptSize.Small),
            new ReceiptLine("PU-100001", ReceiptLineKind.Barcode, ReceiptAlign.Center, ReceiptSize.Normal, Gap: 20),
            new ReceiptLine("", ReceiptLineKind.Separator, Gap: 10),
        };
    }

    /// <summary>
    /// 1234.5 becomes the currency symbol followed by "1,234.50", and a negative value puts the
    /// minus sign after the symbol.
    /// </summary>
    public static string Money(decimal value) => Models.Money.Symbol + value.ToString("#,##0.00", Inv);

    /// <summary>
    /// Pair pads between the two sides to fill the width. Width 20 with "Total" and "10.00" inserts
    /// 10 spaces.
    /// </summary>
    public static string Pair(string left, string right, int width)
    {
        left ??= ""; right ??= "";
        int gap = width - left.Length - right.Length;
        if (gap >= 1) return left + new string(' ', gap) + right;

        // When the two sides don't fit, the left side is cut and a single space kept, and the
        // right side is never cut. Width 10 with "ABCDEFGH" and "12.00" gives "ABCD 12.00", while
        // a right side longer than the width makes the result exceed it.
        int keep = Math.Max(0, width - right.Length - 1);
        return (left.Length > keep ? left[..keep] : left) + " " + right;
    }

    public static IEnumerable<string> Wrap(string text, int width)
    {
        text = (text ?? "").Replace("\r", "");
        // Widths below 8 are raised to 8, so a zero or negative width cannot stall the loop.
        if (width < 8) width = 8;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd();
            // Blank input lines are kept as empty strings, so paragraph breaks survive.
            if (line.Length == 0) { yield return ""; continue; }
            while (line.Length > width)
            {
                // The search runs backwards from index width, so a space exactly at the width
                // still counts. With width 10, "hello world again" yields "hello", "world" and
                // "again".
                int cut = line.LastIndexOf(' ', width);
                // With no usable space, the word is hard-cut at the width.
                if (cut <= 0) cut = width;
                yield return line[..cut].TrimEnd();
                line = line[cut..].TrimStart();
            }
            yield return line;
        }
    }
}
