using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

/// <summary>
/// Colour and brand quick-pick lists. One shared data object for the whole workshop, kept
/// in presets.json: the built-in colours and brands are the first-start seed, after that the file
/// is the source of truth and every row stays editable.
///
/// Reset to defaults replaces a list with the built-in set.
/// </summary>
public sealed class PresetService
{
    private const string FileName = "presets.json";

    public PresetData Current { get; private set; }
    /// <summary>Set when presets.json could not be read at startup. In-memory seed keeps the app usable.</summary>
    public string? LoadError { get; private set; }
    public event Action? Changed;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public PresetService()
    {
        // Unlike a successful read, the exception fallback is not passed through Repair.
        try { Current = Repair(JsonFileStore.Read<PresetData>(FileName) ?? PresetLists.CreateDefaults()); }
        catch (Exception ex) { Current = PresetLists.CreateDefaults(); LoadError = "Could not read presets.json: " + ex.Message; }
    }

    public async Task<string?> SaveAsync()
    {
        await _lock.WaitAsync();
        // Repair runs inside the lock and just before the write, so edits made straight to Current
        // are cleaned before they reach disk.
        try { Current = Repair(Current); await JsonFileStore.WriteAsync(FileName, Current); LoadError = null; }
        catch (Exception ex) { return "Save failed: " + ex.Message; }
        finally { _lock.Release(); }
        Changed?.Invoke();
        return null;
    }

    public async Task<string?> ReplaceAsync(PresetData data)
    {
        // The lists are copied so later changes to the caller's object do not reach Current.
        Current = new PresetData
        {
            Colours = (data.Colours ?? new()).ToList(),
            BrandGroups = (data.BrandGroups ?? new()).ToList(),
            Brands = (data.Brands ?? new()).ToList()
        };
        return await SaveAsync();
    }

    /// <summary>Replace the colour list with the built-in starter colours.</summary>
    public async Task<string?> ResetColoursAsync()
    {
        Current.Colours = PresetLists.Colours.ToList();
        return await SaveAsync();
    }

    /// <summary>Replace the brand groups and brands with the built-in sets.</summary>
    public async Task<string?> ResetBrandsAsync()
    {
        Current.BrandGroups = PresetLists.BrandGroups.ToList();
        Current.Brands = PresetLists.Brands.ToList();
        return await SaveAsync();
    }

    private static PresetData Repair(PresetData d)
    {
        // Duplicates are found by trimmed name ignoring case, and the first one wins, so "Red" and
        // " red" keep only the earlier entry. The kept name itself is not trimmed.
        d.Colours = (d.Colours ?? new()).Where(c => c is not null && !string.IsNullOrWhiteSpace(c.Name))
            .GroupBy(c => c.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        d.BrandGroups = (d.BrandGroups ?? new()).Where(g => !string.IsNullOrWhiteSpace(g))
            .Select(g => g.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // At least one group must exist because brands with an unknown group are moved to the
        // first group below.
        if (d.BrandGroups.Count == 0) d.BrandGroups.Add("Common");

        d.Brands = (d.Brands ?? new()).Where(b => b is not null && !string.IsNullOrWhiteSpace(b.Name))
            .Select(b => d.BrandGroups.Contains((b.Group ?? "").Trim(), StringComparer.OrdinalIgnoreCase) ? b with { Group = b.Group!.Trim() } : b with { Group = d.BrandGroups[0] })
            .GroupBy(b => b.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        return d;
    }
}
