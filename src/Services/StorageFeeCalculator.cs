using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

/// <param name="Amount">The total storage charge. 0 when none applies.</param>
/// <param name="DaysWaiting">Calendar days from ready-day to collection, floored at 0.</param>
/// <param name="ExtraPeriods">Completed repeat periods beyond the grace window, floored at 0.</param>
/// <param name="Explanation">One plain sentence for receipts and the staff screen.</param>
public sealed record StorageFee(decimal Amount, int DaysWaiting, int ExtraPeriods, string Explanation);

/// <summary>
/// Arithmetic is additive: the storage charge plus a fixed re-storage charge for each completed
/// repeat period. It runs fully offline on the local date.
/// </summary>
public static class StorageFeeCalculator
{
    public static StorageFee Calculate(StorageChargeSettings s, decimal orderTotal, DateTime readySince, DateTime collectedOn)
    {
        // Counts calendar dates, not hours; a collection dated before the ready date counts as 0
        // days.
        var days = Math.Max(0, (collectedOn.Date - readySince.Date).Days);

        if (!s.Enabled)
            return new StorageFee(0m, days, 0, "Storage charge is switched off.");

        // The grace limit is inclusive: with ChargeAfterDays 3, day 3 is free and day 4 is
        // charged.
        if (days <= s.ChargeAfterDays)
            return new StorageFee(0m, days, 0,
                $"No charge — collected after {days} day(s) (free up to {s.ChargeAfterDays}).");

        // Storage for waiting beyond the grace window.
        var fee = s.IsPercent ? orderTotal * s.Amount / 100m : s.Amount;
        var hitMinimum = fee < s.MinimumCharge;
        // The minimum applies only to the first storage charge, not to the re-storage periods.
        fee = Math.Max(fee, s.MinimumCharge);

        // Completed re-storage periods beyond the window, counted as whole periods.
        var extraPeriods = 0;
        var extra = 0m;
        if (s.RepeatEnabled && s.RepeatEveryDays > 0)
        {
            // Integer division counts only completed periods, e.g. 10 days, free 3, every 3 gives
            // 7/3 = 2 periods.
            extraPeriods = (days - s.ChargeAfterDays) / s.RepeatEveryDays;
            extra = s.RepeatIsPercent ? orderTotal * s.RepeatAmount / 100m : s.RepeatAmount;
        }

        // Rounding happens once, on the total; e.g. fee 5.00 plus 2 × 2.50 gives 10.00.
        var total = Math.Round(fee + extraPeriods * extra, 2, MidpointRounding.AwayFromZero);

        var how = $"Waited {days} days: storage {Money.Symbol} {fee:0.00}" + (hitMinimum ? " (minimum)" : "");
        if (extraPeriods > 0) how += $" + {extraPeriods} × re-storage {Money.Symbol} {extra:0.00}";
        how += $" = {Money.Symbol} {total:0.00}";

        return new StorageFee(total, days, extraPeriods, how);
    }
}
