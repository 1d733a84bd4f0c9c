/*
 * Renders one report as a routed page: it reads the period, custom dates, customer or corporate
 * party and detail flag from the query string, builds a ReportDoc through ReportBook.BuildAsync
 * and draws it as tiles and section tables. Every filter control updates these fields and calls
 * LoadAsync, which keeps only the newest build by means of a version counter. Change events from
 * the order and cash services trigger a reload until Dispose unsubscribes. Exports go through
 * ReportExport: the PDF by a static hand-off followed by navigation, and Excel by a file written
 * on a worker thread. ReturnUrl writes the current filters back into the same query format that
 * OnInitializedAsync reads.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.pages;

/// <summary>
/// The route segment binds to Code. It is only read in OnInitializedAsync, where ReportBook.Find
/// resolves it. From then on every method works with the code field.
/// </summary>
[Route("/reports/{Code}")]
public class ReportView : ComponentBase, IDisposable
{
    /// <summary>
    /// The invariant culture makes the yyyy-MM-dd parsing of query values and date inputs, and the
    /// formatting written back to them, independent of the machine's culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Key is the value stored in range, written to the URL and matched in SetPeriod. Label is the
    /// text shown on the chip.
    /// </summary>
    private sealed record Choice(string Key, string Label);

    /// <summary>
    /// The array order is the order of the period chips. Each key except "custom" needs a case in
    /// SetPeriod, or it falls through to the default of today. A query range not found here is
    /// ignored.
    /// </summary>
    private static readonly Choice[] Ranges =
    [
        new("today",     "Today"),
        new("yesterday", "Yesterday"),
        new("week",      "This week"),
        new("month",     "This month"),
        new("lastmonth", "Last month"),
        new("year",      "This year"),
        new("lastyear",  "Last year"),
        new("all",       "All time"),
        new("custom",    "Choose dates"),
    ];

    [Inject] private CorporateService Corporate { get; set; } = null!;
    [Inject] private DorviNor.Desktop.Services.PosSettingsService Pos { get; set; } = null!;

    /// <summary>
    /// This is the raw route value. Everything after initialisation reads the code field set by
    /// OpenAsync instead.
    /// </summary>
    [Parameter] public string Code { get; set; } = "";

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;
    [Inject] private StoreSettingsService Store { get; set; } = null!;
    [Inject] private PrinterService Printer { get; set; } = null!;
    [Inject] private OrderService OrderDb { get; set; } = null!;
    [Inject] private DorviNor.Desktop.Services.CashService Cash { get; set; } = null!;
    [Inject] private ReportService ReportDb { get; set; } = null!;

    /// <summary>
    /// Stays null until OpenAsync sets it. LoadAsync, OnDataChanged and PrintAsync return early
    /// while it is null, and Info dereferences it with the null-forgiving operator.
    /// </summary>
    private string? code;
    /// <summary>
    /// Group key of the open report. It selects the header subtitle and the group the back button
    /// returns to.
    /// </summary>
    private string group = "Sales";
    private string range = "today";
    /// <summary>
    /// Day counts offered as inactivity chips. In storage mode OnInitializedAsync may insert the
    /// store's write-off setting, keeping the list sorted.
    /// </summary>
    private int[] InactiveChoices = [30, 60, 90, 180, 365];
    /// <summary>
    /// Idle-day threshold passed to BuildAsync. It is also part of the scroller ResetKey.
    /// </summary>
    private int inactiveDays = 60;
    /// <summary>
    /// Inclusive start at midnight. For example, "today" on the 10th gives fromDay as the 10th at
    /// 00:00.
    /// </summary>
    private DateTime fromDay = DateTime.Today;
    /// <summary>
    /// Exclusive end at midnight after the last included day. For the "today" example it is the
    /// 11th at 00:00, and the custom "to" input shows one day earlier.
    /// </summary>
    private DateTime toDay = DateTime.Today.AddDays(1);
    /// <summary>
    /// The last build accepted by LoadAsync. OpenAsync sets it to null so that the loading text
    /// replaces the previous report.
    /// </summary>
    private ReportDoc? doc;
    /// <summary>
    /// True only while the first build runs with no doc yet. Later reloads leave the old doc
    /// visible until the new one arrives.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Set while an Excel export or a print runs. It disables the action buttons.
    /// </summary>
    private bool busy;
    private string message = "";
    private bool messageBad;
    /// <summary>
    /// Incremented by every LoadAsync call. A build that finishes after a newer one has started is
    /// thrown away.
    /// </summary>
    private int loadVersion;
    // Customer / corporate filter for the Customer Statement report.
    private string partyKind = "all";
    /// <summary>
    /// Null means the whole shop. Otherwise it is passed to BuildAsync, and its Detail copy follows
    /// the detail field.
    /// </summary>
    private ReportParty? party;
    /// <summary>
    /// Kept even while no party is chosen, so that a party chosen later starts with the current
    /// Summary/Detail choice.
    /// </summary>
    private bool detail;
    private string partySearch = "";
    /// <summary>
    /// Customer search results shown as chips, at most 8.
    /// </summary>
    private List<CustomerRecord> partyMatches = [];
    /// <summary>
    /// Debounce counter for PartySearchAsync. Only the call holding the latest value goes on to
    /// query the service.
    /// </summary>
    private int partySearchVersion;

    /// <summary>
    /// The order of steps matters. SetPeriod runs before the custom dates are applied, because
    /// SetPeriod would otherwise overwrite them. The party is fixed before OpenAsync builds. A
    /// saved export message is restored after OpenAsync, because OpenAsync clears message.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        OrderDb.Changed += OnDataChanged;
        Cash.Changed += OnDataChanged;
        DateTime? from = null;
        DateTime? to = null;
        // First pass over the query: period and dates. These values are not unescaped, which suits
        // keys and yyyy-MM-dd strings. Empty entries such as those from "a&&b" are skipped.
        foreach (var p in new Uri(Nav.Uri).Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting at the first '=' only lets a value contain '='. Parts with no '=' are
            // skipped.
            var kv = p.Split('=', 2);
            if (kv.Length != 2) continue;
            if (kv[0] == "range" && Ranges.Any(r => r.Key == kv[1])) range = kv[1];
            // An unparsable date leaves from or to as null, so the custom dates are not applied.
            if (kv[0] == "from" && DateTime.TryParseExact(kv[1], "yyyy-MM-dd", Inv, DateTimeStyles.None, out var f)) from = f;
            if (kv[0] == "to" && DateTime.TryParseExact(kv[1], "yyyy-MM-dd", Inv, DateTimeStyles.None, out var t)) to = t;
        }
        // For "custom", SetPeriod keeps the field initialisers (today to tomorrow). Those stay in
        // effect when from or to is missing or invalid.
        SetPeriod(range);
        // Both dates are required. The "to" value is used as the exclusive end as it stands, which
        // matches what ReturnUrl writes, so the values survive a round trip unchanged.
        if (range == "custom" && from.HasValue && to.HasValue)
        {
            fromDay = from.Value;
            toDay = to.Value;
        }
        // Preset the party from the query string.
        foreach (var p in new Uri(Nav.Uri).Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = p.Split('=', 2); if (kv.Length != 2) continue;
            var val = Uri.UnescapeDataString(kv[1]);
            // The value must parse as a Guid and the customer must exist. Otherwise the parameter
            // is ignored and the view stays on the whole shop.
            if (kv[0] == "customer" && Guid.TryParse(val, out var cid)
                && await OrderDb.GetCustomerAsync(cid) is { } c)
            { partyKind = "customer"; party = new ReportParty("customer", c.Id.ToString(), c.Name + " • " + c.Phone, false); }
            // When both customer and corporate appear, whichever comes later in the query
            // overwrites party.
            if (kv[0] == "corporate" && Corporate.FindAccount(val) is { } a)
            { partyKind = "corporate"; party = new ReportParty("corporate", a.Id, a.Name, false); }
            // Only the exact value "1" turns detail on.
            if (kv[0] == "detail" && val == "1") detail = true;
        }
        // The detail flag can come after the party in the query, so it is copied into the party
        // record only once the loop has finished.
        if (party is not null) party = party with { Detail = detail };
        // The write-off threshold is a store-level setting; default to it.
        if (ReportBook.Find(Code).Mode == "storage")
        {
            // Math.Max makes a zero or negative store setting count as one day.
            inactiveDays = Math.Max(1, Pos.Current.Storage.WriteOffAfterDays);
            // Adds the store value as a chip so that the selected chip shows as on. For example, a
            // setting of 45 gives 30, 45, 60, 90, 180 and 365.
            if (!InactiveChoices.Contains(inactiveDays))
                InactiveChoices = [.. InactiveChoices.Append(inactiveDays).OrderBy(x => x)];
        }
        // Opens whatever report ReportBook.Find returns for the route value, using that report's
        // own Code rather than the raw parameter.
        await OpenAsync(ReportBook.Find(Code).Code);
        // A message left behind by an export is shown once, after OpenAsync has cleared the last one.
        if (ReportExport.LastMessage is { } saved)
        {
            message = saved;
            // A message that starts with the warning sign is shown in the error style.
            messageBad = saved.StartsWith("⚠");
            // Clearing the slot makes the message appear only once, not again on the next report
            // opened.
            ReportExport.LastMessage = null;
        }
    }

    /// <summary>
    /// Removes the handlers added in OnInitializedAsync, so the services stop calling into a
    /// disposed component.
    /// </summary>
    public void Dispose()
    {
        OrderDb.Changed -= OnDataChanged;
        Cash.Changed -= OnDataChanged;
    }
    /// <summary>
    /// The event may be raised off the renderer's context, so InvokeAsync moves the reload onto it.
    /// The task is discarded, so the raiser does not wait for the reload. StateHasChanged is needed
    /// because no UI event drives this render.
    /// </summary>
    private void OnDataChanged() => _ = InvokeAsync(async () =>
    {
        if (code is null) return;
        await LoadAsync();
        StateHasChanged();
    });

    /// <summary>
    /// Looked up on every access. It requires code to be set.
    /// </summary>
    private ReportInfo Info => ReportBook.Find(code!);
    /// <summary>
    /// An unknown group key falls back to the first group.
    /// </summary>
    private ReportGroup CurrentGroup => ReportBook.Groups.FirstOrDefault(g => g.Key == group) ?? ReportBook.Groups[0];
    /// <summary>
    /// Rebuilds the query that OnInitializedAsync parses. For example, the week range with detail
    /// on gives "/reports/{code}?range=week&amp;detail=1". Dates are added only for "custom", and
    /// party values only when a party is chosen.
    /// </summary>
    private string ReturnUrl()
    {
        var parts = new List<string> { "range=" + range };
        // toDay is written as stored, meaning the exclusive end, which is what OnInitializedAsync
        // expects back.
        if (range == "custom") { parts.Add("from=" + fromDay.ToString("yyyy-MM-dd", Inv)); parts.Add("to=" + toDay.ToString("yyyy-MM-dd", Inv)); }
        if (party?.Kind == "customer") parts.Add("customer=" + party.Id);
        // Corporate ids are escaped. Customer ids are Guid strings and are written as they are.
        if (party?.Kind == "corporate") parts.Add("corporate=" + Uri.EscapeDataString(party.Id));
        if (detail) parts.Add("detail=1");
        return "/reports/" + code + "?" + string.Join("&", parts);
    }

    private async Task LoadAsync()
    {
        if (code is null) return;
        // The version is captured before the await. If another LoadAsync starts meanwhile, the
        // check after the await discards this result.
        int version = ++loadVersion;
        loading = doc is null;
        // Every filter the page holds goes into one build, so any filter change only needs to call
        // this method.
        var built = await ReportBook.BuildAsync(ReportDb, code, fromDay, toDay, Lang.T, Lang.Culture, inactiveDays, party);
        if (version != loadVersion) return;
        doc = built;
        loading = false;
        // An error only sets the message. A successful build does not clear an earlier message;
        // OpenAsync and SetRangeAsync do that.
        if (ReportDb.LastError is { } bad) { message = Lang.T("Report problem: {0}", bad); messageBad = true; }
    }

    /// <summary>
    /// Clears the message and the doc before loading, so the header period and the loading state
    /// reflect the newly opened report.
    /// </summary>
    private async Task OpenAsync(string reportCode)
    {
        code = reportCode;
        group = ReportBook.Find(reportCode).Group;
        message = "";
        doc = null;
        await LoadAsync();
    }

    /// <summary>
    /// Returns to the menu with the current group, escaped for the query string.
    /// </summary>
    private void BackToMenu()
        => Nav.NavigateTo("/reports?group=" + Uri.EscapeDataString(group));

    /// <summary>
    /// Always clears the search. It rebuilds only when a party is dropped or "all" is chosen.
    /// Switching from "all" to Customer with no party skips the build, because the view shows a
    /// prompt instead of the report.
    /// </summary>
    private async Task SetKindAsync(string kind)
    {
        partyKind = kind;
        partyMatches = [];
        partySearch = "";
        if (party is not null || kind == "all")
        {
            party = null;
            await LoadAsync();
        }
    }

    /// <summary>
    /// Stores the choice even with no party. A reload runs in every case.
    /// </summary>
    private async Task SetDetailAsync(bool on)
    {
        detail = on;
        if (party is not null) party = party with { Detail = on };
        await LoadAsync();
    }

    /// <summary>
    /// Each keystroke bumps the version and waits 250 ms, and only the newest call continues. Fewer
    /// than two characters after trimming clear the list. Up to 200 matches are requested and the
    /// first 8 shown.
    /// </summary>
    private async Task PartySearchAsync()
    {
        int version = ++partySearchVersion;
        await Task.Delay(250);
        if (version != partySearchVersion) return;
        // No StateHasChanged call is needed here, because this runs inside an input event callback
        // that re-renders when its task completes.
        partyMatches = partySearch.Trim().Length < 2
            ? []
            : (await OrderDb.SearchCustomersAsync(partySearch.Trim(), 200)).Take(8).ToList();
    }

    private async Task ChooseCustomerAsync(CustomerRecord c)
    {
        // The chip label is name • phone, and the current detail choice carries over. Clearing the
        // search hides the match chips.
        party = new ReportParty("customer", c.Id.ToString(), c.Name + " • " + c.Phone, detail);
        partyMatches = [];
        partySearch = "";
        await LoadAsync();
    }

    private async Task ChooseCorporateAsync(DorviNor.Desktop.Models.CorporateAccount a)
    {
        // Corporate accounts are picked from the listed chips, so there is no search to clear.
        party = new ReportParty("corporate", a.Id, a.Name, detail);
        await LoadAsync();
    }

    /// <summary>
    /// The document and the URL to return to are handed over through a static slot, and the PDF
    /// page reads them.
    /// </summary>
    private void OpenPdf()
    {
        if (doc is null) return;
        // The PDF page receives the doc already on screen and the URL with every filter, so it can
        // return to this same view.
        ReportExport.PendingPdf = (doc, ReturnUrl());
        Nav.NavigateTo("/reports/pdf");
    }

    /// <summary>Writes a real .xlsx and opens it in Excel.</summary>
    private async Task ExcelAsync()
    {
        // Sets busy before the first await, so the buttons are disabled during the export.
        // SaveExcel runs on the thread pool and returns null on success or the warning text.
        if (doc is null) return;
        busy = true;
        var path = ReportExport.PathFor(doc, "xlsx");
        var warning = await Task.Run(() => ReportExport.SaveExcel(doc, path, Store.Current.DisplayName));
        busy = false;
        if (warning is null)
        {
            // When Open returns a value, the message also points to the Reports folder.
            var opened = PdfService.Open(path);
            message = Lang.T("Excel saved ✓ {0}", Path.GetFileName(path))
                + (opened is null ? "" : " — " + Lang.T("Documents → DorviNor → Reports"));
            messageBad = false;
        }
        else
        {
            message = warning;
            messageBad = true;
        }
    }

    /// <summary>Start and finish of a named period. Finish is exclusive.</summary>
    private void SetPeriod(string key)
    {
        var today = DateTime.Today;
        switch (key)
        {
            case "yesterday": fromDay = today.AddDays(-1); toDay = today; break;
            case "week":
            {
                // Counts days back to Monday. Sunday (0) gives (0+6)%7 = 6 days back, and
                // Wednesday (3) gives 2.
                var days = ((int)today.DayOfWeek + 6) % 7;     // Monday first
                fromDay = today.AddDays(-days); toDay = today.AddDays(1); break;
            }
            // Current periods end tomorrow at midnight, so today is included.
            case "month":      fromDay = new DateTime(today.Year, today.Month, 1); toDay = today.AddDays(1); break;
            case "lastmonth":
            {
                var first = new DateTime(today.Year, today.Month, 1);
                // AddMonths carries across the year, so in January last month starts on the
                // previous December 1 and ends on January 1.
                fromDay = first.AddMonths(-1); toDay = first; break;
            }
            case "year":      fromDay = new DateTime(today.Year, 1, 1); toDay = today.AddDays(1); break;
            case "lastyear":  fromDay = new DateTime(today.Year - 1, 1, 1); toDay = new DateTime(today.Year, 1, 1); break;
            // Starts at the book's fixed AllTimeStart.
            case "all":       fromDay = ReportBook.AllTimeStart; toDay = today.AddDays(1); break;
            case "custom":    break;                              // keep the dates already picked
            // Covers "today" and any unrecognised key.
            default:          fromDay = today; toDay = today.AddDays(1); break;
        }
    }

    /// <summary>
    /// Clears any message before loading. For "custom" the last dates stay in place and only the
    /// date inputs appear.
    /// </summary>
    private async Task SetRangeAsync(string key)
    {
        range = key;
        message = "";
        SetPeriod(key);
        await LoadAsync();
    }

    private async Task SetInactiveAsync(int days)
    {
        inactiveDays = days;
        await LoadAsync();
    }

    /// <summary>
    /// Empty or invalid input is ignored. When the new start is not before the end, the end moves
    /// to the day after it. For example, a start on the 10th with an end at the 8th gives an end at
    /// the 11th, a one-day range.
    /// </summary>
    private async Task FromChangedAsync(ChangeEventArgs e)
    {
        if (!DateTime.TryParseExact(e.Value?.ToString(), "yyyy-MM-dd", Inv, DateTimeStyles.None, out DateTime d)) return;
        fromDay = d;
        if (toDay <= fromDay) toDay = fromDay.AddDays(1);
        await LoadAsync();
    }

    private async Task ToChangedAsync(ChangeEventArgs e)
    {
        if (!DateTime.TryParseExact(e.Value?.ToString(), "yyyy-MM-dd", Inv, DateTimeStyles.None, out DateTime d)) return;
        // The input shows the last included day, so one day is added to get the exclusive end.
        toDay = d.AddDays(1);                                    // shown inclusive
        // When the end is not after the start, the start moves to the picked day. For example, a
        // start on the 10th with the 5th picked gives the 5th to the 6th.
        if (toDay <= fromDay) fromDay = d;
        await LoadAsync();
    }

    /// <summary>
    /// Combines the style class with " link" for rows that navigate. A Total row with a link gives
    /// "total link", and a plain row with a link gives " link".
    /// </summary>
    private static string RowClass(ReportRow row)
        => row.Style switch
        {
            RowStyle.Total => "total",
            RowStyle.Muted => "muted",
            RowStyle.Struck => "struck",
            RowStyle.Highlight => "highlight",
            RowStyle.Warning => "warning",
            _ => "",
        } + (row.Link is null ? "" : " link");

    /// <summary>
    /// Every row gets a click handler. Rows without a Link do nothing.
    /// </summary>
    private void Follow(ReportRow row)
    {
        if (row.Link is not null) Nav.NavigateTo(row.Link);
    }

    /// <summary>Builds the report untranslated and sends it to the receipt printer.</summary>
    private async Task PrintAsync()
    {
        // Builds a separate doc, not the one on screen, using s => s and the invariant culture in
        // place of Lang.T and Lang.Culture. It does not take part in loadVersion.
        if (code is null) return;
        busy = true; message = "";
        var built = await ReportBook.BuildAsync(ReportDb, code, fromDay, toDay, s => s, CultureInfo.InvariantCulture, inactiveDays, party);
        // The lines are laid out for the printer's characters per line. The user name is empty
        // when nobody is signed in.
        var lines = ReportPrint.Doc(built, Store.Current, Printer.CharsPerLine, Auth.Current?.Name ?? "");
        var err = await Printer.PrintLinesAsync(lines, "DorviNor report " + code, false);
        busy = false;
        // On failure the returned error text is passed through Lang.T before it is shown.
        message = err is null ? Lang.T("Printed ✓") : Lang.T(err);
        messageBad = err is not null;
    }

    /// <summary>
    /// Sequence numbers are fixed constants tied to each source position, and the diff relies on
    /// them staying stable. Loop bodies reuse the same numbers on each pass, which is expected. New
    /// elements need numbers not used elsewhere.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wv-themed");
        // display:contents means the themed wrapper adds no box of its own to the layout.
        builder.AddAttribute(2, "style", "display:contents");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "storebranch-screen");

        // Header: back button, title and the export / print actions.
        builder.OpenElement(5, "header");
        builder.AddAttribute(6, "class", "storebranch-header");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "storebranch-header-left");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "class", "storebranch-back");
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToMenu));
        builder.AddMarkupContent(13, "← ");
        builder.AddContent(14, Lang.T("Report Menu"));
        builder.CloseElement();
        builder.AddMarkupContent(15, " ");
        builder.OpenElement(16, "div");
        builder.OpenElement(17, "h1");
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "rep-code big");
        builder.AddContent(20, Info.Code);
        builder.CloseElement();
        builder.AddContent(21, " ");
        builder.AddContent(22, Lang.T(Info.Title));
        builder.CloseElement();
        builder.AddMarkupContent(23, " ");
        builder.OpenElement(24, "p");
        builder.AddContent(25, CurrentGroup.Number);
        builder.AddContent(26, " ");
        builder.AddContent(27, Lang.T(CurrentGroup.Title));
        builder.AddMarkupContent(28, " • ");
        // The period text is empty until a doc has been built.
        builder.AddContent(29, doc?.Period ?? "");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(30, " ");
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "corp-head-actions");
        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "type", "button");
        // PDF and Excel need a built doc. Print, below, only checks busy and loading because it
        // builds its own doc.
        builder.AddAttribute(35, "disabled", busy || loading || doc is null);
        builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPdf));
        builder.AddMarkupContent(37, "📄 ");
        builder.AddContent(38, Lang.T("PDF"));
        builder.CloseElement();
        builder.AddMarkupContent(39, " ");
        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "type", "button");
        builder.AddAttribute(42, "disabled", busy || loading || doc is null);
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExcelAsync));
        builder.AddMarkupContent(44, "📊 ");
        builder.AddContent(45, Lang.T("Excel"));
        builder.CloseElement();
        builder.AddMarkupContent(46, " ");
        builder.OpenElement(47, "button");
        builder.AddAttribute(48, "type", "button");
        builder.AddAttribute(49, "class", "main");
        // Print stays enabled when doc is null, since PrintAsync builds from the current filters.
        builder.AddAttribute(50, "disabled", busy || loading);
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintAsync));
        builder.AddMarkupContent(52, "🖨 ");
        builder.AddContent(53, Lang.T("Print"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(54, " ");

        builder.OpenElement(55, "section");
        builder.AddAttribute(56, "class", "storebranch-panel rep-view");

        // Period chips, or inactivity chips for the reports that count idle days.
        if (Info.UsesDates)
        {
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "rep-range");
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "set-chips");
            foreach (var choice in Ranges)
            {
                builder.OpenElement(61, "button");
                builder.AddAttribute(62, "type", "button");
                builder.AddAttribute(63, "class", range == choice.Key ? "set-chip on" : "set-chip");
                // The foreach variable is fresh on each pass, so each lambda keeps its own key.
                builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRangeAsync(choice.Key)));
                builder.AddContent(65, Lang.T(choice.Label));
                builder.CloseElement();
            }
            builder.CloseElement();
            if (range == "custom")
            {
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "rep-dates");
                builder.OpenElement(68, "input");
                builder.AddAttribute(69, "type", "date");
                builder.AddAttribute(70, "data-no-osk");
                // The date input gets yyyy-MM-dd, formatted with the invariant culture.
                builder.AddAttribute(71, "value", fromDay.ToString("yyyy-MM-dd", Inv));
                builder.AddAttribute(72, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, FromChangedAsync));
                builder.CloseElement();
                builder.AddMarkupContent(73, " ");
                builder.AddMarkupContent(74, "<span>→</span> ");
                builder.OpenElement(75, "input");
                builder.AddAttribute(76, "type", "date");
                builder.AddAttribute(77, "data-no-osk");
                // Shows the last included day, one day before the exclusive toDay.
                builder.AddAttribute(78, "value", toDay.AddDays(-1).ToString("yyyy-MM-dd", Inv));
                builder.AddAttribute(79, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToChangedAsync));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (Info.Mode is "inactive" or "storage")
        {
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "rep-range");
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "set-chips");
            foreach (var days in InactiveChoices)
            {
                builder.OpenElement(84, "button");
                builder.AddAttribute(85, "type", "button");
                builder.AddAttribute(86, "class", inactiveDays == days ? "set-chip on" : "set-chip");
                // Each chip's lambda captures its own day count.
                builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetInactiveAsync(days)));
                builder.AddContent(88, Lang.T("{0} days", days));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Party picker for the statement report.
        if (Info.Mode == "statement")
        {
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "rep-party");
            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "set-chips");
            builder.OpenElement(93, "button");
            builder.AddAttribute(94, "type", "button");
            builder.AddAttribute(95, "class", partyKind == "all" ? "set-chip on" : "set-chip");
            builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetKindAsync("all")));
            builder.AddMarkupContent(97, "🏪 ");
            builder.AddContent(98, Lang.T("Whole shop"));
            builder.CloseElement();
            builder.AddMarkupContent(99, " ");
            builder.OpenElement(100, "button");
            builder.AddAttribute(101, "type", "button");
            builder.AddAttribute(102, "class", partyKind == "customer" ? "set-chip on" : "set-chip");
            builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetKindAsync("customer")));
            builder.AddMarkupContent(104, "👤 ");
            builder.AddContent(105, Lang.T("Customer"));
            builder.CloseElement();
            builder.AddMarkupContent(106, " ");
            builder.OpenElement(107, "button");
            builder.AddAttribute(108, "type", "button");
            builder.AddAttribute(109, "class", partyKind == "corporate" ? "set-chip on" : "set-chip");
            builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetKindAsync("corporate")));
            builder.AddMarkupContent(111, "🏢 ");
            builder.AddContent(112, Lang.T("Corporate"));
            builder.CloseElement();
            // Summary and Detail apply only to a single party, so they are hidden for the whole
            // shop.
            if (partyKind != "all")
            {
                builder.AddMarkupContent(113, "<span class=\"rep-party-gap\"></span> ");
                builder.OpenElement(114, "button");
                builder.AddAttribute(115, "type", "button");
                builder.AddAttribute(116, "class", !detail ? "set-chip on" : "set-chip");
                builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDetailAsync(false)));
                builder.AddMarkupContent(118, "≡ ");
                builder.AddContent(119, Lang.T("Summary"));
                builder.CloseElement();
                builder.AddMarkupContent(120, " ");
                builder.OpenElement(121, "button");
                builder.AddAttribute(122, "type", "button");
                builder.AddAttribute(123, "class", detail ? "set-chip on" : "set-chip");
                builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDetailAsync(true)));
                builder.AddMarkupContent(125, "☰ ");
                builder.AddContent(126, Lang.T("Detail"));
                builder.CloseElement();
            }
            builder.CloseElement();

            if (partyKind == "customer")
            {
                builder.OpenElement(127, "div");
                builder.AddAttribute(128, "class", "rep-party-row");
                builder.OpenElement(129, "input");
                builder.AddAttribute(130, "type", "text");
                builder.AddAttribute(131, "placeholder", Lang.T("Name or phone…"));
                builder.AddAttribute(132, "value", partySearch);
                // Stores the text first so that the debounced search reads the latest value.
                builder.AddAttribute(133, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
                {
                    partySearch = e.Value?.ToString() ?? "";
                    await PartySearchAsync();
                }));
                // Marks value as changed by the browser, as @bind does, so re-renders stay
                // consistent with what was typed.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                // The check mark appears only when the chosen party is a customer.
                if (party is { Kind: "customer" } chosen)
                {
                    builder.OpenElement(134, "span");
                    builder.AddAttribute(135, "class", "rep-party-chosen");
                    builder.AddMarkupContent(136, "✓ ");
                    builder.AddContent(137, chosen.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
                if (partyMatches.Count > 0)
                {
                    builder.OpenElement(138, "div");
                    builder.AddAttribute(139, "class", "set-chips");
                    foreach (var cust in partyMatches)
                    {
                        builder.OpenElement(140, "button");
                        builder.AddAttribute(141, "type", "button");
                        builder.AddAttribute(142, "class", "set-chip");
                        // Each match chip captures its own record.
                        builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseCustomerAsync(cust)));
                        builder.AddContent(144, cust.Name);
                        builder.AddMarkupContent(145, " • ");
                        builder.AddContent(146, cust.Phone);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }
            else if (partyKind != "all")
            {
                builder.OpenElement(147, "div");
                builder.AddAttribute(148, "class", "set-chips");
                // Shows help text when no accounts are active. The loop below then renders
                // nothing.
                if (Corporate.ActiveAccounts.Count == 0)
                {
                    builder.OpenElement(149, "span");
                    builder.AddAttribute(150, "class", "set-help");
                    builder.AddContent(151, Lang.T("No corporate accounts yet (Settings → Corporate)."));
                    builder.CloseElement();
                }
                foreach (var acc in Corporate.ActiveAccounts)
                {
                    builder.OpenElement(152, "button");
                    builder.AddAttribute(153, "type", "button");
                    // Highlights the chip whose id matches the chosen corporate party.
                    builder.AddAttribute(154, "class", party?.Kind == "corporate" && party.Id == acc.Id ? "set-chip on" : "set-chip");
                    builder.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseCorporateAsync(acc)));
                    builder.AddMarkupContent(156, "🏢 ");
                    builder.AddContent(157, acc.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(message))
        {
            builder.OpenElement(158, "div");
            builder.AddAttribute(159, "class", messageBad ? "corp-msg bad" : "corp-msg");
            builder.AddContent(160, message);
            builder.CloseElement();
        }

        // The report itself: tiles, then one card per section.
        if (Info.Mode == "statement" && partyKind != "all" && party is null)
        {
            builder.OpenElement(161, "div");
            builder.AddAttribute(162, "class", "rp-empty");
            builder.AddContent(163, partyKind == "customer"
                ? Lang.T("Type the customer's name or phone above, then tap the customer.")
                : Lang.T("Tap the corporate account above."));
            builder.CloseElement();
        }
        else if (loading || doc is null)
        {
            builder.OpenElement(164, "div");
            builder.AddAttribute(165, "class", "rp-empty");
            builder.AddContent(166, Lang.T("Loading…"));
            builder.CloseElement();
        }
        else
        {
            // The local copy fixes the doc for this render, so the child-content lambda cannot see
            // a later change to the field.
            var shown = doc;
            if (shown.Tiles.Count > 0)
            {
                builder.OpenElement(167, "div");
                builder.AddAttribute(168, "class", "rep-tiles");
                foreach (var tile in shown.Tiles)
                {
                    builder.OpenElement(169, "div");
                    builder.AddAttribute(170, "class", "corp-sum");
                    builder.OpenElement(171, "span");
                    builder.AddContent(172, tile.Label);
                    builder.CloseElement();
                    builder.AddMarkupContent(173, " ");
                    builder.OpenElement(174, "strong");
                    builder.AddContent(175, tile.Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(176, " ");
                    builder.OpenElement(177, "small");
                    builder.AddContent(178, tile.Sub);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.OpenComponent<TouchScroller>(179);
            builder.AddComponentParameter(180, "BodyClass", "rep-body");
            // The key combines the code, range, idle days and date ticks, so it changes whenever
            // any of these does. The party and detail flag are not part of it.
            builder.AddComponentParameter(181, "ResetKey", code + range + inactiveDays + fromDay.Ticks + toDay.Ticks);
            // The body is a RenderFragment with its own builder, so its sequence numbers continue
            // from the outer ones without clashing.
            builder.AddAttribute(182, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenElement(183, "div");
                body.AddAttribute(184, "class", "rep-grid");
                foreach (var section in shown.Sections)
                {
                    body.OpenElement(185, "div");
                    // A section is drawn wide when it has more than three columns or is the only
                    // section.
                    body.AddAttribute(186, "class", section.Columns.Count > 3 || shown.Sections.Count == 1 ? "rep-card wide" : "rep-card");
                    if (section.Title.Length > 0)
                    {
                        body.OpenElement(187, "h3");
                        body.AddContent(188, section.Title);
                        body.CloseElement();
                    }
                    // A section with no rows shows its Empty text in place of a table.
                    if (section.Rows.Count == 0)
                    {
                        body.OpenElement(189, "div");
                        body.AddAttribute(190, "class", "rp-empty");
                        body.AddContent(191, section.Empty);
                        body.CloseElement();
                    }
                    else
                    {
                        body.OpenElement(192, "table");
                        body.AddAttribute(193, "class", "rep-tbl");
                        // The header row is drawn only when at least one column has a title.
                        if (section.Columns.Any(c => c.Title.Length > 0))
                        {
                            body.OpenElement(194, "thead");
                            body.OpenElement(195, "tr");
                            foreach (var column in section.Columns)
                            {
                                body.OpenElement(196, "th");
                                body.AddAttribute(197, "class", column.Right ? "r" : "");
                                body.AddContent(198, column.Title);
                                body.CloseElement();
                            }
                            body.CloseElement();
                            body.CloseElement();
                        }
                        body.OpenElement(199, "tbody");
                        foreach (var line in section.Rows)
                        {
                            body.OpenElement(200, "tr");
                            body.AddAttribute(201, "class", RowClass(line));
                            body.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Follow(line)));
                            for (int i = 0; i < line.Cells.Length; i++)
                            {
                                // Rows can have more cells than the section has columns. Cells
                                // beyond the last column are left-aligned.
                                bool right = i < section.Columns.Count && section.Columns[i].Right;
                                body.OpenElement(203, "td");
                                body.AddAttribute(204, "class", right ? "r" : "");
                                body.AddContent(205, line.Cells[i]);
                                body.CloseElement();
                            }
                            body.CloseElement();
                        }
                        body.CloseElement();
                        body.CloseElement();
                    }
                    body.CloseElement();
                }
                body.CloseElement();
                if (!string.IsNullOrWhiteSpace(shown.Note))
                {
                    body.OpenElement(206, "p");
                    body.AddAttribute(207, "class", "set-help rep-note");
                    body.AddContent(208, shown.Note);
                    body.CloseElement();
                }
            }));
            builder.CloseComponent();
        }

        // Closes the panel section, the screen div and the themed wrapper, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
