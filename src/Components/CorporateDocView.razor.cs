/*
 * Renders a corporate invoice or estimate as one printable HTML block, building the render tree by
 * hand from three required parameters: the document itself, the store's details and the corporate
 * settings. BuildRenderTree opens the outer container and adds an optional status stamp. It then
 * calls the section builders in a fixed order: header, title bar, bill-to, line items, totals,
 * payment and notes, then footer. Each builder appends its elements to the still-open container.
 * Sequence numbers are literal constants that rise from one builder to the next, so every call
 * site keeps the same number on every render, as Blazor's diffing expects. All numbers, money and
 * dates are formatted with the invariant culture.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components;

/// <summary>
/// The printable customer document for corporate invoices and estimates. Markup is
/// wrapped in a <c>.cdoc</c> container so its styling can be scoped.
/// </summary>
public class CorporateDocView : ComponentBase
{
    /// <summary>
    /// Shared by every formatting call so output does not follow the machine's culture; for example
    /// 1234.5m always prints as "1,234.50" and never with a comma decimal separator.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Written as the id of the outer container, which gives callers a fixed handle for finding the
    /// printable block.
    /// </summary>
    [Parameter]
    public string ElementId { get; set; } = "cdoc-print";

    /// <summary>
    /// Doc, Store and Settings are dereferenced throughout rendering without null checks, so each
    /// must be supplied before the first render.
    /// </summary>
    [Parameter, EditorRequired]
    public CorporateDocument Doc { get; set; } = null!;

    [Parameter, EditorRequired]
    public StoreSettings Store { get; set; } = null!;

    [Parameter, EditorRequired]
    public CorporateSettings Settings { get; set; } = null!;

    /// <summary>
    /// The corporate logo wins when it is non-empty; otherwise the store logo is used, and a null
    /// store logo becomes "". An empty result makes BuildHeader skip the image entirely.
    /// </summary>
    private string Logo => string.IsNullOrEmpty(Settings.LogoDataUrl) ? Store.LogoDataUrl ?? "" : Settings.LogoDataUrl;

    /// <summary>
    /// Adds up Measure over non-express lines whose unit Units.IsCount accepts, then casts to int,
    /// which drops any fraction; lines measuring 3 and 2.5 give 5, not 5.5.
    /// </summary>
    private int Pieces => (int)Doc.Lines.Where(l => !l.IsExpress && Units.IsCount(l.Unit)).Sum(l => l.Measure);

    /// <summary>
    /// A null date prints as "-"; otherwise the value is formatted with whatever pattern Dates.F
    /// returns for "dd/MM/yyyy".
    /// </summary>
    private static string Date(DateTime? value) => value?.ToString(Dates.F("dd/MM/yyyy"), Inv) ?? "-";

    /// <summary>
    /// Two fixed decimals with thousands grouping: 1234.5m gives "1,234.50", 0m gives "0.00", and
    /// -12m gives "-12.00".
    /// </summary>
    private static string Money2(decimal value) => value.ToString("#,##0.00", Inv);

    /// <summary>
    /// Picks the quantity text by unit. Kilograms keep at least one decimal (2 gives "2.0 kg",
    /// 2.345 rounds to "2.35 kg"). Square feet show up to two decimals (12.5 gives "12.5 sq ft").
    /// Sets and pairs append the label from Units.Short. Any other unit prints the bare number (3
    /// gives "3").
    /// </summary>
    private static string Qty(OrderLine line)
    {
        return line.Unit switch
        {
            "kg" => line.Measure.ToString("0.0#", Inv) + " kg",
            "sqft" => line.Measure.ToString("0.##", Inv) + " sq ft",
            "set" or "pair" => line.Measure.ToString("0.##", Inv) + " " + Units.Short(line.Unit, line.Measure),
            _ => line.Measure.ToString("0.##", Inv)
        };
    }

    /// <summary>
    /// Joins colour, brand and then every note with ", ", so colour "Red", brand blank and notes
    /// ["Stain"] give "Red, Stain". Blank colour or brand and a null or empty notes list are
    /// skipped; individual note entries are not filtered.
    /// </summary>
    private static string Details(OrderLine line)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(line.Colour)) parts.Add(line.Colour);
        if (!string.IsNullOrWhiteSpace(line.Brand)) parts.Add(line.Brand);
        if (line.Notes is { Count: > 0 }) parts.AddRange(line.Notes);
        // When nothing qualifies the result is "", and BuildLines then leaves out the detail div
        // for that line.
        return string.Join(", ", parts);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cdoc");
        builder.AddAttribute(2, "id", ElementId);

        // Only Paid and Cancelled get a stamp; any other status renders none. The two branches use
        // different sequence numbers so the diff never mistakes one stamp for the other.
        if (Doc.Status == CorporateDocStatus.Paid)
        {
            builder.AddMarkupContent(3, "<div class=\"cdoc-stamp paid\">PAID</div>");
        }
        else if (Doc.Status == CorporateDocStatus.Cancelled)
        {
            builder.AddMarkupContent(4, "<div class=\"cdoc-stamp cancelled\">CANCELLED</div>");
        }

        // The order of these calls is the order of the printed sections. Sequence numbers carry on
        // across helpers: the header uses 5 to 40, the spacer 41, and the title bar starts at 42.
        // Renumbering inside one helper must not reuse a number from another helper.
        BuildHeader(builder);
        builder.AddMarkupContent(41, "\n\n    ");
        BuildTitleBar(builder);
        builder.AddMarkupContent(77, "\n\n    ");
        BuildBillTo(builder);
        builder.AddMarkupContent(105, "\n\n    ");
        BuildLines(builder);
        builder.AddMarkupContent(154, "\n\n    ");
        BuildTotals(builder);
        BuildPaymentAndNotes(builder);
        BuildFooter(builder);

        builder.CloseElement();
    }

    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(5, "header");
        builder.AddAttribute(6, "class", "cdoc-head");

        // The logo appears only when Settings.ShowLogo is on and a logo was resolved; the store
        // logo counts as a fallback here as well.
        if (Settings.ShowLogo && !string.IsNullOrEmpty(Logo))
        {
            builder.OpenElement(7, "img");
            builder.AddAttribute(8, "class", "cdoc-logo");
            builder.AddAttribute(9, "src", Logo);
            // The name-only overload adds a boolean attribute, so the image gets an alt attribute
            // with no text.
            builder.AddAttribute(10, "alt");
            builder.CloseElement();
        }

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "cdoc-company");

        builder.OpenElement(13, "h1");
        // Prefers the legal business name and falls back to the display name when the legal name
        // is blank; the display name is also printed again on the branch line below.
        builder.AddContent(14, string.IsNullOrWhiteSpace(Store.LegalBusinessName) ? Store.DisplayName : Store.LegalBusinessName);
        builder.CloseElement();

        // The registration number is wrapped in parentheses and shown only when it is present.
        if (!string.IsNullOrWhiteSpace(Store.RegistrationNumber))
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "cdoc-reg");
            builder.AddContent(17, "(");
            builder.AddContent(18, Store.RegistrationNumber);
            builder.AddContent(19, ")");
            builder.CloseElement();
        }

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "cdoc-branch");
        builder.AddContent(22, Store.DisplayName);
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n            ");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "cdoc-address");
        builder.AddContent(26, Store.Address);
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n            ");

        // The contact div is always emitted, even when it ends up empty. The phone and WhatsApp
        // spans are each optional, and the WhatsApp span carries its own separator text.
        builder.OpenElement(28, "div");
        if (!string.IsNullOrWhiteSpace(Store.Phone))
        {
            builder.OpenElement(29, "span");
            builder.AddContent(30, "Tel: ");
            builder.AddContent(31, Store.Phone);
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(Store.WhatsApp))
        {
            builder.OpenElement(32, "span");
            builder.AddContent(33, " \u00A0|\u00A0 WhatsApp: ");
            builder.AddContent(34, Store.WhatsApp);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(Store.Email))
        {
            builder.OpenElement(35, "div");
            builder.AddContent(36, Store.Email);
            builder.CloseElement();
        }

        // The tax registration line needs both a positive tax rate on this document and a
        // configured registration number, and it takes its prefix from the document's own tax
        // label.
        if (Doc.TaxPercent > 0m && !string.IsNullOrWhiteSpace(Settings.TaxRegistrationNo))
        {
            builder.OpenElement(37, "div");
            builder.AddContent(38, Doc.TaxLabel);
            builder.AddContent(39, " Reg. No: ");
            builder.AddContent(40, Settings.TaxRegistrationNo);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildTitleBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "cdoc-titlebar");

        builder.OpenElement(44, "h2");
        builder.AddContent(45, Doc.Title);
        builder.CloseElement();
        builder.AddMarkupContent(46, "\n        ");

        builder.OpenElement(47, "table");
        builder.AddAttribute(48, "class", "cdoc-meta");

        builder.OpenElement(49, "tr");
        builder.OpenElement(50, "th");
        // The same row switches its label by document type, while the number always comes from
        // Doc.Number.
        builder.AddContent(51, Doc.IsInvoice ? "Invoice No" : "Estimate No");
        builder.CloseElement();
        builder.OpenElement(52, "td");
        builder.OpenElement(53, "strong");
        builder.AddContent(54, Doc.Number);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n            ");

        // Invoices date from InvoicedAt and fall back to CreatedAt when it is null; estimates
        // always use CreatedAt.
        var issued = Doc.IsInvoice ? Doc.InvoicedAt ?? Doc.CreatedAt : Doc.CreatedAt;
        builder.OpenElement(56, "tr");
        builder.AddMarkupContent(57, "<th>Date</th>");
        builder.OpenElement(58, "td");
        builder.AddContent(59, Date(issued));
        builder.CloseElement();
        builder.CloseElement();

        if (Doc.IsInvoice)
        {
            builder.OpenElement(60, "tr");
            builder.AddMarkupContent(61, "<th>Terms</th>");
            builder.OpenElement(62, "td");
            // A credit period of 0 reads "Cash / on delivery", and any other value prints as a day
            // count, so 30 gives "30 days".
            builder.AddContent(63, Doc.CreditDays == 0 ? "Cash / on delivery" : $"{Doc.CreditDays} days");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(64, "\n                ");

            builder.OpenElement(65, "tr");
            builder.AddMarkupContent(66, "<th>Due Date</th>");
            builder.OpenElement(67, "td");
            // The due date is taken as stored on the document rather than derived from the terms
            // here, and a null value prints "-".
            builder.AddContent(68, Date(Doc.InvoiceDueDate));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(69, "tr");
            builder.AddMarkupContent(70, "<th>Valid Until</th>");
            builder.OpenElement(71, "td");
            // Validity is counted from creation: an estimate created on day d with 14 valid days
            // shows day d + 14. A negative setting would move the date earlier.
            builder.AddContent(72, Date(Doc.CreatedAt.AddDays(Settings.EstimateValidDays)));
            builder.CloseElement();
            builder.CloseElement();
        }

        // The customer's PO reference row appears only when a reference was entered.
        if (!string.IsNullOrWhiteSpace(Doc.PurchaseOrderNo))
        {
            builder.OpenElement(73, "tr");
            builder.AddMarkupContent(74, "<th>Your Ref / PO</th>");
            builder.OpenElement(75, "td");
            builder.AddContent(76, Doc.PurchaseOrderNo);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildBillTo(RenderTreeBuilder builder)
    {
        builder.OpenElement(78, "section");
        builder.AddAttribute(79, "class", "cdoc-billto");

        builder.OpenElement(80, "div");
        builder.AddMarkupContent(81, "<small>BILL TO</small>\n            ");
        builder.OpenElement(82, "strong");
        builder.AddContent(83, Doc.AccountName);
        builder.CloseElement();
        // The account registration number is bracketed and optional, just like the store's number
        // in the header.
        if (!string.IsNullOrWhiteSpace(Doc.AccountRegNo))
        {
            builder.OpenElement(84, "span");
            builder.AddContent(85, "(");
            builder.AddContent(86, Doc.AccountRegNo);
            builder.AddContent(87, ")");
            builder.CloseElement();
        }
        builder.OpenElement(88, "span");
        builder.AddAttribute(89, "class", "cdoc-pre");
        builder.AddContent(90, Doc.AccountAddress);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(91, "\n        ");

        builder.OpenElement(92, "div");
        if (!string.IsNullOrWhiteSpace(Doc.ContactPerson))
        {
            builder.OpenElement(93, "span");
            builder.AddMarkupContent(94, "<b>Attn:</b> ");
            builder.AddContent(95, Doc.ContactPerson);
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(Doc.Phone))
        {
            builder.OpenElement(96, "span");
            builder.AddMarkupContent(97, "<b>Tel:</b> ");
            builder.AddContent(98, Doc.Phone);
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(Doc.Email))
        {
            builder.OpenElement(99, "span");
            builder.AddMarkupContent(100, "<b>Email:</b> ");
            builder.AddContent(101, Doc.Email);
            builder.CloseElement();
        }
        // The ready time is always shown, formatted with the pattern Dates.F returns for an empty
        // input; ReadyAt is a non-nullable date, so there is no "-" fallback here.
        builder.OpenElement(102, "span");
        builder.AddMarkupContent(103, "<b>Ready:</b> ");
        builder.AddContent(104, Doc.ReadyAt.ToString(Dates.F(""), Inv));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildLines(RenderTreeBuilder builder)
    {
        builder.OpenElement(106, "table");
        builder.AddAttribute(107, "class", "cdoc-lines");

        builder.OpenElement(108, "thead");
        builder.OpenElement(109, "tr");
        // Column classes n, q and m are shared with the body cells below, so header and body cells
        // in the same column get the same class.
        builder.AddMarkupContent(110, "<th class=\"n\">No</th>\n                ");
        builder.AddMarkupContent(111, "<th>Description</th>\n                ");
        builder.AddMarkupContent(112, "<th class=\"q\">Qty</th>\n                ");
        builder.OpenElement(113, "th");
        builder.AddAttribute(114, "class", "m");
        builder.AddContent(115, "Unit Price (");
        // The currency symbol sits in the column headings, so each cell holds only the number from
        // Money2.
        builder.AddContent(116, Money.Symbol);
        builder.AddContent(117, ")");
        builder.CloseElement();
        builder.AddMarkupContent(118, "\n                ");
        builder.OpenElement(119, "th");
        builder.AddAttribute(120, "class", "m");
        builder.AddContent(121, "Amount (");
        builder.AddContent(122, Money.Symbol);
        builder.AddContent(123, ")");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(124, "\n        ");

        builder.OpenElement(125, "tbody");
        // The row counter starts at 1 and counts every line, express lines included, in list
        // order.
        var row = 0;
        foreach (var line in Doc.Lines)
        {
            row++;
            // Every iteration reuses the same sequence numbers and sets no key, so Blazor matches
            // rows by their position in the list.
            builder.OpenElement(126, "tr");

            builder.OpenElement(127, "td");
            builder.AddAttribute(128, "class", "n");
            builder.AddContent(129, row);
            builder.CloseElement();
            builder.AddMarkupContent(130, "\n                    ");

            builder.OpenElement(131, "td");
            // Express lines print a fixed label instead of item, service and details, but they
            // still get quantity, unit price and amount cells.
            if (line.IsExpress)
            {
                builder.AddMarkupContent(132, "<strong>Express Service</strong>");
            }
            else
            {
                builder.OpenElement(133, "strong");
                builder.AddContent(134, line.ItemName);
                builder.CloseElement();
                builder.AddContent(135, " ");
                builder.OpenElement(136, "span");
                // An em dash separates the item name from the service name within the same cell.
                builder.AddMarkupContent(137, "— ");
                builder.AddContent(138, line.ServiceName);
                builder.CloseElement();

                var details = Details(line);
                if (!string.IsNullOrEmpty(details))
                {
                    builder.OpenElement(139, "div");
                    builder.AddAttribute(140, "class", "cdoc-detail");
                    builder.AddContent(141, details);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.AddMarkupContent(142, "\n                    ");

            builder.OpenElement(143, "td");
            builder.AddAttribute(144, "class", "q");
            builder.AddContent(145, Qty(line));
            builder.CloseElement();
            builder.AddMarkupContent(146, "\n                    ");

            builder.OpenElement(147, "td");
            builder.AddAttribute(148, "class", "m");
            builder.AddContent(149, Money2(line.UnitPrice));
            builder.CloseElement();
            builder.AddMarkupContent(150, "\n                    ");

            builder.OpenElement(151, "td");
            builder.AddAttribute(152, "class", "m");
            // Amounts are taken from each line's stored Total rather than worked out here from
            // price and quantity.
            builder.AddContent(153, Money2(line.Total));
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildTotals(RenderTreeBuilder builder)
    {
        builder.OpenElement(155, "section");
        builder.AddAttribute(156, "class", "cdoc-bottom");

        builder.OpenElement(157, "div");
        builder.AddAttribute(158, "class", "cdoc-words");
        builder.AddMarkupContent(159, "<small>Amount in words</small>\n            ");
        builder.OpenElement(160, "strong");
        // The words line is built from the grand total, so it matches the TOTAL row below and not
        // the subtotal.
        builder.AddContent(161, MoneyWords.Ringgit(Doc.Total));
        builder.CloseElement();
        builder.AddMarkupContent(162, "\n            ");
        builder.OpenElement(163, "div");
        builder.AddAttribute(164, "class", "cdoc-pieces");
        // The piece count leaves out express and non-count lines, but the line count next to it
        // includes every line; two shirts plus an express charge read "2 piece(s) • 2 line(s)".
        builder.AddContent(165, Pieces);
        builder.AddMarkupContent(166, " piece(s) • ");
        builder.AddContent(167, Doc.Lines.Count);
        builder.AddContent(168, " line(s)");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(169, "\n        ");

        builder.OpenElement(170, "table");
        builder.AddAttribute(171, "class", "cdoc-totals");

        builder.OpenElement(172, "tr");
        builder.AddMarkupContent(173, "<th>Subtotal</th>");
        builder.OpenElement(174, "td");
        builder.AddContent(175, Money2(Doc.Subtotal));
        builder.CloseElement();
        builder.CloseElement();

        // The discount row appears only for a positive discount and shows a "- " prefix before the
        // formatted amount.
        if (Doc.Discount > 0m)
        {
            builder.OpenElement(176, "tr");
            builder.AddMarkupContent(177, "<th>Discount</th>");
            builder.OpenElement(178, "td");
            builder.AddContent(179, "- ");
            builder.AddContent(180, Money2(Doc.Discount));
            builder.CloseElement();
            builder.CloseElement();
        }

        // The tax row needs a positive tax amount. Its percentage shows up to two decimals, so
        // 6.00 prints "6%" and 8.5 prints "8.5%".
        if (Doc.Tax > 0m)
        {
            builder.OpenElement(181, "tr");
            builder.OpenElement(182, "th");
            builder.AddContent(183, Doc.TaxLabel);
            builder.AddContent(184, " ");
            builder.AddContent(185, Doc.TaxPercent.ToString("0.##", Inv));
            builder.AddContent(186, "%");
            builder.CloseElement();
            builder.OpenElement(187, "td");
            builder.AddContent(188, Money2(Doc.Tax));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(189, "tr");
        builder.AddAttribute(190, "class", "grand");
        builder.OpenElement(191, "th");
        builder.AddContent(192, "TOTAL (");
        builder.AddContent(193, Money.Symbol);
        builder.AddContent(194, ")");
        builder.CloseElement();
        builder.OpenElement(195, "td");
        builder.AddContent(196, Money2(Doc.Total));
        builder.CloseElement();
        builder.CloseElement();

        // Paid and Balance Due are shown only on invoices, and both values come straight from the
        // document without being recalculated here.
        if (Doc.IsInvoice)
        {
            builder.OpenElement(197, "tr");
            builder.AddMarkupContent(198, "<th>Paid</th>");
            builder.OpenElement(199, "td");
            builder.AddContent(200, Money2(Doc.Paid));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(201, "\n                ");

            builder.OpenElement(202, "tr");
            builder.AddAttribute(203, "class", "balance");
            builder.AddMarkupContent(204, "<th>Balance Due</th>");
            builder.OpenElement(205, "td");
            builder.AddContent(206, Money2(Doc.Balance));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildPaymentAndNotes(RenderTreeBuilder builder)
    {
        // Bank details appear only on invoices that have an account number; the bank name and
        // account name are printed even when they are blank.
        if (Doc.IsInvoice && !string.IsNullOrWhiteSpace(Settings.BankAccountNo))
        {
            builder.OpenElement(207, "section");
            builder.AddAttribute(208, "class", "cdoc-bank");
            builder.AddMarkupContent(209, "<small>PAYMENT DETAILS</small>\n            ");
            builder.OpenElement(210, "div");
            builder.AddMarkupContent(211, "<b>Bank:</b> ");
            builder.AddContent(212, Settings.BankName);
            builder.CloseElement();
            builder.AddMarkupContent(213, "\n            ");
            builder.OpenElement(214, "div");
            builder.AddMarkupContent(215, "<b>Account Name:</b> ");
            builder.AddContent(216, Settings.BankAccountName);
            builder.CloseElement();
            builder.AddMarkupContent(217, "\n            ");
            builder.OpenElement(218, "div");
            builder.AddMarkupContent(219, "<b>Account No:</b> ");
            builder.AddContent(220, Settings.BankAccountNo);
            builder.CloseElement();
            builder.CloseElement();
        }

        // This block depends on status alone, not on document type. The reference part is added
        // only when a reference exists, and the plain space before it is always emitted.
        if (Doc.Status == CorporateDocStatus.Paid)
        {
            builder.OpenElement(221, "section");
            builder.AddAttribute(222, "class", "cdoc-bank");
            builder.AddMarkupContent(223, "<small>PAYMENT RECEIVED</small>\n            ");
            builder.OpenElement(224, "div");
            builder.AddContent(225, Date(Doc.PaidAt));
            builder.AddMarkupContent(226, " • ");
            builder.AddContent(227, Doc.PaymentMethod);
            builder.AddContent(228, " ");
            builder.AddContent(229, string.IsNullOrWhiteSpace(Doc.PaymentReference) ? "" : "• Ref " + Doc.PaymentReference);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Invoices and estimates each use their own notes text, and the section is left out when
        // the chosen text is blank.
        var notes = Doc.IsInvoice ? Settings.InvoiceNotes : Settings.EstimateNotes;
        if (!string.IsNullOrWhiteSpace(notes))
        {
            builder.OpenElement(230, "section");
            builder.AddAttribute(231, "class", "cdoc-notes");
            builder.AddMarkupContent(232, "<small>NOTES</small>\n            ");
            builder.OpenElement(233, "div");
            builder.AddAttribute(234, "class", "cdoc-pre");
            builder.AddContent(235, notes);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    private void BuildFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(236, "footer");
        builder.AddAttribute(237, "class", "cdoc-foot");

        builder.OpenElement(238, "div");
        builder.AddAttribute(239, "class", "cdoc-sign");
        builder.AddMarkupContent(240, "<div class=\"line\"></div>\n            ");
        builder.OpenElement(241, "span");
        builder.AddContent(242, "Prepared by: ");
        // The preparer is the invoicing user on invoices that record one; otherwise it is the
        // document's creator.
        builder.AddContent(243, Doc.IsInvoice && !string.IsNullOrWhiteSpace(Doc.InvoicedBy) ? Doc.InvoicedBy : Doc.CreatedBy);
        builder.CloseElement();
        builder.CloseElement();

        // Estimates get a second signature block for customer acceptance; invoices carry only the
        // preparer's line.
        if (!Doc.IsInvoice)
        {
            builder.AddMarkupContent(244, "<div class=\"cdoc-sign\"><div class=\"line\"></div>\n                <span>Customer acceptance (sign &amp; chop)</span></div>");
        }

        builder.OpenElement(245, "p");
        builder.AddContent(246, "This is a computer-generated ");
        // The title is lowercased with invariant rules so it fits into the sentence.
        builder.AddContent(247, Doc.Title.ToLowerInvariant());
        builder.AddContent(248, ". ");
        // A blank store receipt footer is replaced with a standard thank-you line.
        builder.AddContent(249, string.IsNullOrWhiteSpace(Store.ReceiptFooter) ? "Thank you for your business." : Store.ReceiptFooter);
        builder.CloseElement();

        builder.CloseElement();
    }
}
