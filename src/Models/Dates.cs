using System;
using System.Globalization;

namespace DorviNor.Desktop.Models;

/// <summary>
/// Country-aware date and time formatting —
/// dd/MM/yyyy and 12-hour AM/PM are Malaysia defaults; a country preset or the
/// Currency / Tax panel can switch to MM/dd/yyyy and 24-hour in one place.
/// Every display routes through this so the whole app changes together.
/// </summary>
public static class Dates
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>.NET date format string — e.g. dd/MM/yyyy.</summary>
    public static string DateFormat { get; private set; } = "dd/MM/yyyy";
    public static bool Use24Hour { get; private set; }

    /// <summary>Loaded at startup and whenever the Currency / Tax panel saves.</summary>
    public static void Configure(StoreSettings s)
    {
        DateFormat = string.IsNullOrWhiteSpace(s.DateFormat) ? "dd/MM/yyyy" : s.DateFormat;
        Use24Hour = s.Use24Hour;
    }

    /// <summary>
    /// Applies the 24-hour switch to a .NET time format. The app's built-in
    /// formats say hh/tt (12-hour with AM/PM); in 24-hour mode those become HH
    /// and drop the suffix. "hh:mm:ss tt" → "HH:mm:ss".
    /// </summary>
    public static string F(string format = "")
    {
        var f = format;
        if (Use24Hour) f = f.Replace("hh:mm:ss tt", "HH:mm:ss")
                             .Replace("hh:mm tt", "HH:mm")
                             .Replace("h:mm tt", "H:mm");
        if (DateFormat != "dd/MM/yyyy") f = f.Replace("dd/MM/yyyy", DateFormat);
        return f;
    }

    public static string Date(DateTime value) => value.ToString(DateFormat, Inv);
    public static string Time(DateTime value) => value.ToString(F("hh:mm tt"), Inv);
    public static string DateAndTime(DateTime value) => value.ToString(F("dd/MM/yyyy hh:mm tt"), Inv);
}
