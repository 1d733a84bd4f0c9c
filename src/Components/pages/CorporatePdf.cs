/*
 * Blazor page that looks up a corporate document by its route number, renders it in a document
 * view, and after the first render captures the screen as a PDF. Depending on a query flag, it
 * then opens the file or starts a WhatsApp chat with a prepared message. The outcome goes into the
 * PDF service's LastResult before every exit, and the page always navigates back to the corporate
 * page. The started flag lets this sequence run only once.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviNor.Desktop.Components.Layout;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.pages;

// PDF capture page: renders the document, saves the screen as a PDF, then either opens it
// or hands it to WhatsApp, and goes back to the corporate documents page.
[Layout(typeof(BlankLayout))]
[Route("/corporate/pdf/{Number}")]
public class CorporatePdf : ComponentBase
{
    [Parameter] public string Number { get; set; } = "";
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private WhatsAppService WhatsApp { get; set; } = default!;
    [Inject] private PdfService Pdf { get; set; } = default!;
    [Inject] private StoreSettingsService Store { get; set; } = default!;
    [Inject] private CorporateService Billing { get; set; } = default!;

    private CorporateDocument? doc;
    private bool started;

    protected override void OnParametersSet()
    {
        // The route value is unescaped before lookup. A null result makes the render show "not
        // found", and after the render the page goes straight back.
        doc = Billing.Find(Uri.UnescapeDataString(Number));
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (doc != null)
        {
            builder.AddMarkupContent(0, "<div class=\"pdf-busy\">📄 Creating PDF…</div>\n    ");
            builder.OpenComponent<CorporateDocView>(1);
            builder.AddComponentParameter(2, "Doc", doc);
            builder.AddComponentParameter(3, "Store", Store.Current);
            builder.AddComponentParameter(4, "Settings", Billing.Settings);
            builder.AddComponentParameter(5, "ElementId", "cdoc-pdf");
            builder.CloseComponent();
            return;
        }
        builder.AddMarkupContent(6, "<div class=\"pdf-busy\">Document not found.</div>");
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // OnAfterRenderAsync fires after every render. The flag is set before the first await so
        // that renders during the delay cannot start a second capture.
        if (started) return;
        started = true;
        if (doc == null) { Back(); return; }

        // Give the page time to render and the logo to decode before capturing.
        await Task.Delay(500);
        var path = PdfService.PathFor(doc);
        var err = await Pdf.SaveScreenAsPdfAsync(path);

        // Send mode is chosen by finding "then=whatsapp" anywhere in the current URL, ignoring
        // case.
        var send = Nav.Uri.Contains("then=whatsapp", StringComparison.OrdinalIgnoreCase);
        // On a capture error, only the error text is recorded. The file is not opened or sent.
        if (err != null) { Pdf.LastResult = new PdfResult(false, doc.Number, path, err); Back(); return; }
        if (!send)
        {
            PdfService.Open(path);
            Pdf.LastResult = new PdfResult(true, doc.Number, path, "PDF saved ✓ " + Path.GetFileName(path));
            Back(); return;
        }

        // If the copy fails, the folder window is shown later so the user can drag the file
        // instead.
        var copied = PdfService.CopyToClipboard(path);
        var phone = WhatsApp.NormalizePhone(doc.Phone);
        string message;
        // An empty normalised phone still leaves a saved PDF, but the result is recorded as
        // failed.
        if (phone.Length == 0)
        {
            PdfService.ShowInFolder(path);
            message = "PDF saved ✓ but " + doc.AccountName + " has no phone number. Add it in Settings → Corporate. The PDF folder is open.";
            Pdf.LastResult = new PdfResult(false, doc.Number, path, message);
            Back(); return;
        }

        var chat = WhatsApp.OpenChat(phone, MessageText(doc));
        // If the chat failed to open, the service's own message is shown. Otherwise the
        // instructions depend on whether the clipboard copy worked.
        message = chat.Ok
            ? (copied
                ? "PDF ready ✓ WhatsApp is open — click in the message box, press Ctrl + V (or right-click → Paste) to attach the PDF, then Send."
                : "PDF ready ✓ WhatsApp is open — drag the PDF from the folder window into the chat, then Send.")
            : chat.Message;
        if (!copied) PdfService.ShowInFolder(path);
        Pdf.LastResult = new PdfResult(chat.Ok, doc.Number, path, message);
        Back();
    }

    private string MessageText(CorporateDocument d)
    {
        var storeName = Store.Current.DisplayName;
        // Example: a blank contact with account "Acme" greets "Dear Acme". A total of 1234.5
        // formats as "1,234.50" under the invariant culture.
        var greeting = string.IsNullOrWhiteSpace(d.ContactPerson) ? d.AccountName : d.ContactPerson;
        var inv = CultureInfo.InvariantCulture;
        if (!d.IsInvoice)
        {
            return $"Dear {greeting},\n\nPlease find attached our ESTIMATE {d.Number} for {Money.Symbol} {d.Total.ToString("#,##0.00", inv)}. "
                   + "Kindly reply to confirm so we can proceed.\n\nThank you.\n" + storeName;
        }
        var head = $"Dear {greeting},\n\nPlease find attached our INVOICE {d.Number} for {Money.Symbol} {d.Total.ToString("#,##0.00", inv)}";
        // The due clause is added only when a due date is set.
        var due = d.InvoiceDueDate is DateTime dueDate
            ? ", due on " + dueDate.ToString(Dates.F("dd/MM/yyyy"), inv)
            : "";
        return head + due + ".\n\nThank you for your business.\n" + storeName;
    }

    private void Back()
    {
        // Falls back to the raw route Number when no document was found. The third argument
        // replaces the history entry, so Back does not return to this page.
        Nav.NavigateTo("/corporate?doc=" + Uri.EscapeDataString(doc?.Number ?? Number) + "&pdf=1", false, true);
    }
}
