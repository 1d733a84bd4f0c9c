/*
 * Holds a fixed table of country presets and a lookup by country code. Each entry is built
 * positionally: a two-letter code, the country name, the currency symbol and words, then further
 * receipt and format values, ending with an IANA time-zone id. Find searches the same list that
 * All exposes, so the table is the only source of presets.
 */
using System.Collections.Generic;

namespace DorviNor.Desktop.Models;

/// <summary>
/// Country presets for the setup screen and the Currency / Tax settings panel.
/// Picking one fills in the receipt-ready values (RM / SST / Ringgit Malaysia);
/// every field there stays editable afterwards.
/// </summary>
public static class CountryPresets
{
    /// <summary>
    /// Fourteen entries, each with a distinct code, so a lookup by code can match at most one of
    /// them.
    /// </summary>
    public static readonly IReadOnlyList<CountryPreset> All = new List<CountryPreset>
    {
        new("MY", "Malaysia", "RM",  "RINGGIT MALAYSIA", "SEN",
                0.05m, "SST", "60", "dd/MM/yyyy", false, "Asia/Kuala_Lumpur"),
        new("SG", "Singapore", "S$", "SINGAPORE DOLLARS", "CENTS",
                0.05m, "GST", "65", "dd/MM/yyyy", false, "Asia/Singapore"),
        new("BN", "Brunei", "B$",  "BRUNEI DOLLARS", "CENTS",
                0.05m, "",    "673", "dd/MM/yyyy", false, "Asia/Brunei"),
        new("ID", "Indonesia", "Rp",  "RUPIAH", "",
                0m,    "PPN", "62", "dd/MM/yyyy", true,  "Asia/Jakarta"),
        new("TH", "Thailand", "THB", "BAHT", "SATANG",
                0m,    "VAT", "66", "dd/MM/yyyy", true,  "Asia/Bangkok"),
        new("PH", "Philippines", "PHP", "PESOS", "CENTAVOS",
                0m,    "VAT", "63", "MM/dd/yyyy", false, "Asia/Manila"),
        new("VN", "Vietnam", "VND", "DONG", "",
                0m,    "VAT", "84", "dd/MM/yyyy", true,  "Asia/Ho_Chi_Minh"),
        new("IN", "India", "Rs",  "RUPEES", "PAISE",
                0m,    "GST", "91", "dd/MM/yyyy", false, "Asia/Kolkata"),
        new("AE", "United Arab Emirates", "AED", "DIRHAMS", "FILS",
                0m,    "VAT", "971", "dd/MM/yyyy", false, "Asia/Dubai"),
        new("SA", "Saudi Arabia", "SAR", "RIYALS", "HALALAS",
                0m,    "VAT", "966", "dd/MM/yyyy", false, "Asia/Riyadh"),
        new("AU", "Australia", "A$",  "AUSTRALIAN DOLLARS", "CENTS",
                0.05m, "GST", "61", "dd/MM/yyyy", false, "Australia/Sydney"),
        new("NZ", "New Zealand", "NZ$", "NEW ZEALAND DOLLARS", "CENTS",
                0.10m, "GST", "64", "dd/MM/yyyy", false, "Pacific/Auckland"),
        new("GB", "United Kingdom", "GBP", "POUNDS", "PENCE",
                0m,    "VAT", "44", "dd/MM/yyyy", true,  "Europe/London"),
        new("US", "United States", "$",   "US DOLLARS", "CENTS",
                0m,    "Sales Tax", "1", "MM/dd/yyyy", false, "America/New_York"),
    };

    /// <summary>
    /// The type test always succeeds because All is created as a List; List.Find returns the first
    /// entry whose Code equals the argument, or null. The comparison is exact and case-sensitive,
    /// so Find("MY") returns Malaysia but Find("my") returns null.
    /// </summary>
    public static CountryPreset? Find(string code) =>
        All is List<CountryPreset> list ? list.Find(c => c.Code == code) : null;
}
