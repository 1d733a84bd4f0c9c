using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

/// <summary>
/// A basket parked for later in the session: priced, but no tokens yet,
/// so stepping away loses nothing. A held order lives on this machine only.
/// </summary>
public sealed class HeldOrder
{
    public List<OrderLine> Lines { get; set; } = new();
    public string CustomerName { get; set; } = "";
    public string CustomerPhone { get; set; } = "";
    public string CorporateAccountId { get; set; } = "";
    public decimal ExpressPercent { get; set; }
    public string DiscountType { get; set; } = "";
    public decimal DiscountAmount { get; set; }
    public decimal DiscountPercent { get; set; }
    public List<OrderPayment> Payments { get; set; } = new();
    public DateTime HeldAt { get; set; } = DateTime.Now;
    public string HeldBy { get; set; } = "";

    /// <summary>The number shown on the hold tile, kept here so the cashier can call it back.</summary>
    public string Number { get; set; } = "";

    /// <summary>Agreed collection date, and whether the cashier set it by hand.</summary>
    public DateTime DueAt { get; set; }
    public bool DueManual { get; set; }

    // Same figures the cashier's receipt panel computes for itself, so the
    // hold tile, the summary card and the register all agree to the cent.
    public decimal Subtotal       => Lines.Sum(l => l.Total);
    /// <summary>
    /// Floored at zero, so a discount larger than the subtotal never gives a negative total. With a
    /// subtotal of 40 and a discount of 50, the total is 0.
    /// </summary>
    public decimal Total          => Math.Max(0, Subtotal - DiscountAmount);
    public decimal Paid           => Payments.Sum(p => p.Amount);
    /// <summary>
    /// Floored as well, so overpayment shows as no balance rather than a negative one.
    /// </summary>
    public decimal Balance        => Math.Max(0, Total - Paid);
    /// <summary>
    /// Counts only count-unit lines and leaves out express lines. Fractional measures are cut off
    /// after summing.
    /// </summary>
    public int     Pieces         => (int)Lines.Where(l => Units.IsCount(l.Unit) && !l.IsExpress).Sum(l => l.Measure);
    public string  CustomerDisplay => string.IsNullOrWhiteSpace(CustomerName) ? "Walk-In Customer" : CustomerName.Trim();

    public string ItemsSummary
    {
        get
        {
            var names = Lines.Where(l => !l.IsExpress).Select(l => l.ItemName).Distinct().ToList();
            var shown = string.Join(", ", names.Take(3));
            // With five distinct names this gives "A, B, C +2 more". Express lines never appear.
            return names.Count <= 3 ? shown : $"{shown} +{names.Count - 3} more";
        }
    }
}

/// <summary>
/// Holds orders in a file of their own - never inside orders.json, so a
/// half-priced basket can never be counted as a paid sale.
///
/// The whole list is rewritten under a lock and swapped in only once the
/// write has worked, so a failed save leaves the list as it was.
/// </summary>
public sealed class HoldService
{
    private const string FileName = "held-orders.json";
    private readonly SemaphoreSlim _lock = new(1, 1);
    private List<HeldOrder> _orders;
    public event Action? Changed;

    public HoldService()
    {
        try
        {
            _orders = JsonFileStore.Read<List<HeldOrder>>(FileName) ?? new List<HeldOrder>();
        }
        catch (Exception ex)
        {
            // A damaged held-orders.json is set aside by JsonFileStore; log it
            // and start with an empty list.
            ErrorLog.Write($"Loading held-orders.json", ex);
            _orders = new List<HeldOrder>();
        }
    }

    /// <summary>
    /// A sorted copy, so callers never see or change the live list. Ties in HeldAt keep their
    /// stored order.
    /// </summary>
    public IReadOnlyList<HeldOrder> Orders =>
        _orders.OrderBy(o => o.HeldAt).ToList();

    public int Count => _orders.Count;

    public HeldOrder? Find(string number) =>
        _orders.FirstOrDefault(o => string.Equals(o.Number, number, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Holds a basket, replacing any hold with the same number.
    /// </summary>
    public Task<string?> HoldAsync(HeldOrder order) =>
        ChangeAsync(list =>
        {
            // Numbers match case-insensitively here, as in Find and DeleteAsync, so "h1" replaces
            // "H1".
            list.RemoveAll(o => string.Equals(o.Number, order.Number, StringComparison.OrdinalIgnoreCase));
            list.Add(order);
        });

    /// <summary>
    /// Returns the held order and removes it. Null when that number is not
    /// there or the removal could not be saved.
    /// </summary>
    public async Task<HeldOrder?> TakeAsync(string number)
    {
        // Checked outside the lock first, then looked up again under the lock, so a hold taken or
        // replaced in the meantime is never handed back.
        var order = Find(number);
        if (order is null) return null;
        // The order is handed back only when the removal was saved. Otherwise the hold stays in
        // place, so it is never lost and never taken twice.
        return await ChangeAsync(list =>
        {
            // Under the lock the copy holds the same holds as _orders, so Find's answer is in it.
            order = Find(number);
            if (order is not null) list.Remove(order);
        }) is null ? order : null;
    }

    public Task<string?> DeleteAsync(string number) =>
        ChangeAsync(list => list.RemoveAll(o =>
            string.Equals(o.Number, number, StringComparison.OrdinalIgnoreCase)));

    private async Task<string?> ChangeAsync(Action<List<HeldOrder>> change)
    {
        await _lock.WaitAsync();
        try
        {
            // Changes apply to a copy that replaces _orders only after the write succeeds, so a
            // failed save leaves memory matching the file.
            var copy = _orders.ToList();
            change(copy);
            await JsonFileStore.WriteAsync(FileName, copy);
            _orders = copy;
        }
        catch (Exception ex)
        {
            ErrorLog.Write($"Saving held-orders.json", ex);
            return "Could not save: " + ex.Message;
        }
        finally
        {
            _lock.Release();
        }
        // Raised outside the lock, so a handler that calls back into this service cannot deadlock.
        // It is raised only on success.
        Changed?.Invoke();
        return null;
    }
}
