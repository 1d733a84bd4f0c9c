/*
 * Chooses a display glyph for a category, item or service row. A saved icon is returned trimmed
 * unless it is blank or the plain cube. Otherwise the name is lowercased and checked against each
 * keyword of a table in turn, and the first keyword it contains gives the glyph. Categories search
 * the category table and then the item table, items the reverse, and both fall back to a fixed
 * glyph. Services search their own table and then fall back on the unit that BillingTypes.ToUnit
 * returns for the billing type.
 */
using System;
using System.Collections.Generic;

namespace DorviNor.Desktop.Models;

/// <summary>
/// Suggests a glyph from a name, so the catalogue shows something better than
/// the same cube for every row. A saved icon other than the plain cube is kept.
/// </summary>
public static class SmartIcons
{
    /// <summary>The default cube.</summary>
    private const string Plain = "▣";

    /// <summary>
    /// Category keywords win over item keywords. For example, "Bags &amp; Shoes" reaches "bag" in
    /// CategoryIcons before any item entry is tried and gets 👜; a name that matches neither table
    /// gets 🏷️.
    /// </summary>
    public static string ForCategory(string? name, string? savedIcon)
        => Pick(name, savedIcon, CategoryIcons, ItemIcons, fallback: "🏷️");

    /// <summary>
    /// Item keywords are tried first, so "T-Shirt" hits "t-shirt" and gets 👕 rather than the 👔 of
    /// the later "shirt". A name that matches neither table gets 🧺.
    /// </summary>
    public static string ForItem(string? name, string? savedIcon)
        => Pick(name, savedIcon, ItemIcons, CategoryIcons, fallback: "🧺");

    /// <summary>A service may carry its own icon; otherwise the service name, then its unit.</summary>
    public static string ForService(string? name, string? billingType, string? savedIcon = null)
    {
        if (!IsPlain(savedIcon)) return savedIcon!.Trim();
        // Service keywords come first. Only when none appears in the name does the unit decide:
        // "kg" gives ⚖️, "sqft" gives 📐 and any other unit gives 🏷️.
        return Match(name, ServiceIcons)
               ?? BillingTypes.ToUnit(billingType) switch
               {
                   "kg" => "⚖️",
                   "sqft" => "📐",
                   _ => "🏷️"
               };
    }

    /// <summary>
    /// Null, empty and whitespace-only values all count as plain, as does the cube with surrounding
    /// spaces. This is why callers can dereference savedIcon once this returns false.
    /// </summary>
    public static bool IsPlain(string? icon) => string.IsNullOrWhiteSpace(icon) || icon.Trim() == Plain;

    private static string Pick(string? name, string? savedIcon, (string K, string G)[] first,
                               (string K, string G)[] second, string fallback)
    {
        if (!IsPlain(savedIcon)) return savedIcon!.Trim();
        return Match(name, first) ?? Match(name, second) ?? fallback;
    }

    /// <summary>First keyword found in the name, so list order is priority order.</summary>
    private static string? Match(string? name, IEnumerable<(string K, string G)> list)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Lowercasing once makes the match case-insensitive only because every keyword in the
        // tables is written in lower case. A keyword containing a capital letter would never
        // match.
        var n = name.ToLowerInvariant();
        foreach (var (keyword, glyph) in list)
        {
            // This is a plain ordinal substring test, so a keyword also matches inside longer
            // words; for example, "pants" contains "pant".
            if (n.Contains(keyword, StringComparison.Ordinal)) return glyph;
        }
        return null;
    }

    // General laundry classes, preferred by the category pickers.
    private static readonly (string K, string G)[] CategoryIcons =
    {
        ("laundry", "🧺"), ("household", "🏠"), ("home", "🏠"), ("carpet", "🧶"), ("rug", "🧶"),
        ("bag", "👜"), ("shoe", "👟"), ("added", "✨"), ("extra", "✨"), ("add-on", "✨"),
        ("express", "⚡"), ("bed", "🛏️"), ("curtain", "🏠"), ("alteration", "🧵"), ("tailor", "🧵"),
        ("corporate", "🏢"), ("uniform", "🦺"), ("wedding", "👰"), ("convo", "🎓"),
        ("kg", "⚖️"), ("weight", "⚖️"), ("garment", "👔"), ("cloth", "👕")
    };

    // Specific garments before general words.
    private static readonly (string K, string G)[] ItemIcons =
    {
        ("t-shirt", "👕"), ("tshirt", "👕"), ("t shirt", "👕"), ("polo", "👕"), ("jersey", "👕"),
        ("shirt", "👔"), ("kemeja", "👔"), ("blouse", "👚"),
        ("jeans", "👖"), ("pant", "👖"), ("trouser", "👖"), ("slack", "👖"), ("seluar", "👖"),
        ("short", "🩳"),
        ("baju kurung", "👘"), ("kurung", "👘"), ("kebaya", "👘"), ("baju melayu", "👘"),
        ("jubah", "👘"), ("kimono", "👘"), ("cheongsam", "👘"), ("saree", "👘"), ("sari", "👘"),
        ("gown", "👰"), ("wedding", "👰"),
        ("robe", "🎓"), ("convo", "🎓"), ("graduation", "🎓"),
        ("dress", "👗"), ("skirt", "👗"),
        ("suit", "🤵"), ("tuxedo", "🤵"),
        ("blazer", "🧥"), ("jacket", "🧥"), ("coat", "🧥"), ("hoodie", "🧥"), ("sweater", "🧥"), ("cardigan", "🧥"),
        ("tie", "👔"), ("scarf", "🧣"), ("tudung", "🧣"), ("shawl", "🧣"), ("hijab", "🧣"),
        ("sock", "🧦"), ("glove", "🧤"), ("cap", "🧢"), ("hat", "🧢"), ("songkok", "🧢"),
        ("uniform", "🦺"), ("apron", "🦺"), ("baby", "🍼"),
        ("underwear", "🩲"), ("lingerie", "👙"), ("bra", "👙"),
        ("bedsheet", "🛏️"), ("bed sheet", "🛏️"), ("sheet", "🛏️"),
        ("comforter", "🛏️"), ("quilt", "🛏️"), ("duvet", "🛏️"), ("blanket", "🛏️"),
        ("pillow", "🛏️"), ("bolster", "🛏️"), ("mattress", "🛏️"),
        ("towel", "🛁"), ("bath", "🛁"),
        ("curtain", "🏠"), ("langsir", "🏠"), ("blind", "🏠"),
        ("sofa", "🛋️"), ("cushion", "🛋️"), ("carpet", "🧶"), ("rug", "🧶"), ("mat", "🧶"),
        ("table cloth", "🍽️"), ("tablecloth", "🍽️"), ("napkin", "🍽️"),
        ("teddy", "🧸"), ("toy", "🧸"), ("soft toy", "🧸"),
        ("heel", "👠"), ("boot", "🥾"), ("sandal", "👡"), ("sneaker", "👟"), ("shoe", "👟"), ("kasut", "👟"),
        ("backpack", "🎒"), ("school bag", "🎒"), ("luggage", "🧳"), ("suitcase", "🧳"),
        ("handbag", "👜"), ("bag", "👜"), ("purse", "👛"), ("wallet", "👛"),
        ("helmet", "⛑️"), ("load", "🧺"), ("kg", "⚖️"), ("bulk", "🧺")
    };

    /// <summary>
    /// Longer phrases sit before the words they contain. So "Wash &amp; Iron" stops at "wash &amp;
    /// iron" (👔) rather than "wash" (🫧), and "Express Wash" hits "express" (⚡) before reaching
    /// "wash".
    /// </summary>
    private static readonly (string K, string G)[] ServiceIcons =
    {
        ("dry clean", "🧥"), ("dryclean", "🧥"), ("cuci kering", "🧥"),
        ("express", "⚡"), ("urgent", "⚡"),
        ("leather", "👞"), ("kulit", "👞"), ("suede", "👞"),
        ("stain", "🧽"), ("deep clean", "🧼"),
        ("hand wash", "🧼"), ("handwash", "🧼"), ("cuci tangan", "🧼"),
        ("wash & iron", "👔"), ("wash and iron", "👔"), ("wash & press", "👔"), ("wash and press", "👔"),
        ("wash & fold", "🧺"), ("wash and fold", "🧺"), ("fold", "🧺"),
        ("wash", "🫧"), ("cuci", "🫧"),
        ("press", "👔"), ("iron", "👔"), ("gosok", "👔"),
        ("steam", "💨"), ("dry", "🌬️"),
        ("starch", "✨"), ("polish", "✨"), ("whiten", "✨"),
        ("repair", "🧵"), ("alter", "🧵"), ("sew", "🧵"), ("button", "🧵"), ("hem", "🧵"),
        ("hang", "👔"),
        ("pickup", "🚚"), ("delivery", "🚚"),
        ("packing", "📦"), ("box", "📦")
    };
}
