using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace DorviNor.Desktop.Models;

/// <summary>
/// A packageable snapshot of how one branch is set up, and nothing a shop
/// produces along the way.
///
/// INCLUDED: the price list (categories, items, services, prices, colours),
/// colours and brands, turnaround / express / discount / storage rules,
/// payment settings and WhatsApp messages.
///
/// Colours and brands can be included on their own, or the standard set can be
/// asked for instead (see <see cref="HasColoursAndBrands"/>).
///
/// Any part left null keeps the shop's current content.
/// </summary>
public sealed class ShopTemplate
{
    /// <summary>Wrapper schema version.</summary>
    public int FormatVersion { get; set; } = 1;

    public string Name { get; set; } = "";

    public string Description { get; set; } = "";

    /// <summary>Emoji shown on the template card.</summary>
    public string Icon { get; set; } = "📦";

    public string MadeFrom { get; set; } = "";

    /// <summary>
    /// This uses local machine time, not the shop's TimeZoneId.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>Program version that packed it.</summary>
    public string AppVersion { get; set; } = "";

    /// <summary>
    /// Templates sort in ascending order; 100 leaves room on both sides for ordering.
    /// </summary>
    public int SortOrder { get; set; } = 100;

    // ----- the content --------------------------------------------------

    /// <summary>The categories, items, services, prices and colours. Null: left as it is.</summary>
    public CatalogueData? Catalogue { get; set; }

    /// <summary>The branch's own colours and brands.</summary>
    public PresetData? Presets { get; set; }

    /// <summary>The template carries no colours or brands of its own; applying it gives the standard set.</summary>
    public bool StandardColoursAndBrands { get; set; }

    /// <summary>
    /// Each rule below can be null on its own, and a null one keeps the shop's current setting.
    /// </summary>
    public TurnaroundSettings? Turnaround { get; set; }
    public ExpressSettings? Express { get; set; }
    public DiscountSettings? Discounts { get; set; }
    public StorageChargeSettings? Storage { get; set; }
    public PaymentSettings? Payments { get; set; }
    public List<WhatsAppMessage>? WhatsAppMessages { get; set; }

    // ----- runtime only -------------------------------------------------

    [JsonIgnore]
    public bool BuiltIn { get; set; }

    /// <summary>
    /// The path is set only for templates loaded from a file and is never saved.
    /// </summary>
    [JsonIgnore]
    public string? FilePath { get; set; }

    // ----- summary, for the cards ---------------------------------------

    [JsonIgnore]
    public bool HasPriceList => Catalogue != null;

    /// <summary>True when the template carries the branch's own, or the standard set.</summary>
    [JsonIgnore]
    public bool HasColoursAndBrands => Presets != null || StandardColoursAndBrands;

    /// <summary>
    /// Payments and WhatsApp messages are reported separately, not as shop rules.
    /// </summary>
    [JsonIgnore]
    public bool HasShopRules =>
        Turnaround != null || Express != null || Discounts != null || Storage != null;

    [JsonIgnore]
    public bool HasPayments => Payments != null;

    /// <summary>
    /// An empty message list counts as no WhatsApp part, just like null.
    /// </summary>
    [JsonIgnore]
    public bool HasWhatsApp => (WhatsAppMessages?.Count ?? 0) > 0;

    [JsonIgnore]
    public int CategoryCount => Catalogue?.Categories.Count ?? 0;

    [JsonIgnore]
    public int ItemCount => Catalogue?.Categories.Sum(c => c.Items.Count) ?? 0;

    /// <summary>
    /// One price per service of each item; for example 2 items with 3 services each count as 6
    /// prices.
    /// </summary>
    [JsonIgnore]
    public int PriceCount => Catalogue?.Categories.Sum(c => c.Items.Sum(i => i.Services.Count)) ?? 0;

    /// <summary>
    /// The key is set at runtime and never saved, so it must be rebuilt each time templates are
    /// loaded.
    /// </summary>
    [JsonIgnore]
    public string Key { get; set; } = "";
}

/// <summary>Which parts of a template to apply. All are on by default.</summary>
public sealed class TemplateApplyOptions
{
    public bool PriceList { get; set; } = true;
    public bool ColoursAndBrands { get; set; } = true;
    public bool ShopRules { get; set; } = true;
    public bool Payments { get; set; } = true;
    public bool WhatsApp { get; set; } = true;
}
