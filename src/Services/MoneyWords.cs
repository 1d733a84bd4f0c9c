using System.Globalization;
using Humanizer;
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

/// <summary>
/// The amount in words printed on corporate documents, in the currency words set under Currency /
/// Tax (RINGGIT MALAYSIA … AND SEN … ONLY by default).
/// </summary>
public static class MoneyWords
{
    private static readonly CultureInfo English = new("en");

    public static string Ringgit(decimal amount)
    {
        var cents = (long)Math.Round(Math.Abs(amount) * 100m, MidpointRounding.AwayFromZero);
        var words = $"{Money.Words} {(cents / 100).ToWords(English)}";
        // Without minor-unit words (e.g. RUPIAH) the cents are left out.
        if (cents % 100 > 0 && Money.MinorWords.Length > 0)
            words += $" AND {Money.MinorWords} {(cents % 100).ToWords(English)}";
        return (words + " ONLY").Trim().ToUpperInvariant();
    }
}
