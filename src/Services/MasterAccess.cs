using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace DorviNor.Desktop.Services;

/// The shared "master code" that gates the long-history screens.
///
/// The code itself is never stored. What ships inside the exe, as an embedded
/// resource, is a one-way fingerprint of it: 16 random salt bytes and a
/// PBKDF2-SHA256 (300,000 rounds) hash. There is nothing to decrypt.
///
/// Changing it only works when run from the project folder: the new fingerprint
/// is written to the file next to the .csproj.
public static class MasterAccess
{
    /// The file a new code is written to, in the project folder.
    public const string FileName = "master-access.json";

    /// The embedded built-in file.
    private const string ResourceName = "DorviNor.Desktop.master-access.json";

    /// PBKDF2 rounds the fingerprint is made with.
    private const int Iterations = 300_000;

    /// True once a code has been set (built in or by the change screen).
    public static bool IsSet => _current is not null;

    /// When the current code was set.
    public static DateTime? ChangedAt => _current?.ChangedAt;

    /// Check a typed code against the stored one. False if nothing is set.
    public static bool Verify(string code)
    {
        var f = _current;
        if (f is null || string.IsNullOrEmpty(code)) return false;
        try
        {
            // Bad base64 in the file throws here and lands in the catch, so access is refused.
            var salt = Convert.FromBase64String(f.Salt);
            var hash = Convert.FromBase64String(f.Hash);
            // Same salt, rounds, SHA-256 and 32-byte length as SaveNewCode, or a correct code will
            // never match.
            var test = Rfc2898DeriveBytes.Pbkdf2(code, salt, Iterations, HashAlgorithmName.SHA256, 32);
            // Compares every byte whatever the input, so timing doesn't show how much of the code
            // matched.
            return CryptographicOperations.FixedTimeEquals(test, hash);
        }
        catch { return false; } // malformed file: never grant
    }

    /// Why a proposed code isn't good enough — e.g. 111111 — or null if it is.
    public static string? Validate(string code)
    {
        if (string.IsNullOrEmpty(code) || code.Length < 8 || code.Length > 12 || !code.All(char.IsDigit))
            return "Master code must be 8 to 12 digits.";
        // Counts distinct digits: 11112222 has 2 and is refused, 12341234 has 4 and passes.
        if (code.Distinct().Count() < 4)
            return "Too easy — use at least 4 different digits.";
        return null;
    }

    /// Store a newly-chosen code. Returns an error message, or null on success.
    /// Writes into the project folder, with a fresh random salt each time.
    public static string? SaveNewCode(string code)
    {
        var bad = Validate(code);
        if (bad is not null) return bad;

        var dir = ProjectFolder();
        if (dir is null) return "Project folder not found — this only works when DorviNor is started from Visual Studio.";
        try
        {
            // A new salt on each save, so the same code gives a different hash every time.
            var salt = RandomNumberGenerator.GetBytes(16);
            var hash = Rfc2898DeriveBytes.Pbkdf2(code, salt, Iterations, HashAlgorithmName.SHA256, 32);
            var f = new MasterFile(Convert.ToBase64String(salt), Convert.ToBase64String(hash), DateTime.Now);
            File.WriteAllText(Path.Combine(dir, FileName), JsonSerializer.Serialize(f, new JsonSerializerOptions { WriteIndented = true }));
            // Swapped in only after the write succeeds, so a failed save leaves the old code
            // working.
            _current = f;
            return null;
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Saving master code", ex);
            return "Could not save: " + ex.Message;
        }
    }

    private static MasterFile? LoadBuiltIn()
    {
        try
        {
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            if (s is null) return null;
            return JsonSerializer.Deserialize<MasterFile>(s);
        }
        catch { return null; }
    }

    /// The project folder: walk up from the exe (at most 7 levels) looking for
    /// the .csproj. Null in an installed copy.
    private static string? ProjectFolder()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        // Stops after 7 levels or at the drive root, whichever comes first.
        for (int i = 0; i < 7 && d is not null; i++, d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "DorviNor.Desktop.csproj"))) return d.FullName;
        return null;
    }

    /// <summary>
    /// Read once at type load. A saved code applies at once but only lasts past restart after a
    /// rebuild embeds the file.
    /// </summary>
    private static MasterFile? _current = LoadBuiltIn();

    private sealed record MasterFile(string Salt, string Hash, DateTime ChangedAt);
}
