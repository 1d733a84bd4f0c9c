using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

/// <summary>
/// Keeps the shop's information safe.
///
/// A backup is one file — a .wvbak — that holds EVERYTHING: all the records,
/// the shop details, the price list, and the setup done on this PC. Take a
/// backup before you change anything important, and copy the file somewhere
/// safe, like a USB stick.
///
/// Backups are made from inside the app, never by copying the raw database
/// file, so a backup is never made while something is being saved.
///
/// A .wvbak is SEALED: it can only be opened by DorviNor, and nothing changed
/// inside it is accepted back. That is because it can be emailed, copied to a
/// USB or shared — anyone could get hold of one. Customers' phone numbers and
/// dues live in here, so a forged backup restored by an owner could wipe the
/// till or put anyone's number against any account. The developer can still
/// restore old unsealed .zip backups.
/// </summary>
public sealed class BackupService : IDisposable
{
    public const string Prefix = "DorviNor-Backup";
    const string ManifestName = "dorvinor-backup.json";
    // Backups made before the rename.
    const string OldPrefix = "SelrolixX-Backup";
    const string OldManifestName = "dobix-backup.json";

    static bool IsManifest(string name) =>
        name == ManifestName || name == OldManifestName;

    static IEnumerable<FileInfo> BackupFiles(string folder)
    {
        var dir = new DirectoryInfo(folder);
        return dir.GetFiles(Prefix + "*" + BackupSeal.Extension)
            .Concat(dir.GetFiles(Prefix + "*.zip"))
            .Concat(dir.GetFiles(OldPrefix + "*.zip"));
    }
    static readonly string[] BranchOnlyFiles = ["store.json", "users.json", "corporate.json"];
    readonly PosSettingsService _pos;
    readonly StoreSettingsService _store;
    Timer? _timer;

    /// <summary>
    /// Fires when a new backup file has been written, so a copy kept elsewhere
    /// can be refreshed without anyone having to remember to upload it by hand.
    /// </summary>
    public event Action<string>? Created;

    // Only one backup (or restore) at a time, so the daily backup and one the
    // employee presses can't interfere with each other.
    readonly SemaphoreSlim _gate = new(1, 1);

    public BackupService(PosSettingsService pos, StoreSettingsService store)
    {
        _pos = pos;
        _store = store;
    }

    /// <summary>The default folder — Documents\DorviNor\Backups.</summary>
    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "DorviNor", "Backups");

    /// <summary>Where the new backup folder really is.</summary>
    public string Folder => FolderFrom(_pos.Current.SystemSetup.BackupFolder);

    /// <summary>Names the app gave itself before "DorviNor". Once such an old folder has been moved
    /// to its new name, a setting that still points into it is read as the same place under the
    /// new name, so the backups in it keep counting.</summary>
    static readonly string[] OldFolderNames = ["Selrolix-X", "Selrolix X"];

    public static string FolderFrom(string setting)
    {
        if (string.IsNullOrWhiteSpace(setting)) return DefaultFolder;
        var folder = setting.Trim();
        try
        {
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            foreach (var oldName in OldFolderNames)
            {
                var oldDefault = Path.Combine(docs, oldName);
                // Only applies once the old folder is gone: while it still exists the setting is
                // left pointing at it, so nothing is redirected to a place that may not hold the
                // files yet.
                if (Directory.Exists(oldDefault)) continue;
                if (!folder.Equals(oldDefault, StringComparison.OrdinalIgnoreCase)
                    && !folder.StartsWith(oldDefault + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase)) continue;
                // Keeps whatever follows the old root. For example "…\Documents\Selrolix-X\Backups"
                // becomes "…\Documents\DorviNor\Backups". The separator check above stops a
                // sibling such as "Selrolix-XY" from matching.
                return Path.Combine(docs, "DorviNor") + folder[oldDefault.Length..];
            }
        }
        catch { /* fine — use the folder as typed */ }
        return folder;
    }

    /// <summary>A line for the Backup page about the last automatic backup.</summary>
    public string? LastAutoMessage { get; private set; }

    public static string AppVersion =>
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version is { } v
            ? v.ToString(3) : "1.0.0";

    /// <summary>
    /// Makes one backup. Safe to call while the shop is busy: writing the
    /// database takes its own lock, and a checkout waits a moment instead of
    /// failing.
    /// </summary>
    /// <param name="folder">Where to put it — "" means the folder in Settings → Backup & PC.
    /// The setting is read on the UI thread, so the folder must be passed in — reading it from a
    /// background thread can throw, and a failed backup left no copy at all.</param>
    public async Task<(bool ok, string message, string? path)> CreateAsync(string kind = "", string? folder = null)
    {
        // An empty string or null falls back to the configured folder. Either way it passes
        // through FolderFrom, so old-name paths are redirected.
        folder = FolderFrom(folder ?? _pos.Current.SystemSetup.BackupFolder);
        // The shop details are read here, with the rest of the settings, before the work
        // moves to a background thread.
        var store = _store.Current;
        var keep = _pos.Current.SystemSetup.KeepBackups;
        // Waits rather than failing: a daily run and a button press queue one behind the other. It
        // is released in the finally even when the work throws.
        await _gate.WaitAsync();
        try
        {
            return await Task.Run(() =>
            {
                Directory.CreateDirectory(folder);

                // WHOSE data this is — the shop is in the FILE NAME, so a folder full of
                // backups (or one copied to a USB) tells you which till they belong to.
                //
                // It comes from the branch code (or the order prefix when there is none), NOT the
                // display name: the display name can be a full sentence, too long for a file name.
                var branch = DorviNor.Desktop.Services.StoreSettingsService.CleanCode(
                    string.IsNullOrWhiteSpace(store.BranchCode) ? store.OrderPrefix : store.BranchCode);
                // "Before changes" etc. tag any backup made for a safety reason, so the
                // list shows why one exists.
                var tag = kind.Length == 0 ? "" : " (" + kind + ")";
                // Minute resolution. Trim drops the trailing space when branch is empty and there
                // is no tag, for example "DorviNor-Backup  2025-01-01 0930" stays internal, not at
                // the end.
                var baseName = $"{Prefix} {branch} {DateTime.Now:yyyy-MM-dd HHmm}{tag}".Trim();
                var target = Path.Combine(folder, baseName + BackupSeal.Extension);
                var suffix = 2;
                while (File.Exists(target))   // two within a minute — keep both
                {
                    // The second file within the same minute becomes "… 2.wvbak", then "… 3.wvbak"
                    // and so on, so no earlier file is overwritten.
                    target = Path.Combine(folder, $"{baseName} {suffix}{BackupSeal.Extension}");
                    suffix++;
                }

                // The unsealed zip goes to the temp folder, never to the backup folder, so
                // BackupFiles can never list it.
                var zip = Path.Combine(Path.GetTempPath(), $"dorvinor-backup-{Guid.NewGuid():N}.zip");
                var tmp = target + ".tmp";
                // Every .json file in the data folder — not a hand-kept list — so anything added to
                // the folder is in the next backup by itself.
                // Sales, customers and anything else are all INSIDE the database
                // file, which is copied separately as a snapshot, so it is consistent
                // even while this till is in the middle of a sale (a bare file copy of a
                // WAL-mode database is NOT safe to take live).
                var files = Directory.Exists(JsonFileStore.DataFolder)
                    ? Directory.GetFiles(JsonFileStore.DataFolder, "*.json")
                    : Array.Empty<string>();
                if (files.Length == 0)
                    return (false, "Nothing to back up yet.", (string?)null);
                string? dbSnapshot = null;
                if (Database.Exists)
                {
                    dbSnapshot = Path.Combine(Path.GetTempPath(), $"dorvinor-backup-{Guid.NewGuid():N}.db");
                    Database.SnapshotTo(dbSnapshot);
                }
                try
                {
                    object manifest;
                    using (var zipArchive = ZipFile.Open(zip, ZipArchiveMode.Create))
                    {
                        foreach (var f in files)
                            using (var src = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (var entry = zipArchive.CreateEntry(Path.GetFileName(f),
                                System.IO.Compression.CompressionLevel.Optimal).Open())
                                src.CopyTo(entry);
                        if (dbSnapshot is not null)
                        {
                            zipArchive.CreateEntryFromFile(dbSnapshot, "dorvinor.db",
                                System.IO.Compression.CompressionLevel.Optimal);
                            // Deleted as soon as it is inside the archive; the finally block
                            // deletes it again in case this step is never reached.
                            try { File.Delete(dbSnapshot); } catch { }
                        }
                        manifest = new
                        {
                            App = "DorviNor",
                            Version = AppVersion,
                            // Which shop these belong to.
                            Shop = store.DisplayName,
                            Branch = branch,
                            Machine = Environment.MachineName,
                            CreatedAt = DateTime.Now,
                            // "before restore" shows up in the list as a note.
                            Kind = kind.Length == 0 ? "manual" : kind,
                            Files = files.Select(f => Path.GetFileName(f))
                                .Concat(dbSnapshot is null ? Array.Empty<string>() : new[] { "dorvinor.db" }).ToArray()
                        };
                        // Written last, after all data entries, and the archive is disposed before
                        // sealing so the zip on disk is complete.
                        using (var w = new StreamWriter(zipArchive.CreateEntry(ManifestName).Open()))
                            w.Write(JsonSerializer.Serialize(manifest, JsonFileStore.Options));
                    }

                    // Seal the finished archive: this is what makes the file
                    // belong to DorviNor and nobody else. Done last, so any
                    // problem above leaves no half-made file behind.
                    BackupSeal.Seal(zip, tmp, manifest);
                    // Written under a temporary name and only renamed once it is
                    // complete, so the daily backup (which searches the folder to
                    // see whether one exists) can't pick up a half-written file.
                    File.Move(tmp, target, overwrite: true);
                }
                finally
                {
                    try { File.Delete(zip); } catch { }
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    if (dbSnapshot is not null) try { File.Delete(dbSnapshot); } catch { }
                }

                // Runs only after a successful move, so a failed backup never deletes older
                // copies.
                Prune(folder, keep);
                // A failing subscriber is logged, not rethrown, so it can't turn a saved backup
                // into a reported failure.
                try { Created?.Invoke(target); } catch (Exception ex) { ErrorLog.Write("After a backup", ex); }
                return (true, "Backup saved ✓ " + Path.GetFileName(target), target);
            });
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Creating backup", ex);
            // This also covers an exception thrown inside Task.Run; the message reaches the user
            // as is.
            return (false, "Backup failed: " + ex.Message, null);
        }
        finally { _gate.Release(); }
    }

    // ── helpers ─────────────────────────────────────────────────────

    static void Prune(string folder, int keep)
    {
        // Sealed .wvbak files and both kinds of .zip share one count, and the newest are kept. At
        // least three always survive: with keep set to 0 or 1, the three newest still stay.
        foreach (var f in BackupFiles(folder)
                     .OrderByDescending(f => f.LastWriteTime)
                     .Skip(Math.Max(3, keep)))
        {
            // A file that is locked or read-only is left for the next prune, so the backup that
            // has just been written is still reported as saved.
            try { f.Delete(); } catch { }
        }
    }

    public List<BackupInfo> List(string? folder = null)
    {
        folder = FolderFrom(folder ?? _pos.Current.SystemSetup.BackupFolder);
        try
        {
            if (!Directory.Exists(folder)) return [];
            return BackupFiles(folder)
                .OrderByDescending(f => f.LastWriteTime)
                .Select(Describe)
                .ToList();
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Listing backups", ex);
            return [];
        }
    }

    public static BackupInfo Describe(FileInfo f)
    {
        var branch = ""; var kind = "manual";
        var when = f.LastWriteTime;

        if (f.Extension.Equals(BackupSeal.Extension, StringComparison.OrdinalIgnoreCase))
        {
            // A sealed backup keeps its details readable without opening it.
            using var details = BackupSeal.ReadHeader(f.FullName);
            // A header that can't be read is still listed, marked "unreadable", so it counts and
            // shows rather than vanishing.
            if (details is null) return new BackupInfo(f.FullName, f.Name, when, f.Length, "", "unreadable");
            if (details.RootElement.TryGetProperty("Branch", out var b) && b.ValueKind == JsonValueKind.String) branch = b.GetString() ?? "";
            if (details.RootElement.TryGetProperty("Kind", out var k) && k.ValueKind == JsonValueKind.String) kind = k.GetString() ?? kind;

            return new BackupInfo(f.FullName, f.Name, when, f.Length, branch, kind);
        }

        try
        {
            using var zip = ZipFile.OpenRead(f.FullName);
            var manifest = zip.GetEntry(ManifestName) ?? zip.GetEntry(OldManifestName);
            if (manifest is not null)
            {
                using var r = new StreamReader(manifest.Open());
                using var doc = JsonDocument.Parse(r.ReadToEnd());
                // For zips, a Branch or Kind that isn't a string throws, and that is caught below
                // as "unreadable".
                if (doc.RootElement.TryGetProperty("Branch", out var b)) branch = b.GetString() ?? "";
                if (doc.RootElement.TryGetProperty("Kind", out var k)) kind = k.GetString() ?? kind;
            }
        }
        catch { kind = "unreadable"; }
        return new BackupInfo(f.FullName, f.Name, when, f.Length, branch, kind);
    }

    /// <summary>When the shop last made any backup — manual or automatic.</summary>
    public DateTime? LastBackupAt => List().FirstOrDefault()?.CreatedAt;

    /// <summary>
    /// Puts a backup back. Three concerns: the file must be a DorviNor backup;
    /// this PC's own printing and branch settings aren't overwritten; and the
    /// current data is backed up first, because every restore is a gamble.
    /// </summary>
    public async Task<(bool ok, string message)> RestoreAsync(string backupPath, bool settingsOnly,
        bool allowPlainZip = false)
    {
        if (!File.Exists(backupPath))
            return (false, "Backup file not found.");

        string? opened = null;
        try
        {
            string zipPath;

            // Checked by content, not extension: a renamed sealed file still takes this path, and
            // an unsealed .wvbak does not.
            if (BackupSeal.LooksSealed(backupPath))
            {
                // Checked and unsealed BEFORE anything on this PC is touched —
                // a forged backup can't even get as far as the safety backup.
                opened = Path.Combine(Path.GetTempPath(), $"dorvinor-restore-{Guid.NewGuid():N}.zip");
                try
                {
                    var file = backupPath; var into = opened;
                    await Task.Run(() => BackupSeal.Open(file, into));
                }
                catch (BackupSeal.DamagedException ex)
                {
                    // The file itself is bad — don't offer an override.
                    ErrorLog.Write("Restoring backup", ex);
                    // No plain-zip retry is offered on this path, even for the developer.
                    return (false, ex.Message);
                }
                zipPath = opened;
            }
            else if (allowPlainZip)
            {
                // An old backup, made before .wvbak existed — and those are
                // plain .zip FILES. Only the developer's restore can reach
                // here, from one of those .zip backups.
                zipPath = backupPath;
            }
            else
                return (false,
                    "This backup is not sealed by DorviNor, so it can't be restored here. " +
                    "Only the developer can restore old .zip backups.");

            // The developer path skips the same-shop check as well.
            return await RestoreZipAsync(zipPath, settingsOnly, developer: allowPlainZip);
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Restoring backup", ex);
            return (false, "Restore failed: " + ex.Message);
        }
        finally
        {
            // The temp unsealed copy is always removed, whatever the outcome.
            if (opened is not null) try { File.Delete(opened); } catch { }
        }
    }

    async Task<(bool ok, string message)> RestoreZipAsync(string zipPath, bool settingsOnly, bool developer = false)
    {
        // Every restore is a gamble — with a wrong file the shop could end up
        // with nothing at all. So the current data is backed up FIRST, and if
        // that can't be done, nothing is restored.
        try
        {
            using (var check = ZipFile.OpenRead(zipPath))
            {
                var hasManifest = check.GetEntry(ManifestName) ?? check.GetEntry(OldManifestName);
                var anyData = check.Entries.Any(e =>
                    e.Name.EndsWith(".json") && !IsManifest(e.Name));
                // Both are needed: a manifest (new or old name) and at least one data .json
                // besides it.
                if (hasManifest is null || !anyData)
                    return (false, "This is not a DorviNor backup file.");

                // A full backup must never be put back into a DIFFERENT shop —
                // that would hand someone else's sales, customers and price list
                // over. Whether it is the same shop is decided by SameShop. A PC
                // whose shop details were never filled in is not checked.
                if (!settingsOnly && !developer && _store.FileExists
                    && !string.IsNullOrWhiteSpace(_store.Current.DisplayName))
                {
                    var branchEntry = check.Entries.FirstOrDefault(e =>
                        Path.GetFileName(e.FullName).Equals("store.json", StringComparison.OrdinalIgnoreCase));
                    if (branchEntry is not null)
                    {
                        using var r = new StreamReader(branchEntry.Open());
                        var theirs = JsonSerializer.Deserialize<StoreSettings>(r.ReadToEnd(),
                            JsonFileStore.Options);
                        // If theirs has no store.json at all, the check is passed.
                        if (theirs is not null && !DorviNor.Desktop.Services.LicenceService.SameShop(theirs, _store.Current))
                            return (false,
                                $"This backup is from another shop or has different shop details (\"{theirs.DisplayName}\", branch {theirs.BranchCode}). " +
                                "Restore it as \"Settings & price list only\", or ask DorviNor for help.");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            return (false, "Can't open the backup: " + ex.Message);
        }

        // This runs before _gate is taken below, because CreateAsync takes the same gate itself.
        // The semaphore holds only one, so taking the gate first would deadlock.
        var safety = await CreateAsync("before restore");
        // An empty data folder means there is nothing to lose, so the restore may go ahead with no
        // safety copy. This depends on the exact wording returned by CreateAsync, so both texts
        // must change together.
        if (!safety.ok && safety.message != "Nothing to back up yet.")
            return (false, "Could not make a safety backup first, so nothing was restored. " + safety.message);

        // This PC's own printing and system settings are read now, so a
        // settings-only restore can keep them on this till.
        var thisPc = _pos.Current;

        await _gate.WaitAsync();
        try
        {
            return await Task.Run(() =>
            {
                Directory.CreateDirectory(JsonFileStore.DataFolder);
                int restored = 0;
                using (var zip = ZipFile.OpenRead(zipPath))
                {
                    // The DATABASE first. Every record lives there, so it is the most
                    // important thing a restore puts back. This process keeps it open,
                    // so CloseAll() lets the file go before it is replaced.
                    var dbEntry = zip.GetEntry("dorvinor.db") ?? zip.GetEntry("dobix.db");
                    if (dbEntry is not null && !settingsOnly)
                    {
                        // Must come before the file is replaced. Once closed, no connection in
                        // this process holds the old file or its sidecars, and the app restarts
                        // afterwards.
                        Database.CloseAll();
                        var dest = Database.FilePath;
                        var tmp = dest + ".restore";
                        // The entry is extracted beside the database and then moved over it. A
                        // failed extraction leaves the old database in place rather than a
                        // half-written one.
                        dbEntry.ExtractToFile(tmp, overwrite: true);
                        // The main file has been closed above, so its -wal / -shm sidecars can be
                        // cleared; they belong to the old database, not the restored one.
                        foreach (var side in new[] { dest + "-wal", dest + "-shm" })
                            if (File.Exists(side)) File.Delete(side);
                        // The sidecars were deleted first. A restored main file sitting next to
                        // the old -wal would have pages from the other database replayed into it.
                        File.Move(tmp, dest, overwrite: true);
                        restored++;
                    }

                    // Then the JSON data files.
                    foreach (var entry in zip.Entries)
                    {
                        var name = Path.GetFileName(entry.FullName);
                        // Only the file name is used, never the entry's folder path, so every file
                        // lands flat in the data folder. Entries that are folders (empty name),
                        // the manifest and anything that isn't .json are skipped.
                        if (name.Length == 0 || IsManifest(name) || !name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                        // A restore that only brings back the settings and the
                        // price list must not replace this PC's own shop details,
                        // staff or corporate accounts either.
                        if (settingsOnly && BranchOnlyFiles.Contains(name,
                                StringComparer.OrdinalIgnoreCase)) continue;
                        var dest = Path.Combine(JsonFileStore.DataFolder, name);
                        var tmp = dest + ".restore";
                        entry.ExtractToFile(tmp, overwrite: true);
                        if (settingsOnly && name.Equals("pos-settings.json", StringComparison.OrdinalIgnoreCase))
                            KeepThisPcDevices(tmp, thisPc);
                        File.Move(tmp, dest, overwrite: true);
                        restored++;
                    }

                    // Files already moved stay in place if a later entry fails; the safety backup
                    // is the way back.
                    return (true, $"Restored {restored} file(s) ✓ DorviNor will now restart.");
                }
            });
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Restoring backup", ex);
            return (false, "Restore failed: " + ex.Message + ". Your safety backup is in the backup folder.");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Clears every file in the data folder, but first makes a safety backup of the data that is
    /// about to go. Error logs are kept. Used when a till is passed on to a NEW shop: someone
    /// else's customers, sales and staff have no business on it.
    /// </summary>
    /// <returns>The same ok/message shape as restore.</returns>
    public async Task<(bool ok, string message)> ResetToNewShopAsync()
    {
        var safety = await CreateAsync("before reset");
        // An empty data folder can still be cleared without a backup. The check depends on
        // CreateAsync's exact wording.
        if (!safety.ok && safety.message != "Nothing to back up yet.")
            return (false, "Could not make the backup first, so nothing was cleared. " + safety.message);

        // Taken only after CreateAsync has released it, as in RestoreZipAsync.
        await _gate.WaitAsync();
        try
        {
            // Error logs are kept.
            return await Task.Run(() =>
            {
                int cleared = 0;
                // Close the database before deleting its file: Windows keeps an open file
                // locked, so a reset that only touched the JSON files would leave every sale
                // quietly alive behind the fresh settings.
                Database.CloseAll();
                if (Directory.Exists(JsonFileStore.DataFolder))
                    foreach (var f in Directory.GetFiles(JsonFileStore.DataFolder))
                    {
                        var fileName = Path.GetFileName(f);
                        // Files named "error.*.log" are kept. Everything else in the top folder is
                        // deleted, including the database and its sidecars; subfolders are not
                        // touched.
                        if (fileName.StartsWith("error.", StringComparison.OrdinalIgnoreCase)
                            && f.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) continue;
                        File.Delete(f); cleared++;
                    }
                // safety.path is null when there was nothing to back up, so the name shown is then
                // empty.
                return (true, $"Cleared {cleared} file(s) ✓ Backup saved: {Path.GetFileName(safety.path ?? "")}. DorviNor will now restart.");
            });
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Reset to a new shop", ex);
            return (false, "Reset failed: " + ex.Message + ". Your backup is in the backup folder.");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Puts this computer's own till setup — which printer and drawer port it uses, and
    /// how wide its paper is — back into the settings file a backup just brought across,
    /// so restoring a shop's backup never silently retargets the printing at a till that
    /// happens to live somewhere else.
    /// </summary>
    static void KeepThisPcDevices(string file, PosSettings thisPc)
    {
        var current = JsonSerializer.Deserialize<PosSettings>(File.ReadAllText(file),
            JsonFileStore.Options);
        if (current is null) return;
        // Everything else in the restored settings is kept; only these device and system parts
        // come from this PC. A null Receipts in the file is created first so the three fields can
        // be set.
        current.Devices = thisPc.Devices;
        current.SystemSetup = thisPc.SystemSetup;
        current.Receipts ??= new ReceiptSettings();
        current.Receipts.PrinterName = thisPc.Receipts.PrinterName;
        current.Receipts.PaperWidthMm = thisPc.Receipts.PaperWidthMm;
        current.Receipts.CharsPerLine = thisPc.Receipts.CharsPerLine;
        File.WriteAllText(file, JsonSerializer.Serialize(current, JsonFileStore.Options));
    }

    public static void RestartApp()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        }
        catch (Exception ex) { ErrorLog.Write("Restarting DorviNor", ex); }
        var app = System.Windows.Application.Current;
        // Dispatcher.Invoke because this may run off the UI thread; the new process is started
        // first so the old one can exit.
        app?.Dispatcher.Invoke(app.Shutdown);
    }

    // ── automatic daily backup ──────────────────────────────────────

    public void StartAutoBackup()
    {
        // Put the new name on the Documents folder this PC still has under its old
        // name.
        MoveOldDocumentsFolder();
        // A laptop that moved here (or whose folder was renamed) must not keep
        // pointing at a file that is no longer there.
        WindowsStartup.Refresh();
        // Steps above run on every call; the timer is created only once.
        if (_timer is not null) return;
        // Checked every hour; at most one automatic copy per day.
        _timer = new Timer(async _ =>
        {
            // A backup must never be able to die silently — that is how a shop ends
            // up finding out, months later, that the copies stopped working.
            await RunDailyIfDueAsync();
        }, null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(1));  // first check after a minute, then hourly
    }

    /// <summary>
    /// Folder names the app used before "DorviNor" — Documents\Selrolix-X and Selrolix X. An old
    /// folder is moved across once, as long as there is no DorviNor folder yet.
    /// </summary>
    static void MoveOldDocumentsFolder()
    {
        try
        {
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var dorvinor = Path.Combine(docs, "DorviNor");
            foreach (var oldName in OldFolderNames)
            {
                var old = Path.Combine(docs, oldName);
                // Only while no DorviNor folder exists. After the first move, later old names stay
                // where they are.
                if (Directory.Exists(old) && !Directory.Exists(dorvinor))
                    Directory.Move(old, dorvinor);
            }
        }
        catch (Exception ex)
        {
            // If this fails, the files stay in the old folder.
            ErrorLog.Write("Moving the old Documents folder to DorviNor", ex);
        }
    }

    public async Task RunDailyIfDueAsync()
    {
        try
        {
            if (!_pos.Current.SystemSetup.AutoBackupDaily) return;
            // "At most one copy a day" means a calendar day — the first check after midnight starts
            // the new one, not the previous copy + 24h.
            if (LastBackupAt is { } last && last.Date == DateTime.Today) return;

            var r = await CreateAsync("auto");
            LastAutoMessage = r.ok
                ? $"Automatic backup {DateTime.Now:hh:mm tt} ✓"
                : "Automatic backup failed: " + r.message;
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Automatic backup", ex);
            LastAutoMessage = "Automatic backup failed: " + ex.Message;
        }
    }

    // ── where backups can go ────────────────────────────────────────

    /// <summary>
    /// Picks up cloud-synced folders already on this PC — OneDrive and Google
    /// Drive — plus any USB drive. Backing up there means a copy lives somewhere
    /// other than this one folder: if the PC itself is lost, cleared or its disk
    /// dies, those backups are usually already somewhere else.
    /// </summary>
    public static List<BackupFolderChoice> SuggestedFolders()
    {
        var found = new List<BackupFolderChoice>
        {
            new("💻", "This PC", DefaultFolder, @"Documents\DorviNor\Backups")
        };

        foreach (var envVar in new[] { "OneDriveConsumer", "OneDriveCommercial", "OneDrive" })
        {
            var root = Environment.GetEnvironmentVariable(envVar);
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
            var path = Path.Combine(root, "DorviNor Backups");
            // Several variables often point at the same OneDrive root; duplicates are skipped.
            if (!found.Any(c => c.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
                found.Add(new BackupFolderChoice("☁️", "OneDrive", path,
                    "Copied to the cloud by OneDrive"));
        }

        try
        {
            foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady))
            {
                var google = Path.Combine(d.RootDirectory.FullName, "My Drive");
                if (Directory.Exists(google))
                    found.Add(new BackupFolderChoice("☁️", "Google Drive",
                        Path.Combine(google, "DorviNor Backups"), "Copied to the cloud by Google Drive"));

                if (d.DriveType == DriveType.Removable)
                {
                    var label = string.IsNullOrWhiteSpace(d.VolumeLabel)
                        ? d.Name.TrimEnd('\\') : d.VolumeLabel + " (" + d.Name.TrimEnd('\\') + ")";
                    found.Add(new BackupFolderChoice("🔌", "USB " + label,
                        Path.Combine(d.RootDirectory.FullName, "DorviNor Backups"),
                        $"{d.AvailableFreeSpace / 1024 / 1024:#,##0} MB free"));
                }
            }
        }
        catch (Exception ex) { ErrorLog.Write("Listing drives", ex); }

        return found;
    }

    /// <summary>How big the whole data folder has grown, in bytes.</summary>
    public static long DataFolderBytes()
    {
        try
        {
            return Directory.Exists(JsonFileStore.DataFolder)
                ? new DirectoryInfo(JsonFileStore.DataFolder).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
                : 0;
        }
        catch { return 0; }
    }

    public static void OpenFolder(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) { ErrorLog.Write("Opening folder", ex); }
    }

    public void Dispose() => _timer?.Dispose();
}

/// <summary>
/// Whether DorviNor opens with Windows — the thing that makes an overnight
/// automatic backup happen at all. It lives in the standard per-user startup
/// key, so it can be turned on without an administrator's password and it only
/// affects this Windows account.
/// </summary>
public static class WindowsStartup
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "DorviNor";
    // Written by the versions before the rename — kept here so an existing till
    // starts with Windows under the new name rather than not at all.
    const string OldValueName = "SelrolixX";

    public static bool IsOn
    {
        get
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
                // The value counts as on if it is present as a string, whatever path it holds.
                return key?.GetValue(ValueName) is string;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Keeps the startup entry pointing at WHERE THIS COPY OF THE APP ACTUALLY IS.
    ///
    /// The entry stores an absolute path, so it goes stale any time the folder moves.
    /// Then the automatic backup simply never runs.
    ///
    /// Called on every start, so it fixes itself. Only DorviNor's own entry (and its
    /// old-name entry) is touched — nothing else among this computer's startup programs.
    /// </summary>
    public static void Refresh()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;

            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            if (key is null) return;

            // The old entry is replaced rather than kept, so only one startup entry ever exists.
            if (key.GetValue(OldValueName) is string)   // a leftover from the old name
            {
                key.DeleteValue(OldValueName, throwOnMissingValue: false);
                key.SetValue(ValueName, "\"" + exe + "\"");
            }

            if (key.GetValue(ValueName) is string current)
            {
                var path = current.Trim('"');
                // The stored path is checked only for existence. A different existing copy of the
                // exe is left as it is.
                if (!File.Exists(path))
                    key.SetValue(ValueName, "\"" + exe + "\"");
            }
        }
        catch (Exception ex) { ErrorLog.Write("Updating start with Windows", ex); }
    }

    /// <returns>An error message, or <c>null</c> on success.</returns>
    public static string? Set(bool on)
    {
        try
        {
            // CreateSubKey opens the key if it exists and creates it if not.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
            if (on)
            {
                var exe = Environment.ProcessPath;
                if (string.IsNullOrEmpty(exe)) return "Could not find DorviNor's program file.";
                key.SetValue(ValueName, "\"" + exe + "\"");
            }
            else
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            return null;
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Start with Windows", ex);
            return "Could not change it: " + ex.Message;
        }
    }
}
