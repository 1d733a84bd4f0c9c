/*
 * Renders a pending report document as a plain white page, saves what is on screen as a PDF, then
 * returns to the page it came from. OnInitialized takes the document and return path from
 * ReportExport.PendingPdf, and BuildRenderTree lays the document out under the embedded styles.
 * After the first render, OnAfterRenderAsync waits briefly, asks PdfService to save the screen,
 * clears the pending export, and leaves a result message in ReportExport.LastMessage. It then
 * navigates back. The started flag makes sure this sequence runs once per page instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviNor.Desktop.Components.Layout;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.pages;

// Invisible page that renders the exact same ReportDoc, captures it to PDF
// and returns to Reports — no separate PDF layout to drift out of sync.
[Microsoft.AspNetCore.Components.Layout(typeof(BlankLayout))]
[Route("/reports/pdf")]
public class ReportPdf : ComponentBase
{
[Inject] private NavigationManager Nav { get; set; } = default!;
/// <summary>
/// Supplies the shop display name printed above the report title.
/// </summary>
[Inject] private StoreSettingsService Store { get; set; } = default!;
[Inject] private PdfService Pdf { get; set; } = default!;

/// <summary>
/// Stays null unless a pending export was found; a null document means nothing is laid out and the
/// page navigates straight back.
/// </summary>
private ReportDoc? doc;
/// <summary>
/// Return path used when no pending export supplies one.
/// </summary>
private string back = "/reports";
/// <summary>
/// Set before the first await so renders that happen during the delay or the save do not start a
/// second capture.
/// </summary>
private bool started;

/// <summary>
/// Emitted as raw markup at the top of every render, including when there is no document. The html,
/// body and #app rules force a white background for the capture. The tr classes match the names
/// returned by RowClass.
/// </summary>
private const string PdfStyles = """
    <style>
        html, body, #app { background: #fff !important; }
        .rpdf { max-width: 1100px; margin: 0 auto; padding: 18px 10px; color: #111; background: #fff; font: 12px "Segoe UI", Arial, sans-serif; }
        .rpdf h1 { margin: 0; font-size: 20px; }
        .rpdf .shop { font-size: 13px; color: #444; }
        .rpdf .period { margin: 2px 0 12px; color: #555; }
        .rpdf .tiles { display: flex; flex-wrap: wrap; gap: 8px; margin-bottom: 12px; }
        .rpdf .tile { flex: 1 1 140px; padding: 6px 10px; border: 1px solid #ccc; border-radius: 6px; }
        .rpdf .tile small { display: block; color: #666; }
        .rpdf .tile strong { font-size: 15px; }
        .rpdf .tile span { display: block; color: #666; font-size: 11px; }
        .rpdf h3 { margin: 14px 0 4px; font-size: 13px; }
        .rpdf table { width: 100%; border-collapse: collapse; page-break-inside: auto; }
        .rpdf tr { page-break-inside: avoid; }
        .rpdf th { padding: 4px 6px; background: #e8eef5; border-bottom: 1px solid #aaa; text-align: left; font-size: 11px; }
        .rpdf td { padding: 4px 6px; border-bottom: 1px solid #ddd; }
        .rpdf .r { text-align: right; white-space: nowrap; }
        .rpdf tr.total td { font-weight: 700; background: #f3f6fa; }
        .rpdf tr.muted td { color: #666; }
        .rpdf tr.struck td { color: #999; text-decoration: line-through; }
        .rpdf tr.highlight td { font-weight: 700; background: #fff6d6; }
        .rpdf tr.warning td { color: #b42318; }
        .rpdf .note { margin-top: 12px; color: #555; }
        .rpdf .foot { margin-top: 16px; color: #888; font-size: 10px; }
    </style>
    """;

protected override void OnInitialized()
{
    // The pattern copies the nullable pending value into p, and the fields are overwritten only
    // when it holds a value.
    if (ReportExport.PendingPdf is var p && p.HasValue)
    {
        doc = p.Value.Doc;
        back = p.Value.Back;
    }
}

/// <summary>
/// Runs after every render, but only the first call gets past the started check, whether or not
/// firstRender is true.
/// </summary>
protected override async Task OnAfterRenderAsync(bool firstRender)
{
    if (started) return;
    started = true;
    // With replace: true the navigation replaces the current history entry instead of adding a new
    // one.
    if (doc is null) { Nav.NavigateTo(back, replace: true); return; }

    await Task.Delay(300); // let tiles/layout settle

    var path = ReportExport.PathFor(doc, "pdf");
    // Wide reports (>5 cols) get a shrink-to-fit landscape PDF so nothing is
    // cut off.
    bool wide = doc.Sections.Any(s => s.Columns.Count > 5);
    // A null result is treated as success; any other string is treated as an error text.
    string? err = await Pdf.SaveScreenAsPdfAsync(path, 0.4, wide);
    // Cleared whatever the outcome, so a later visit to this route finds no document and redirects
    // at once.
    ReportExport.PendingPdf = null;
    if (err is null)
    {
        // The file is opened only on success, and the message shows just the file name, not the
        // full path.
        PdfService.Open(path);
        ReportExport.LastMessage = Lang.T("PDF saved ✓ {0}", Path.GetFileName(path));
    }
    else
    {
        // The returned error string is used as the Lang.T key and gets a warning sign in front.
        ReportExport.LastMessage = "⚠ " + Lang.T(err);
    }
    Nav.NavigateTo(back, replace: true);
}

/// <summary>
/// Maps each row style to a class defined in PdfStyles; any other style gives an empty class, so
/// the row has no extra styling.
/// </summary>
private static string RowClass(ReportRow row) => row.Style switch
{
    RowStyle.Total => "total",
    RowStyle.Muted => "muted",
    RowStyle.Struck => "struck",
    RowStyle.Highlight => "highlight",
    RowStyle.Warning => "warning",
    _ => "",
};

/// <summary>
/// Sequence numbers are fixed literals and repeat on each loop iteration. The busy notice sits
/// outside the .rpdf block, so none of the .rpdf rules apply to it.
/// </summary>
protected override void BuildRenderTree(RenderTreeBuilder builder)
{
    builder.AddMarkupContent(0, PdfStyles);
    if (doc is null) return;

    builder.OpenElement(1, "div");
    builder.AddAttribute(2, "class", "pdf-busy");
    builder.AddMarkupContent(3, "📄 ");
    builder.AddContent(4, Lang.T("Creating PDF…"));
    builder.CloseElement();
    builder.AddMarkupContent(5, "\n    ");

    builder.OpenElement(6, "div");
    builder.AddAttribute(7, "class", "rpdf");

    builder.OpenElement(8, "div");
    builder.AddAttribute(9, "class", "shop");
    builder.AddContent(10, Store.Current.DisplayName);
    builder.CloseElement();
    builder.AddMarkupContent(11, "\n        ");

    builder.OpenElement(12, "h1");
    builder.AddContent(13, doc.Title);
    builder.CloseElement();
    builder.AddMarkupContent(14, "\n        ");

    builder.OpenElement(15, "div");
    builder.AddAttribute(16, "class", "period");
    builder.AddContent(17, doc.Period);
    builder.CloseElement();

    // The tiles container is emitted only when at least one tile exists.
    if (doc.Tiles.Count > 0)
    {
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "tiles");
        foreach (var tile in doc.Tiles)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "tile");
            builder.OpenElement(22, "small");
            builder.AddContent(23, tile.Label);
            builder.CloseElement();
            builder.OpenElement(24, "strong");
            builder.AddContent(25, tile.Value);
            builder.CloseElement();
            builder.OpenElement(26, "span");
            builder.AddContent(27, tile.Sub);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    foreach (var section in doc.Sections)
    {
        // A section with an empty title gets no heading.
        if (section.Title.Length > 0)
        {
            builder.OpenElement(28, "h3");
            builder.AddContent(29, section.Title);
            builder.CloseElement();
        }
        // A section with no rows shows its Empty text instead of a table and skips the rest of the
        // loop body.
        if (section.Rows.Count == 0)
        {
            builder.OpenElement(30, "p");
            builder.AddContent(31, section.Empty);
            builder.CloseElement();
            continue;
        }

        builder.OpenElement(32, "table");
        // The header row is added only if at least one column has a title; otherwise the table has
        // only a body.
        if (section.Columns.Any(c => c.Title.Length > 0))
        {
            builder.OpenElement(33, "thead");
            builder.OpenElement(34, "tr");
            foreach (var col in section.Columns)
            {
                builder.OpenElement(35, "th");
                builder.AddAttribute(36, "class", col.Right ? "r" : "");
                builder.AddContent(37, col.Title);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(38, "tbody");
        foreach (var row in section.Rows)
        {
            builder.OpenElement(39, "tr");
            builder.AddAttribute(40, "class", RowClass(row));
            // Iterates the row's own cell count, which may differ from the column count. With 4
            // cells and 3 columns, the fourth cell is left-aligned because k = 3 fails the bounds
            // check.
            for (int k = 0; k < row.Cells.Length; k++)
            {
                bool right = k < section.Columns.Count && section.Columns[k].Right;
                builder.OpenElement(41, "td");
                builder.AddAttribute(42, "class", right ? "r" : "");
                builder.AddContent(43, row.Cells[k]);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // Closes tbody, then the table.
        builder.CloseElement();
        builder.CloseElement();
    }

    // A note that is null, empty or only whitespace is left out.
    if (!string.IsNullOrWhiteSpace(doc.Note))
    {
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "note");
        builder.AddContent(46, doc.Note);
        builder.CloseElement();
    }

    builder.OpenElement(47, "div");
    builder.AddAttribute(48, "class", "foot");
    builder.AddMarkupContent(49, "DorviNor • ");
    // The footer timestamp is the time of rendering, formatted with Dates.F("") in Lang.Culture.
    builder.AddContent(50, DateTime.Now.ToString(Dates.F(""), Lang.Culture));
    builder.CloseElement();

    // Closes the .rpdf container opened before the header.
    builder.CloseElement();
}
}
