using System;
using System.Globalization;
using System.Linq;
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

/// <summary>When an order is promised ready — counting only open days if the shop says so.</summary>
public static class TurnaroundRules
{
    /// <summary>Is this date closed — a holiday or a weekday the shop doesn't trade?</summary>
    public static bool IsClosed(TurnaroundSettings t, DateTime date)
    {
        if (t.ClosedWeekdays.Contains(date.DayOfWeek)) return true;
        return t.Holidays.Any(h => h.Date.Date == date.Date);
    }

    /// <summary>Name of a closed day (for the due-date message) — or null if it's open.</summary>
    public static string? ClosedReason(TurnaroundSettings t, DateTime date)
    {
        var h = t.Holidays.FirstOrDefault(h => h.Date.Date == date.Date);
        if (h != null) return string.IsNullOrWhiteSpace(h.Name) ? "Holiday" : h.Name;
        return t.ClosedWeekdays.Contains(date.DayOfWeek) ? "Closed" : null;
    }

    /// <summary>
    /// Default ready-by from a drop-off moment. An express ticket with its own speed uses its own days/time.
    /// </summary>
    public static DateTime DefaultDue(PosSettings s, DateTime droppedAt, bool express)
    {
        var t = s.Turnaround;
        // Express and normal speed both honour the same cut-off.
        var useExpressSpeed = express && s.Express.ChangesReadyDate;
        var days    = useExpressSpeed ? s.Express.ReadyDays    : t.ReadyDays;
        var minutes = useExpressSpeed ? s.Express.ReadyMinutes : t.ReadyMinutes;

        var day = droppedAt.Date;

        // After the cut-off the order only starts tomorrow.
        if (t.CutOffEnabled && droppedAt.TimeOfDay >= TimeSpan.FromMinutes(t.CutOffMinutes))
            day = day.AddDays(1);

        if (t.CountOpenDaysOnly && t.ClosedWeekdays.Count < 7)
        {
            // Step day by day, only counting days the shop is open.
            int counted = 0, safety = 0;
            while (counted < days && safety++ < 400)
            {
                day = day.AddDays(1);
                if (!IsClosed(t, day)) counted++;
            }
        }
        else
        {
            day = day.AddDays(days);
        }

        var due = day.Add(TimeSpan.FromMinutes(minutes));

        // Never return a ready time at or before the drop-off.
        if (due <= droppedAt) due = due.AddDays(1);

        // Optionally push a closed ready-date to the next working day.
        if (t.SkipClosedDays)
        {
            int safety = 0;
            while (IsClosed(t, due.Date) && safety++ < 60) due = due.AddDays(1);
        }
        return due;
    }

    /// <summary>Plain time of day for a Minutes value, e.g. 1140 → "7:00 PM".</summary>
    public static string FormatMinutes(int minutes)
    {
        var t = DateTime.Today.AddMinutes(minutes);
        return t.ToString(Dates.F("h:mm tt"), CultureInfo.InvariantCulture);
    }
}
