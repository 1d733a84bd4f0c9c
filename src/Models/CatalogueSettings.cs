namespace DorviNor.Desktop.Models;

/// <summary>The service catalogue: categories, their items and each item's services.</summary>
public sealed class CatalogueData
{
    public List<CategorySetting> Categories { get; set; } = [];
}

public sealed class CategorySetting
{
    public Guid Id { get; set; }
    public int SortOrder { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// New entries show a generic box icon until one is chosen.
    /// </summary>
    public string Icon { get; set; } = "▣";
    public bool Active { get; set; } = true;
    public List<ItemSetting> Items { get; set; } = [];
}

public sealed class ItemSetting
{
    public Guid Id { get; set; }
    public int SortOrder { get; set; }
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "▣";
    public bool Active { get; set; } = true;
    public List<ServiceSetting> Services { get; set; } = [];
}

public sealed class ServiceSetting
{
    public Guid Id { get; set; }
    public decimal Price { get; set; }
    public int SortOrder { get; set; }
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "▣";
    /// <summary>
    /// This holds a BillingTypes name, not a unit; ToUnit converts it.
    /// </summary>
    public string BillingType { get; set; } = "Piece";
    public bool Active { get; set; } = true;
}

/// <summary>
/// The billing types — how an item is measured. Reading an unknown value
/// falls back to Piece.
/// </summary>
public static class BillingTypes
{
    public const string Piece = "Piece";
    public const string Weight = "Weight";
    public const string Area = "Area";
    public const string Set = "Set";
    public const string Pair = "Pair";

    /// <summary>The unit an item bills in.</summary>
    public static string ToUnit(string? billingType) => (billingType ?? "").Trim().ToLowerInvariant() switch
    {
        "weight" => "kg",
        "area" => "sqft",
        "set" => "set",
        "pair" => "pair",
        _ => "pcs",
    };

    /// <summary>The billing type a stored unit belongs to.</summary>
    public static string FromUnit(string? unit) => unit switch
    {
        "kg" => Weight,
        "sqft" => Area,
        "set" => Set,
        "pair" => Pair,
        _ => Piece,
    };
}

/// <summary>
/// The units a quantity is billed in: pieces, kilograms, square feet,
/// sets and pairs.
/// </summary>
public static class Units
{
    public const string Pcs = "pcs";
    public const string Kg = "kg";
    public const string SqFt = "sqft";
    public const string Set = "set";
    public const string Pair = "pair";

    /// <summary>SQL list of the units counted in whole units.</summary>
    public const string CountSql = "'pcs', 'set', 'pair'";

    /// <summary>Whether a unit counts in whole units.</summary>
    public static bool IsCount(string? unit) => unit is null or "" or Pcs or Set or Pair;

    /// <summary>The unit's short text, pluralised per count.</summary>
    public static string Short(string unit, decimal count = 1) => unit switch
    {
        Kg => Kg,
        SqFt => "sq ft",
        Set => count == 1 ? Set : "sets",
        Pair => count == 1 ? Pair : "pairs",
        _ => Pcs,
    };
}
