/*
 * Renders the corporate billing screen by building the render tree by hand. The screen has a row
 * of filter counters, a searchable document list, a preview of the selected document with buttons
 * that depend on its status, and a modal dialog for approving, converting, marking paid or
 * cancelling. Screen state lives in private fields such as filter, search, selected, dialog,
 * dialogText and payMethod, which the render helpers read on every render; the injected
 * CorporateService holds the documents and carries out each state change. A button first calls an
 * Open or Ask method that checks permission through Auth and sets dialog. The dialog's confirm
 * button then calls an async wrapper that goes through RunAsync, which reports the error or
 * success text and may switch the filter. PDFs are made by navigating to a separate route, and the
 * result is read back in OnParametersSet when the URL contains pdf=1.
 */
using System.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.pages;

/// <summary>
/// Corporate Billing — the full paper trail for company accounts:
/// ESTIMATE → INVOICE (same bill number) → PAID. The list on the left, the
/// estimate / invoice exactly as it will be printed on the right, and the
/// actions (Approve / Convert / Mark Paid / WhatsApp PDF) above it.
/// </summary>
[Route("/corporate")]
public class Corporate : ComponentBase, IDisposable
{
    /// <summary>
    /// Key selects the predicate in Matching and doubles as the filter value; Label is translated
    /// through Lang.T when the summary button is drawn.
    /// </summary>
    private sealed record FilterInfo(string Key, string Label);

    /// <summary>
    /// The order here is the order of the summary buttons. Each key must match a case in Matching,
    /// because an unknown key falls into Matching's catch-all branch and shows every document.
    /// </summary>
    private static readonly List<FilterInfo> Filters = new()
    {
        new("estimates", "Estimates"),
        new("approved", "Approved"),
        new("unpaid", "Unpaid Invoices"),
        new("overdue", "Overdue"),
        new("paid", "Paid"),
        new("all", "All"),
    };

    /// <summary>
    /// Starts on estimates; OnParametersSet switches it to "all" when a document is opened from the
    /// query string.
    /// </summary>
    private string filter = "estimates";
    /// <summary>
    /// Bound to the list's search box. Visible trims it, so a value of only spaces shows the whole
    /// filtered list.
    /// </summary>
    private string search = "";
    /// <summary>
    /// Bill number of the selected document, or null when nothing is selected. The Selected
    /// property resolves it through Billing.Find on every read.
    /// </summary>
    private string? selected;

    // Dialog: approve (PO number) / convert / paid / cancel.
    private string? dialog;
    /// <summary>
    /// One text buffer shared by whichever dialog is open: the PO number for approve, the payment
    /// reference for paid, or the reason for cancel. Each Open method sets or clears it before
    /// showing its dialog.
    /// </summary>
    private string dialogText = "";
    /// <summary>
    /// Method chosen in the Mark Paid dialog; while it is empty, that dialog's confirm button stays
    /// disabled.
    /// </summary>
    private string payMethod = "";
    /// <summary>
    /// True only while RunAsync awaits the service call; it is passed as the disabled flag to every
    /// dialog confirm button, so a second click cannot start a second call.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Status line shown above the preview after an action or a PDF run; empty hides it.
    /// </summary>
    private string message = "";
    /// <summary>
    /// Picks the "corp-msg bad" style when the last action returned an error or the PDF result was
    /// not Ok.
    /// </summary>
    private bool messageBad;

    // The real file on disk of the last PDF that was made — so that after
    // "View PDF" (or a WhatsApp fallback) the user can click straight at the
    // invoice.
    private string lastPdfPath = "";

    /// <summary>
    /// Set by the Blazor injector before any lifecycle method runs, which is why null! is enough
    /// here.
    /// </summary>
    [Inject] private PdfService Pdf { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;
    [Inject] private PosSettingsService Pos { get; set; } = null!;
    [Inject] private StoreSettingsService Store { get; set; } = null!;
    [Inject] private CorporateService Billing { get; set; } = null!;

    /// <summary>
    /// Looked up again on every read, so it always reflects the service's current copy of the
    /// document, including changes from other screens.
    /// </summary>
    private CorporateDocument? Selected => Billing.Find(selected);

    // Payment methods for the Mark Paid dialog — reuses the ones already set
    // up under Payment Methods, plus a cheque for corporate accounts just in case.
    private List<string> PayMethods =>
        Pos.Current.Payments.Methods.Where(m => m.Enabled && m.Kind != PaymentMethod.PayLater)
            .Select(m => m.Name)
            .Concat(new[] { "Cheque" })
            .Distinct().ToList();

    /// <summary>
    /// Paired with the unsubscribe in Dispose, so changes raised by the billing service re-render
    /// this page while it is open.
    /// </summary>
    protected override void OnInitialized() => Billing.Changed += OnChanged;

    /// <summary>
    /// Handles two kinds of entry to the page: returning from the PDF route, and opening a specific
    /// document through ?doc=.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Coming back from the PDF preview: show what was really saved, and
        // offer the file only when it exists.
        if (Nav.Uri.Contains("pdf=1") && Pdf.LastResult is { } made)
        {
            // Cleared at once so the same PDF result is not shown again the next time parameters
            // are set.
            Pdf.LastResult = null;
            messageBad = !made.Ok;
            message = made.Message;
            // Left empty when the reported file is missing, which hides the Show file button in
            // PreviewPanel.
            lastPdfPath = File.Exists(made.Path) ? made.Path : "";
        }

        // Opened with ?doc=<bill no.> — open that document straight away.
        var uri = new Uri(Nav.Uri);
        // Null when there is no doc parameter; it is passed to Find unchanged, and the selection
        // changes only if Find returns a document.
        var open = HttpUtility.ParseQueryString(uri.Query)["doc"];
        var doc = Billing.Find(open);
        if (doc != null)
        {
            selected = doc.Number;
            filter = "all"; // make sure it isn't filtered out of the list
        }
    }

    /// <summary>
    /// The Changed event may fire outside the renderer's context, so InvokeAsync moves
    /// StateHasChanged onto the component's dispatcher.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    // ----- list & summary counters ------------------------------------------
    private IEnumerable<CorporateDocument> Matching(string key) => Billing.Data.Documents.Where(d => key switch
    {
        "estimates" => d.Status == CorporateDocStatus.Estimate,
        "approved" => d.Status == CorporateDocStatus.Approved,
        "unpaid" => d.Status == CorporateDocStatus.Invoiced,
        "overdue" => d.IsOverdue,
        "paid" => d.Status == CorporateDocStatus.Paid,
        _ => true,
    });

    /// <summary>
    /// Counts every matching document, cancelled ones included, whereas Amount below leaves
    /// cancelled documents out.
    /// </summary>
    private int Count(string key) => Matching(key).Count();
    /// <summary>
    /// Unpaid and Overdue add up what is still owed (Balance); the other filters add up the full
    /// Total. For example, an invoice with a Total of 1,000 and a Balance of 400 adds 400 to Unpaid
    /// but 1,000 to All.
    /// </summary>
    private decimal Amount(string key) => Matching(key)
        .Where(d => d.Status != CorporateDocStatus.Cancelled)
        .Sum(d => key is "unpaid" or "overdue" ? d.Balance : d.Total);

    private List<CorporateDocument> Visible
    {
        get
        {
            // An empty query after trimming keeps every document the current filter matches.
            var q = search.Trim();
            // Case-insensitive substring match on bill number, company name or PO number, newest
            // first. The result is turned into a list so ListRows can check its count and then
            // loop over it without querying twice.
            return Matching(filter)
                .Where(d => q.Length == 0
                    || d.Number.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || d.AccountName.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || d.PurchaseOrderNo.Contains(q, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.CreatedAt).ToList();
        }
    }

    /// <summary>
    /// Clears the message so the result of an earlier action does not stay under a new filter.
    /// </summary>
    private void SetFilter(string key) { filter = key; message = ""; }

    /// <summary>
    /// Switching documents clears the status line as well, since it described the previous
    /// document.
    /// </summary>
    private void Select(string number)
    {
        selected = number;
        message = "";
        lastPdfPath = ""; // a new document — its own PDF list starts fresh
    }

    /// <summary>
    /// Overdue takes precedence over the stored status, so an overdue invoice shows "Overdue"
    /// instead of its status name.
    /// </summary>
    private static string PillText(CorporateDocument d) =>
        d.IsOverdue ? Lang.T("Overdue") : Lang.T(CorporateDocument.StatusName(d.Status));

    /// <summary>
    /// The CSS class is the lowercased enum name; for example, Invoiced gives "corp-pill invoiced",
    /// and an overdue document gives "corp-pill overdue".
    /// </summary>
    private static string PillClass(CorporateDocument d) =>
        d.IsOverdue ? "overdue" : d.Status.ToString().ToLowerInvariant();

    // ----- dialogs ------------------------------------------------------------
    private async Task<bool> AllowedAsync(string action) =>
        await Auth.EnsureAsync(Permission.CorporateBilling, action);

    /// <summary>
    /// Pre-fills the PO field with the document's current PO number, so an existing reference is
    /// shown rather than wiped.
    /// </summary>
    private async Task OpenApprove()
    {
        if (!await AllowedAsync("Approve a corporate estimate")) return;
        dialogText = Selected?.PurchaseOrderNo ?? "";
        dialog = "approve";
    }

    /// <summary>
    /// The convert dialog has no input, so dialogText is left untouched.
    /// </summary>
    private async Task AskConvert()
    {
        if (!await AllowedAsync("Convert an estimate to an invoice")) return;
        dialog = "convert";
    }

    private async Task OpenPaid()
    {
        if (!await AllowedAsync("Mark a corporate invoice paid")) return;
        // Clears any reference left over from an earlier dialog.
        dialogText = "";
        // Default to a bank-transfer method if there is one — that's the
        // usual way a company pays — otherwise the first one.
        payMethod = PayMethods.FirstOrDefault(m => m.Contains("Transfer", StringComparison.OrdinalIgnoreCase))
            ?? PayMethods.FirstOrDefault() ?? "";
        dialog = "paid";
    }

    private async Task OpenCancel()
    {
        if (!await AllowedAsync("Cancel a corporate estimate / invoice")) return;
        dialogText = "";
        dialog = "cancel";
    }

    /// <summary>
    /// Only hides the dialog; dialogText and payMethod keep their values until the next Open method
    /// resets them.
    /// </summary>
    private void CloseDialog() => dialog = null;

    /// <summary>
    /// Empty when no user is signed in; that value is passed to the service as the acting user.
    /// </summary>
    private string UserName => Auth.Current?.Name ?? "";

    /// <summary>
    /// selected is known to be non-null here, because the dialog holding this button renders only
    /// while Selected resolves to a document.
    /// </summary>
    private Task ApproveAsync() => RunAsync(
        () => Billing.ApproveAsync(selected!, UserName, dialogText),
        Lang.T("Approved ✓ — convert it to an invoice when the job is done."));

    /// <summary>
    /// The success text is built when the handler runs, before RunAsync starts, so it names the
    /// bill number that was selected at the click.
    /// </summary>
    private Task ConvertAsync() => RunAsync(
        () => Billing.ConvertToInvoiceAsync(selected!, UserName),
        Lang.T("Invoice {0} created ✓ — same bill number. Tap 💬 WhatsApp PDF to send it.", selected!),
        showFilter: "unpaid");

    private Task MarkPaidAsync() => RunAsync(
        () => Billing.MarkPaidAsync(selected!, UserName, payMethod, dialogText),
        Lang.T("Marked paid ✓"),
        showFilter: "paid");

    private Task CancelAsync() => RunAsync(
        () => Billing.CancelAsync(selected!, UserName, dialogText),
        Lang.T("Cancelled."),
        showFilter: "all");

    /// <summary>
    /// The service call returns null on success or an error text. busy is set before the await so
    /// the re-render during the call shows the confirm button disabled. The dialog closes on both
    /// success and failure. The filter moves only on success, so the document stays in view under
    /// its new status.
    /// </summary>
    private async Task RunAsync(Func<Task<string?>> action, string okText, string? showFilter = null)
    {
        busy = true;
        var error = await action();
        busy = false;
        dialog = null;
        messageBad = error != null;
        message = error ?? okText;
        if (error == null && showFilter != null) filter = showFilter;
    }

    /// <summary>
    /// Hands PDF creation to the /corporate/pdf/{number} route, with the number escaped for the
    /// URL. A non-empty then value, such as "whatsapp", is added as a query parameter; an empty one
    /// means just view the PDF. OnParametersSet reads the result when the returning URL contains
    /// pdf=1.
    /// </summary>
    private void MakePdf(string then)
    {
        var doc = Selected;
        if (doc == null) return;
        var url = $"/corporate/pdf/{Uri.EscapeDataString(doc.Number)}";
        if (then.Length > 0) url += $"?then={then}";
        Nav.NavigateTo(url);
    }

    /// <summary>
    /// Removes the handler so the service stops calling into this component once it is gone.
    /// </summary>
    public void Dispose() => Billing.Changed -= OnChanged;

    // ----- markup ---------------------------------------------------------------
    private const string Gap = "\n";

    /// <summary>
    /// Each helper opens a region with one outer sequence number, so numbering inside it starts at
    /// 0 again without clashing with the other helpers. The sequence numbers are fixed per call
    /// site, which lets the renderer compare renders by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wv-themed");
        builder.AddAttribute(2, "style", "display:contents");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "storebranch-screen");
        Header(builder, 5);
        builder.AddMarkupContent(6, Gap);
        Summary(builder, 7);
        builder.AddMarkupContent(8, Gap);
        builder.OpenElement(9, "main");
        builder.AddAttribute(10, "class", "corp-layout");
        ListPanel(builder, 11);
        builder.AddMarkupContent(12, Gap);
        PreviewPanel(builder, 13);
        builder.CloseElement(); // main
        builder.CloseElement(); // screen
        // Shown only when a dialog is open and the selected document still resolves; if the
        // document disappears, the dialog disappears with it.
        if (dialog != null && Selected != null) Dialog(builder, 14);
        builder.CloseElement();
    }

    /// <summary>
    /// This overload and the next both use this component as the receiver, so the page re-renders
    /// after a sync handler and after an async one completes.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Action action) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, action);

    private EventCallback<MouseEventArgs> Click(Func<Task> action) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, action);

    /// <summary>
    /// Builds a button inside its own region so callers need only one sequence number. A disabled
    /// value of false makes Blazor leave the attribute out. The icon is added as markup ahead of
    /// the label text.
    /// </summary>
    private static void Button(RenderTreeBuilder builder, int sequence, string? cssClass,
        EventCallback<MouseEventArgs> onClick, string icon, string label, bool disabled = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        if (cssClass != null) builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, "disabled", disabled);
        builder.AddAttribute(4, "onclick", onClick);
        if (icon.Length > 0) builder.AddMarkupContent(5, icon);
        builder.AddContent(6, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void Header(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "storebranch-header");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "storebranch-header-left");
        builder.OpenElement(4, "div");
        builder.OpenElement(5, "h1");
        builder.AddContent(6, Lang.T("Corporate Billing"));
        builder.CloseElement();
        builder.AddMarkupContent(7, Gap);
        builder.OpenElement(8, "p");
        builder.AddContent(9, Lang.T("Estimates → Invoices (same bill no.) → Paid"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(10, Gap);
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "corp-head-actions");
        // Opens the drop-order screen; from there, per the empty-list hint below, an order tagged
        // with a company is saved here as an estimate.
        Button(builder, 13, null, Click(() => Nav.NavigateTo("/drop")), "＋ ", Lang.T("New Corporate Order"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void Summary(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "corp-summary");
        // The same sequence numbers repeat on every pass of the loop. The lambda captures this
        // pass's f, so each button sets its own filter key.
        foreach (var f in Filters)
        {
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "class", filter == f.Key ? "corp-sum on" : "corp-sum");
            builder.AddAttribute(5, "onclick", Click(() => SetFilter(f.Key)));
            builder.OpenElement(6, "span");
            builder.AddContent(7, Lang.T(f.Label));
            builder.CloseElement();
            builder.AddMarkupContent(8, Gap);
            builder.OpenElement(9, "strong");
            builder.AddContent(10, Count(f.Key));
            builder.CloseElement();
            builder.AddMarkupContent(11, Gap);
            builder.OpenElement(12, "small");
            // For example, an amount of 12345.5 is shown as "12,345.50" after the money symbol;
            // the separators follow the current culture.
            builder.AddContent(13, $"{Money.Symbol} {Amount(f.Key).ToString("#,##0.00")}");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void ListPanel(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "storebranch-panel corp-list-panel");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "corp-search");
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "text");
        builder.AddAttribute(6, "placeholder", Lang.T("Search bill no. or company…"));
        builder.AddAttribute(7, "value", BindConverter.FormatValue(search));
        // The binder updates search on every keystroke, so the list filters as the user types.
        // SetUpdatesAttributeName tells the renderer that this handler updates the value
        // attribute.
        builder.AddAttribute(8, "oninput", EventCallback.Factory.CreateBinder(this, value => search = value, search));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(9, Gap);
        builder.OpenComponent<TouchScroller>(10);
        builder.AddComponentParameter(11, "BodyClass", "corp-list");
        // Joining filter and search gives TouchScroller a new value whenever either one changes.
        builder.AddComponentParameter(12, "ResetKey", filter + search);
        builder.AddComponentParameter(13, "ChildContent", (RenderFragment)ListRows);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void ListRows(RenderTreeBuilder rows)
    {
        // Read once per render, because each read of Visible runs the whole filter, search and
        // sort again.
        var visible = Visible;
        if (visible.Count == 0)
        {
            rows.OpenElement(0, "div");
            rows.AddAttribute(1, "class", "rp-empty");
            // Tells apart a store with no corporate documents at all from a filter or search that
            // simply matches nothing.
            rows.AddContent(2, Billing.Data.Documents.Count == 0
                ? Lang.T("No corporate documents yet. On New Drop Order, tap 🏢 next to the customer name and choose a company — the order is saved here as an estimate.")
                : Lang.T("Nothing here."));
            rows.CloseElement();
        }

        // With an empty list this loop adds nothing, so the empty message above is the only
        // content.
        foreach (var doc in visible)
        {
            rows.OpenElement(3, "button");
            rows.AddAttribute(4, "type", "button");
            rows.AddAttribute(5, "class", selected == doc.Number ? "corp-row on" : "corp-row");
            // doc is a fresh variable on each pass, so each row selects its own bill number.
            rows.AddAttribute(6, "onclick", Click(() => Select(doc.Number)));

            rows.OpenElement(7, "div");
            rows.AddAttribute(8, "class", "corp-row-main");
            rows.OpenElement(9, "strong");
            rows.AddContent(10, doc.Number);
            rows.CloseElement();
            rows.AddMarkupContent(11, Gap);
            rows.OpenElement(12, "span");
            rows.AddContent(13, doc.AccountName);
            rows.CloseElement();
            rows.AddMarkupContent(14, Gap);
            rows.OpenElement(15, "small");
            // Dates use Lang.Culture, so month names follow the chosen language, for example "05
            // Mar 2024" in English.
            rows.AddContent(16, doc.CreatedAt.ToString("dd MMM yyyy", Lang.Culture));
            rows.AddMarkupContent(17, " • ");
            rows.AddContent(18, Lang.T("{0} line(s)", doc.Lines.Count));
            rows.CloseElement();
            rows.CloseElement();

            rows.AddMarkupContent(19, Gap);
            rows.OpenElement(20, "div");
            rows.AddAttribute(21, "class", "corp-row-side");
            rows.OpenElement(22, "strong");
            rows.AddContent(23, $"{Money.Symbol} {doc.Total.ToString("#,##0.00")}");
            rows.CloseElement();
            rows.AddMarkupContent(24, Gap);
            rows.OpenElement(25, "span");
            rows.AddAttribute(26, "class", "corp-pill " + PillClass(doc));
            rows.AddContent(27, PillText(doc));
            rows.CloseElement();
            rows.CloseElement();

            rows.CloseElement();
        }
    }

    /// <summary>
    /// Shows a placeholder when nothing is selected; otherwise it shows the action bar, the status
    /// line and the printable document view.
    /// </summary>
    private void PreviewPanel(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "storebranch-panel corp-preview-panel");
        var doc = Selected;
        if (doc == null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "corp-empty");
            builder.AddMarkupContent(4, "<div>📄</div>\n");
            builder.OpenElement(5, "strong");
            builder.AddContent(6, Lang.T("Tap a document on the left"));
            builder.CloseElement();
            builder.AddMarkupContent(7, Gap);
            builder.OpenElement(8, "span");
            builder.AddContent(9, Lang.T("to see it, approve it, turn it into an invoice or send the PDF by WhatsApp."));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "corp-actions");
            // The buttons follow the document's status. An estimate offers Approve and Convert, an
            // approved estimate offers only Convert, and an invoice offers Mark Paid. Cancel
            // appears for everything except paid or cancelled documents, and the two PDF buttons
            // always appear.
            if (doc.Status == CorporateDocStatus.Estimate)
                Button(builder, 12, "ok", Click(OpenApprove), "✓ ", Lang.T("Approve"));
            if (doc.Status is CorporateDocStatus.Estimate or CorporateDocStatus.Approved)
                Button(builder, 13, "main", Click(AskConvert), "→ ", Lang.T("Convert to Invoice"));
            if (doc.Status == CorporateDocStatus.Invoiced)
                Button(builder, 14, "ok", Click(OpenPaid), "✓ ", Lang.T("Mark Paid"));
            Button(builder, 15, "whatsapp", Click(() => MakePdf("whatsapp")), "💬 ", Lang.T("WhatsApp PDF"));
            builder.AddMarkupContent(16, Gap);
            Button(builder, 17, null, Click(() => MakePdf("")), "📄 ", Lang.T("View PDF"));
            if (doc.Status is not (CorporateDocStatus.Paid or CorporateDocStatus.Cancelled))
                Button(builder, 18, "danger", Click(OpenCancel), "✕ ", Lang.T("Cancel"));
            builder.CloseElement();

            // The status line sits inside the selected-document branch, so it is hidden while no
            // document is selected.
            if (!string.IsNullOrEmpty(message))
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", messageBad ? "corp-msg bad" : "corp-msg");
                builder.AddContent(21, message);
                // Opens the folder of the last PDF; this appears only after a PDF result whose
                // file was found on disk.
                if (!string.IsNullOrEmpty(lastPdfPath))
                    Button(builder, 22, "corp-msg-link", Click(() => PdfService.ShowInFolder(lastPdfPath)), "📂 ", Lang.T("Show file"));
                builder.CloseElement();
            }

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "corp-paper-wrap");
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "corp-paper-zoom");
            // Renders the estimate or invoice from the document, the store details and the billing
            // settings. Its element id is fixed as "cdoc-print".
            builder.OpenComponent<CorporateDocView>(27);
            builder.AddComponentParameter(28, "Doc", doc);
            builder.AddComponentParameter(29, "Store", Store.Current);
            builder.AddComponentParameter(30, "Settings", Billing.Settings);
            builder.AddComponentParameter(31, "ElementId", "cdoc-print");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Every dialog input binds to the shared dialogText, so only one text field can be live at a
    /// time. maxLength is passed as the attribute string, for example "40".
    /// </summary>
    private void TextField(RenderTreeBuilder builder, int sequence, string label, string maxLength)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "storebranch-field");
        builder.OpenElement(2, "label");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.AddMarkupContent(4, Gap);
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", "text");
        builder.AddAttribute(7, "maxlength", maxLength);
        builder.AddAttribute(8, "value", BindConverter.FormatValue(dialogText));
        builder.AddAttribute(9, "oninput", EventCallback.Factory.CreateBinder(this, value => dialogText = value, dialogText));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Back only closes the dialog; the confirm button runs the given action unless disabled is
    /// true.
    /// </summary>
    private void DialogActions(RenderTreeBuilder builder, int sequence, string cssClass, bool disabled,
        Func<Task> confirm, string icon, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "corp-dialog-actions");
        Button(builder, 2, null, Click(CloseDialog), "", Lang.T("Back"));
        builder.AddMarkupContent(3, Gap);
        Button(builder, 4, cssClass, Click(confirm), icon, label, disabled);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The dialog types use separate sequence ranges (10s, 20s, 30s, 60s), so switching from one
    /// dialog type to another builds new elements instead of matching them to the old ones.
    /// </summary>
    private void Dialog(RenderTreeBuilder builder, int sequence)
    {
        var doc = Selected!;
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dxpos-overlay");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "corp-dialog");
        switch (dialog)
        {
            case "approve":
                builder.OpenElement(10, "h2");
                builder.AddContent(11, Lang.T("Approve estimate {0}", doc.Number));
                builder.CloseElement();
                builder.AddMarkupContent(12, Gap);
                builder.OpenElement(13, "p");
                builder.AddContent(14, Lang.T("The customer agreed to the price. Add their PO / reference number if they gave one."));
                builder.CloseElement();
                builder.AddMarkupContent(15, Gap);
                TextField(builder, 16, Lang.T("Customer PO / reference (optional)"), "40");
                builder.AddMarkupContent(17, Gap);
                DialogActions(builder, 18, "ok", busy, ApproveAsync, "✓ ", Lang.T("Approve"));
                break;

            case "convert":
                builder.OpenElement(20, "h2");
                builder.AddContent(21, Lang.T("Convert to invoice?"));
                builder.CloseElement();
                builder.AddMarkupContent(22, Gap);
                builder.OpenElement(23, "p");
                builder.OpenElement(24, "strong");
                builder.AddContent(25, doc.Number);
                builder.CloseElement();
                builder.AddContent(26, " ");
                builder.AddContent(27, Lang.T("becomes an INVOICE with the same number, dated today, due in {0} day(s). The estimate can't be changed after this.", doc.CreditDays));
                builder.CloseElement();
                builder.AddMarkupContent(28, Gap);
                DialogActions(builder, 29, "main", busy, ConvertAsync, "→ ", Lang.T("Make Invoice"));
                break;

            case "paid":
                builder.OpenElement(30, "h2");
                builder.AddContent(31, Lang.T("Invoice {0} paid", doc.Number));
                builder.CloseElement();
                builder.AddMarkupContent(32, Gap);
                builder.OpenElement(33, "p");
                builder.AddContent(34, Lang.T("{0} received from {1}.",
                    Money.Symbol + " " + doc.Balance.ToString("#,##0.00"), doc.AccountName));
                builder.CloseElement();
                builder.AddMarkupContent(35, Gap);
                builder.OpenElement(36, "label");
                builder.AddAttribute(37, "class", "set-label");
                builder.AddContent(38, Lang.T("Paid by"));
                builder.CloseElement();
                builder.AddMarkupContent(39, Gap);
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "set-chips");
                foreach (var method in PayMethods)
                {
                    builder.OpenElement(42, "button");
                    builder.AddAttribute(43, "type", "button");
                    builder.AddAttribute(44, "class", payMethod == method ? "set-chip on" : "set-chip");
                    // method is captured per chip; a click only sets payMethod, and the re-render
                    // moves the "on" style to that chip.
                    builder.AddAttribute(45, "onclick", Click(() => { payMethod = method; }));
                    builder.AddContent(46, Lang.T(method));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(47, Gap);
                TextField(builder, 48, Lang.T("Reference (cheque / transfer no.)"), "40");
                builder.AddMarkupContent(49, Gap);
                // PayMethods always includes Cheque, so after OpenPaid payMethod is non-empty, and
                // this button is disabled mainly while a call is running.
                DialogActions(builder, 50, "ok", busy || string.IsNullOrEmpty(payMethod), MarkPaidAsync, "✓ ", Lang.T("Mark Paid"));
                break;

            case "cancel":
                builder.OpenElement(60, "h2");
                // The heading says invoice or estimate depending on IsInvoice, because either kind
                // of document can be cancelled.
                builder.AddContent(61, doc.IsInvoice
                    ? Lang.T("Cancel invoice {0}?", doc.Number)
                    : Lang.T("Cancel estimate {0}?", doc.Number));
                builder.CloseElement();
                builder.AddMarkupContent(62, Gap);
                builder.OpenElement(63, "p");
                builder.AddContent(64, Lang.T("It stays in the list marked CANCELLED. The number is not used again."));
                builder.CloseElement();
                builder.AddMarkupContent(65, Gap);
                TextField(builder, 66, Lang.T("Reason"), "80");
                builder.AddMarkupContent(67, Gap);
                // Cancelling needs a reason that is not just spaces, whereas the PO number in the
                // approve dialog is optional.
                DialogActions(builder, 68, "danger", busy || string.IsNullOrWhiteSpace(dialogText), CancelAsync, "✕ ", Lang.T("Cancel It"));
                break;
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
