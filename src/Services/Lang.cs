using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Collections.Concurrent;

namespace DorviNor.Desktop.Services;

/// Interface language. English needs no file: it is the fallback, and debug
/// builds log missing keys to disk (<data>\languages).
/// A shop can also drop a file there to fix wording without a release.
/// Keys are the English strings themselves (falling back to English is free),
/// written inline at the call site: Lang.T("Location").
public static class Lang
{
    public static event Action? Changed;

    public const string English = "en";

    // Each label is written in its own language, with its English name beside it.
    public static readonly IReadOnlyList<Option> All =
    [
        new(English, "English",     "English",             "EN", "en-MY"),
        new("ms",    "Bahasa Melayu", "Malay",              "BM", "ms-MY"),
        new("zh",    "中文",           "Chinese",            "中文","zh-CN"),
        new("id",    "Bahasa Indonesia","Indonesian",       "ID", "id-ID"),
    ];

    public static string Code { get; private set; } = English;
    public static System.Globalization.CultureInfo Culture { get; private set; }
        = System.Globalization.CultureInfo.InvariantCulture;

    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> Loaded = new();
    private static readonly ConcurrentDictionary<string, byte> Missing = new();
    private static readonly JsonSerializerOptions ReadOptions = new()
    { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// The folder shop-made translations live in.
    public static string FolderPath => Path.Combine(JsonFileStore.DataFolder, "languages");

    public static bool IsKnown(string? code) => All.Any(o => o.Code == code);
    public static string Normalize(string? code) => IsKnown(code) ? code! : English;
    public static Option Find(string? code) => All.FirstOrDefault(o => o.Code == code) ?? All[0];

    public static void Set(string? code)
    {
        code = Normalize(code);
        // Only a real change raises Changed, so setting the same language twice doesn't redraw
        // subscribers.
        if (code == Code) return;
        Code = code;
        // An unknown culture name falls back to the invariant culture instead of failing the
        // switch.
        try { Culture = System.Globalization.CultureInfo.GetCultureInfo(Find(code).Culture); }
        catch { Culture = System.Globalization.CultureInfo.InvariantCulture; }
        Changed?.Invoke();
    }

    /// English string in, local string out. With format args:
    ///     Lang.T("{0} remaining", end - now)
    public static string T(string english)
    {
        // Empty input passes through untouched, and English skips the lookup entirely since the
        // key already is the English text.
        if (string.IsNullOrEmpty(english) || Code == English) return english;
        // A blank translation counts as missing, so a half-filled file shows English rather than
        // an empty label.
        if (Dictionary(Code).TryGetValue(english, out var value) && !string.IsNullOrWhiteSpace(value))
            return value;
        NoteMissing(english);
        return english;
    }

    public static string T(string english, params object[] values)
    {
        var s = T(english);
        // A translation whose placeholders don't match the arguments falls back to formatting the
        // English key, so a bad file can't crash a screen.
        try { return string.Format(System.Globalization.CultureInfo.InvariantCulture, s, values); }
        catch (FormatException) { return string.Format(System.Globalization.CultureInfo.InvariantCulture, english, values); }
    }

    /// After a language file is added or edited.
    public static void Reload()
    {
        // Dropping the cache makes the next T call re-read both the shipped and shop files for the
        // current language.
        Loaded.Clear();
        Changed?.Invoke();
    }

    private static IReadOnlyDictionary<string, string> Dictionary(string code) =>
        Loaded.GetOrAdd(code, Load);

    // The file that ships with the app is the base; the shop's file (if any)
    // overrides key by key, so a customisation needn't carry every string.
    private static IReadOnlyDictionary<string, string> Load(string code)
    {
        // Ordinal comparison means keys must match the call site's English exactly, including
        // case.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream($"DorviNor.Desktop.Languages.{code}.json");
            // The shipped file is merged first so the shop file, merged after, wins on any shared
            // key.
            if (stream != null) Merge(map, JsonSerializer.Deserialize<Dictionary<string, string>>(stream, ReadOptions));
        }
        catch (Exception ex) { ErrorLog.Write("Language " + code + " (built-in)", ex); }

        // Each source has its own try, so a broken shop file still leaves the shipped translations
        // in place.
        try
        {
            var file = Path.Combine(FolderPath, code + ".json");
            if (File.Exists(file))
                Merge(map, JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file), ReadOptions));
        }
        catch (Exception ex) { ErrorLog.Write("Language " + code + " (shop file)", ex); }
        return map;
    }

    // Keys starting "_" are commentary in the shipped files; strip them
    // wherever they come from, so a shop file can't leak one onto a screen.
    private static void Merge(Dictionary<string, string> into, Dictionary<string, string>? from)
    {
        if (from == null) return;
        foreach (var (k, v) in from) if (!k.StartsWith('_')) into[k] = v;
    }

    // Debug builds only: each missing phrase is appended once per process.
    [System.Diagnostics.Conditional("DEBUG")]
    private static void NoteMissing(string english)
    {
        // The separator keeps the language and phrase from running together into another pair's
        // key.
        var key = Code + "\u0001" + english;
        // TryAdd makes the append happen once per phrase and language per process, even across
        // threads.
        if (!Missing.TryAdd(key, 0)) return;
        try
        {
            Directory.CreateDirectory(FolderPath);
            File.AppendAllText(Path.Combine(FolderPath, "missing-" + Code + ".txt"),
                System.Text.Json.JsonSerializer.Serialize(english) + Environment.NewLine);
        }
        catch { /* missing-log is a convenience, not state */ }
    }

    public sealed record Option(string Code, string Name, string EnglishName, string Short, string Culture);
}
