using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorviNor.Desktop.Models;

/// <summary>
/// Setup data for one shop — the single source of truth for what a shop IS.
/// </summary>
public sealed class StoreSettings
{
    public string DisplayName { get; set; } = "New Branch";
    public string LegalBusinessName { get; set; } = "";

    /// <summary>E.g. "BR" — short, printable.</summary>
    public string BranchCode { get; set; } = "BR";

    /// <summary>
    /// This is separate from BranchCode, even though both default to "BR". ApplyCountry leaves both
    /// alone.
    /// </summary>
    public string OrderPrefix { get; set; } = "BR";

    /// <summary>
    /// The next number to issue. LastIssuedOrderNumber starts at 0, meaning none has been issued
    /// yet.
    /// </summary>
    public long NextOrderNumber { get; set; } = Services.StoreSettingsService.FirstOrderNumber;

    public string Address { get; set; } = "";

    /// <summary>The branch's business line.</summary>
    public string Phone { get; set; } = "";
    public string WhatsApp { get; set; } = "";
    public string Email { get; set; } = "";

    public string RegistrationNumber { get; set; } = "";
    public string ReceiptHeader { get; set; } = "";
    public string ReceiptFooter { get; set; } = "";

    public long LastIssuedOrderNumber { get; set; }
    public bool LegacyLogoChecked { get; set; }
    /// <summary>PNG/JPEG data URL, or blank to use the built-in logo.</summary>
    public string LogoDataUrl { get; set; } = "";

    public string CountryCode { get; set; } = "MY";
    public string CountryName { get; set; } = "Malaysia";

    /// <summary>Tax name shown on the order, e.g. "SST", "GST", "VAT".</summary>
    public string TaxName { get; set; } = "SST";

    public bool Active { get; set; } = true;

    /// <summary>Digits only, no leading +. Malaysia: 60.</summary>
    public string PhoneCountryCode { get; set; } = "60";

    /// <summary>
    /// This is a .NET format string, so "MM" is the month and "mm" would be minutes.
    /// </summary>
    public string DateFormat { get; set; } = "dd/MM/yyyy";

    public string CurrencySymbol { get; set; } = "RM";

    public string CurrencyWords { get; set; } = "RINGGIT MALAYSIA";

    public string CurrencyMinorWords { get; set; } = "SEN";

    /// <summary>Malaysia's cash sales round to the nearest 5 sen.</summary>
    public decimal CashRoundingStep { get; set; } = 0.05m;

    /// <summary>
    /// This is an IANA zone ID, not a Windows zone name.
    /// </summary>
    public string TimeZoneId { get; set; } = "Asia/Kuala_Lumpur";

    public int DefaultReadyDays { get; set; } = 3;
    /// <summary>
    /// The ready time is 18:00 on the third day after the order, with minute 0.
    /// </summary>
    public int DefaultReadyHour { get; set; } = 18;
    public int DefaultReadyMinute { get; set; }

    public bool Use24Hour { get; set; }

    /// <summary>
    /// This is a shallow copy. Every member is a string, number or bool, so the copy shares no
    /// changeable state with the original.
    /// </summary>
    public StoreSettings Clone() => (StoreSettings)MemberwiseClone();

    /// <summary>
    /// Writes a country's money, phone, date and time rules into the branch. Leaves
    /// the name and the order prefix alone — those are this branch's, not the country's.
    /// </summary>
    public void ApplyCountry(CountryPreset c)
    {
        // Every country field is overwritten together so money, tax, phone and time rules stay
        // consistent. Name, codes, prefix, order numbers and ready defaults are kept.
        CountryCode = c.Code;
        CountryName = c.Name;
        CurrencySymbol = c.CurrencySymbol;
        CurrencyWords = c.CurrencyWords;
        CurrencyMinorWords = c.MinorWords;
        CashRoundingStep = c.CashRoundingStep;
        TaxName = c.TaxName;
        PhoneCountryCode = c.PhoneCode;
        DateFormat = c.DateFormat;
        Use24Hour = c.Use24Hour;
        TimeZoneId = c.TimeZoneId;
    }
}

/// <summary>
/// Machine-local settings, kept apart from the shop's own setup.
/// </summary>
public sealed class SystemSettings
{
    public string BackupFolder { get; set; } = "";

    public bool AutoBackupDaily { get; set; } = true;
    /// <summary>
    /// Keeps 30 backups. The folder is blank by default.
    /// </summary>
    public int KeepBackups { get; set; } = 30;

    public bool OnScreenKeyboard { get; set; } = true;
    public bool OnScreenKeyboardForMouse { get; set; }

    public DeviceMode DeviceMode { get; set; }

    public ScreenTheme ScreenTheme { get; set; }
}
