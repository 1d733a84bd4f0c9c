using System;
using System.Globalization;

namespace DorviNor.Desktop.Models;

/// <summary>
/// Country-aware currency display and cash rounding. Defaults are Malaysian
/// (RM / SST / 5 sen); Configure switches them from the store settings.
/// </summary>
public static class Money
{
    public static string Symbol { get; private set; } = "RM";
    public static string Words { get; private set; } = "RINGGIT MALAYSIA";
    public static string MinorWords { get; private set; } = "SEN";
    /// <summary>Cash rounding step; 0 means no rounding.</summary>
    public static decimal RoundingStep { get; private set; } = 0.05m;
    public static string TaxName { get; private set; } = "SST";

    /// <summary>Loaded at startup and whenever the Currency / Tax panel saves.</summary>
    public static void Configure(StoreSettings s)
    {
        Symbol = string.IsNullOrWhiteSpace(s.CurrencySymbol) ? "RM" : s.CurrencySymbol.Trim();
        Words = s.CurrencyWords ?? "";
        MinorWords = s.CurrencyMinorWords ?? "";
        RoundingStep = s.CashRoundingStep;
        TaxName = s.TaxName ?? "";
    }

    public static string Show(decimal amount, string format = "0.00") =>
        Symbol + " " + amount.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>Rounds a cash amount to the nearest rounding step.</summary>
    public static decimal CashRound(decimal amount)
    {
        if (RoundingStep <= 0) return amount;
        return Math.Round(amount / RoundingStep, MidpointRounding.AwayFromZero) * RoundingStep;
    }
}
