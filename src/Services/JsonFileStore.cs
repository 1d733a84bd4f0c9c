using System.Collections.Concurrent;
using System.Text.Json;

namespace DorviNor.Desktop.Services;

public static partial class JsonFileStore
{
    public static string DataFolder { get; } = PrepareDataFolder();

    /// <summary>
    /// New installs land in %LocalAppData%\DorviNor. An older DobiX folder is
    /// moved across; if the move fails, the old folder is used as it is.
    /// </summary>
    private static string PrepareDataFolder()
    {
        var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var renamed = Path.Combine(baseDir, "DorviNor");
        var legacy = Path.Combine(baseDir, "DobiX");
        try
        {
            // The move happens only when the new folder is absent, so existing DorviNor data is
            // never overwritten by DobiX data.
            if (!Directory.Exists(renamed) && Directory.Exists(legacy))
                Directory.Move(legacy, renamed);
        }
        catch
        {
            // If the move failed partway and created the new folder, the new folder is used.
            if (!Directory.Exists(renamed) && Directory.Exists(legacy)) return legacy;
        }
        return renamed;
    }

    public static string PathFor(string fileName) => Path.Combine(DataFolder, fileName);
    public static bool Exists(string fileName) => File.Exists(PathFor(fileName));

    /// <summary>
    /// One lock per file, so two saves of the same file never run at once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed by full path and ignoring case, matching how Windows treats file names. Locks are
    /// never removed.
    /// </summary>
    private static SemaphoreSlim LockFor(string path) => Locks.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));

    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Reads the whole file while letting other processes keep reading,
    /// writing or deleting it, so a reader never blocks a writer.
    /// </summary>
    private static string? ReadShared(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Reads a file, falling back to the last good copy. Returns null only when
    /// neither the file nor its backup exists, so a caller can tell "no data yet"
    /// apart from "the file did not parse".
    /// </summary>
    public static T? Read<T>(string fileName) where T : class
    {
        var path = PathFor(fileName);
        var backup = path + ".bak";
        // Null is returned only when both copies are absent. A present but blank or null-valued
        // file falls through to the backup instead.
        if (!File.Exists(path) && !File.Exists(backup)) return null;

        Exception? firstFailure = null;
        foreach (var candidate in new[] { path, backup })
        {
            if (!File.Exists(candidate)) continue;
            try
            {
                var text = ReadShared(candidate);
                // Blank text counts as nothing, but it records no failure. If both copies are
                // blank, the result is null, not an exception.
                if (string.IsNullOrWhiteSpace(text)) continue;
                var value = JsonSerializer.Deserialize<T>(text, Options);
                if (value is null) continue;

                // Say in the log when the backup had to stand in for a
                // damaged file.
                if (candidate == backup && firstFailure is not null)
                    ErrorLog.Write($"{fileName} was damaged - the backup copy (.bak) was used", firstFailure);
                return value;
            }
            catch (Exception ex)
            {
                firstFailure ??= ex;
            }
        }
        // Neither copy reads. Set the damaged file aside and throw rather than
        // returning null: callers treat null as "no data yet" and would build
        // the table fresh, and the next save would overwrite what is left.
        if (firstFailure is not null)
        {
            try
            {
                var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                // Copied rather than moved, so the damaged file stays in place for the next read.
                // Overwrite lets two failures in the same second reuse one name.
                File.Copy(path, path + $".damaged-{stamp}", overwrite: true);
            }
            catch { }
            throw firstFailure;
        }
        return null;
    }

    /// <summary>
    /// Deletes *.tmp files left over from a write that never finished. Only
    /// files not written to for over an hour are touched.
    /// </summary>
    public static void CleanTempFiles()
    {
        try
        {
            if (!Directory.Exists(DataFolder)) return;
            foreach (var tmp in Directory.EnumerateFiles(DataFolder, "*.tmp"))
            {
                try
                {
                    // The one-hour age keeps this from deleting the temp file of a write still in
                    // progress.
                    if (File.GetLastWriteTime(tmp) < DateTime.Now.AddHours(-1))
                        File.Delete(tmp);
                }
                catch { }
            }
        }
        catch { }
    }
}
