/*
 * Razor settings page that lets a developer session pick a history file, check it, and then import
 * it into the order database after a safety backup. ChooseFileAsync opens the pack off the UI
 * thread and counts orders already imported from the same source. ImportAsync works on that loaded
 * pack, backs up first, streams progress to the UI and builds a summary line. The component
 * listens for auth changes and leaves the page once the developer session ends. Dispose
 * unsubscribes and releases the open pack.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.SettingsPages;

/// <summary>Imports a .wvhist file of the old system's sales history — developer sessions only.</summary>
public partial class HistoryImport : ComponentBase, IDisposable
{
    [Inject] private StoreSettingsService Store { get; set; } = default!;
    [Inject] private BackupService Backup { get; set; } = default!;
    [Inject] private OrderService OrderDb { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;

    private HistoryPack? pack;
    private string statusText = "";
    private string statusKind = "";
    private HistoryResult? result;
    private string resultText = "";
    private int alreadyIn;
    private int progress;
    private bool busy;
    private bool confirm;
    private bool resultBad;

    protected override void OnInitialized()
    {
        // Other sessions are sent back to /settings with replace, so Back does not return here;
        // returning early skips the subscription, and the later unsubscribe in Dispose is then
        // harmless.
        if (!Auth.IsDeveloperSession) { Nav.NavigateTo("/settings", forceLoad: false, replace: true); return; }
        Auth.Changed += OnAuthChanged;
        statusText = Lang.T("Choose a history file to start.");
    }

    /// <summary>
    /// The check and navigation go through InvokeAsync so they run on the renderer's context; the
    /// returned task is discarded.
    /// </summary>
    private void OnAuthChanged() =>
        _ = InvokeAsync(() => { if (!Auth.IsDeveloperSession) Nav.NavigateTo("/settings", forceLoad: false, replace: true); });

    public void Dispose()
    {
        Auth.Changed -= OnAuthChanged;
        // ChooseFileAsync also disposes any earlier pack before opening a new one, so at most one
        // is held.
        pack?.Dispose();
    }

    /// <summary>
    /// True when no file is loaded or the manifest has no branch code; otherwise trimmed codes are
    /// compared ignoring case, so " ab1" matches "AB1".
    /// </summary>
    private bool SameBranch => pack is null ||
        string.IsNullOrWhiteSpace(pack.Manifest.BranchCode) ||
        string.Equals(pack.Manifest.BranchCode.Trim(), Store.Current.BranchCode.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parses the text with HistoryPack.Dec and reuses the decimal overload, so 1234.5 becomes
    /// "1,234.50".
    /// </summary>
    private static string N(string text) => N(HistoryPack.Dec(text));
    private static string N(decimal value) => value.ToString("#,0.00", CultureInfo.InvariantCulture);

    private static string Day(string iso)
    {
        // Only an exact timestamp in this pattern is reformatted as day, short month name and
        // year; any other text is returned unchanged.
        return DateTime.TryParseExact(iso, "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date) ? date.ToString("d MMM yyyy", CultureInfo.InvariantCulture) : iso;
    }

    private async Task ChooseFileAsync()
    {
        var path = await FilePicker.OpenAsync(Lang.T("Choose the history file"), "DorviNor history (*.wvhist)|*.wvhist");
        if (path is null) return;
        busy = true;
        result = null;
        resultText = "";
        statusText = Lang.T("Checking the file…");
        statusKind = "";
        StateHasChanged();
        try
        {
            pack?.Dispose();
            // Cleared before opening so a failing Open never leaves the already disposed pack in
            // the field.
            pack = null;
            pack = await Task.Run(() => HistoryPack.Open(path));
            alreadyIn = await OrderDb.HistoryOrderCountAsync(pack.Manifest.Source);
            statusText = Lang.T("File checked ✓ — nothing in it was changed.");
            statusKind = "ok";
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Reading history file", ex);
            pack = null;
            statusText = Lang.T("Could not use the file: {0}", ex.Message);
            statusKind = "error";
        }
        finally { busy = false; }
    }

    private async Task ImportAsync()
    {
        if (pack is null) return;
        // Closes the confirmation prompt before the import starts.
        confirm = false;
        busy = true;
        progress = 0;
        resultText = "";
        StateHasChanged();
        try
        {
            var (ok, error, backupPath) = await Backup.CreateAsync("before import", null);
            // The "Nothing to back up yet." error counts as success so an empty database can still
            // import; any other backup failure stops before anything is written.
            if (!ok && error != "Nothing to back up yet.")
            { resultText = Lang.T("The safety backup failed, so nothing was imported: {0}", error); resultBad = true; return; }
            // Each report stores the count and queues a re-render through InvokeAsync.
            var report = new Progress<int>(n =>
            {
                progress = n;
                _ = InvokeAsync(StateHasChanged);
            });
            var (done, failed) = await OrderDb.ImportHistoryAsync(pack, report);
            // A failure message or a null result aborts; the message is shown as given, otherwise
            // a default text.
            if (failed is not null || done is null)
            { resultText = failed ?? Lang.T("Nothing was imported."); resultBad = true; statusText = Lang.T("Not imported"); statusKind = "error"; return; }
            result = done;
            // Years that differ from the file mark the result as bad for warning display.
            resultBad = !done.AllMatch;
            resultText = (done.AllMatch
                ? "✓ " + Lang.T("Every year matches the file.") + " "
                : "⚠ " + Lang.T("Some years differ from the file because tickets already changed in DorviNor were kept.") + " ")
                + Lang.T("Tickets: {0} added, {1} replaced, {2} kept. Customers: {3} added, {4} already in DorviNor. Petty cash: {5} added. Still in the shop: {6}. Safety backup: {7}",
                    done.OrdersAdded.ToString("N0"), done.OrdersReplaced.ToString("N0"), done.OrdersKept.ToString("N0"),
                    done.CustomersAdded.ToString("N0"), done.CustomersMatched.ToString("N0"), done.Expenses.ToString("N0"),
                    done.OpenOrders.ToString("N0"), Path.GetFileName(backupPath ?? "—"));
            statusText = Lang.T("Imported ✓");
            statusKind = "ok";
            // Recounted so the page shows the orders this import just added.
            alreadyIn = await OrderDb.HistoryOrderCountAsync(pack.Manifest.Source);
        }
        finally { busy = false; }
    }
}
