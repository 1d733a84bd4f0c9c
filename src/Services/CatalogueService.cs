/*
 * Holds the catalogue of categories, items and services loaded from catalogue.json. On load, it
 * fills missing ids, names, icons, lists and billing types and clamps negative prices. Callers
 * edit Current directly and then call SaveAsync, which renumbers sort orders from list positions
 * and writes the file under a one-slot lock. Changed fires after a successful save. A failed load
 * leaves an empty catalogue and a message in LoadError.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

public sealed class CatalogueService
{
    private const string FileName = "catalogue.json";
    public CatalogueData Current { get; private set; }
    public string? LoadError { get; private set; }
    public bool FileExists => JsonFileStore.Exists(FileName);
    public event Action? Changed;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public CatalogueService()
    {
        try { Current = Repair(JsonFileStore.Read<CatalogueData>(FileName) ?? new CatalogueData()); }
        catch (Exception ex) { Current = new CatalogueData(); LoadError = "Could not read catalogue.json: " + ex.Message; }
    }

    public async Task<string?> SaveAsync()
    {
        await _lock.WaitAsync();
        try
        {
            NormalizeSortOrders(Current);
            await JsonFileStore.WriteAsync(FileName, Current);
        }
        catch (Exception ex) { return "Save failed: " + ex.Message; }
        finally { _lock.Release(); }
        Changed?.Invoke();
        return null;
    }

    public async Task<string?> ReplaceAllAsync(List<CategorySetting> categories)
    {
        // Current is replaced before saving, so it holds the new categories even when the save
        // fails.
        Current = Repair(new CatalogueData { Categories = categories });
        return await SaveAsync();
    }

    /// <summary>
    /// Walks all three levels in place. A service with no id, a blank billing type and price -5
    /// gets a new Guid, "Piece" and 0.
    /// </summary>
    private static CatalogueData Repair(CatalogueData data)
    {
        data.Categories ??= new List<CategorySetting>();
        foreach (var c in data.Categories)
        {
            if (c.Id == Guid.Empty) c.Id = Guid.NewGuid();
            c.Name ??= ""; c.Icon = string.IsNullOrWhiteSpace(c.Icon) ? "▣" : c.Icon; c.Items ??= new List<ItemSetting>();
            foreach (var i in c.Items)
            {
                if (i.Id == Guid.Empty) i.Id = Guid.NewGuid();
                i.Name ??= ""; i.Icon = string.IsNullOrWhiteSpace(i.Icon) ? "▣" : i.Icon; i.Services ??= new List<ServiceSetting>();
                foreach (var s in i.Services)
                {
                    if (s.Id == Guid.Empty) s.Id = Guid.NewGuid();
                    s.Name ??= ""; s.BillingType = string.IsNullOrWhiteSpace(s.BillingType) ? "Piece" : s.BillingType;
                    if (s.Price < 0) s.Price = 0;
                }
            }
        }
        return data;
    }

    /// <summary>
    /// List position becomes SortOrder at every level, so reordering a list and saving is what
    /// changes the order. Three items get 0, 1 and 2.
    /// </summary>
    private static void NormalizeSortOrders(CatalogueData data)
    {
        for (var ci = 0; ci < data.Categories.Count; ci++)
        {
            var c = data.Categories[ci];
            c.SortOrder = ci;
            for (var ii = 0; ii < c.Items.Count; ii++)
            {
                var i = c.Items[ii];
                i.SortOrder = ii;
                for (var si = 0; si < i.Services.Count; si++)
                    i.Services[si].SortOrder = si;
            }
        }
    }
}
