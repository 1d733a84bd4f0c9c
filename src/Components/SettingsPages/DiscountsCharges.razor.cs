/*
 * Edits a copy of the discount and storage-charge settings and saves it through
 * PosSettingsService. Load clones the current settings and keeps their JSON as a snapshot, and
 * IsDirty compares the form's JSON against it. Undo and a successful save both call Load to reset
 * that baseline.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.SettingsPages;

public partial class DiscountsCharges : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private PosSettingsService Pos { get; set; } = default!;

    private PosSettings form = new();
    private string snapshot = "";
    private string statusText = "";
    private string statusKind = "";
    private bool saving;

    // new-button box
    private decimal newPreset = 25m;

    // try-it calculator
    private decimal testTotal = 50m;
    private decimal testDays = 120m;

    // readable storage-charge fields
    private StorageChargeSettings S => form.Storage;
    /// <summary>
    /// The setter casts to int, so a fractional entry is truncated; for example, 7.9 is stored as
    /// 7.
    /// </summary>
    private decimal AfterDays   { get => S.ChargeAfterDays;   set => S.ChargeAfterDays = (int)value; }
    private decimal RepeatDays  { get => S.RepeatEveryDays;   set => S.RepeatEveryDays = (int)value; }
    private decimal WriteOffDays{ get => S.WriteOffAfterDays; set => S.WriteOffAfterDays = (int)value; }

    /// <summary>
    /// Prices testTotal as though the item became ready testDays ago, measured to today, so the
    /// preview follows the rules as they are being edited.
    /// </summary>
    private StorageFee TestFee =>
        StorageFeeCalculator.Calculate(S, testTotal, DateTime.Today.AddDays(-(int)testDays), DateTime.Today);

    protected override void OnInitialized()
    {
        Load();
        statusText = Pos.LoadError ?? (Pos.FileExists ? Lang.T("Loaded from this PC") : Lang.T("Defaults — press Save to keep"));
        statusKind = Pos.LoadError is null ? "" : "error";
    }

    private void Load()
    {
        form = Pos.CloneCurrent();
        snapshot = System.Text.Json.JsonSerializer.Serialize(form);
    }

    /// <summary>
    /// Any edited field changes the serialized JSON, so this becomes true until the next Load.
    /// </summary>
    private bool IsDirty => System.Text.Json.JsonSerializer.Serialize(form) != snapshot;

    private void AddPreset()
    {
        // A duplicate is dropped silently, with no status message.
        if (form.Discounts.PresetPercents.Contains(newPreset)) return;
        if (form.Discounts.PresetPercents.Count >= 8)
        {
            statusText = Lang.T("Maximum 8 discount buttons."); statusKind = "error"; return;
        }
        form.Discounts.PresetPercents.Add(newPreset);
    }

    private void ResetNotice()
    {
        // Percent charges show up to one decimal place plus the minimum charge, while fixed
        // charges show two decimals.
        string charge = S.IsPercent
            ? $"{S.Amount:0.#}% of the bill (min {Money.Symbol} {S.MinimumCharge:0.00})"
            : $"{Money.Symbol} {S.Amount:0.00}";
        S.NoticeText = $"Items not collected within {S.ChargeAfterDays} days of the ready date will be charged a storage fee of {charge}.";
    }

    private void Undo()
    {
        Load();
        statusText = Lang.T("Changes undone");
        statusKind = "";
    }

    private async Task SaveAsync()
    {
        saving = true;
        // A null result means success. On failure the unsaved form is kept so the user can retry.
        string? err = await Pos.SaveAsync(form);
        saving = false;
        if (err is not null) { statusText = err; statusKind = "error"; return; }
        Load();
        statusText = Lang.T("Saved ✓ {0}", DateTime.Now.ToString(Dates.F("g"), CultureInfo.InvariantCulture));
        statusKind = "ok";
    }
}
