namespace DorviNor.Desktop.Models;

/// <summary>
/// One country's whole set of service-level values.
/// </summary>
/// <param name="Code">The country code.</param>
/// <param name="CurrencySymbol">Currency symbol (RM, US$, S$).</param>
/// <param name="CurrencyWords">Spoken/long-form currency name: "Ringgit".</param>
/// <param name="CashRoundingStep">0 = exact money; 0.05 rounds the cash total to 5 sen.</param>
/// <param name="TimeZoneId">Time zone id, not an offset.</param>
public sealed record CountryPreset(
    string Code,
    string Name,
    string CurrencySymbol,
    string CurrencyWords,
    string MinorWords,
    decimal CashRoundingStep,
    string TaxName,
    string PhoneCode,
    string DateFormat,
    bool Use24Hour,
    string TimeZoneId);
