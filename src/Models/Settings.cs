using System.Collections.Generic;

namespace DorviNor.Desktop.Models;

/// <summary>One colour choice on the item form.</summary>
public sealed record ColourOption(string Name, string Css);

/// <summary>One brand choice. Group drives the item form's Brands-by-category dropdown below
/// Brands when such categories exist; otherwise BrandGroups is a flat list.</summary>
public sealed record BrandOption(string Name, string Group);

/// <summary>Every picker list on the item form in one lump. Items/Categories/Services
/// aren't included (those are the catalog proper).</summary>
public sealed class PresetData
{
    public List<ColourOption> Colours { get; set; } = new();
    public List<string> BrandGroups { get; set; } = new();
    public List<BrandOption> Brands { get; set; } = new();
}
