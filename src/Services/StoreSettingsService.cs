/*
 * Keeps the store settings loaded from store.json and hands out order numbers. The constructor
 * loads and normalizes the file, or falls back to defaults and records LoadError, then configures
 * Money and Dates. SaveAsync normalizes and validates before taking the lock.
 * ReserveOrderNumberAsync shares that lock, so saves and reservations never interleave their
 * writes. Both write the file before replacing Current and raise Changed after releasing the lock.
 */
using System.Linq;
using System.Text.Json;
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

public sealed class StoreSettingsService
{
    private const string FileName = "store.json";
    /// <summary>
    /// The lowest order number allowed: Normalize raises smaller values to it and Validate rejects
    /// them.
    /// </summary>
    public const long FirstOrderNumber = 100001;

    /// <summary>
    /// Replaced as a whole on save or reserve. A reference taken earlier keeps the old values.
    /// </summary>
    public StoreSettings Current { get; private set; }
    /// <summary>
    /// Set only when reading failed, and cleared by a successful save.
    /// </summary>
    public string? LoadError { get; private set; }
    /// <summary>
    /// SetupState.Needed uses this to show the welcome screen when no file exists.
    /// </summary>
    public bool FileExists => JsonFileStore.Exists(FileName);
    public string FilePath => JsonFileStore.PathFor(FileName);

    public event Action? Changed;

    /// <summary>
    /// Shared by save and reserve, so a save cannot overwrite a number reserved meanwhile and two
    /// reservations never get the same number.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public StoreSettingsService()
    {
        try
        {
            // A missing file gives null, which means defaults and no logo import.
            var loaded = JsonFileStore.Read<StoreSettings>(FileName);
            Current = Normalize(loaded ?? new StoreSettings());
            if (loaded is not null) ImportOldLogoOnce();
        }
        catch (Exception exception)
        {
            // On a read error the defaults are not normalized and the file is not rewritten.
            Current = new StoreSettings();
            LoadError = $"Could not read store.json: {exception.Message}";
        }
        Money.Configure(Current);
        Dates.Configure(Current);
    }

    /// <summary>
    /// One-time import: when no logo is set, the old bundled logo at
    /// <c>wwwroot/images/the-laundry-logo.png</c> (searched up to six folders above the app) is carried over.
    /// </summary>
    private void ImportOldLogoOnce()
    {
        // The flag is saved in the file, so the search runs once even when no logo is found.
        if (Current.LegacyLogoChecked) return;

        try
        {
            string? legacy = null;
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            // Checks the app folder and up to five parents, stopping at the first match or at the
            // drive root.
            for (var i = 0; i < 6 && folder is not null && legacy is null; i++, folder = folder.Parent)
            {
                var candidate = Path.Combine(folder.FullName, "wwwroot", "images", "the-laundry-logo.png");
                if (File.Exists(candidate)) legacy = candidate;
            }

            // An existing logo is kept, but the flag is still set.
            if (string.IsNullOrEmpty(Current.LogoDataUrl) && legacy is not null)
                Current.LogoDataUrl =
                    $"data:image/png;base64,{Convert.ToBase64String(File.ReadAllBytes(legacy))}";

            // Set before writing. If the write fails, the flag lives only in memory and the next
            // start tries again.
            Current.LegacyLogoChecked = true;
            // Written synchronously with JsonFileStore's serializer options, after making sure the
            // data folder exists.
            Directory.CreateDirectory(JsonFileStore.DataFolder);
            File.WriteAllText(JsonFileStore.PathFor(FileName), JsonSerializer.Serialize(Current, JsonFileStore.Options));
        }
        catch (Exception exception) { ErrorLog.Write("Importing old logo", exception); }
    }

    /// <summary>Save and notify. Returns null on success, otherwise a message for the Settings screen.</summary>
    public async Task<string?> SaveAsync(StoreSettings updated)
    {
        // Normalize then Validate run on the clone before the lock. Because Normalize fills a
        // blank prefix from the branch code, the prefix check only fails when the branch code is
        // blank too.
        var clean = Normalize(updated.Clone());
        var error = Validate(clean);
        if (error is not null) return error;

        await _lock.WaitAsync();
        try
        {
            // Checked inside the lock because a reservation may have just moved the counter. With
            // 100005 issued, 100005 is rejected and 100006 is accepted.
            if (clean.NextOrderNumber <= Current.LastIssuedOrderNumber)
                return $"Next Order Number must be higher than {Current.LastIssuedOrderNumber} " +
                       "(that number was already used).";

            // The issued counter is taken from Current, so an edited value can't roll it back.
            clean.LastIssuedOrderNumber = Current.LastIssuedOrderNumber;
            // The file is written first, so a failed write leaves Current, Money and Dates as they
            // were and returns a message.
            await JsonFileStore.WriteAsync(FileName, clean);
            Current = clean;
            LoadError = null;
            Money.Configure(clean);
            Dates.Configure(clean);
        }
        catch (Exception exception)
        {
            return $"Save failed: {exception.Message}";
        }
        finally
        {
            _lock.Release();
        }

        // Raised after the lock is released, and only on success.
        Changed?.Invoke();
        return null;
    }

    /// <summary>
    /// Ignores LastIssuedOrderNumber, so it can differ from what a reservation returns.
    /// </summary>
    public string PreviewNextOrderNumber() =>
        FormatOrderNumber(Current.OrderPrefix, Current.NextOrderNumber);

    /// <summary>Reserve the next number and persist it.</summary>
    public async Task<string> ReserveOrderNumberAsync()
    {
        await _lock.WaitAsync();
        string number;
        try
        {
            var next = Current.Clone();
            // For example, with Next 100003 and last issued 100007, this gives 100008.
            var value = Math.Max(next.NextOrderNumber, next.LastIssuedOrderNumber + 1);
            number = FormatOrderNumber(next.OrderPrefix, value);
            next.LastIssuedOrderNumber = value;
            next.NextOrderNumber = value + 1;
            // If the write throws, Current keeps the old values and the exception reaches the
            // caller. The lock is still released.
            await JsonFileStore.WriteAsync(FileName, next);
            Current = next;
        }
        finally
        {
            _lock.Release();
        }

        Changed?.Invoke();
        return number;
    }

    /// <summary>
    /// The prefix is cleaned and an empty one becomes "BR". The number is padded to at least six
    /// digits, so "ab-1" with 42 gives "AB1-000042".
    /// </summary>
    public static string FormatOrderNumber(string prefix, long number)
    {
        var code = CleanCode(prefix);
        if (code.Length == 0) code = "BR";
        return $"{code}-{number:D6}";
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased, so " br-01 " becomes "BR01".
    /// </summary>
    public static string CleanCode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        return new string(value.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
    }

    public static string? Validate(StoreSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.DisplayName)) return "Enter the Store Display Name.";
        if (string.IsNullOrWhiteSpace(s.BranchCode)) return "Enter a Branch Code (letters/numbers).";
        if (string.IsNullOrWhiteSpace(s.OrderPrefix)) return "Enter an Order Prefix (letters/numbers).";
        if (s.NextOrderNumber < FirstOrderNumber)
            return $"Next Order Number must be {FirstOrderNumber} or higher.";
        return null;
    }

    private static StoreSettings Normalize(StoreSettings s)
    {
        s.DisplayName = (s.DisplayName ?? "").Trim();
        s.LegalBusinessName = (s.LegalBusinessName ?? "").Trim();
        s.BranchCode = CleanCode(s.BranchCode);
        s.OrderPrefix = CleanCode(s.OrderPrefix);
        // An empty prefix takes the branch code.
        if (s.OrderPrefix.Length == 0) s.OrderPrefix = s.BranchCode;
        s.Address = (s.Address ?? "").Trim();
        s.Phone = (s.Phone ?? "").Trim();
        s.WhatsApp = (s.WhatsApp ?? "").Trim();
        s.Email = (s.Email ?? "").Trim();
        s.RegistrationNumber = (s.RegistrationNumber ?? "").Trim();
        s.ReceiptHeader = (s.ReceiptHeader ?? "").Trim();
        s.ReceiptFooter = (s.ReceiptFooter ?? "").Trim();
        // A blank currency symbol becomes "RM".
        if (string.IsNullOrWhiteSpace(s.CurrencySymbol)) s.CurrencySymbol = "RM";
        s.CurrencySymbol = s.CurrencySymbol.Trim();
        s.CountryName = (s.CountryName ?? "").Trim();
        s.CurrencyWords = (s.CurrencyWords ?? "").Trim().ToUpperInvariant();
        s.CurrencyMinorWords = (s.CurrencyMinorWords ?? "").Trim().ToUpperInvariant();
        // The rounding step is kept between 0 and 100.
        s.CashRoundingStep = Math.Clamp(s.CashRoundingStep, 0m, 100m);
        s.LogoDataUrl ??= "";
        s.CountryCode = (s.CountryCode ?? "").Trim().ToUpperInvariant();
        s.TaxName = (s.TaxName ?? "").Trim();
        // Keeps digits only, so "+60" becomes "60".
        s.PhoneCountryCode = new string((s.PhoneCountryCode ?? "").Where(char.IsDigit).ToArray());
        // Any other date format is replaced with dd/MM/yyyy.
        if (s.DateFormat is not ("dd/MM/yyyy" or "MM/dd/yyyy" or "yyyy-MM-dd"))
            s.DateFormat = "dd/MM/yyyy";
        if (string.IsNullOrWhiteSpace(s.TimeZoneId)) s.TimeZoneId = "Asia/Kuala_Lumpur";
        if (s.NextOrderNumber < FirstOrderNumber) s.NextOrderNumber = FirstOrderNumber;
        // A negative issued counter resets to 0.
        if (s.LastIssuedOrderNumber < 0) s.LastIssuedOrderNumber = 0;
        // Ready days are kept within 0–60, the hour within 0–23 and the minute within 0–59.
        s.DefaultReadyDays = Math.Clamp(s.DefaultReadyDays, 0, 60);
        s.DefaultReadyHour = Math.Clamp(s.DefaultReadyHour, 0, 23);
        s.DefaultReadyMinute = Math.Clamp(s.DefaultReadyMinute, 0, 59);
        return s;
    }
}
