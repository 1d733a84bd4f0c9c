/*
 * Keeps the cash drawer settings in cash.json and records expenses and day closings in SQLite
 * tables. Settings are read and cleaned once in the constructor and replaced only after a
 * successful save. Expense and closing writes each take the one-slot _write semaphore and run
 * their blocking database work on a pool thread. Methods that change data return null on success
 * or a translated error message, and raise Changed only after success. Readers log errors and hand
 * back empty lists or null.
 */
using System.Text.Json;
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

// ============================================================================
//  cash.json (drawer settings) + SQLite expense and closing tables.
// ============================================================================

public sealed class CashService
{
    public const string FileName = "cash.json";

    private readonly StoreSettingsService _store;
    /// <summary>
    /// One-slot gate so that expense and closing writes from this instance run one at a time.
    /// Settings saves do not take it.
    /// </summary>
    private readonly SemaphoreSlim _write = new(1, 1);

    public CashService(StoreSettingsService store)
    {
        _store = store;
        try
        {
            // A null read or a throw both end in default settings, so Settings is never null after
            // construction. Clean also fills an empty category list with the defaults.
            Settings = Clean(JsonFileStore.Read<CashSettings>(FileName) ?? new CashSettings());
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Reading cash.json", ex);
            Settings = new CashSettings();
        }
    }

    public CashSettings Settings { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// Clean edits the passed object in place, so the caller's instance is trimmed even if the
    /// write then fails. Changed is raised outside the try, so a listener's exception reaches the
    /// caller instead of becoming a save message.
    /// </summary>
    public async Task<string?> SaveSettingsAsync(CashSettings updated)
    {
        try
        {
            var clean = Clean(updated);
            await JsonFileStore.WriteAsync(FileName, clean);
            Settings = clean;
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Saving cash.json", ex);
            return Lang.T("Save failed: {0}", ex.Message);
        }
        Changed?.Invoke();
        return null;
    }

    /// <summary>
    /// Normalises settings in place. Categories [" Fuel ", "fuel", "", null] become ["Fuel"],
    /// because blanks drop and the case-insensitive Distinct keeps the first spelling. If nothing
    /// survives, the default list is used. Denominations [5, -1, 20, 5, 0] become [20, 5], largest
    /// first. A negative FirstDayFloat becomes 0.
    /// </summary>
    private static CashSettings Clean(CashSettings s)
    {
        s.ExpenseCategories = (s.ExpenseCategories ?? new List<string>())
            .Select(c => (c ?? "").Trim())
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (s.ExpenseCategories.Count == 0)
            s.ExpenseCategories = CashSettings.DefaultCategories();

        s.Denominations = (s.Denominations ?? new List<decimal>())
            .Where(d => d > 0).Distinct().OrderByDescending(d => d).ToList();
        s.FirstDayFloat = Math.Max(0, s.FirstDayFloat);
        return s;
    }

    // ------------------------------------------------ expenses

    public async Task<string?> AddExpenseAsync(ExpenseRecord e)
    {
        // Validation runs before the gate is taken, so a rejected expense never waits on other
        // writes.
        if (e.Amount <= 0) return Lang.T("Type the amount.");
        if (string.IsNullOrWhiteSpace(e.Category)) return Lang.T("Choose what the money was for.");

        await _write.WaitAsync();
        try
        {
            await Task.Run(() =>
            {
                using var conn = Database.Open();
                // An empty branch code falls back to the current store branch. The amount is
                // rounded to two places with the default to-even rule, so 2.345 is stored as 2.34
                // and 2.355 as 2.36. FromDrawer is stored as 1 or 0.
                Database.Exec(conn, @"INSERT INTO expenses (id, branch_code, spent_at, category, description, amount, from_drawer,
    reference, recorded_by, updated_at, device_id)
VALUES ($id, $br, $at, $cat, $desc, $amt, $drawer, $ref, $by, $now, $dev)",
                    args: new[]
                    {
                        ("$id", (object)e.Id.ToString()),
                        ("$br", string.IsNullOrWhiteSpace(e.BranchCode) ? _store.Current.BranchCode : e.BranchCode),
                        ("$at", Database.Text(e.SpentAt)),
                        ("$cat", e.Category.Trim()),
                        ("$desc", (e.Description ?? "").Trim()),
                        ("$amt", Database.Text(Math.Round(e.Amount, 2))),
                        ("$drawer", e.FromDrawer ? 1 : 0),
                        ("$ref", (e.Reference ?? "").Trim()),
                        ("$by", e.RecordedBy ?? ""),
                        ("$now", Database.Now),
                        ("$dev", Database.DeviceId),
                    });
            });
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Saving an expense", ex);
            return Lang.T("Not saved: {0}", ex.Message);
        }
        finally { _write.Release(); }

        // Changed is raised after the gate has been released in finally, so a handler that starts
        // another write does not wait on this one.
        Changed?.Invoke();
        return null;
    }

    /// <summary>Cancel an expense, keeping the row for lineage.</summary>
    public async Task<string?> VoidExpenseAsync(ExpenseRecord e, string reason, string by)
    {
        if (string.IsNullOrWhiteSpace(reason)) return Lang.T("Type the reason.");

        await _write.WaitAsync();
        try
        {
            await Task.Run(() =>
            {
                using var conn = Database.Open();
                // The voided_at IS NULL guard makes a second cancel change nothing, so the first
                // time, person and reason stay. That case still returns null and raises Changed.
                // synced_at is cleared, and the row itself is kept.
                Database.Exec(conn, @"UPDATE expenses SET voided_at = $now, voided_by = $by, void_reason = $reason, updated_at = $now, synced_at = NULL
WHERE id = $id AND voided_at IS NULL",
                    args: new[]
                    {
                        ("$now", (object)Database.Now), ("$by", by ?? ""), ("$reason", reason.Trim()),
                        ("$id", e.Id.ToString()),
                    });
            });
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Cancelling an expense", ex);
            return Lang.T("Not saved: {0}", ex.Message);
        }
        finally { _write.Release(); }

        Changed?.Invoke();
        return null;
    }

    /// <summary>Confirmed expenses in a window, newest first. Cancelled ones included.</summary>
    public async Task<List<ExpenseRecord>> ExpensesAsync(DateTime from, DateTime to)
    {
        try
        {
            return await Task.Run(() =>
            {
                using var conn = Database.Open();
                // The window is half-open: from the start up to but not including the end. Deleted
                // rows are skipped, but voided rows come back with their void fields filled.
                using var cmd = Database.Command(conn,
                    "SELECT * FROM expenses WHERE deleted = 0 AND spent_at >= $f AND spent_at < $t ORDER BY spent_at DESC",
                    args: new[] { ("$f", (object)Database.Text(from)), ("$t", Database.Text(to)) });
                using var r = cmd.ExecuteReader();
                var list = new List<ExpenseRecord>();
                while (r.Read())
                {
                    list.Add(new ExpenseRecord
                    {
                        Id = Guid.Parse(Database.Str(r, "id")),
                        BranchCode = Database.Str(r, "branch_code"),
                        SpentAt = Database.Date(r, "spent_at"),
                        Category = Database.Str(r, "category"),
                        Description = Database.Str(r, "description"),
                        Amount = Database.Dec(r, "amount"),
                        FromDrawer = Database.Int(r, "from_drawer") == 1,
                        Reference = Database.Str(r, "reference"),
                        RecordedBy = Database.Str(r, "recorded_by"),
                        VoidedAt = Database.DateOrNull(r, "voided_at"),
                        VoidedBy = Database.Str(r, "voided_by"),
                        VoidReason = Database.Str(r, "void_reason"),
                    });
                }
                return list;
            });
        }
        catch (Exception ex)
        {
            // Failures come back as an empty list, so callers cannot tell an error from a window
            // with no expenses.
            ErrorLog.Write("Reading expenses", ex);
            return new List<ExpenseRecord>();
        }
    }

    // ------------------------------------------------ day closing

    /// <summary>Record a closing. Replaces any earlier closing for the same day.</summary>
    public async Task<string?> SaveClosingAsync(ClosingRecord k)
    {
        await _write.WaitAsync();
        try
        {
            await Task.Run(() =>
            {
                using var conn = Database.Open();
                // The soft delete of the earlier closing and the insert of the new one share a
                // transaction. If the insert throws, Commit is never reached, disposing tx rolls
                // back, and the earlier closing stays live.
                using var tx = conn.BeginTransaction();
                // Only the date part is kept, in invariant yyyy-MM-dd form, so closings taken at
                // different times of one day share a key. This text also sorts in date order,
                // which the closing queries rely on.
                var day = k.BusinessDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                // Earlier closings for the day are marked deleted rather than removed, with a
                // fresh updated_at and a cleared synced_at.
                Database.Exec(conn, "UPDATE closings SET deleted = 1, updated_at = $now, synced_at = NULL WHERE business_date = $d AND deleted = 0",
                    tx, ("$now", Database.Now), ("$d", day));
                Database.Exec(conn, @"INSERT INTO closings (id, branch_code, business_date, closed_at, closed_by, opening_float, cash_sales, cash_expenses,
    expected_cash, counted_cash, difference, float_kept, cash_to_bank, sales_total, received_total, orders_count,
    notes, details_json, updated_at, device_id)
VALUES ($id, $br, $d, $at, $by, $open, $sales, $exp, $expected, $counted, $diff, $kept, $bank, $total, $recv, $orders,
    $notes, $json, $now, $dev)",
                    tx, args: new[]
                    {
                        ("$id", (object)k.Id.ToString()),
                        ("$br", string.IsNullOrWhiteSpace(k.BranchCode) ? _store.Current.BranchCode : k.BranchCode),
                        ("$d", day),
                        ("$at", Database.Text(k.ClosedAt)),
                        ("$by", k.ClosedBy ?? ""),
                        ("$open", Database.Text(k.OpeningFloat)),
                        ("$sales", Database.Text(k.CashSales)),
                        ("$exp", Database.Text(k.CashExpenses)),
                        ("$expected", Database.Text(k.ExpectedCash)),
                        ("$counted", Database.Text(k.CountedCash)),
                        ("$diff", Database.Text(k.Difference)),
                        ("$kept", Database.Text(k.FloatKept)),
                        ("$bank", Database.Text(k.CashToBank)),
                        ("$total", Database.Text(k.SalesTotal)),
                        ("$recv", Database.Text(k.ReceivedTotal)),
                        ("$orders", k.OrdersCount),
                        ("$notes", (k.Notes ?? "").Trim()),
                        ("$json", JsonSerializer.Serialize(k.Details, JsonFileStore.Options)),
                        ("$now", Database.Now),
                        ("$dev", Database.DeviceId),
                    });
                tx.Commit();
            });
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Saving the closing", ex);
            return Lang.T("Not saved: {0}", ex.Message);
        }
        finally { _write.Release(); }

        Changed?.Invoke();
        return null;
    }

    /// <summary>The confirmed closing for one business day, or null if they have not closed that day.</summary>
    public async Task<ClosingRecord?> ClosingForAsync(DateTime day)
        => (await QueryClosingsAsync("business_date = $d", limit: 1,
            args: new[] { ("$d", (object)day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) }))
           .FirstOrDefault();

    /// <summary>
    /// Takes the newest live closing dated strictly before day, because the query sorts by
    /// business_date descending and keeps one row. With none earlier, or on a failed read, it
    /// returns null.
    /// </summary>
    public async Task<ClosingRecord?> LastClosingBeforeAsync(DateTime day)
        => (await QueryClosingsAsync("business_date < $d", limit: 1,
            args: new[] { ("$d", (object)day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) }))
           .FirstOrDefault();

    /// <summary>
    /// Returns live closings from the start day up to but not including the end day, newest first,
    /// capped at 400 rows.
    /// </summary>
    public Task<List<ClosingRecord>> ClosingsAsync(DateTime from, DateTime to)
        => QueryClosingsAsync("business_date >= $f AND business_date < $t", limit: 400,
            args: new[]
            {
                ("$f", (object)from.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
                ("$t", to.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
            });

    /// <summary>
    /// The where fragment and limit are pasted into the SQL text, while values go in as parameters.
    /// deleted = 0 hides closings replaced by SaveClosingAsync. Sorting by closed_at after
    /// business_date puts the latest closing first when a day has several live rows.
    /// </summary>
    private async Task<List<ClosingRecord>> QueryClosingsAsync(string where, int limit, params (string Name, object? Value)[] args)
    {
        try
        {
            return await Task.Run(() =>
            {
                using var conn = Database.Open();
                using var cmd = Database.Command(conn,
                    $"SELECT * FROM closings WHERE deleted = 0 AND {where} ORDER BY business_date DESC, closed_at DESC LIMIT {limit}",
                    args: args);
                using var r = cmd.ExecuteReader();
                var list = new List<ClosingRecord>();
                while (r.Read()) list.Add(ReadClosing(r));
                return list;
            });
        }
        catch (Exception ex)
        {
            // Errors give an empty list, so ClosingForAsync then returns null just as for a day
            // not yet closed.
            ErrorLog.Write("Reading closings", ex);
            return new List<ClosingRecord>();
        }
    }

    private static ClosingRecord ReadClosing(Microsoft.Data.Sqlite.SqliteDataReader r)
    {
        ClosingDetails details;
        // Unreadable or null details JSON becomes empty details, so one bad column does not lose
        // the whole closing.
        try { details = JsonSerializer.Deserialize<ClosingDetails>(Database.Str(r, "details_json"), JsonFileStore.Options) ?? new ClosingDetails(); }
        catch { details = new ClosingDetails(); }

        return new ClosingRecord
        {
            Id = Guid.Parse(Database.Str(r, "id")),
            BranchCode = Database.Str(r, "branch_code"),
            BusinessDate = DateTime.ParseExact(Database.Str(r, "business_date"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            ClosedAt = Database.Date(r, "closed_at"),
            ClosedBy = Database.Str(r, "closed_by"),
            OpeningFloat = Database.Dec(r, "opening_float"),
            CashSales = Database.Dec(r, "cash_sales"),
            CashExpenses = Database.Dec(r, "cash_expenses"),
            CountedCash = Database.Dec(r, "counted_cash"),
            FloatKept = Database.Dec(r, "float_kept"),
            SalesTotal = Database.Dec(r, "sales_total"),
            ReceivedTotal = Database.Dec(r, "received_total"),
            OrdersCount = Database.Int(r, "orders_count"),
            Notes = Database.Str(r, "notes"),
            Details = details,
        };
    }
}
