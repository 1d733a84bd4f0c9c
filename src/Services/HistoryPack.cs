using System.IO.Compression;
using System.Text.Json;

namespace DorviNor.Desktop.Services;

/// <summary>
/// Reads a .wvhist history file without changing anything: opens the
/// envelope, checks it is a history file for a format this version
/// understands, unzips it into a temporary file, and hands each record
/// out one at a time. Nothing is written into a live database, and
/// nothing is overwritten.
/// </summary>
public sealed class HistoryPack : IDisposable
{
    public const string Extension = ".wvhist";

    /// <summary>
    /// Every date in a history file is written with this format, so a file
    /// made on one machine reads the same on any other.
    /// </summary>
    public const string DateFormat = "yyyy-MM-dd'T'HH:mm:ss";

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly string _zip;

    public string FilePath { get; }
    public HistoryManifest Manifest { get; }

    private HistoryPack(string filePath, string zip, HistoryManifest manifest)
    {
        FilePath = filePath;
        _zip = zip;
        Manifest = manifest;
    }

    /// <summary>
    /// Opens and checks a history file. Never opens a backup - a backup is
    /// already a whole database, and it is not what this is for.
    /// </summary>
    public static HistoryPack Open(string path)
    {
        if (!File.Exists(path)) throw new InvalidDataException("File not found.");
        if (!BackupSeal.LooksSealed(path))
            throw new InvalidDataException("This is not a DorviNor history file.");

        // Check what the envelope says before trying to unpack it - so the
        // mistake of opening a backup here says what it is.
        using (var doc = BackupSeal.ReadHeader(path))
        {
            if (doc is null || !doc.RootElement.TryGetProperty("Kind", out var kind)
                || kind.ValueKind != JsonValueKind.String || kind.GetString() != "history")
                throw new InvalidDataException(
                    "This is a DorviNor backup, not a history file. Restore backups in System & Backup.");
        }

        // Each open unpacks to its own temp file, so two packs open at once never share or delete
        // each other's copy. The file lives until Dispose removes it.
        var zip = Path.Combine(Path.GetTempPath(), $"dorvinor-history-{Guid.NewGuid():N}.zip");
        try
        {
            BackupSeal.Open(path, zip);
            using var archive = ZipFile.OpenRead(zip);
            var entry = archive.GetEntry("manifest.json")
                ?? throw new InvalidDataException("The history file has no manifest.");
            HistoryManifest? manifest;
            using (var stream = entry.Open())
                manifest = JsonSerializer.Deserialize<HistoryManifest>(stream, Json);

            if (manifest is null || manifest.Format != "dorvinor-history")
                throw new InvalidDataException("This is not a DorviNor history file.");
            // Version 1 is the newest layout read here. A lower version passes this check.
            if (manifest.Version > 1)
                throw new InvalidDataException(
                    "This history file was made for a newer DorviNor. Update DorviNor first.");

            return new HistoryPack(path, zip, manifest);
        }
        catch (BackupSeal.DamagedException ex)
        {
            // A half-unpacked temp file is removed on every failure path, since the caller never
            // gets a pack to dispose.
            TryDelete(zip);
            // Only the message is kept, so callers see one InvalidDataException type for any
            // damaged, foreign or too-new file.
            throw new InvalidDataException(ex.Message);
        }
        catch
        {
            TryDelete(zip);
            throw;
        }
    }

    /// <summary>
    /// Streams one table's records, one at a time. Never loads the whole
    /// table - a list that could hold hundreds of thousands of rows
    /// would not fit in memory.
    /// </summary>
    public IEnumerable<T> Read<T>(string entryName) where T : class
    {
        // The zip is reopened on each call and enumeration, so several reads can run side by side.
        // Nothing opens until the caller starts enumerating.
        using var archive = ZipFile.OpenRead(_zip);
        var entry = archive.GetEntry(entryName);
        // A missing entry reads as an empty table, not an error.
        if (entry is null) yield break;

        using var reader = new StreamReader(entry.Open(), System.Text.Encoding.UTF8);
        int number = 0;
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            // Counted before blank lines are skipped, so the number in an error matches the line
            // in the file.
            number++;
            if (line.Length == 0) continue;

            T? row;
            try { row = JsonSerializer.Deserialize<T>(line, Json); }
            catch (JsonException ex)
            {
                throw new InvalidDataException($"{entryName} line {number}: {ex.Message}");
            }
            // A line that reads as JSON null is skipped rather than handed out.
            if (row is not null) yield return row;
        }
    }

    /// <summary>An empty field reads as nothing - never an error.</summary>
    public static decimal Dec(string? text) =>
        decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m;

    /// <summary>"yyyy-MM-ddTHH:mm:ss" back to a comparable string, or null.</summary>
    public static string? Date(string? text) =>
        DateTime.TryParseExact(text, DateFormat,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d)
            ? d.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// Deleting the temp zip is all that cleanup needs. A failed delete is ignored.
    /// </summary>
    public void Dispose() => TryDelete(_zip);

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
