/*
 * Renders the receipt printer settings page, editing a cloned copy of the POS settings that is
 * written back only when Save is pressed. Edits go straight into form, mostly through its Receipts
 * part R, and each render compares the form's JSON with a snapshot taken at load to show "Unsaved
 * changes" and enable Undo. The left panel picks a USB printer from the installed list or a
 * network address, runs a test print or drawer opening, and sets paper, printing and content
 * options. The right panel previews a fixed sample order, either as the drawn picture or as styled
 * text lines. Load, tests and saving all report through the shared statusText and statusKind.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.SettingsPages;


[Route("/settings/printing")]
public class ReceiptsPrinting : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private PrinterService Printer { get; set; } = default!;
    [Inject] private StoreSettingsService Store { get; set; } = default!;
    [Inject] private PosSettingsService Pos { get; set; } = default!;

    /// <summary>
    /// The working copy being edited. It is replaced by a fresh clone on every Load, so anything
    /// holding the old instance (or R from before) stops seeing edits.
    /// </summary>
    private PosSettings form = new();
    private bool saving;
    /// <summary>
    /// JSON of form taken right after each Load. It is the baseline IsDirty compares against, so it
    /// must be retaken whenever form is replaced.
    /// </summary>
    private string snapshot = "";

    /// <summary>
    /// The letters-per-line choices shown as chips. SetPaper only ever picks 32 or 48 from these.
    /// </summary>
    private static readonly int[] CharOptions = [32, 42, 48];
    private static readonly int[] FeedOptions = [2, 3, 4, 5, 6];

    /// <summary>
    /// statusText is the message under the header, and statusKind is appended to the status box's
    /// CSS class: "" for neutral, "ok" or "error".
    /// </summary>
    private string statusText = "";
    private string statusKind = "";
    /// <summary>
    /// True while a test print or drawer opening is running. It disables both of those buttons so
    /// they cannot be pressed twice.
    /// </summary>
    private bool busy;
    private List<string> printers = new();

    private static readonly string[] FontOptions = ["Verdana", "Tahoma", "Arial", "Segoe UI"];

    private const string CutMarkup = "<div class=\"rp-cut\">✂ - - - - - - - - - - - - -</div>";

    protected override async Task OnInitializedAsync()
    {
        // Load must run first, because R and the status check below read the freshly cloned form.
        // A load error from the settings service wins over the printer-set message and turns the
        // status red.
        Load();
        statusText = Pos.LoadError
                     ?? (PrinterService.IsSet(R) ? Lang.T("Loaded from this PC") : Lang.T("Choose your receipt printer"));
        statusKind = Pos.LoadError is null ? "" : "error";
        // The installed printer list is fetched last, so the page can render its settings before
        // the list arrives.
        await RefreshPrinters();
    }

    // The printer settings, nested inside the POS settings.
    private ReceiptSettings R => form.Receipts;

    /// <summary>
    /// Copies the typed port into the settings only when it is a whole number from 1 to 65535. For
    /// example, "9100" sets 9100, while "", "0", "abc" or "70000" leave the last valid port in
    /// place.
    /// </summary>
    private void ApplyPort()
    {
        if (int.TryParse(portText, out int p) && p > 0 && p <= 65535)
            R.NetworkPort = p;
    }

    /// <summary>
    /// The raw text of the port box, kept apart from NetworkPort so a half-typed or invalid value
    /// stays visible instead of snapping back.
    /// </summary>
    private string portText = "9100";

    /// <summary>
    /// Null means no search has run yet and an empty list means a search found nothing. The panel
    /// shows the "No network printer found" hint only in the second case.
    /// </summary>
    private List<string>? networkFound;
    private bool searching;

    private async Task FindNetworkAsync()
    {
        // Clearing the old results and calling StateHasChanged before the await makes the
        // "Searching…" message and the disabled Find button show for the whole search.
        searching = true;
        networkFound = null;
        StateHasChanged();
        // A port of zero or less falls back to 9100 for the search. The stored port is not
        // changed.
        networkFound = await PrinterService.FindNetworkPrintersAsync(R.NetworkPort > 0 ? R.NetworkPort : 9100);
        searching = false;
        // The address is filled in only when exactly one printer answered and none was typed yet,
        // so a choice among several, or an address already entered, is never overwritten.
        if (networkFound.Count == 1 && string.IsNullOrWhiteSpace(R.NetworkAddress))
            R.NetworkAddress = networkFound[0];
    }

    private void Load()
    {
        // Reloading takes a new clone from the settings service, which discards any unsaved edits
        // in the old form.
        form = Pos.CloneCurrent();
        portText = form.Receipts.NetworkPort.ToString();
        // The snapshot is taken after portText is synced, so a fresh load always reads as not
        // dirty.
        snapshot = JsonSerializer.Serialize(form);
    }

    /// <summary>
    /// A whole-form JSON comparison, recomputed on every read. For example, switching "Cut paper"
    /// off makes the page dirty, and switching it back on makes it clean again, because the JSON
    /// matches the snapshot once more.
    /// </summary>
    private bool IsDirty => JsonSerializer.Serialize(form) != snapshot;

    private async Task RefreshPrinters()
    {
        // Run on the thread pool through Task.Run, so that listing installed printers does not
        // block the page while it waits.
        var names = await Task.Run(() => PrinterService.InstalledPrinters());
        printers = names
            .OrderByDescending(LooksLikeReceiptPrinter)
            .ThenBy(n => n)
            .ToList();
    }

    // Receipt printers come first in the list; no need to make the shop
    // scroll past the screens and fax machine. The rest follow.
    private static bool LooksLikeReceiptPrinter(string name)
    {
        // A case-insensitive substring test against a fixed list of words. A name such as "EPSON
        // TM-T82" matches "epson tm", so it sorts ahead of the non-matching names; ties are then
        // sorted alphabetically by ThenBy.
        string n = name.ToLowerInvariant();
        return new[] { "pos", "receipt", "thermal", "xprinter", "xp-", "epson tm", "tm-", "rongta", "rp80", "sunmi", "bixolon", "80mm", "58mm" }
            .Any(k => n.Contains(k));
    }

    // One tap sets the width and the characters to match, because a
    // 58 mm printer printing 48 characters spills off the paper.
    private void SetPaper(int mm)
    {
        R.PaperWidthMm = mm;
        // For example, 58 mm gives 32 letters per line and 80 mm gives 48. Any other width would
        // also get 48.
        R.CharsPerLine = mm == 58 ? 32 : 48;
    }

    // A real, printed test — the least a shop checks before it
    // depends on the printer.
    private async Task TestPrintAsync()
    {
        // Setting busy disables Print Test and Open Drawer until the printer service returns. A
        // null error means the test was sent.
        busy = true;
        statusText = Lang.T("Printing test…");
        statusKind = "";
        var error = await Printer.PrintTestAsync(R);
        busy = false;
        statusText = error ?? Lang.T("Test sent ✓ — check the printer");
        statusKind = error is null ? "ok" : "error";
    }

    private async Task TestDrawerAsync()
    {
        // The drawer test is gated by the OpenCashDrawer permission; if it is refused, the method
        // returns without touching busy or the status.
        if (!await Auth.EnsureAsync(Permission.OpenCashDrawer, "Open the cash drawer"))
            return;

        busy = true;
        var error = await Printer.OpenDrawerAsync(R);
        busy = false;
        statusText = error ?? Lang.T("Drawer signal sent ✓");
        statusKind = error is null ? "ok" : "error";
    }

    /// <summary>
    /// Undo simply reloads the saved settings, which also resets portText and the snapshot.
    /// </summary>
    private void Undo()
    {
        Load();
        statusText = Lang.T("Changes undone");
        statusKind = "";
    }

    private async Task SaveAsync()
    {
        saving = true;
        var error = await Pos.SaveAsync(form);
        saving = false;

        // On failure the form is kept as it is, so the unsaved edits stay on screen and Save can
        // be pressed again.
        if (error is not null)
        {
            statusText = error;
            statusKind = "error";
            return;
        }

        // After a successful save, reloading re-clones the stored settings and retakes the
        // snapshot, so IsDirty turns false and Undo is disabled.
        Load();
        statusText = Lang.T("Saved ✓ {0}", DateTime.Now.ToString(Dates.F(""), CultureInfo.InvariantCulture));
        statusKind = "ok";
    }

    // --- Live preview ---

    private bool previewShop;
    /// <summary>
    /// The sample order is built once, on first use, through ??= below, and then reused, so its
    /// order number and times stay the same for the life of the page.
    /// </summary>
    private ReceiptData? sample;

    /// <summary>
    /// The two branches differ only in the copy label and the copy kind passed to ReceiptBuilder.
    /// The chips above the preview switch between them through previewShop.
    /// </summary>
    private List<ReceiptLine> PreviewLines => previewShop
        ? ReceiptBuilder.Build(sample ??= SampleOrder(), Store.Current, form, "SHOP COPY", ReceiptCopy.Shop)
        : ReceiptBuilder.Build(sample ??= SampleOrder(), Store.Current, form, "CUSTOMER COPY", ReceiptCopy.Customer);

    // The preview is a picture of the receipt, the same picture that is
    // printed, and it only changes when something that matters does.
    private string previewKey = "", previewPicture = "";

    /// <summary>
    /// Rebuilds the preview image only when the cache key changes. The key is the JSON of the
    /// receipt settings followed by the copy choice ("True" or "False"), so edits outside Receipts
    /// do not redraw it.
    /// </summary>
    private string PreviewPicture
    {
        get
        {
            // Only receipt settings and the copy choice are part of the key. Store details and the
            // sample order are not, because the sample is fixed once built.
            string key = JsonSerializer.Serialize(form.Receipts) + previewShop;
            if (key != previewKey)
            {
                previewKey = key;
                previewPicture = ReceiptRaster.PreviewPng(PreviewLines, R);
            }
            return previewPicture;
        }
    }

    /// <summary>
    /// Builds the text shown for one line in the text preview. A line with a right-hand part is
    /// passed to ReceiptBuilder.Pair with the line width, and Big, Huge and Wide lines get half the
    /// width because their letters are double width. For example, with 48 letters per line, a Big
    /// pair is laid out in 24.
    /// </summary>
    private string PlainText(ReceiptLine line)
    {
        bool big = line.Size is ReceiptSize.Big or ReceiptSize.Huge or ReceiptSize.Wide;
        string t = line.Right is null
            ? line.Text
            : ReceiptBuilder.Pair(line.Text, line.Right, big ? R.CharsPerLine / 2 : R.CharsPerLine);
        // An empty line becomes a single space, so its div keeps its height and the blank line
        // still shows.
        return !string.IsNullOrEmpty(t) ? t : " ";
    }

    /// <summary>
    /// Builds a fixed three-item sample order with the next order number, so the preview looks like
    /// a real receipt before any order exists.
    /// </summary>
    private ReceiptData SampleOrder()
    {
        string no = Store.PreviewNextOrderNumber();
        var lines = new List<OrderLine>
        {
            new() { ItemName = "Blouse", ServiceName = "Dry Clean", Measure = 1,    Unit = "pcs", UnitPrice = 12m, Colour = "Blue",  Brand = "Zara" },
            new() { ItemName = "Trousers", ServiceName = "Dry Clean", Measure = 2,  Unit = "pcs", UnitPrice = 11m, Colour = "Black" },
            new() { ItemName = "Wash & Fold", ServiceName = "Laundry", Measure = 4.5m, Unit = "kg", UnitPrice = 6m },
        };
        // The total comes from the lines' own Total values, and the payments, deposit and balance
        // below are all derived from it.
        decimal total = lines.Sum(l => l.Total);
        var pays = new List<OrderPayment>
        {
            new() { MethodName = "Cash", Method = PaymentMethod.Cash, Amount = 30m, Tendered = 50m, Change = 20m, PaidAt = DateTime.Now },
        };
        // The sample is paid 30 in cash, with 50 tendered and 20 change, leaving total − 30 owed.
        // It is ready in three days at 18:00, and it is served by the signed-in user or the
        // localized word "Staff".
        return new ReceiptData(no, "Walk-In Customer", "012-345 6789",
            DateTime.Now, DateTime.Today.AddDays(3).AddHours(18),
            lines, total, 0m, total, 30m, total - 30m, pays, Auth.Current?.Name ?? Lang.T("Staff"));
    }

    // The preview must look like the receipt: the same big bold lines,
    // the same marked separators, the same barcode.
    private static string LineClass(ReceiptLine line)
    {
        // The CSS class is built up from the line's alignment, weight, inverse and size. For
        // example, a centered, bold, Big line gets "rp-line c b big", and a plain left-aligned
        // line gets just "rp-line".
        string cls = "rp-line";
        if (line.Align == ReceiptAlign.Center) cls += " c";
        if (line.Align == ReceiptAlign.Right) cls += " r";
        if (line.Bold) cls += " b";
        if (line.Inverse) cls += " inv";
        cls += line.Size switch
        {
            ReceiptSize.Tall or ReceiptSize.Large => " tall",
            ReceiptSize.Wide => " wide",
            ReceiptSize.Big or ReceiptSize.Huge => " big",
            _ => "",
        };
        return cls;
    }

    /// <summary>
    /// Every sequence number here is a fixed constant, and each branch uses its own numbers, so
    /// Blazor's diff can match elements between renders. The settings panel and the helpers use
    /// their own numbering inside a fragment or region.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "storebranch-screen");

        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "storebranch-header");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "storebranch-header-left");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "h1");
        builder.AddContent(8, Lang.T("Receipts & Printing"));
        builder.CloseElement();
        builder.OpenElement(9, "p");
        builder.AddContent(10, Lang.T("Receipt printer, cash drawer and what is printed on the receipt."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        // The statusKind suffix colours the status box ("ok", "error" or nothing).
        builder.AddAttribute(12, "class", "storebranch-status " + statusKind);
        builder.AddMarkupContent(13, "<span class=\"storebranch-status-dot\"></span>");
        builder.OpenElement(14, "div");
        builder.OpenElement(15, "strong");
        // IsDirty is recomputed on every render, so the header flips to "Unsaved changes" as soon
        // as any edit changes the form's JSON.
        builder.AddContent(16, IsDirty ? Lang.T("Unsaved changes") : Lang.T("Configuration"));
        builder.CloseElement();
        builder.OpenElement(17, "small");
        builder.AddContent(18, statusText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The settings and the preview sit side by side, so changing a
        // toggle changes the picture on the right.
        builder.OpenElement(19, "main");
        builder.AddAttribute(20, "class", "storebranch-layout rp-layout");

        builder.OpenElement(21, "section");
        builder.AddAttribute(22, "class", "storebranch-panel rp-panel");
        builder.OpenComponent<TouchScroller>(23);
        // The settings panel is passed to TouchScroller as its ChildContent fragment, so
        // BuildSettingsPanel renders inside the scroller.
        builder.AddAttribute(24, "ChildContent", (RenderFragment)BuildSettingsPanel);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(25, "section");
        builder.AddAttribute(26, "class", "storebranch-panel rp-preview-panel");
        AddPanelTitle(builder, 27, "storebranch-panel-title", "👁\uFE0F", Lang.T("Live Preview"), Lang.T("Sample order — your real receipt looks like this."));

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "set-chips rp-copy-chips");
        // Each chip's click only flips previewShop. The next render then picks the other copy
        // through PreviewLines, and PreviewPicture sees a new key.
        AddChip(builder, 30, !previewShop, Lang.T("Customer copy"), () => previewShop = false);
        AddChip(builder, 31, previewShop, Lang.T("Shop copy"), () => previewShop = true);
        builder.CloseElement();

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "rp-paper-wrap");
        // The drawn image is shown only when graphic printing is on and a non-empty picture came
        // back. Otherwise the preview falls back to the text lines below.
        if (R.GraphicPrint && PreviewPicture is { Length: > 0 } picture)
        {
            // This is the picture that is printed.
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "rp-paper rp-paper-drawn");
            builder.OpenElement(36, "img");
            builder.AddAttribute(37, "src", picture);
            builder.AddAttribute(38, "alt");
            builder.CloseElement();
            if (R.CutPaper)
                builder.AddMarkupContent(39, CutMarkup);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "rp-paper");
            // The paper is sized in ch units, two wider than the letter count. For example, 48
            // letters per line gives a 50ch paper.
            builder.AddAttribute(42, "style", $"width:{R.CharsPerLine + 2}ch");
            foreach (var line in PreviewLines)
            {
                switch (line.Kind)
                {
                    case ReceiptLineKind.Separator:
                        builder.OpenElement(43, "div");
                        builder.AddAttribute(44, "class", "rp-line");
                        // A separator is drawn as one dash per letter of line width, for example
                        // 32 dashes on 58 mm paper.
                        builder.AddContent(45, new string('-', R.CharsPerLine));
                        builder.CloseElement();
                        break;
                    case ReceiptLineKind.Feed:
                        // A feed line is a non-breaking space, so the empty div still takes up one
                        // line of height.
                        builder.AddMarkupContent(46, "<div class=\"rp-line\">&nbsp;</div>");
                        break;
                    case ReceiptLineKind.Barcode:
                        builder.OpenElement(47, "div");
                        builder.AddAttribute(48, "class", "rp-barcode");
                        builder.AddMarkupContent(49, "<span></span>");
                        builder.OpenElement(50, "small");
                        builder.AddContent(51, line.Text);
                        builder.CloseElement();
                        builder.CloseElement();
                        break;
                    default:
                        builder.OpenElement(52, "div");
                        builder.AddAttribute(53, "class", LineClass(line));
                        builder.AddContent(54, PlainText(line));
                        builder.CloseElement();
                        break;
                }
            }
            if (R.CutPaper)
                builder.AddMarkupContent(55, CutMarkup);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "storebranch-save-bar");
        builder.OpenElement(58, "div");
        builder.OpenElement(59, "strong");
        builder.AddContent(60, Lang.T("Receipts & Printing"));
        builder.CloseElement();
        builder.OpenElement(61, "small");
        builder.AddContent(62, PrinterService.IsSet(form.Receipts)
            ? Lang.T("Printer: {0}", PrinterService.Describe(form.Receipts))
            : Lang.T("No printer chosen yet"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "storebranch-save-actions");
        builder.OpenElement(65, "button");
        builder.AddAttribute(66, "type", "button");
        builder.AddAttribute(67, "class", "storebranch-undo-button");
        // Undo is available only when there is something to undo and no save is in progress. Save
        // itself is disabled only while saving.
        builder.AddAttribute(68, "disabled", !IsDirty || saving);
        builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Undo));
        builder.AddContent(70, "↺ " + Lang.T("Undo"));
        builder.CloseElement();
        builder.OpenElement(71, "button");
        builder.AddAttribute(72, "type", "button");
        builder.AddAttribute(73, "class", "storebranch-save-button");
        builder.AddAttribute(74, "disabled", saving);
        builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddContent(76, saving ? Lang.T("Saving…") : Lang.T("✓ Save Receipts & Printing"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the left panel as a fragment with its own sequence numbers, starting at 0. Which
    /// fields appear depends on the connection type, and on the shop copy and graphic print
    /// toggles.
    /// </summary>
    private void BuildSettingsPanel(RenderTreeBuilder builder)
    {
        AddPanelTitle(builder, 0, "storebranch-panel-title", "🖨\uFE0F", Lang.T("Receipt Printer"), Lang.T("How is the thermal printer connected?"));

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "set-chips");
        AddChip(builder, 3, R.Connection == PrinterConnection.Usb, "🔌 " + Lang.T("USB (installed in Windows)"), () => R.Connection = PrinterConnection.Usb);
        AddChip(builder, 4, R.Connection == PrinterConnection.Network, "📶 " + Lang.T("Network (Wi-Fi / LAN)"), () => R.Connection = PrinterConnection.Network);
        builder.CloseElement();

        if (R.Connection == PrinterConnection.Usb)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "rp-printers");
            // The "no printers" hint appears only when the installed list is empty.
            if (printers.Count == 0)
            {
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "rp-empty");
                builder.AddContent(9, Lang.T("No printers found in Windows. Install the printer driver, then tap Refresh."));
                builder.CloseElement();
            }
            foreach (var p in printers)
            {
                // Each button's click sets the printer name it was drawn for.
                var current = p;
                AddListButton(builder, 10, R.PrinterName == current, "🖨\uFE0F", current, () => R.PrinterName = current);
            }
            // A saved printer name that is no longer among the installed printers is flagged, so
            // the shop knows to pick another one.
            if (!string.IsNullOrEmpty(R.PrinterName) && !printers.Contains(R.PrinterName))
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "rp-empty error");
                builder.AddContent(13, Lang.T("\"{0}\" is not installed on this PC. Choose another printer.", R.PrinterName));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            // Type the address if it is known; if not, say how to find it
            // instead of leaving the shop at a dead end.
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "storebranch-two-col rp-network");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "storebranch-field");
            builder.OpenElement(18, "label");
            builder.AddContent(19, Lang.T("Printer IP address"));
            builder.CloseElement();
            builder.OpenElement(20, "input");
            builder.AddAttribute(21, "type", "text");
            builder.AddAttribute(22, "maxlength", "40");
            builder.AddAttribute(23, "placeholder", Lang.T("e.g. 192.168.0.100"));
            builder.AddAttribute(24, "value", R.NetworkAddress);
            // The binder writes every keystroke into the settings at once, which is what makes
            // IsDirty and the preview update while typing.
            builder.AddAttribute(25, "oninput", EventCallback.Factory.CreateBinder(this, value => R.NetworkAddress = value, R.NetworkAddress));
            // This marks the value attribute as updated by the oninput handler, so Blazor treats
            // the input like a bound value when it diffs.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(26, "small");
            builder.AddContent(27, Lang.T("Hold the printer's FEED button while switching it on — it prints its IP address."));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "storebranch-field");
            builder.OpenElement(30, "label");
            builder.AddContent(31, Lang.T("Port"));
            builder.CloseElement();
            builder.OpenElement(32, "input");
            builder.AddAttribute(33, "type", "text");
            builder.AddAttribute(34, "inputmode", "numeric");
            builder.AddAttribute(35, "maxlength", "5");
            builder.AddAttribute(36, "value", portText);
            // The raw text is always kept, but it reaches NetworkPort only through ApplyPort's
            // range check.
            builder.AddAttribute(37, "oninput", EventCallback.Factory.CreateBinder(this, value =>
            {
                portText = value;
                ApplyPort();
            }, portText));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(38, "small");
            builder.AddContent(39, Lang.T("Almost always 9100."));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "rp-printers");
            // While searching, only the "Searching…" hint shows. After a search, the "none found"
            // hint appears only when the result list is empty.
            if (searching)
            {
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "rp-empty");
                builder.AddContent(44, "🔍 " + Lang.T("Searching this shop's network… (about 5–10 seconds)"));
                builder.CloseElement();
            }
            else if (networkFound is not null && networkFound.Count == 0)
            {
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "rp-empty");
                builder.AddContent(47, Lang.T("No network printer found. Check it is ON and on the same Wi-Fi/LAN as this device, or type its IP address."));
                builder.CloseElement();
            }
            // Before any search networkFound is null, and an empty list is used so that no buttons
            // are drawn.
            foreach (var found in networkFound ?? new List<string>())
            {
                var ip = found;
                AddListButton(builder, 48, R.NetworkAddress == ip, "📶", Lang.T("Printer at {0}", ip), () => R.NetworkAddress = ip);
            }
            builder.CloseElement();
        }

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "rp-actions");
        if (R.Connection == PrinterConnection.Usb)
            AddActionButton(builder, 51, null, false, RefreshPrinters, "↻ " + Lang.T("Refresh"));
        else
            AddActionButton(builder, 52, null, searching, FindNetworkAsync, "🔍 " + Lang.T("Find Printers"));
        // The test print and the drawer opening are disabled while either one is running, or while
        // PrinterService.IsSet reports that no printer is set.
        AddActionButton(builder, 53, "rp-primary", busy || !PrinterService.IsSet(R), TestPrintAsync, "🧾 " + Lang.T("Print Test"));
        AddActionButton(builder, 54, null, busy || !PrinterService.IsSet(R), TestDrawerAsync, "💰 " + Lang.T("Open Drawer"));
        builder.CloseElement();

        builder.OpenElement(55, "label");
        builder.AddAttribute(56, "class", "set-label");
        builder.AddContent(57, Lang.T("Paper width"));
        builder.CloseElement();
        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "set-chips");
        // The paper chips go through SetPaper, so choosing a width also resets letters per line to
        // match.
        AddChip(builder, 60, R.PaperWidthMm == 80, Lang.T("80 mm (normal)"), () => SetPaper(80));
        AddChip(builder, 61, R.PaperWidthMm == 58, Lang.T("58 mm (small)"), () => SetPaper(58));
        builder.CloseElement();

        builder.OpenElement(62, "label");
        builder.AddAttribute(63, "class", "set-label");
        builder.AddContent(64, Lang.T("Letters per line") + " ");
        builder.OpenElement(65, "small");
        builder.AddContent(66, "— " + Lang.T("use Print Test: the line of numbers should fit on one line"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "set-chips");
        foreach (int c in CharOptions)
        {
            // This chip sets letters per line on its own, so the shop can override SetPaper's
            // choice after a test print.
            AddChip(builder, 69, R.CharsPerLine == c, c, () => R.CharsPerLine = c);
        }
        builder.CloseElement();

        AddPanelTitle(builder, 70, "storebranch-panel-title rp-subtitle", "⚙\uFE0F", Lang.T("When to Print"), Lang.T("Printing happens by itself — no print window."));

        builder.AddContent(71, Toggle(R.PrintAfterPayment, v => R.PrintAfterPayment = v, "Print after payment / Save", "Receipt prints by itself when an order is paid or saved as unpaid."));
        builder.AddContent(72, Toggle(R.PrintOnCollection, v => R.PrintOnCollection = v, "Print at collection", "The COLLECTED receipt when a customer pays and collects. Off = no paper at collection."));
        builder.AddContent(73, Toggle(R.PrintCustomerCopy, v => R.PrintCustomerCopy = v, "Customer copy", "Handed to the customer."));
        builder.AddContent(74, Toggle(R.PrintShopCopy, v => R.PrintShopCopy = v, "Shop copy", "A second receipt to keep with the clothes."));
        // The branch label options appear only when a shop copy is printed, and the label box only
        // when the label is switched on. An empty label shows the branch code as its placeholder.
        if (R.PrintShopCopy)
        {
            builder.AddContent(75, Toggle(R.ShowShopCopyMark, v => R.ShowShopCopyMark = v, "Branch label on the shop copy", "A big black label at the top, so each branch's clothes can be told apart when sent out."));
            if (R.ShowShopCopyMark)
            {
                builder.OpenElement(76, "div");
                builder.AddAttribute(77, "class", "storebranch-field");
                builder.OpenElement(78, "label");
                builder.AddContent(79, Lang.T("Label on the shop copy — leave empty to use the branch code") + " (" + Store.Current.BranchCode + ")");
                builder.CloseElement();
                builder.OpenElement(80, "input");
                builder.AddAttribute(81, "type", "text");
                builder.AddAttribute(82, "maxlength", "14");
                builder.AddAttribute(83, "placeholder", Store.Current.BranchCode);
                builder.AddAttribute(84, "value", R.ShopCopyMark);
                builder.AddAttribute(85, "oninput", EventCallback.Factory.CreateBinder(this, value => R.ShopCopyMark = value, R.ShopCopyMark));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.AddContent(86, Toggle(R.OpenDrawerOnCash, v => R.OpenDrawerOnCash = v, "Open cash drawer for cash", "The drawer must be plugged into the printer (RJ11 cable)."));
        builder.AddContent(87, Toggle(R.CutPaper, v => R.CutPaper = v, "Cut paper automatically", "Switch off if your printer has no cutter."));

        builder.OpenElement(88, "label");
        builder.AddAttribute(89, "class", "set-label");
        builder.AddContent(90, Lang.T("Blank lines before cut"));
        builder.CloseElement();
        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "set-chips");
        foreach (int f in FeedOptions)
        {
            AddChip(builder, 93, R.FeedLinesBeforeCut == f, f, () => R.FeedLinesBeforeCut = f);
        }
        builder.CloseElement();

        AddPanelTitle(builder, 94, "storebranch-panel-title rp-subtitle", "🧾", Lang.T("On the Receipt"), Lang.T("Watch the preview change on the right."));

        builder.AddContent(95, Toggle(R.GraphicPrint, v => R.GraphicPrint = v, "Drawn receipt (recommended)", "Rounded letters, real bold and a big barcode, exactly like the preview. Switch off to use the printer's own letters if the print looks wrong."));
        if (R.GraphicPrint)
        {
            builder.OpenElement(96, "label");
            builder.AddAttribute(97, "class", "set-label");
            builder.AddContent(98, Lang.T("Letters"));
            builder.CloseElement();
            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "set-chips");
            foreach (string f in FontOptions)
            {
                // The font chips compare names case-insensitively, so a stored "arial" still
                // lights up the Arial chip.
                AddChip(builder, 101, string.Equals(R.FontName, f, StringComparison.OrdinalIgnoreCase), f, () => R.FontName = f);
            }
            builder.CloseElement();
        }
        builder.AddContent(102, Toggle(R.BigOrderNumber, v => R.BigOrderNumber = v, "Big order number", "Easy to read across the counter."));
        builder.AddContent(103, Toggle(R.BigReadyDate, v => R.BigReadyDate = v, "Big READY date", "Tall letters for the pickup date."));
        builder.AddContent(104, Toggle(R.ShowBarcode, v => R.ShowBarcode = v, "Barcode", "Scan to find the order at collection."));
        builder.AddContent(105, Toggle(R.ShowCompanyAndSsm, v => R.ShowCompanyAndSsm = v, "Company name + SSM no.", "From Store & Branch."));
        builder.AddContent(106, Toggle(R.ShowAddress, v => R.ShowAddress = v, "Shop address", "From Store & Branch."));
        builder.AddContent(107, Toggle(R.ShowItemDetails, v => R.ShowItemDetails = v, "Item details", "Service, price per kg/piece, colour and brand under each item."));
        builder.AddContent(108, Toggle(R.ShowCashier, v => R.ShowCashier = v, "Served by", "Name of the staff who took the order."));

        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "class", "storebranch-field");
        builder.OpenElement(111, "label");
        builder.AddContent(112, Lang.T("Black label (e.g. REG/PICKUP) — leave empty for none"));
        builder.CloseElement();
        builder.OpenElement(113, "input");
        builder.AddAttribute(114, "type", "text");
        builder.AddAttribute(115, "maxlength", "24");
        builder.AddAttribute(116, "placeholder", Lang.T("REG/PICKUP"));
        builder.AddAttribute(117, "value", R.TagText);
        builder.AddAttribute(118, "oninput", EventCallback.Factory.CreateBinder(this, value => R.TagText = value, R.TagText));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "storebranch-field");
        builder.OpenElement(121, "label");
        builder.AddContent(122, Lang.T("Bottom lines — business hours, notes (one per line)"));
        builder.CloseElement();
        builder.OpenElement(123, "textarea");
        builder.AddAttribute(124, "rows", "4");
        builder.AddAttribute(125, "maxlength", "400");
        builder.AddAttribute(126, "value", R.FooterLines);
        builder.AddAttribute(127, "oninput", EventCallback.Factory.CreateBinder(this, value => R.FooterLines = value, R.FooterLines));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(128, "small");
        builder.AddContent(129, Lang.T("Phone/WhatsApp number and the \"Thank you\" line come from Store & Branch. The storage-fee notice comes from Discounts & Charges."));
        builder.CloseElement();
        builder.CloseElement();
    }

    private static void AddPanelTitle(RenderTreeBuilder builder, int sequence, string cssClass, string icon, string title, string text)
    {
        // The region gives the helper's inner numbers 0–9 their own scope, so several titles can
        // be added at different outer sequence numbers without clashing.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "storebranch-panel-icon");
        builder.AddContent(4, icon);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.OpenElement(6, "h2");
        builder.AddContent(7, title);
        builder.CloseElement();
        builder.OpenElement(8, "p");
        builder.AddContent(9, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one chip button inside its own region. The on flag adds the "on" class, and text is
    /// an object so numbers such as 32 or 4 can be passed as they are.
    /// </summary>
    private void AddChip(RenderTreeBuilder builder, int sequence, bool on, object text, Action click)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", on ? "set-chip on" : "set-chip");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, click));
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one list button, such as a printer or an address. A selected entry shows a check
    /// mark in place of its icon.
    /// </summary>
    private void AddListButton(RenderTreeBuilder builder, int sequence, bool on, string icon, string text, Action click)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", on ? "rp-printer on" : "rp-printer");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, click));
        builder.OpenElement(4, "span");
        builder.AddContent(5, on ? "✓" : icon);
        builder.CloseElement();
        builder.OpenElement(6, "strong");
        builder.AddContent(7, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddActionButton(RenderTreeBuilder builder, int sequence, string? cssClass, bool disabled, Func<Task> click, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        // A null cssClass, as passed for the secondary buttons, leaves the button without a class
        // attribute. A false disabled value is likewise left out by Blazor.
        builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, "disabled", disabled);
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, click));
        builder.AddContent(5, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns a fragment that captures value at render time. A click sets the opposite of that
    /// captured value, and the next render captures the new one. Title and help are localized here,
    /// so callers pass them as plain English text.
    /// </summary>
    private RenderFragment Toggle(bool value, Action<bool> set, string title, string help) => builder =>
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "storebranch-toggle " + (value ? "enabled" : ""));
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => set(!value)));
        builder.AddMarkupContent(4, "<span class=\"storebranch-toggle-switch\"><span></span></span>");
        builder.OpenElement(5, "div");
        builder.OpenElement(6, "strong");
        builder.AddContent(7, Lang.T(title));
        builder.CloseElement();
        builder.OpenElement(8, "small");
        builder.AddContent(9, Lang.T(help));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };
}
