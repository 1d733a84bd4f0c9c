using Microsoft.AspNetCore.Components;

namespace DorviNor.Desktop.Components;

/// <summary>Clean line icon for a POS order category. A picture in <c>Custom</c> is shown
/// as is; otherwise a line icon is picked from the category name.</summary>
public partial class CategoryIcon
{
    [Parameter] public string Name { get; set; } = "";
    /// <summary>The item's own icon — an SVG path picked/imported by the user. When empty,
    /// the icon is picked from the name by a few keywords.</summary>
    [Parameter] public string? Custom { get; set; }

    // Inner SVG geometry for each style, all drawn on a 24x24 grid.
    private const string Washer = "<rect x='4' y='2.5' width='16' height='19' rx='2.5'/>"
        + "<path d='M4 7h16'/>"
        + "<circle cx='7.2' cy='4.8' r='.6' fill='currentColor' stroke='none'/>"
        + "<circle cx='9.4' cy='4.8' r='.6' fill='currentColor' stroke='none'/>"
        + "<path d='M15 4.8h2'/>"
        + "<circle cx='12' cy='14.2' r='4.8'/>"
        + "<path d='M8.6 14.6c1.1-.9 2.3-.9 3.4 0s2.3.9 3.4 0' opacity='.75'/>";

    private const string Bed = "<path d='M3 19.5v-7A2.5 2.5 0 0 1 5.5 10h13a2.5 2.5 0 0 1 2.5 2.5v7'/>"
        + "<path d='M3 16h18'/>"
        + "<path d='M5 10V6.8A1.8 1.8 0 0 1 6.8 5h10.4A1.8 1.8 0 0 1 19 6.8V10'/>"
        + "<rect x='7' y='7.5' width='4' height='2.5' rx='1'/>"
        + "<rect x='13' y='7.5' width='4' height='2.5' rx='1'/>";

    private const string Rug = "<rect x='4.5' y='4' width='15' height='16' rx='1.2'/>"
        + "<rect x='7' y='6.5' width='10' height='11' rx='.6' opacity='.6'/>"
        + "<path d='M12 8.8l3.2 3.2-3.2 3.2L8.8 12z'/>"
        + "<path d='M7 4V2.2M10 4V2.2M14 4V2.2M17 4V2.2M7 21.8V20M10 21.8V20M14 21.8V20M17 21.8V20'/>";

    private const string Bag = "<path d='M4.8 8.5h14.4l-1.1 10.6a2 2 0 0 1-2 1.9H7.9a2 2 0 0 1-2-1.9z'/>"
        + "<path d='M8.8 8.5V6.8a3.2 3.2 0 0 1 6.4 0v1.7'/>"
        + "<path d='M5.4 13.5h13.2' opacity='.6'/>"
        + "<rect x='10.6' y='12.3' width='2.8' height='2.4' rx='.6'/>";

    private const string Sparkle = "<path d='M11 3l1.7 4.8L17.5 9.5l-4.8 1.7L11 16l-1.7-4.8L4.5 9.5l4.8-1.7z'/>"
        + "<path d='M18 14.5l.8 2 2 .8-2 .8-.8 2-.8-2-2-.8 2-.8z'/>"
        + "<path d='M6 16.5l.5 1.3 1.3.5-1.3.5L6 20l-.5-1.2-1.3-.5 1.3-.5z'/>";

    private const string Curtain = "<path d='M2.5 3.5h19'/>"
        + "<path d='M4.5 3.5v17h4c-2-4.5-2.3-10-.8-17'/>"
        + "<path d='M19.5 3.5v17h-4c2-4.5 2.3-10 .8-17'/>"
        + "<path d='M8 12.5c1.4.8 2.6.8 4 0M12 12.5c1.4.8 2.6.8 4 0' opacity='.6'/>";

    private const string Hanger = "<path d='M10.2 5a1.8 1.8 0 1 1 2.6 1.6c-.5.3-.8.7-.8 1.2V8.5'/>"
        + "<path d='M12 8.5L3.2 14.4a1 1 0 0 0 .6 1.8h16.4a1 1 0 0 0 .6-1.8z'/>"
        + "<path d='M7 16.2v3.3h10v-3.3' opacity='.6'/>";

    private const string Iron = "<path d='M2.5 17.5h16a3 3 0 0 0 3-3 6.5 6.5 0 0 0-6.5-6.5H9a3 3 0 0 0-2.9 2.2z'/>"
        + "<path d='M9.5 8V5.5h7.5' />"
        + "<path d='M5 20.5h.01M9 20.5h.01M13 20.5h.01M17 20.5h.01' stroke-width='2.2'/>";

    private const string Bolt = "<path d='M13.5 2.5L4.5 13.5h6.5l-1 8 9-11h-6.5z'/>";

    private const string Pencil = "<path d='M4 20h4L19.2 8.8a2.3 2.3 0 0 0-3.2-3.2L4.8 16.8z'/>"
        + "<path d='M14.5 7l3.2 3.2'/>"
        + "<path d='M13 20h7' opacity='.6'/>";

    private const string Tag = "<path d='M3 11.6V4.2A1.2 1.2 0 0 1 4.2 3h7.4l9.4 9.4-8.6 8.6z'/>"
        + "<circle cx='7.8' cy='7.8' r='1.6'/>";

    /// <summary>The icon that fits this category name — a wash, bedding, carpet,
    /// add-on, express, ironing or custom-price picture. Nothing matches → a tag.</summary>
    private static string PickPaths(string name)
    {
        // A null name gives the tag icon, the default, rather than an exception.
        var n = (name ?? "").ToLowerInvariant();

        // Only a category that asks for a price (Type In, custom …) gets the pencil;
        // a keyword preset like "other" keeps its tag.
        if (Has(n, "type in", "custom", "other item"))
            return Pencil;
        // Plain substring checks, so "mat" also matches words like "mattress" and "format".
        if (Has(n, "carpet", "rug", "mat"))
            return Rug;
        // Rule order matters, since the first match wins. Bag is tested before curtain because
        // "blind" is a substring of "handbag".
        if (Has(n, "bag", "shoe", "sneaker", "handbag"))   // before curtain — "blind" sits inside "handbag"
            return Bag;
        if (Has(n, "curtain", "blind"))
            return Curtain;
        // "bed" also matches inside longer words, so those names get the bedding icon.
        if (Has(n, "house", "bed", "linen", "blanket", "comforter", "duvet"))
            return Bed;
        if (Has(n, "added", "extra", "add-on", "addon"))
            return Sparkle;
        if (Has(n, "express", "urgent"))
            return Bolt;
        // Ironing comes before Hanger, so "dry press" shows the iron.
        if (Has(n, "iron", "press"))
            return Iron;
        if (Has(n, "dry", "suit", "garment", "formal"))
            return Hanger;
        // Washer is checked last among the keywords, so "wash & iron" shows the iron and "dry
        // clean laundry" the hanger.
        if (Has(n, "laundry", "wash", "kg", "cloth"))
            return Washer;
        return Tag;
    }

    /// <summary>
    /// Ordinal, case-sensitive Contains, which is why PickPaths lowercases the name first and every
    /// keyword is lower case.
    /// </summary>
    private static bool Has(string text, params string[] words) => words.Any(text.Contains);
}
