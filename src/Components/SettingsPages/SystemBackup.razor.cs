/*
 * Renders the backup and system settings page by hand in BuildRenderTree, with its own Save bar.
 * On start it subscribes to the update and cloud services' Changed events, takes an editable copy
 * of the settings plus a JSON snapshot of it, then loads the backup list, folder choices and size
 * figures in parallel. Edits go only into that copy; IsDirty compares its JSON with the snapshot,
 * and SaveAsync writes it through Pos and takes a fresh snapshot. Restore, reset and restart go
 * through a dialog field that chooses which overlay is drawn, and a successful restore or reset
 * restarts the app after a short pause. Dispose removes the handlers added at start.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.SettingsPages;

/// <summary>
/// System &amp; Backup: backing up and restoring the shop's data, plus the tools
/// for this PC. The page has its own Save bar.
/// </summary>
[Route("/settings/system")]
public class SystemBackup : ComponentBase, IDisposable
{
    /// <summary>
    /// Filled in by the framework's [Inject] before OnInitializedAsync runs; default! only quiets
    /// the nullable warning, so none of these may be used in a constructor.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private CloudBackupService Cloud { get; set; } = default!;
    [Inject] private UpdateService Updates { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private StoreSettingsService Store { get; set; } = default!;
    [Inject] private BackupService Backup { get; set; } = default!;
    [Inject] private PosSettingsService Pos { get; set; } = default!;

    /// <summary>
    /// Editable copy from Pos.CloneCurrent. Every control writes here, never into the live
    /// settings, until SaveAsync hands it to Pos.SaveAsync.
    /// </summary>
    private PosSettings form = new();
    /// <summary>
    /// JSON of form as last loaded or saved. IsDirty compares against it, so Load must run again
    /// after every save or undo, or the page keeps reporting unsaved changes.
    /// </summary>
    private string snapshot = "";
    /// <summary>
    /// Message in the header's small line. statusKind is added to the header's CSS class: "" is
    /// neutral, "ok" is success and "error" is a failure.
    /// </summary>
    private string statusText = "";
    private string statusKind = "";

    /// <summary>
    /// LastBackupText and BackupIsOld treat entry 0 as the most recent backup, so this relies on
    /// Backup.List returning the newest first.
    /// </summary>
    private List<BackupInfo> backups = [];
    /// <summary>
    /// Folder buttons under "Keep backups in", from BackupService.SuggestedFolders; FolderLabel
    /// also looks up the current folder's label here.
    /// </summary>
    private List<BackupFolderChoice> folders = [];
    private string webViewVersion = "";
    /// <summary>
    /// Error text drawn inside an open dialog. Each Ask… method clears it when a dialog opens, and
    /// RestoreAsync and ResetAsync clear it before each try, so an old failure never lingers.
    /// </summary>
    private string dialogError = "";
    /// <summary>
    /// Bound to the reset dialog's text box. The Back Up &amp; Reset button is enabled only when
    /// the trimmed text equals RESET, ignoring case, so " reset " also enables it.
    /// </summary>
    private string resetConfirm = "";

    /// <summary>
    /// True while Pos.SaveAsync runs; it disables Save and Undo so the form can't be saved twice or
    /// reloaded mid-save.
    /// </summary>
    private bool saving;
    /// <summary>
    /// Set around backup, restore and reset calls. It disables Back Up Now and both buttons in the
    /// restore and reset dialogs, so a dialog can't be closed while its work runs.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Null hides the overlay; "restore", "reset" and "restart" choose which dialog BuildRenderTree
    /// draws.
    /// </summary>
    private string? dialog;
    /// <summary>
    /// File details for the restore dialog; the dialog is drawn only while this is set, and
    /// RestoreAsync does nothing while it is null.
    /// </summary>
    private BackupInfo? restoreInfo;
    /// <summary>
    /// False means "Everything", true means "Settings &amp; price list only"; passed to
    /// Backup.RestoreAsync as the second argument.
    /// </summary>
    private bool restoreSettingsOnly;

    /// <summary>
    /// Choices for how many backups to keep. The chip highlight compares SY.KeepBackups exactly, so
    /// a stored value outside this list, such as 10, shows no chip as selected.
    /// </summary>
    private static readonly int[] KeepOptions = [7, 14, 30, 60, 90];

    /// <summary>
    /// Shorthand for form.SystemSetup, so every write through SY lands in the unsaved copy and
    /// counts towards IsDirty.
    /// </summary>
    private SystemSettings SY => form.SystemSetup;

    /// <summary>
    /// Resolved from the unsaved form, so a folder picked with ChooseFolder is already used for
    /// listing, Back Up Now and Open Folder before Save is pressed.
    /// </summary>
    private string CurrentFolder => BackupService.FolderFrom(SY.BackupFolder);
    /// <summary>
    /// Label of the suggested folder matching CurrentFolder; when none matches, the full path is
    /// shown instead.
    /// </summary>
    private string FolderLabel => folders.FirstOrDefault(f => SameFolder(f.Path))?.Label ?? CurrentFolder;

    /// <summary>
    /// Status line for the updater stage. The Ready and Failed texts put a blank in place of a null
    /// version or note, and any stage not listed shows a dash.
    /// </summary>
    private string UpdateText => Updates.Stage switch
    {
        UpdateStage.Checking => Lang.T("Checking…"),
        UpdateStage.Downloading => Lang.T("Downloading… {0}%", Updates.Percent),
        UpdateStage.Ready => Lang.T("Version {0} ready — restart to use it", Updates.NewVersion ?? ""),
        UpdateStage.UpToDate => Lang.T("Up to date ✓"),
        UpdateStage.NotInstalled => Updates.Note ?? Lang.T("Updates are off for this copy."),
        UpdateStage.Failed => Lang.T("Couldn't check for updates: {0}", Updates.Note ?? ""),
        _ => "—"
    };
    /// <summary>
    /// Asks the update service for a check with manual set to true; progress reaches the page
    /// through the Changed event, not through this task's result.
    /// </summary>
    private async Task CheckUpdatesAsync() => await Updates.CheckAsync(manual: true);

    /// <summary>
    /// Checks run in a fixed order: not activated wins over everything, then a send in progress,
    /// then the last send time. Any LastError is added after " — " to both the sent and not-sent
    /// lines, e.g. "not sent yet — " followed by the error text.
    /// </summary>
    private string CloudText
    {
        get
        {
            if (!Cloud.IsActivated) return Lang.T("Cloud copy: off — this device is not activated.");
            if (Cloud.Busy) return Lang.T("Cloud copy: sending…");
            var err = string.IsNullOrEmpty(Cloud.LastError) ? "" : " — " + Cloud.LastError;
            // LastSentAt is converted to local time and shown as two-digit day, short month,
            // four-digit year and a 12-hour time with its AM/PM marker.
            if (Cloud.LastSentAt is { } at) return Lang.T("Cloud copy: sent {0}", at.ToLocalTime().ToString("dd MMM yyyy, hh:mm tt")) + err;
            return Lang.T("Cloud copy: not sent yet") + err;
        }
    }
    /// <summary>
    /// Shared by both service events, which may fire away from the renderer's context; InvokeAsync
    /// moves StateHasChanged onto it so the update and cloud lines redraw.
    /// </summary>
    private void OnUpdatesChanged() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Removes the same handler from both events; without this the services would keep the closed
    /// page alive and keep asking it to render.
    /// </summary>
    public void Dispose() { Updates.Changed -= OnUpdatesChanged; Cloud.Changed -= OnUpdatesChanged; }

    /// <summary>
    /// Subscribes, loads the form and reads local facts synchronously, then awaits the slower file
    /// work, so the page first renders with empty lists and again once they arrive.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the awaits below means an update or cloud change that happens while
        // the lists load still redraws the page.
        Updates.Changed += OnUpdatesChanged;
        Cloud.Changed += OnUpdatesChanged;
        Load();
        // Read from the system itself, not from form, because this switch acts at once and is
        // never part of Save.
        startWithWindows = WindowsStartup.IsOn;
        // Can throw when no browser runtime is found; any failure shows "unknown" in the info
        // table instead of stopping the page.
        try { webViewVersion = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch { webViewVersion = "unknown"; }
        // A non-null LoadError means the settings could not be read; its message replaces the
        // normal status and marks the header as an error.
        statusText = Pos.LoadError ?? Lang.T("Loaded from this PC");
        statusKind = Pos.LoadError == null ? "" : "error";
        // The three loads run together; each writes only its own fields (backups, folders, the two
        // sizes), so they don't step on each other.
        await Task.WhenAll(LoadBackupsAsync(), RefreshFolders(), RefreshInfoAsync());
    }

    // ── State ────────────────────────────────────────────────────────────────
    private void Load()
    {
        // Clone first, then serialize that same clone, so the snapshot matches the form exactly
        // and IsDirty is false straight after.
        form = Pos.CloneCurrent();
        snapshot = JsonSerializer.Serialize(form);
    }

    private async Task LoadBackupsAsync()
    {
        // The folder is read here, on the renderer's thread, so the background task gets a fixed
        // path even if the form changes while it runs.
        var folder = CurrentFolder;
        // Listing touches the disk, possibly a slow USB stick or synced folder, so it runs on the
        // thread pool to keep the page responsive.
        backups = await Task.Run(() => Backup.List(folder));
    }

    // ── This PC ──────────────────────────────────────────────────────────────
    private long dataBytes, errorBytes;
    private async Task RefreshInfoAsync()
    {
        dataBytes = await Task.Run(BackupService.DataFolderBytes);
        // A missing file or any error while reading its length counts as 0, which shows "No errors
        // recorded" and disables Error Log and Clear Log.
        errorBytes = await Task.Run(() => { try { return File.Exists(ErrorLog.FilePath) ? new FileInfo(ErrorLog.FilePath).Length : 0L; } catch { return 0L; } });
    }

    /// <summary>
    /// Serializes the whole form on every call and compares the text, so a change that is turned
    /// back, such as a toggle flipped twice, is not dirty again. Rendering calls this twice per
    /// pass.
    /// </summary>
    private bool IsDirty => JsonSerializer.Serialize(form) != snapshot;
    /// <summary>
    /// Both sides are made full paths with trailing backslashes removed and compared ignoring case,
    /// so "D:\Backups\" and "d:\backups" count as the same folder.
    /// </summary>
    private bool SameFolder(string path) =>
        string.Equals(Path.GetFullPath(path).TrimEnd('\\'), Path.GetFullPath(CurrentFolder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Changes only the unsaved form and reloads the list from the new folder so its backups show
    /// at once; nothing is kept until SaveAsync.
    /// </summary>
    private async Task ChooseFolder(string path)
    {
        // The default folder is stored as blank.
        SY.BackupFolder = string.Equals(path, BackupService.DefaultFolder, StringComparison.OrdinalIgnoreCase) ? "" : path;
        statusText = Lang.T("Press Save to use this folder");
        await LoadBackupsAsync();
    }

    // Lists the folders a backup can be kept in; refreshed after a USB stick is plugged in.
    private async Task RefreshFolders()
    {
        // Runs off the renderer's thread because finding drives and folders touches the disk.
        folders = await Task.Run(BackupService.SuggestedFolders);
    }

    /// <summary>
    /// True when there is no backup or the newest is older than 48 hours from now; e.g. a backup
    /// made 49 hours ago shows the warning, one made 47 hours ago does not.
    /// </summary>
    private bool BackupIsOld => backups.Count == 0 || backups[0].CreatedAt < DateTime.Now.AddDays(-2);

    /// <summary>
    /// Picks "today", "yesterday" or a dated line by calendar day, not by hours, so a backup from
    /// just before midnight reads "yesterday" even though BackupIsOld, which counts 48 hours, still
    /// shows no warning for it.
    /// </summary>
    private string LastBackupText => backups.Count == 0
        ? Lang.T("No backup yet — tap Back Up Now")
        : backups[0].CreatedAt.Date == DateTime.Today
            ? Lang.T("Last backup {0} at {1}", Lang.T("today"), backups[0].CreatedAt.ToString(Dates.F(""), CultureInfo.InvariantCulture))
            : backups[0].CreatedAt.Date == DateTime.Today.AddDays(-1)
                ? Lang.T("Last backup {0} at {1}", Lang.T("yesterday"), backups[0].CreatedAt.ToString(Dates.F(""), CultureInfo.InvariantCulture))
                : Lang.T("Last backup {0} at {1}", backups[0].CreatedAt.ToString("dd MMM yyyy", Lang.Culture), backups[0].CreatedAt.ToString(Dates.F(""), CultureInfo.InvariantCulture));

    // Why a backup exists, in words anyone reads.
    private static string KindText(string kind) => kind switch
    {
        "auto" => Lang.T("Automatic"),
        "before restore" => Lang.T("Safety copy before restore"),
        "before template" => Lang.T("Safety copy before template"),
        "before import" => Lang.T("Safety copy before import"),
        "before reset" => Lang.T("Safety copy before reset"),
        "unreadable" => "⚠ " + Lang.T("damaged file"),
        _ => Lang.T("Manual")
    };

    /// <summary>
    /// Setting busy before the await lets the page redraw with the button disabled and "Working…"
    /// while the backup is written. The message is shown whatever the result, and the list is
    /// reloaded even after a failure.
    /// </summary>
    private async Task BackupNowAsync()
    {
        busy = true;
        // Uses the current folder, which may still be unsaved; the third value of the result is
        // not needed here.
        var (ok, message, _) = await Backup.CreateAsync("", CurrentFolder);
        busy = false;
        statusText = message;
        statusKind = ok ? "ok" : "error";
        await LoadBackupsAsync();
    }

    /// <summary>
    /// The permission check comes first; if it is refused nothing opens. Each open resets the
    /// choice to Everything and clears any old dialog error.
    /// </summary>
    private async Task AskRestoreAsync(string path)
    {
        if (!await Auth.EnsureAsync(Permission.ManageUsers, "Restore a backup")) return;
        // Details are read from the file on the renderer's thread just before the dialog opens.
        restoreInfo = BackupService.Describe(new FileInfo(path));
        restoreSettingsOnly = false;
        dialogError = "";
        dialog = "restore";
    }

    private async Task ChooseFileAsync()
    {
        // Developer sessions may also pick .zip files, which the list marks "old, not sealed";
        // others see only .wvbak. The picker starts in the current backup folder if it exists,
        // else in the default folder.
        var pick = await FilePicker.OpenAsync(Lang.T("Choose a DorviNor backup"), Auth.IsDeveloperSession ? "DorviNor backup (*.wvbak;*.zip)|*.wvbak;*.zip" : "DorviNor backup (*.wvbak)|*.wvbak", Directory.Exists(CurrentFolder) ? CurrentFolder : BackupService.DefaultFolder);
        // A null result means the picker was cancelled, and nothing happens.
        if (pick != null) await AskRestoreAsync(pick);
    }

    /// <summary>
    /// A failure keeps the dialog open with the message in dialogError so the user can choose again
    /// or go back; only success leads to the restart.
    /// </summary>
    private async Task RestoreAsync()
    {
        if (restoreInfo == null) return;
        busy = true;
        dialogError = "";
        // The developer-session flag is passed along, matching the wider file choice in
        // ChooseFileAsync.
        var (ok, message) = await Backup.RestoreAsync(restoreInfo.Path, restoreSettingsOnly, Auth.IsDeveloperSession);
        busy = false;
        if (!ok) { dialogError = message; return; }
        statusText = message;
        statusKind = "ok";
        // The handler is still running, so StateHasChanged is needed to show the success message
        // during the 1.2-second pause; otherwise the app would restart before the page redrew.
        StateHasChanged();
        await Task.Delay(1200);
        BackupService.RestartApp();
    }

    /// <summary>
    /// Only developer sessions open the restart dialog; for anyone else the click does nothing. It
    /// returns a Task only so it fits ClickAsync.
    /// </summary>
    private Task AskRestartAsync()
    {
        if (!Auth.IsDeveloperSession) return Task.CompletedTask;
        dialog = "restart";
        return Task.CompletedTask;
    }
    /// <summary>
    /// Only hides the overlay; restoreInfo and resetConfirm stay until the next Ask… call resets
    /// them.
    /// </summary>
    private void CloseDialog() => dialog = null;
    /// <summary>
    /// Two gates in order: a developer session, then the ManageUsers permission; either one failing
    /// leaves the dialog closed.
    /// </summary>
    private async Task AskResetAsync()
    {
        if (!Auth.IsDeveloperSession) return;
        if (!await Auth.EnsureAsync(Permission.ManageUsers, "Reset DorviNor to a new shop")) return;
        resetConfirm = "";
        dialogError = "";
        dialog = "reset";
    }

    /// <summary>
    /// Same flow as RestoreAsync: an error stays in the dialog, success shows the message, redraws,
    /// waits 1.2 seconds and restarts. The RESET text is checked only by the button's disabled
    /// state, not here.
    /// </summary>
    private async Task ResetAsync()
    {
        busy = true;
        dialogError = "";
        var (ok, message) = await Backup.ResetToNewShopAsync();
        busy = false;
        if (!ok) { dialogError = message; return; }
        statusText = message;
        statusKind = "ok";
        StateHasChanged();
        await Task.Delay(1200);
        BackupService.RestartApp();
    }

    // ── Windows ──────────────────────────────────────────────────────────────
    // Not part of PosSettings: it takes effect at once, without Save.
    private bool startWithWindows;

    /// <summary>
    /// Only developer sessions can change it. A non-null result from WindowsStartup.Set is an error
    /// message and leaves the toggle as it was.
    /// </summary>
    private void ToggleStartup()
    {
        if (!Auth.IsDeveloperSession) return;
        var problem = WindowsStartup.Set(!startWithWindows);
        if (problem != null) { statusText = problem; statusKind = "error"; return; }
        startWithWindows = WindowsStartup.IsOn;
        statusText = startWithWindows ? Lang.T("DorviNor will start with Windows ✓") : Lang.T("DorviNor will not start with Windows");
        statusKind = "ok";
    }

    // ── Error log ────────────────────────────────────────────────────────────
    // The faults written by ErrorLog are read back and cleared here.
    private long ErrorLogSize => errorBytes;

    private void OpenErrorLog()
    {
        try
        {
            // The path is quoted so a folder name with spaces reaches notepad as one argument; any
            // failure to start it is shown in the status line.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe", "\"" + ErrorLog.FilePath + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) { statusText = ex.Message; statusKind = "error"; }
    }

    /// <summary>
    /// File.Delete does not throw for a missing file, so clearing an already empty log still
    /// succeeds. If the first delete throws, the second is skipped and errorBytes keeps its old
    /// value.
    /// </summary>
    private void ClearErrorLog()
    {
        try
        {
            File.Delete(ErrorLog.FilePath);
            File.Delete(JsonFileStore.PathFor("error.old.log")); // the rolled-over log goes too
            errorBytes = 0;
            statusText = Lang.T("Error log cleared");
            statusKind = "ok";
        }
        catch (Exception ex) { statusText = ex.Message; statusKind = "error"; }
    }

    // ── Save / undo ──────────────────────────────────────────────────────────
    private async Task Undo()
    {
        Load();
        statusText = Lang.T("Changes undone");
        statusKind = "";
        await LoadBackupsAsync();
    }

    /// <summary>
    /// Creating the backup folder first rejects a folder that can't be used before anything is
    /// saved; CreateDirectory does nothing if the folder already exists.
    /// </summary>
    private async Task SaveAsync()
    {
        try { Directory.CreateDirectory(CurrentFolder); }
        catch (Exception ex)
        {
            statusText = Lang.T("Can't use that folder: {0}", ex.Message);
            statusKind = "error";
            return;
        }

        saving = true;
        // Pos.SaveAsync returns null on success or an error message; on error the form keeps the
        // edits so Save can be tried again.
        var error = await Pos.SaveAsync(form);
        saving = false;
        if (error != null)
        {
            statusText = error;
            statusKind = "error";
            return;
        }

        // Load takes a new snapshot so IsDirty turns false and Undo is disabled after a successful
        // save.
        Load();
        statusText = Lang.T("Saved ✓ {0}", DateTime.Now.ToString(Dates.F(""), CultureInfo.InvariantCulture));
        statusKind = "ok";
    }

    // ── Layout ───────────────────────────────────────────────────────────────
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Callbacks are created with this component as receiver, so the page renders again after
        // each click handler finishes.
        EventCallback<MouseEventArgs> Click(Action action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);
        EventCallback<MouseEventArgs> ClickAsync(Func<Task> action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "storebranch-screen");

        // Header
        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "storebranch-header");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "storebranch-header-left");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "h1");
        builder.AddContent(8, Lang.T("System & Backup"));
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n");
        builder.OpenElement(10, "p");
        builder.AddContent(11, Lang.T("Backups, restore, and settings for this PC."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");
        builder.OpenElement(13, "div");
        // The status class gains "", "ok" or "error" from statusKind, which sets the header's
        // colour state.
        builder.AddAttribute(14, "class", "storebranch-status " + statusKind);
        builder.AddMarkupContent(15, "<span class=\"storebranch-status-dot\"></span>\n");
        builder.OpenElement(16, "div");
        builder.OpenElement(17, "strong");
        // The header title switches to "Unsaved changes" whenever IsDirty is true.
        builder.AddContent(18, IsDirty ? Lang.T("Unsaved changes") : Lang.T("Configuration"));
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n");
        builder.OpenElement(20, "small");
        builder.AddContent(21, statusText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n\n");

        builder.OpenElement(23, "main");
        // Without a developer session only the backup panel is drawn, so the layout uses a single
        // column.
        builder.AddAttribute(24, "class", Auth.IsDeveloperSession ? "storebranch-layout" : "storebranch-layout single");

        // Backup & restore panel
        builder.OpenElement(25, "section");
        builder.AddAttribute(26, "class", "storebranch-panel rp-panel");
        // The backup panel's whole content is handed to TouchScroller as its ChildContent.
        builder.OpenComponent<TouchScroller>(27);
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(inner =>
        {
            // The This PC panel, which holds the update section, is drawn only for developer
            // sessions, so everyone else gets the version and update line here.
            if (!Auth.IsDeveloperSession)
            {
                var ready = Updates.Stage == UpdateStage.Ready;
                inner.OpenElement(29, "div");
                inner.AddAttribute(30, "class", "sys-status " + (ready ? "warn" : ""));
                inner.OpenElement(31, "span");
                inner.AddContent(32, ready ? "⬆" : "ℹ");
                inner.CloseElement();
                inner.AddMarkupContent(33, "\n");
                inner.OpenElement(34, "div");
                inner.OpenElement(35, "strong");
                inner.AddContent(36, Lang.T("DorviNor version"));
                inner.AddContent(37, " ");
                inner.AddContent(38, Updates.CurrentVersion);
                inner.CloseElement();
                inner.AddMarkupContent(39, "\n");
                inner.OpenElement(40, "small");
                inner.AddContent(41, UpdateText);
                inner.CloseElement();
                if (ready)
                {
                    inner.OpenElement(42, "small");
                    inner.AddContent(43, Lang.T("Restart DorviNor to finish the update."));
                    inner.CloseElement();
                }
                inner.CloseElement();
                inner.CloseElement();
            }

            inner.OpenElement(44, "div");
            inner.AddAttribute(45, "class", "storebranch-panel-title");
            inner.AddMarkupContent(46, "<span class=\"storebranch-panel-icon\">💾</span>\n");
            inner.OpenElement(47, "div");
            inner.OpenElement(48, "h2");
            inner.AddContent(49, Lang.T("Backup"));
            inner.CloseElement();
            inner.AddMarkupContent(50, "\n");
            inner.OpenElement(51, "p");
            inner.AddContent(52, Lang.T("One file with everything: shop details, prices, settings, users, corporate."));
            inner.CloseElement();
            inner.CloseElement();
            inner.CloseElement();
            inner.AddMarkupContent(53, "\n\n");

            inner.OpenElement(54, "div");
            inner.AddAttribute(55, "class", "sys-status " + (BackupIsOld ? "warn" : ""));
            inner.OpenElement(56, "span");
            inner.AddContent(57, BackupIsOld ? "⚠" : "✓");
            inner.CloseElement();
            inner.AddMarkupContent(58, "\n");
            inner.OpenElement(59, "div");
            inner.OpenElement(60, "strong");
            inner.AddContent(61, LastBackupText);
            inner.CloseElement();
            inner.AddMarkupContent(62, "\n");
            inner.OpenElement(63, "small");
            inner.AddContent(64, Lang.T("{0} backup(s) in {1}", backups.Count, FolderLabel));
            inner.CloseElement();
            // The last automatic backup message is drawn only when it is non-empty.
            if (!string.IsNullOrEmpty(Backup.LastAutoMessage))
            {
                inner.OpenElement(65, "small");
                inner.AddContent(66, Backup.LastAutoMessage);
                inner.CloseElement();
            }
            inner.OpenElement(67, "small");
            inner.AddMarkupContent(68, "☁ ");
            inner.AddContent(69, CloudText);
            inner.CloseElement();
            inner.CloseElement();
            inner.CloseElement();
            inner.AddMarkupContent(70, "\n\n");

            inner.OpenElement(71, "div");
            inner.AddAttribute(72, "class", "rp-actions");
            inner.OpenElement(73, "button");
            inner.AddAttribute(74, "type", "button");
            inner.AddAttribute(75, "class", "rp-primary");
            inner.AddAttribute(76, "disabled", busy);
            inner.AddAttribute(77, "onclick", ClickAsync(BackupNowAsync));
            inner.AddContent(78, busy ? Lang.T("Working…") : Lang.T("💾 Back Up Now"));
            inner.CloseElement();
            inner.AddMarkupContent(79, "\n");
            inner.OpenElement(80, "button");
            inner.AddAttribute(81, "type", "button");
            // Opens the current folder, which may be an unsaved choice from ChooseFolder.
            inner.AddAttribute(82, "onclick", Click(() => BackupService.OpenFolder(CurrentFolder)));
            inner.AddMarkupContent(83, "📂 ");
            inner.AddContent(84, Lang.T("Open Folder"));
            inner.CloseElement();
            inner.CloseElement();
            inner.AddMarkupContent(85, "\n\n");

            inner.OpenElement(86, "label");
            inner.AddAttribute(87, "class", "set-label");
            inner.AddContent(88, Lang.T("Keep backups in"));
            inner.CloseElement();
            inner.AddMarkupContent(89, "\n");
            inner.OpenElement(90, "div");
            inner.AddAttribute(91, "class", "sys-folders");
            // One button per suggested folder, highlighted by SameFolder; each lambda captures its
            // own loop variable, so every button passes its own path.
            foreach (var choice in folders)
            {
                inner.OpenElement(92, "button");
                inner.AddAttribute(93, "type", "button");
                inner.AddAttribute(94, "class", SameFolder(choice.Path) ? "sys-folder on" : "sys-folder");
                inner.AddAttribute(95, "onclick", ClickAsync(() => ChooseFolder(choice.Path)));
                inner.OpenElement(96, "span");
                inner.AddContent(97, choice.Icon);
                inner.CloseElement();
                inner.AddMarkupContent(98, "\n");
                inner.OpenElement(99, "div");
                inner.OpenElement(100, "strong");
                inner.AddContent(101, choice.Label);
                inner.CloseElement();
                inner.AddMarkupContent(102, "\n");
                inner.OpenElement(103, "small");
                inner.AddContent(104, choice.Hint);
                inner.CloseElement();
                inner.CloseElement();
                inner.CloseElement();
            }
            inner.OpenElement(105, "button");
            inner.AddAttribute(106, "type", "button");
            inner.AddAttribute(107, "class", "sys-folder");
            // Looks for suggested folders again, e.g. after a USB stick is plugged in, without
            // reloading the backup list.
            inner.AddAttribute(108, "onclick", ClickAsync(RefreshFolders));
            inner.AddMarkupContent(109, "<span>↻</span>\n");
            inner.OpenElement(110, "div");
            inner.OpenElement(111, "strong");
            inner.AddContent(112, Lang.T("Refresh"));
            inner.CloseElement();
            inner.OpenElement(113, "small");
            inner.AddContent(114, Lang.T("Plugged in a USB stick?"));
            inner.CloseElement();
            inner.CloseElement();
            inner.CloseElement();
            inner.CloseElement();
            inner.AddMarkupContent(115, "\n");
            inner.OpenElement(116, "small");
            inner.AddAttribute(117, "class", "set-help");
            inner.AddContent(118, Lang.T("Tip: choose OneDrive or Google Drive and every backup is copied to the cloud too — safe even if this PC breaks."));
            inner.CloseElement();
            inner.AddMarkupContent(119, "\n\n");

            // The toggle writes through SY into the unsaved form, so the daily backup switch takes
            // effect only after Save.
            inner.AddContent(120, Toggle(SY.AutoBackupDaily, v => SY.AutoBackupDaily = v,
                "Back up automatically every day", "The first time DorviNor runs each day (checked every hour)."));
            inner.AddMarkupContent(121, "\n\n");

            inner.OpenElement(122, "label");
            inner.AddAttribute(123, "class", "set-label");
            inner.AddContent(124, Lang.T("Keep the newest"));
            inner.CloseElement();
            inner.AddMarkupContent(125, "\n");
            inner.OpenElement(126, "div");
            inner.AddAttribute(127, "class", "set-chips");
            // Each chip's lambda captures its own value from the loop, so a click sets
            // SY.KeepBackups to that number in the unsaved form.
            foreach (var keep in KeepOptions)
            {
                inner.OpenElement(128, "button");
                inner.AddAttribute(129, "type", "button");
                inner.AddAttribute(130, "class", SY.KeepBackups == keep ? "set-chip on" : "set-chip");
                inner.AddAttribute(131, "onclick", Click(() => SY.KeepBackups = keep));
                inner.AddContent(132, keep);
                inner.AddContent(133, " ");
                inner.AddContent(134, Lang.T("backups"));
                inner.CloseElement();
            }
            inner.CloseElement();
            inner.AddMarkupContent(135, "\n\n");

            inner.OpenElement(136, "div");
            inner.AddAttribute(137, "class", "storebranch-panel-title rp-subtitle");
            inner.AddMarkupContent(138, "<span class=\"storebranch-panel-icon\">↺</span>\n");
            inner.OpenElement(139, "div");
            inner.OpenElement(140, "h2");
            inner.AddContent(141, Lang.T("Restore"));
            inner.CloseElement();
            inner.AddMarkupContent(142, "\n");
            inner.OpenElement(143, "p");
            inner.AddContent(144, Lang.T("Go back to a backup, or copy the setup from another branch."));
            inner.CloseElement();
            inner.CloseElement();
            inner.CloseElement();
            inner.AddMarkupContent(145, "\n\n");

            inner.OpenElement(146, "div");
            inner.AddAttribute(147, "class", "rp-actions");
            inner.OpenElement(148, "button");
            inner.AddAttribute(149, "type", "button");
            inner.AddAttribute(150, "onclick", ClickAsync(ChooseFileAsync));
            inner.AddMarkupContent(151, "📁 ");
            inner.AddContent(152, Lang.T("Choose a Backup File…"));
            inner.CloseElement();
            inner.CloseElement();
            inner.AddMarkupContent(153, "\n\n");

            inner.OpenElement(154, "div");
            inner.AddAttribute(155, "class", "sys-backups");
            if (backups.Count == 0)
            {
                inner.OpenElement(156, "div");
                inner.AddAttribute(157, "class", "rp-empty");
                inner.AddContent(158, Lang.T("No backups in this folder yet."));
                inner.CloseElement();
            }
            // Only the first 12 backups are listed; the count above still covers every backup in
            // the folder.
            foreach (var item in backups.Take(12))
            {
                inner.OpenElement(159, "div");
                inner.AddAttribute(160, "class", "sys-backup");
                inner.OpenElement(161, "div");
                inner.OpenElement(162, "strong");
                inner.AddContent(163, item.CreatedAt.ToString(Dates.F(""), CultureInfo.InvariantCulture));
                inner.CloseElement();
                inner.AddMarkupContent(164, "\n");
                inner.OpenElement(165, "small");
                inner.AddContent(166, string.IsNullOrEmpty(item.Branch) ? "" : item.Branch + " • ");
                inner.AddContent(167, KindText(item.Kind));
                inner.AddMarkupContent(168, " • ");
                // Integer division rounds down, so a 1,500-byte backup shows as 1 KB and one under
                // 1,024 bytes as 0 KB.
                inner.AddContent(169, item.Bytes / 1024L);
                inner.AddContent(170, " KB");
                // A path ending in .zip, in any case, is labelled "old, not sealed"; every other
                // file gets the padlock.
                inner.AddContent(171, item.Path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? " • " + Lang.T("old, not sealed") : " • 🔒");
                inner.CloseElement();
                inner.CloseElement();
                inner.AddMarkupContent(172, "\n");
                inner.OpenElement(173, "button");
                inner.AddAttribute(174, "type", "button");
                inner.AddAttribute(175, "onclick", ClickAsync(() => AskRestoreAsync(item.Path)));
                inner.AddMarkupContent(176, "↺ ");
                inner.AddContent(177, Lang.T("Restore"));
                inner.CloseElement();
                inner.CloseElement();
            }
            inner.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // This PC panel, for support sessions only
        if (Auth.IsDeveloperSession)
        {
            // The second panel holds machine tools, the info table, updates and cloud notes, and
            // is drawn only for developer sessions.
            builder.OpenElement(178, "section");
            builder.AddAttribute(179, "class", "storebranch-panel rp-panel");
            builder.OpenComponent<TouchScroller>(180);
            builder.AddAttribute(181, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenElement(182, "div");
                inner.AddAttribute(183, "class", "storebranch-panel-title");
                inner.AddMarkupContent(184, "<span class=\"storebranch-panel-icon\">🖥\uFE0F</span>\n");
                inner.OpenElement(185, "div");
                inner.OpenElement(186, "h2");
                inner.AddContent(187, Lang.T("This PC"));
                inner.CloseElement();
                inner.AddMarkupContent(188, "\n");
                inner.OpenElement(189, "p");
                inner.AddContent(190, Environment.MachineName);
                inner.AddMarkupContent(191, " • ");
                inner.AddContent(192, Store.Current.DisplayName);
                inner.CloseElement();
                inner.CloseElement();
                inner.CloseElement();
                inner.AddMarkupContent(193, "\n\n");

                inner.OpenElement(194, "button");
                inner.AddAttribute(195, "type", "button");
                // Drawn by hand instead of with Toggle because it calls ToggleStartup at once
                // rather than writing into the form.
                inner.AddAttribute(196, "class", "storebranch-toggle " + (startWithWindows ? "enabled" : ""));
                inner.AddAttribute(197, "onclick", Click(ToggleStartup));
                inner.AddMarkupContent(198, "<span class=\"storebranch-toggle-switch\"><span></span></span>\n");
                inner.OpenElement(199, "div");
                inner.OpenElement(200, "strong");
                inner.AddContent(201, Lang.T("Start DorviNor when Windows starts"));
                inner.CloseElement();
                inner.AddMarkupContent(202, "\n");
                inner.OpenElement(203, "small");
                inner.AddContent(204, Lang.T("The POS opens by itself after the PC is switched on. (Changes at once.)"));
                inner.CloseElement();
                inner.CloseElement();
                inner.CloseElement();
                inner.AddMarkupContent(205, "\n\n");

                inner.OpenElement(206, "div");
                inner.AddAttribute(207, "class", "rp-actions");
                inner.OpenElement(208, "button");
                inner.AddAttribute(209, "type", "button");
                inner.AddAttribute(210, "onclick", ClickAsync(AskRestartAsync));
                inner.AddMarkupContent(211, "🔄 ");
                inner.AddContent(212, Lang.T("Restart DorviNor"));
                inner.CloseElement();
                inner.AddMarkupContent(213, "\n");
                inner.OpenElement(214, "button");
                inner.AddAttribute(215, "type", "button");
                inner.AddAttribute(216, "class", "sys-reset");
                inner.AddAttribute(217, "onclick", ClickAsync(AskResetAsync));
                inner.AddMarkupContent(218, "🧹 ");
                inner.AddContent(219, Lang.T("Reset to a New Shop"));
                inner.CloseElement();
                inner.AddMarkupContent(220, "\n");
                inner.OpenElement(221, "button");
                inner.AddAttribute(222, "type", "button");
                // The method group is wrapped by Click so the page renders again after it runs.
                inner.AddAttribute(223, "onclick", Click(SetupState.OpenTest));
                inner.AddMarkupContent(224, "🧭 ");
                inner.AddContent(225, Lang.T("Test the Setup Wizard"));
                inner.CloseElement();
                inner.CloseElement();
                inner.AddMarkupContent(226, "\n");
                inner.OpenElement(227, "small");
                inner.AddAttribute(228, "class", "set-help");
                inner.AddContent(229, Lang.T("Reset is for demo units and new installations: a backup is made first, then everything is cleared."));
                inner.CloseElement();
                inner.AddMarkupContent(230, "\n\n");

                inner.OpenElement(231, "div");
                inner.AddAttribute(232, "class", "storebranch-panel-title rp-subtitle");
                inner.AddMarkupContent(233, "<span class=\"storebranch-panel-icon\">ℹ\uFE0F</span>\n");
                inner.OpenElement(234, "div");
                inner.OpenElement(235, "h2");
                inner.AddContent(236, Lang.T("Information"));
                inner.CloseElement();
                inner.AddMarkupContent(237, "\n");
                inner.OpenElement(238, "p");
                inner.AddContent(239, Lang.T("Useful when asking for support."));
                inner.CloseElement();
                inner.CloseElement();
                inner.CloseElement();
                inner.AddMarkupContent(240, "\n\n");

                inner.OpenElement(241, "table");
                inner.AddAttribute(242, "class", "sys-info");
                inner.OpenElement(243, "tr");
                inner.OpenElement(244, "th");
                inner.AddContent(245, Lang.T("DorviNor version"));
                inner.CloseElement();
                inner.OpenElement(246, "td");
                inner.AddContent(247, BackupService.AppVersion);
                inner.CloseElement();
                inner.CloseElement();
                inner.AddMarkupContent(248, "\n");
                inner.OpenElement(249, "tr");
                inner.AddMarkupContent(250, "<th>Windows</th>");
                inner.OpenElement(251, "td");
                inner.AddContent(252, Environment.OSVersion.VersionString);
                inner.CloseElement();
                inner.CloseElement();
                inner.AddMarkupContent(253, "\n");
                inner.OpenElement(254, "tr");
                inner.AddMarkupContent(255, "<th>.NET</th>");
                inner.OpenElement(256, "td");
                inner.AddContent(257, Environment.Version);
                inner.CloseElement();
                inner.CloseElement();
                inner.AddMarkupContent(258, "\n");
                inner.OpenElement(259, "tr");
                inner.OpenElement(260, "th");
                inner.AddContent(261, Lang.T("Screen engine"));
                inner.CloseElement();
                inner.OpenElement(262, "td");
                inner.AddContent(263, webViewVersion);
                inner.CloseElement();
                inner.CloseElement();
                inner.AddMarkupContent(264, "\n");
                inner.OpenElement(265, "tr");
                inner.OpenElement(266, "th");
                inner.AddContent(267, Lang.T("Data folder"));
                inner.CloseElement();
                inner.OpenElement(268, "td");
                inner.AddContent(269, JsonFileStore.DataFolder);
                inner.AddContent(270, " (");
                inner.AddContent(271, dataBytes / 1024L);
                inner.AddContent(272, " KB)");
                inner.CloseElement();
                inner.CloseElement();
                inner.AddMarkupContent(273, "\n");
                inner.OpenElement(274, "tr");
                inner.OpenElement(275, "th");
                inner.AddContent(276, Lang.T("Error log"));
                inner.CloseElement();
                inner.OpenElement(277, "td");
                // One decimal at most: 1,536 bytes show as "1.5 KB" and 2,048 bytes as "2 KB",
                // because the format drops a zero decimal.
                inner.AddContent(278, ErrorLogSize == 0L ? Lang.T("No errors recorded ✓") : $"{ErrorLogSize / 1024d:0.#} KB");
                inner.CloseElement();
                inner.CloseElement();
                inner.CloseElement();
                inner.AddMarkupContent(279, "\n\n");

                inner.OpenElement(280, "div");
                inner.AddAttribute(281, "class", "rp-actions");
                inner.OpenElement(282, "button");
                inner.AddAttribute(283, "type", "button");
                inner.AddAttribute(284, "onclick", Click(() => BackupService.OpenFolder(JsonFileStore.DataFolder)));
                inner.AddMarkupContent(285, "📂 ");
                inner.AddContent(286, Lang.T("Data Folder"));
                inner.CloseElement();
                inner.AddMarkupContent(287, "\n");
                inner.OpenElement(288, "button");
                inner.AddAttribute(289, "type", "button");
                // Both log buttons are disabled while the cached size is zero.
                inner.AddAttribute(290, "disabled", ErrorLogSize == 0L);
                inner.AddAttribute(291, "onclick", Click(OpenErrorLog));
                inner.AddMarkupContent(292, "📄 ");
                inner.AddContent(293, Lang.T("Error Log"));
                inner.CloseElement();
                inner.AddMarkupContent(294, "\n");
                inner.OpenElement(295, "button");
                inner.AddAttribute(296, "type", "button");
                inner.AddAttribute(297, "disabled", ErrorLogSize == 0L);
                inner.AddAttribute(298, "onclick", Click(ClearErrorLog));
                inner.AddMarkupContent(299, "🧹 ");
                inner.AddContent(300, Lang.T("Clear Log"));
                inner.CloseElement();
                inner.CloseElement();
                inner.AddMarkupContent(301, "\n\n");

                inner.OpenElement(302, "div");
                inner.AddAttribute(303, "class", "storebranch-panel-title rp-subtitle");
                inner.AddMarkupContent(304, "<span class=\"storebranch-panel-icon\">⬆\uFE0F</span>\n");
                inner.OpenElement(305, "div");
                inner.OpenElement(306, "h2");
                inner.AddContent(307, Lang.T("Software Updates"));
                inner.CloseElement();
                inner.AddMarkupContent(308, "\n");
                inner.OpenElement(309, "p");
                inner.AddContent(310, Lang.T("DorviNor updates itself from the DorviNor server when this PC is online."));
                inner.CloseElement();
                inner.CloseElement();
                inner.CloseElement();
                inner.AddMarkupContent(311, "\n");
                inner.OpenElement(312, "table");
                inner.AddAttribute(313, "class", "sys-info");
                inner.OpenElement(314, "tr");
                inner.OpenElement(315, "th");
                inner.AddContent(316, Lang.T("This version"));
                inner.CloseElement();
                inner.OpenElement(317, "td");
                inner.AddContent(318, Updates.CurrentVersion);
                inner.CloseElement();
                inner.CloseElement();
                inner.AddMarkupContent(319, "\n");
                inner.OpenElement(320, "tr");
                inner.OpenElement(321, "th");
                inner.AddContent(322, Lang.T("Status"));
                inner.CloseElement();
                inner.OpenElement(323, "td");
                inner.AddContent(324, UpdateText);
                inner.CloseElement();
                inner.CloseElement();
                inner.CloseElement();
                // The ready note and the apply button appear only in the Ready stage.
                if (Updates.Stage == UpdateStage.Ready)
                {
                    inner.OpenElement(325, "div");
                    inner.AddAttribute(326, "class", "rp-empty");
                    inner.AddContent(327, Lang.T("Version {0} is ready. It will be used the next time DorviNor starts — or install it now.", Updates.NewVersion ?? ""));
                    inner.CloseElement();
                }
                inner.OpenElement(328, "div");
                inner.AddAttribute(329, "class", "rp-actions");
                inner.OpenElement(330, "button");
                inner.AddAttribute(331, "type", "button");
                // Disabled while a check or download is running, so a second check can't start on
                // top of it.
                inner.AddAttribute(332, "disabled", Updates.Stage == UpdateStage.Checking || Updates.Stage == UpdateStage.Downloading);
                inner.AddAttribute(333, "onclick", ClickAsync(CheckUpdatesAsync));
                inner.AddMarkupContent(334, "🔄 ");
                inner.AddContent(335, Lang.T("Check for updates"));
                inner.CloseElement();
                if (Updates.Stage == UpdateStage.Ready)
                {
                    inner.OpenElement(336, "button");
                    inner.AddAttribute(337, "type", "button");
                    inner.AddAttribute(338, "class", "rp-primary");
                    inner.AddAttribute(339, "onclick", Click(Updates.ApplyNowAndRestart));
                    inner.AddMarkupContent(340, "⤵\uFE0F ");
                    inner.AddContent(341, Lang.T("Update now & restart"));
                    inner.CloseElement();
                }
                inner.CloseElement();
                inner.AddMarkupContent(342, "\n\n");

                inner.OpenElement(343, "div");
                inner.AddAttribute(344, "class", "storebranch-panel-title rp-subtitle");
                inner.AddMarkupContent(345, "<span class=\"storebranch-panel-icon\">☁\uFE0F</span>\n");
                inner.OpenElement(346, "div");
                inner.OpenElement(347, "h2");
                inner.AddContent(348, Lang.T("Cloud Sync & Database"));
                inner.CloseElement();
                inner.AddMarkupContent(349, "\n");
                inner.OpenElement(350, "p");
                inner.AddContent(351, Lang.T("Automatic — nothing to set up."));
                inner.CloseElement();
                inner.CloseElement();
                inner.CloseElement();
                inner.AddMarkupContent(352, "\n");
                inner.OpenElement(353, "div");
                inner.AddAttribute(354, "class", "rp-empty");
                inner.AddContent(355, Lang.T("Orders, customers, payments, expenses and closings are saved in the database on this PC first, then sent to the DorviNor cloud every 2 minutes. The shop keeps working when the internet is down and catches up when it's back."));
                inner.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
        // Closes the main layout; the Save bar below sits outside both panels.
        builder.CloseElement();
        builder.AddMarkupContent(356, "\n\n");

        // Save bar
        builder.OpenElement(357, "div");
        builder.AddAttribute(358, "class", "storebranch-save-bar");
        builder.OpenElement(359, "div");
        builder.OpenElement(360, "strong");
        builder.AddContent(361, Lang.T("System & Backup"));
        builder.CloseElement();
        builder.AddMarkupContent(362, "\n");
        builder.OpenElement(363, "small");
        builder.AddContent(364, Lang.T("Backups:"));
        builder.AddContent(365, " ");
        builder.AddContent(366, CurrentFolder);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(367, "\n");
        builder.OpenElement(368, "div");
        builder.AddAttribute(369, "class", "storebranch-save-actions");
        builder.OpenElement(370, "button");
        builder.AddAttribute(371, "type", "button");
        builder.AddAttribute(372, "class", "storebranch-undo-button");
        // Undo is available only when there are unsaved changes and no save is running.
        builder.AddAttribute(373, "disabled", !IsDirty || saving);
        builder.AddAttribute(374, "onclick", ClickAsync(Undo));
        builder.AddMarkupContent(375, "↺ ");
        builder.AddContent(376, Lang.T("Undo"));
        builder.CloseElement();
        builder.AddMarkupContent(377, "\n");
        builder.OpenElement(378, "button");
        builder.AddAttribute(379, "type", "button");
        builder.AddAttribute(380, "class", "storebranch-save-button");
        builder.AddAttribute(381, "disabled", saving);
        builder.AddAttribute(382, "onclick", ClickAsync(SaveAsync));
        builder.AddContent(383, saving ? Lang.T("Saving…") : Lang.T("✓ Save System"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Dialogs
        if (dialog == null) return;

        builder.OpenElement(384, "div");
        builder.AddAttribute(385, "class", "dxpos-overlay");
        builder.OpenElement(386, "div");
        builder.AddAttribute(387, "class", "corp-dialog wide");
        // The restore dialog needs both the dialog name and restoreInfo; if restoreInfo were
        // missing, the overlay would be drawn empty.
        if (dialog == "restore" && restoreInfo is not null)
        {
            builder.OpenElement(388, "h2");
            builder.AddContent(389, Lang.T("Restore this backup?"));
            builder.CloseElement();
            builder.AddMarkupContent(390, "\n");
            builder.OpenElement(391, "p");
            builder.OpenElement(392, "strong");
            builder.AddContent(393, restoreInfo.CreatedAt.ToString(Dates.F(""), CultureInfo.InvariantCulture));
            builder.CloseElement();
            builder.AddMarkupContent(394, "\n");
            builder.AddContent(395, string.IsNullOrEmpty(restoreInfo.Branch) ? "" : " • " + restoreInfo.Branch);
            builder.AddMarkupContent(396, "<br>\n");
            builder.AddContent(397, Lang.T("A safety backup of what is here now is made first. DorviNor restarts afterwards."));
            builder.CloseElement();
            builder.OpenElement(398, "button");
            builder.AddAttribute(399, "type", "button");
            // The two choice buttons read the same flag in opposite ways, so exactly one of them
            // shows as selected.
            builder.AddAttribute(400, "class", restoreSettingsOnly ? "sys-choice" : "sys-choice on");
            builder.AddAttribute(401, "onclick", Click(() => restoreSettingsOnly = false));
            builder.OpenElement(402, "strong");
            builder.AddMarkupContent(403, "↺ ");
            builder.AddContent(404, Lang.T("Everything"));
            builder.CloseElement();
            builder.AddMarkupContent(405, "\n");
            builder.OpenElement(406, "small");
            builder.AddContent(407, Lang.T("Go back to this backup completely — shop details, prices, settings, users, corporate documents."));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(408, "\n");
            builder.OpenElement(409, "button");
            builder.AddAttribute(410, "type", "button");
            builder.AddAttribute(411, "class", restoreSettingsOnly ? "sys-choice on" : "sys-choice");
            builder.AddAttribute(412, "onclick", Click(() => restoreSettingsOnly = true));
            builder.OpenElement(413, "strong");
            builder.AddMarkupContent(414, "🏪 ");
            builder.AddContent(415, Lang.T("Settings & price list only"));
            builder.CloseElement();
            builder.AddMarkupContent(416, "\n");
            builder.OpenElement(417, "small");
            builder.AddContent(418, Lang.T("Copy the setup from another branch. Keeps THIS branch's name, order numbers, users and corporate documents."));
            builder.CloseElement();
            builder.CloseElement();
            if (!string.IsNullOrEmpty(dialogError))
            {
                builder.OpenElement(419, "div");
                builder.AddAttribute(420, "class", "rp-empty error");
                builder.AddContent(421, dialogError);
                builder.CloseElement();
            }
            builder.OpenElement(422, "div");
            builder.AddAttribute(423, "class", "corp-dialog-actions");
            builder.OpenElement(424, "button");
            builder.AddAttribute(425, "type", "button");
            // busy disables Back as well, so the dialog can't be closed while a restore is
            // running.
            builder.AddAttribute(426, "disabled", busy);
            builder.AddAttribute(427, "onclick", Click(CloseDialog));
            builder.AddContent(428, Lang.T("Back"));
            builder.CloseElement();
            builder.AddMarkupContent(429, "\n");
            builder.OpenElement(430, "button");
            builder.AddAttribute(431, "type", "button");
            builder.AddAttribute(432, "class", "danger");
            builder.AddAttribute(433, "disabled", busy);
            builder.AddAttribute(434, "onclick", ClickAsync(RestoreAsync));
            builder.AddContent(435, busy ? Lang.T("Restoring…") : Lang.T("↺ Restore & Restart"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (dialog == "reset")
        {
            builder.OpenElement(436, "h2");
            builder.AddMarkupContent(437, "🧹 ");
            builder.AddContent(438, Lang.T("Reset to a new shop?"));
            builder.CloseElement();
            builder.AddMarkupContent(439, "\n");
            builder.OpenElement(440, "p");
            builder.AddContent(441, Lang.T("Everything on this device is cleared: shop details, price list, settings, users, held orders and corporate documents — like a brand-new installation."));
            builder.AddMarkupContent(442, "<br>\n");
            builder.OpenElement(443, "strong");
            builder.AddContent(444, Lang.T("A full backup is saved first"));
            builder.CloseElement();
            builder.AddContent(445, " ");
            builder.AddContent(446, Lang.T("(Backup list → ↺ Restore brings it all back). After the reset, the Setup Wizard starts."));
            builder.CloseElement();
            builder.AddMarkupContent(447, "\n");
            builder.OpenElement(448, "div");
            builder.AddAttribute(449, "class", "storebranch-field");
            builder.OpenElement(450, "label");
            builder.AddContent(451, Lang.T("Type RESET to confirm"));
            builder.CloseElement();
            builder.AddMarkupContent(452, "\n");
            builder.OpenElement(453, "input");
            builder.AddAttribute(454, "type", "text");
            builder.AddAttribute(455, "maxlength", "10");
            builder.AddAttribute(456, "placeholder", "RESET");
            // The value, the oninput binder and SetUpdatesAttributeName together keep the box and
            // resetConfirm in step on each keystroke, so the Reset button's enabled state updates
            // while typing.
            builder.AddAttribute(457, "value", BindConverter.FormatValue(resetConfirm));
            builder.AddAttribute(458, "oninput", EventCallback.Factory.CreateBinder(this, value => resetConfirm = value, resetConfirm));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            if (!string.IsNullOrEmpty(dialogError))
            {
                builder.OpenElement(459, "div");
                builder.AddAttribute(460, "class", "rp-empty error");
                builder.AddContent(461, dialogError);
                builder.CloseElement();
            }
            builder.OpenElement(462, "div");
            builder.AddAttribute(463, "class", "corp-dialog-actions");
            builder.OpenElement(464, "button");
            builder.AddAttribute(465, "type", "button");
            builder.AddAttribute(466, "disabled", busy);
            builder.AddAttribute(467, "onclick", Click(CloseDialog));
            builder.AddContent(468, Lang.T("Back"));
            builder.CloseElement();
            builder.AddMarkupContent(469, "\n");
            builder.OpenElement(470, "button");
            builder.AddAttribute(471, "type", "button");
            builder.AddAttribute(472, "class", "danger");
            // The box allows 10 characters, and the check trims spaces and ignores case, so
            // "Reset" and " RESET " both enable the button.
            builder.AddAttribute(473, "disabled", busy || !string.Equals(resetConfirm.Trim(), "RESET", StringComparison.OrdinalIgnoreCase));
            builder.AddAttribute(474, "onclick", ClickAsync(ResetAsync));
            builder.AddContent(475, busy ? Lang.T("Working…") : Lang.T("🧹 Back Up & Reset"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (dialog == "restart")
        {
            builder.OpenElement(476, "h2");
            builder.AddContent(477, Lang.T("Restart DorviNor?"));
            builder.CloseElement();
            builder.AddMarkupContent(478, "\n");
            builder.OpenElement(479, "p");
            builder.AddContent(480, Lang.T("DorviNor closes and opens again. Any order not saved yet is lost."));
            builder.CloseElement();
            builder.AddMarkupContent(481, "\n");
            builder.OpenElement(482, "div");
            builder.AddAttribute(483, "class", "corp-dialog-actions");
            builder.OpenElement(484, "button");
            builder.AddAttribute(485, "type", "button");
            builder.AddAttribute(486, "onclick", Click(CloseDialog));
            builder.AddContent(487, Lang.T("Back"));
            builder.CloseElement();
            builder.AddMarkupContent(488, "\n");
            builder.OpenElement(489, "button");
            builder.AddAttribute(490, "type", "button");
            builder.AddAttribute(491, "class", "main");
            builder.AddAttribute(492, "onclick", Click(BackupService.RestartApp));
            builder.AddMarkupContent(493, "🔄 ");
            builder.AddContent(494, Lang.T("Restart"));
            builder.CloseElement();
            builder.CloseElement();
        }
        // Closes the dialog box and then the overlay, matching the two elements opened before the
        // branches.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Returns a fragment that captures value at render time; a click passes the opposite of that
    /// value to onChange. Callers pass title and help as plain text, and this helper runs them
    /// through Lang.T.
    /// </summary>
    private RenderFragment Toggle(bool value, Action<bool> onChange, string title, string help) => builder =>
    {
        builder.OpenElement(495, "button");
        builder.AddAttribute(496, "type", "button");
        builder.AddAttribute(497, "class", "storebranch-toggle " + (value ? "enabled" : ""));
        builder.AddAttribute(498, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => onChange(!value)));
        builder.AddMarkupContent(499, "<span class=\"storebranch-toggle-switch\"><span></span></span>\n");
        builder.OpenElement(500, "div");
        builder.OpenElement(501, "strong");
        builder.AddContent(502, Lang.T(title));
        builder.CloseElement();
        builder.AddMarkupContent(503, "\n");
        builder.OpenElement(504, "small");
        builder.AddContent(505, Lang.T(help));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };
}
