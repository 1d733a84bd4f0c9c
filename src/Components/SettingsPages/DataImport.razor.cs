/*
 * Runs a developer-only settings page that reads a customer list file, lets the user pick which
 * columns hold name, phone and the optional fields, previews how each row would be treated, and
 * then imports it. Choosing a file reads it into a table on a background thread, guesses the
 * columns and loads the phone keys already stored. Every later column or header change calls
 * Rebuild, which recomputes the row list from the table, the column choices and those keys. The
 * import button only opens a confirmation dialog. Confirming makes a backup, imports the current
 * rows, reloads the keys and rebuilds the preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.SettingsPages;

/// <summary>
/// Developer → Data Import. Brings an old system's customer list and old
/// open tickets into DorviNor. Developer-only; anyone else going straight to
/// /settings/import is sent back to plain Settings. The list is checked on
/// screen before anything is saved, and a safety backup is made first.
/// </summary>
[Route("/settings/import")]
public class DataImport : ComponentBase, IDisposable
{
    [Inject] private StoreSettingsService Store { get; set; } = default!;
    [Inject] private BackupService Backup { get; set; } = default!;
    /// <summary>
    /// OrderDb supplies the stored phone keys and the PhoneKey function handed to Build, and it
    /// performs the import itself.
    /// </summary>
    [Inject] private OrderService OrderDb { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;

    /// <summary>
    /// Null until a file is read successfully, and set back to null when reading fails; Rebuild and
    /// most of the source panel depend on it.
    /// </summary>
    private ImportTable? table;
    /// <summary>
    /// Name and Phone are lists, so several columns can combine into one value. Email, Address and
    /// Notes each hold at most one column index, or null. Guess replaces the whole object each time
    /// a new file is read.
    /// </summary>
    private ImportColumns columns = new();
    private List<ImportRow> rows = new();
    /// <summary>
    /// Keys from CustomerPhoneKeysAsync, passed to Build so it can recognise rows whose number is
    /// already stored. They are reloaded after every file read and after every import.
    /// </summary>
    private Dictionary<string, string> existing = new();
    private string filter = "";         // "" all | new | have | merged | skip
    /// <summary>
    /// busy disables the file and import buttons during async work; confirm shows the confirmation
    /// overlay.
    /// </summary>
    private bool busy, confirm;
    /// <summary>
    /// statusKind is appended to the header status CSS class and is empty, "ok" or "error".
    /// </summary>
    private string statusText = "", statusKind = "";
    /// <summary>
    /// Outcome of the last import attempt, shown under the preview; resultBad adds the error class.
    /// </summary>
    private string resultText = ""; private bool resultBad;

    // Optional columns and what they go into.
    private IEnumerable<Extra> Extras
    {
        // Each getter and setter reads or writes the columns field when it is called, so it acts
        // on whichever ImportColumns object Guess last installed. The sequence is produced again
        // each time it is enumerated, which happens on every render.
        get
        {
            yield return new Extra("✉", "Email (optional)", () => columns.Email, v => columns.Email = v);
            yield return new Extra("📍", "Address (optional)", () => columns.Address, v => columns.Address = v);
            yield return new Extra("📝", "Notes (optional)", () => columns.Notes, v => columns.Notes = v);
        }
    }
    /// <summary>
    /// Pairs a label with accessors for one optional column, so the source panel can render all
    /// three fields with one loop.
    /// </summary>
    private sealed record Extra(string Icon, string Title, Func<int?> Get, Action<int?> Set);

    protected override void OnInitialized()
    {
        // Non-developers are redirected with replace: true, so the import URL does not stay in
        // browser history. The auth handler is subscribed only after this check passes.
        if (!Auth.IsDeveloperSession)
        {
            Nav.NavigateTo("/settings", replace: true);
            return;
        }
        Auth.Changed += OnAuthChanged;
        statusText = Lang.T("Choose a file to start.");
    }

    /// <summary>
    /// If the session stops being a developer session while the page is open, the same redirect
    /// runs. InvokeAsync runs the check on the component's dispatcher, whichever thread raised the
    /// event.
    /// </summary>
    private void OnAuthChanged() => InvokeAsync(() => { if (!Auth.IsDeveloperSession) Nav.NavigateTo("/settings", replace: true); });
    /// <summary>
    /// This also runs when OnInitialized returned early; removing a handler that was never added
    /// leaves the event unchanged.
    /// </summary>
    public void Dispose() => Auth.Changed -= OnAuthChanged;

    /// <summary>
    /// Scans every row on each call. It is called several times per render, for the chips, the
    /// dialog and the import button.
    /// </summary>
    private int Count(ImportRowState s) => rows.Count(r => r.State == s);

    /// <summary>
    /// Any filter value other than the four named ones, including the empty string, shows every
    /// row.
    /// </summary>
    private IEnumerable<ImportRow> Shown => filter switch
    {
        "new" => rows.Where(r => r.State == ImportRowState.New),
        "have" => rows.Where(r => r.State == ImportRowState.AlreadyInDorviNor),
        "merged" => rows.Where(r => r.State == ImportRowState.MergedInFile),
        "skip" => rows.Where(r => r.State == ImportRowState.Skipped),
        _ => rows,
    };

    /// <summary>
    /// Any state other than the three named ones maps to "skip", matching the filter keys used by
    /// the chips.
    /// </summary>
    private static string StateClass(ImportRowState s) => s switch
    { ImportRowState.New => "new", ImportRowState.AlreadyInDorviNor => "have", ImportRowState.MergedInFile => "merged", _ => "skip" };

    /// <summary>
    /// A new row appends its Problem text when that text is not empty, so a row can be importable
    /// and still carry a note. Merged and skipped rows show only their Problem text behind the
    /// icon.
    /// </summary>
    private string StateText(ImportRow r) => r.State switch
    {
        ImportRowState.New => r.Problem.Length > 0 ? "➕ " + Lang.T("New") + " · " + r.Problem : "➕ " + Lang.T("New"),
        ImportRowState.AlreadyInDorviNor => "✓ " + Lang.T("Already in DorviNor as {0}", r.ExistingName),
        ImportRowState.MergedInFile => "🔗 " + r.Problem,
        _ => "⚠ " + r.Problem,
    };

    // ---- Step 1: choose a file --------------------------------------------

    private async Task ChooseFileAsync()
    {
        var chosen = await FilePicker.OpenAsync(Lang.T("Choose the customer list from the old system"),
            "Customer list (*.xlsx;*.csv;*.txt;*.pdf)|*.xlsx;*.xlsm;*.csv;*.txt;*.tsv;*.pdf|All files (*.*)|*.*");
        // A null result means the picker was cancelled, and nothing changes.
        if (chosen is null) return;
        // StateHasChanged runs before the first await, so the disabled button and the "Reading…"
        // status appear while the file is being read.
        busy = true; resultText = ""; statusText = Lang.T("Reading…"); statusKind = ""; StateHasChanged();
        try
        {
            // Reading runs on the thread pool, so a large file does not block the UI thread.
            table = await Task.Run(() => CustomerImport.Read(chosen));
            columns = CustomerImport.Guess(table);
            // Both the column guesses and the stored keys must be ready before Rebuild, which uses
            // both.
            existing = await OrderDb.CustomerPhoneKeysAsync();
            Rebuild();
            statusText = Lang.T("{0} read ✓ — check the columns and the list.", table.FileName);
            statusKind = "ok";
        }
        catch (Exception ex)
        {
            // On any failure the table and rows are cleared, so the check panel falls back to
            // "Choose a file first.". The finally block resets busy on both paths.
            ErrorLog.Write("Reading customer list", ex);
            table = null;
            rows.Clear();
            statusText = Lang.T("Could not read the file: {0}", ex.Message);
            statusKind = "error";
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Recomputes the preview rows from the current table, the column choices, the stored keys and
    /// the store's phone country code. With no table, the list is cleared in place. If no name
    /// column or no phone column is chosen, a fresh empty list is installed, and the check panel
    /// then asks for those columns. Every edit to the columns or to the header flag ends here.
    /// </summary>
    private void Rebuild()
    {
        if (table is null) { rows.Clear(); return; }
        if (columns.Name.Count == 0 || columns.Phone.Count == 0) { rows = new(); return; }
        rows = CustomerImport.Build(table, columns, OrderDb.PhoneKey, existing, Store.Current.PhoneCountryCode);
    }

    private void SetHeader(bool header)
    {
        if (table is null) return;
        // The header flag changes which rows count as data, so the preview must be rebuilt.
        table.HasHeader = header;
        Rebuild();
    }

    private void Toggle(List<int> list, int col)
    {
        // List.Remove returns false when the column was not in the list, so one click adds the
        // column and the next click removes it. Columns stay in the order they were added.
        if (!list.Remove(col)) list.Add(col);
        Rebuild();
    }

    /// <summary>
    /// Set writes into the columns field through the Extra accessor, and then the preview is
    /// rebuilt.
    /// </summary>
    private void SetExtra(Extra e, int? col) { e.Set(col); Rebuild(); }

    // ---- Step 2: import ---------------------------------------------------

    private async Task ImportAsync()
    {
        // The dialog is closed and busy is set before the first await, so the overlay disappears
        // and the buttons are disabled while the backup runs.
        confirm = false;
        busy = true; resultText = "";
        StateHasChanged();
        try
        {
            var safety = await Backup.CreateAsync("before import");
            // The import stops when the backup fails, unless the failure message is exactly
            // "Nothing to back up yet.". That exception lets a store with no data yet import
            // without a backup. In that case safety.path may be null, and the result text then
            // shows a dash for the backup file.
            if (!safety.ok && safety.message != "Nothing to back up yet.")
            {
                resultText = Lang.T("The safety backup failed, so nothing was imported: {0}", safety.message);
                resultBad = true;
                return;
            }
            // The current rows are handed over as they are, merged and skipped ones included. The
            // call returns either a result with Added, Updated and Skipped counts, or an error.
            var (result, error) = await OrderDb.ImportCustomersAsync(rows);
            // An error and a missing result both stop the import here; the error text is shown
            // when there is one.
            if (error is not null || result is null)
            {
                resultText = error ?? Lang.T("Nothing was imported.");
                resultBad = true;
                return;
            }
            resultText = Lang.T("Done ✓ {0} added, {1} updated, {2} left out. Safety backup: {3}",
                result.Added, result.Updated, result.Skipped, Path.GetFileName(safety.path ?? "—"));
            resultBad = false;
            statusText = Lang.T("Imported ✓");
            statusKind = "ok";
            // The numbers might have changed since; refresh and redo the report.
            existing = await OrderDb.CustomerPhoneKeysAsync();
            // busy stays true until the finally block, so the buttons remain disabled during this
            // reload and rebuild.
            Rebuild();
        }
        finally { busy = false; }
    }

    // ---- Layout -------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Non-developer sessions get an empty render, and only the redirect takes effect.
        if (!Auth.IsDeveloperSession) return;

        // Each call site uses a fixed sequence number, as the render tree diff expects. Loop
        // bodies reuse the same numbers on every iteration.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "storebranch-screen");

        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "storebranch-header");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "storebranch-header-left");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "h1");
        builder.AddContent(8, Lang.T("Data Import"));
        builder.CloseElement();
        builder.OpenElement(9, "p");
        builder.AddContent(10, Lang.T("Bring customers and open tickets over from the old system. Only you (developer) see this."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "storebranch-status " + statusKind);
        builder.AddMarkupContent(13, "<span class=\"storebranch-status-dot\"></span>\n");
        builder.OpenElement(14, "div");
        builder.OpenElement(15, "strong");
        builder.AddContent(16, Lang.T("Import"));
        builder.CloseElement();
        builder.OpenElement(17, "small");
        builder.AddContent(18, statusText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement(); // header

        builder.OpenElement(19, "main");
        builder.AddAttribute(20, "class", "storebranch-layout imp-layout");

        builder.OpenElement(21, "section");
        builder.AddAttribute(22, "class", "storebranch-panel rp-panel");
        builder.OpenComponent<TouchScroller>(23);
        // Both panels are passed as RenderFragment delegates, so their content renders inside the
        // TouchScroller component.
        builder.AddAttribute(24, "ChildContent", (RenderFragment)RenderSourcePanel);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(25, "section");
        builder.AddAttribute(26, "class", "storebranch-panel rp-panel");
        builder.OpenComponent<TouchScroller>(27);
        // The check panel's scroller receives the current filter as ResetKey, so it gets a new
        // value whenever a filter chip is clicked.
        builder.AddComponentParameter(28, "ResetKey", filter);
        builder.AddAttribute(29, "ChildContent", (RenderFragment)RenderCheckPanel);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement(); // main
        builder.CloseElement(); // screen

        // The overlay is rendered outside the screen div, and only while confirm is true.
        if (confirm)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "settings-overlay");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "settings-dialog imp-confirm");
            builder.OpenElement(34, "h2");
            builder.AddMarkupContent(35, "⬇ ");
            builder.AddContent(36, Lang.T("Import customers?"));
            builder.CloseElement();
            builder.OpenElement(37, "p");
            // The left-out count adds rows merged within the file to skipped rows, while the
            // "Can't import" chip counts skipped rows only. For example, 40 new rows, 10 already
            // stored, 3 skipped and 2 merged read as 40, 10 and 5.
            builder.AddContent(38, Lang.T("{0} new customer(s) will be added. {1} already in DorviNor keep their name (only empty email / address / notes are filled). {2} row(s) can't be imported and are left out.",
                Count(ImportRowState.New), Count(ImportRowState.AlreadyInDorviNor), Count(ImportRowState.Skipped) + Count(ImportRowState.MergedInFile)));
            builder.CloseElement();
            builder.OpenElement(39, "p");
            builder.AddAttribute(40, "class", "muted");
            builder.AddContent(41, Lang.T("A safety backup is made first. If anything goes wrong, nothing is imported."));
            builder.CloseElement();
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "rp-actions");
            builder.OpenElement(44, "button");
            builder.AddAttribute(45, "type", "button");
            // Cancel only clears confirm; the rows and the column choices stay as they are.
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create(this, () => confirm = false));
            builder.AddContent(47, Lang.T("Cancel"));
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n");
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "type", "button");
            builder.AddAttribute(51, "class", "rp-primary");
            // ImportAsync clears confirm itself before doing any work.
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create(this, ImportAsync));
            builder.AddMarkupContent(53, "✓ ");
            builder.AddContent(54, Lang.T("Import"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Builds the left panel. It holds the file button, then a file summary and the column choosers
    /// once a table exists, and finally links to the ticket entry page and the history import page.
    /// </summary>
    private void RenderSourcePanel(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "storebranch-panel-title");
        b.AddMarkupContent(2, "<span class=\"storebranch-panel-icon\">👥</span>\n");
        b.OpenElement(3, "div");
        b.OpenElement(4, "h2");
        b.AddContent(5, Lang.T("1. Customers"));
        b.CloseElement();
        b.OpenElement(6, "p");
        b.AddContent(7, Lang.T("Excel (.xlsx), CSV or PDF list from the old system: name and mobile number (email, address and notes if there)."));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "rp-actions");
        b.OpenElement(10, "button");
        b.AddAttribute(11, "type", "button");
        b.AddAttribute(12, "class", "rp-primary");
        // The button stays disabled while a read or an import is running.
        b.AddAttribute(13, "disabled", busy);
        b.AddAttribute(14, "onclick", EventCallback.Factory.Create(this, ChooseFileAsync));
        b.AddMarkupContent(15, "📂 ");
        b.AddContent(16, Lang.T("Choose File…"));
        b.CloseElement();
        b.CloseElement();

        if (table is not null)
        {
            b.OpenElement(17, "table");
            b.AddAttribute(18, "class", "sys-info");
            b.OpenElement(19, "tr");
            b.OpenElement(20, "th");
            b.AddContent(21, Lang.T("File"));
            b.CloseElement();
            b.OpenElement(22, "td");
            b.AddContent(23, table.FileName);
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(24, "tr");
            b.OpenElement(25, "th");
            b.AddContent(26, Lang.T("Rows read"));
            b.CloseElement();
            b.OpenElement(27, "td");
            // The header row is left out of the data count when HasHeader is set. A 51-row table
            // with column titles reports 50 rows.
            b.AddContent(28, table.Rows.Count - (table.HasHeader ? 1 : 0));
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            // The first-row choice is not offered for PDF tables.
            if (table.Kind != "pdf")
            {
                b.OpenElement(29, "div");
                b.AddAttribute(30, "class", "imp-label");
                b.AddContent(31, Lang.T("First row"));
                b.CloseElement();
                b.OpenElement(32, "div");
                b.AddAttribute(33, "class", "set-chips");
                b.OpenElement(34, "button");
                b.AddAttribute(35, "type", "button");
                b.AddAttribute(36, "class", table.HasHeader ? "set-chip on" : "set-chip");
                b.AddAttribute(37, "onclick", EventCallback.Factory.Create(this, () => SetHeader(true)));
                b.AddContent(38, Lang.T("Column titles"));
                b.CloseElement();
                b.AddMarkupContent(39, "\n");
                b.OpenElement(40, "button");
                b.AddAttribute(41, "type", "button");
                b.AddAttribute(42, "class", !table.HasHeader ? "set-chip on" : "set-chip");
                b.AddAttribute(43, "onclick", EventCallback.Factory.Create(this, () => SetHeader(false)));
                b.AddContent(44, Lang.T("Already a customer"));
                b.CloseElement();
                b.CloseElement();
            }

            b.OpenElement(45, "div");
            b.AddAttribute(46, "class", "imp-label");
            b.AddMarkupContent(47, "👤 ");
            b.AddContent(48, Lang.T("Name — tap one or more columns (e.g. first + last name)"));
            b.CloseElement();
            b.OpenElement(49, "div");
            b.AddAttribute(50, "class", "set-chips");
            for (var c = 0; c < table.Columns; c++)
            {
                // A for loop has one shared variable, so the copy is needed. Without it, every
                // lambda would see the final value, table.Columns, after the loop ends.
                var col = c;
                b.OpenElement(51, "button");
                b.AddAttribute(52, "type", "button");
                b.AddAttribute(53, "class", columns.Name.Contains(col) ? "set-chip on" : "set-chip");
                b.AddAttribute(54, "onclick", EventCallback.Factory.Create(this, () => Toggle(columns.Name, col)));
                b.AddContent(55, table.ColumnTitle(col));
                b.CloseElement();
            }
            b.CloseElement();

            b.OpenElement(56, "div");
            b.AddAttribute(57, "class", "imp-label");
            b.AddMarkupContent(58, "📱 ");
            b.AddContent(59, Lang.T("Mobile number — one column, or several that together make the number"));
            b.CloseElement();
            b.OpenElement(60, "div");
            b.AddAttribute(61, "class", "set-chips");
            for (var c = 0; c < table.Columns; c++)
            {
                var col = c;
                b.OpenElement(62, "button");
                b.AddAttribute(63, "type", "button");
                b.AddAttribute(64, "class", columns.Phone.Contains(col) ? "set-chip on" : "set-chip");
                b.AddAttribute(65, "onclick", EventCallback.Factory.Create(this, () => Toggle(columns.Phone, col)));
                b.AddContent(66, table.ColumnTitle(col));
                b.CloseElement();
            }
            b.CloseElement();

            // Unlike name and phone, each optional field takes a single column. The None chip sets
            // it to null, and clicking a column chip replaces any earlier choice.
            foreach (var extra in Extras)
            {
                var e = extra;
                b.OpenElement(67, "div");
                b.AddAttribute(68, "class", "imp-label");
                b.AddContent(69, e.Icon);
                b.AddContent(70, " ");
                b.AddContent(71, Lang.T(e.Title));
                b.CloseElement();
                b.OpenElement(72, "div");
                b.AddAttribute(73, "class", "set-chips");
                b.OpenElement(74, "button");
                b.AddAttribute(75, "type", "button");
                // None is highlighted exactly when the field currently has no column.
                b.AddAttribute(76, "class", e.Get() is null ? "set-chip on" : "set-chip");
                b.AddAttribute(77, "onclick", EventCallback.Factory.Create(this, () => SetExtra(e, null)));
                b.AddContent(78, Lang.T("None"));
                b.CloseElement();
                for (var c = 0; c < table.Columns; c++)
                {
                    var col = c;
                    b.OpenElement(79, "button");
                    b.AddAttribute(80, "type", "button");
                    b.AddAttribute(81, "class", e.Get() == col ? "set-chip on" : "set-chip");
                    b.AddAttribute(82, "onclick", EventCallback.Factory.Create(this, () => SetExtra(e, col)));
                    b.AddContent(83, table.ColumnTitle(col));
                    b.CloseElement();
                }
                b.CloseElement();
            }
        }

        b.OpenElement(84, "div");
        b.AddAttribute(85, "class", "storebranch-panel-title rp-subtitle");
        b.AddMarkupContent(86, "<span class=\"storebranch-panel-icon\">🕘</span>\n");
        b.OpenElement(87, "div");
        b.OpenElement(88, "h2");
        b.AddContent(89, Lang.T("2. Old tickets still in the shop"));
        b.CloseElement();
        b.OpenElement(90, "p");
        b.AddContent(91, Lang.T("Type them in with their old ticket number and drop-off date. Today's sales and cash don't change, and no receipt or WhatsApp is sent."));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(92, "div");
        b.AddAttribute(93, "class", "rp-actions");
        b.OpenElement(94, "button");
        b.AddAttribute(95, "type", "button");
        // Old tickets are entered on the drop-off page, opened with migrate=1 in the query, not on
        // this page.
        b.AddAttribute(96, "onclick", EventCallback.Factory.Create(this, () => Nav.NavigateTo("/drop?migrate=1")));
        b.AddMarkupContent(97, "🕘 ");
        b.AddContent(98, Lang.T("Enter Old Tickets"));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(99, "div");
        b.AddAttribute(100, "class", "storebranch-panel-title rp-subtitle");
        b.AddMarkupContent(101, "<span class=\"storebranch-panel-icon\">📚</span>\n");
        b.OpenElement(102, "div");
        b.OpenElement(103, "h2");
        b.AddContent(104, Lang.T("3. Old sales history"));
        b.CloseElement();
        b.OpenElement(105, "p");
        b.AddContent(106, Lang.T("All old tickets, payments and petty cash from a history file (.wvhist) made from the old system's backup — including the tickets still in the shop."));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(107, "div");
        b.AddAttribute(108, "class", "rp-actions");
        b.OpenElement(109, "button");
        b.AddAttribute(110, "type", "button");
        // Sales history is imported on a separate page.
        b.AddAttribute(111, "onclick", EventCallback.Factory.Create(this, () => Nav.NavigateTo("/settings/import/history")));
        b.AddMarkupContent(112, "📚 ");
        b.AddContent(113, Lang.T("Old Sales History"));
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Builds the right panel. It shows the filter chips with their counts, the preview table for
    /// the current filter, the result of the last import, and the button that opens the
    /// confirmation dialog.
    /// </summary>
    private void RenderCheckPanel(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "storebranch-panel-title");
        b.AddMarkupContent(2, "<span class=\"storebranch-panel-icon\">✅</span>\n");
        b.OpenElement(3, "div");
        b.OpenElement(4, "h2");
        b.AddContent(5, Lang.T("Check before importing"));
        b.CloseElement();
        b.OpenElement(6, "p");
        b.AddContent(7, Lang.T("The mobile number decides who is who. Same number twice = one customer. A name that is already used gets the end of the number added, e.g. ALI (2094)."));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // With no rows, the panel stops after its title. The hint text depends only on whether a
        // table is loaded.
        if (rows.Count == 0)
        {
            b.OpenElement(8, "div");
            b.AddAttribute(9, "class", "rp-empty");
            b.AddContent(10, table is null ? Lang.T("Choose a file first.") : Lang.T("Choose the name and mobile number columns."));
            b.CloseElement();
            return;
        }

        b.OpenElement(11, "div");
        b.AddAttribute(12, "class", "set-chips imp-counts");

        b.OpenElement(13, "button");
        b.AddAttribute(14, "type", "button");
        b.AddAttribute(15, "class", filter == "" ? "set-chip on" : "set-chip");
        // A chip only sets filter; the next render picks up the change through Shown.
        b.AddAttribute(16, "onclick", EventCallback.Factory.Create(this, () => filter = ""));
        b.AddContent(17, Lang.T("All"));
        b.AddContent(18, " ");
        b.AddContent(19, rows.Count);
        b.CloseElement();
        b.AddMarkupContent(20, "\n");

        b.OpenElement(21, "button");
        b.AddAttribute(22, "type", "button");
        b.AddAttribute(23, "class", filter == "new" ? "set-chip on" : "set-chip");
        b.AddAttribute(24, "onclick", EventCallback.Factory.Create(this, () => filter = "new"));
        b.AddMarkupContent(25, "➕ ");
        b.AddContent(26, Lang.T("New"));
        b.AddContent(27, " ");
        b.AddContent(28, Count(ImportRowState.New));
        b.CloseElement();
        b.AddMarkupContent(29, "\n");

        b.OpenElement(30, "button");
        b.AddAttribute(31, "type", "button");
        b.AddAttribute(32, "class", filter == "have" ? "set-chip on" : "set-chip");
        b.AddAttribute(33, "onclick", EventCallback.Factory.Create(this, () => filter = "have"));
        b.AddMarkupContent(34, "✓ ");
        b.AddContent(35, Lang.T("Already in DorviNor"));
        b.AddContent(36, " ");
        b.AddContent(37, Count(ImportRowState.AlreadyInDorviNor));
        b.CloseElement();
        b.AddMarkupContent(38, "\n");

        b.OpenElement(39, "button");
        b.AddAttribute(40, "type", "button");
        b.AddAttribute(41, "class", filter == "merged" ? "set-chip on" : "set-chip");
        b.AddAttribute(42, "onclick", EventCallback.Factory.Create(this, () => filter = "merged"));
        b.AddMarkupContent(43, "🔗 ");
        b.AddContent(44, Lang.T("Same number"));
        b.AddContent(45, " ");
        b.AddContent(46, Count(ImportRowState.MergedInFile));
        b.CloseElement();
        b.AddMarkupContent(47, "\n");

        b.OpenElement(48, "button");
        b.AddAttribute(49, "type", "button");
        b.AddAttribute(50, "class", filter == "skip" ? "set-chip on" : "set-chip");
        b.AddAttribute(51, "onclick", EventCallback.Factory.Create(this, () => filter = "skip"));
        b.AddMarkupContent(52, "⚠ ");
        b.AddContent(53, Lang.T("Can't import"));
        b.AddContent(54, " ");
        b.AddContent(55, Count(ImportRowState.Skipped));
        b.CloseElement();

        b.CloseElement(); // counts

        b.OpenElement(56, "table");
        b.AddAttribute(57, "class", "imp-table");
        b.OpenElement(58, "tr");
        b.OpenElement(59, "th");
        b.AddContent(60, Lang.T("Row"));
        b.CloseElement();
        b.OpenElement(61, "th");
        b.AddContent(62, Lang.T("Name"));
        b.CloseElement();
        b.OpenElement(63, "th");
        b.AddContent(64, Lang.T("Mobile"));
        b.CloseElement();
        b.OpenElement(65, "th");
        b.AddContent(66, Lang.T("Result"));
        b.CloseElement();
        b.CloseElement();
        // Only the first 300 rows that match the current filter are rendered.
        foreach (var r in Shown.Take(300))
        {
            b.OpenElement(67, "tr");
            b.AddAttribute(68, "class", StateClass(r.State));
            b.OpenElement(69, "td");
            b.AddContent(70, r.Line);
            b.CloseElement();
            b.OpenElement(71, "td");
            b.AddContent(72, r.Name);
            b.CloseElement();
            b.OpenElement(73, "td");
            b.AddContent(74, r.Phone);
            b.CloseElement();
            b.OpenElement(75, "td");
            b.AddContent(76, StateText(r));
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        // Shown is a deferred query, so each Count() scans the rows again. With 450 matching rows,
        // the note reads "Showing the first 300 of 450."
        if (Shown.Count() > 300)
        {
            b.OpenElement(77, "div");
            b.AddAttribute(78, "class", "rp-empty");
            b.AddContent(79, Lang.T("Showing the first 300 of {0}.", Shown.Count()));
            b.CloseElement();
        }

        // The last import outcome stays visible until the next file is chosen or the next import
        // starts.
        if (!string.IsNullOrEmpty(resultText))
        {
            b.OpenElement(80, "div");
            b.AddAttribute(81, "class", "rp-empty " + (resultBad ? "error" : ""));
            b.AddContent(82, resultText);
            b.CloseElement();
        }

        b.OpenElement(83, "div");
        b.AddAttribute(84, "class", "rp-actions");
        b.OpenElement(85, "button");
        b.AddAttribute(86, "type", "button");
        b.AddAttribute(87, "class", "rp-primary");
        // The button is disabled while busy, or when there are neither new rows nor already-stored
        // rows. So a file whose rows are all skipped or merged cannot be imported. The label
        // counts only new rows, although stored rows can also be updated.
        b.AddAttribute(88, "disabled", busy || Count(ImportRowState.New) + Count(ImportRowState.AlreadyInDorviNor) == 0);
        // This button only opens the dialog; ImportAsync runs from the dialog's own Import button.
        b.AddAttribute(89, "onclick", EventCallback.Factory.Create(this, () => confirm = true));
        b.AddContent(90, busy ? Lang.T("Importing…") : "⬇ " + Lang.T("Import {0} new customer(s)", Count(ImportRowState.New)));
        b.CloseElement();
        b.CloseElement();
    }
}
