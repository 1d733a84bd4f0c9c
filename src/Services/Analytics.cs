using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

/// <summary>One bucket of a period histogram: its clock slot, order count and sales.</summary>
public sealed record HourTotal(int Slot, int Orders, decimal Sales);

/// <summary>What one staff ID did across a period.</summary>
public sealed class StaffActivity
{
    public string Name { get; set; } = "";
    public int OrdersTaken { get; set; }
    public int MarkedReady { get; set; }
    public int Collected { get; set; }
    public int Cancelled { get; set; }
    public int Payments { get; set; }
    /// <summary>The value of Payments.</summary>
    public decimal Received { get; set; }
    public int Expenses { get; set; }
    /// <summary>The value of Expenses.</summary>
    public decimal ExpenseAmount { get; set; }
}

/// <summary>The reports screen's whole dataset: summary totals, breakdowns and the expense ledger.</summary>
public sealed class ReportData
{
    /// <summary>
    /// The period that every total below covers.
    /// </summary>
    public DateTime From { get; set; }
    public DateTime To { get; set; }

    // Summary
    public int Orders { get; set; }
    public decimal Sales { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Discounts { get; set; }
    public decimal StorageFees { get; set; }
    public int Items { get; set; }
    public decimal Kg { get; set; }
    public int Cancelled { get; set; }
    public decimal CancelledValue { get; set; }
    public decimal UnpaidNew { get; set; }

    // Items raised, by purchase form (weight vs pieces vs bags)
    public decimal Pieces { get; set; }
    public int KgBags { get; set; }

    // Soft-furnishings area bands
    public int SqftItems { get; set; }
    public decimal SqftArea { get; set; }

    // Payment routes
    public int ExpressOrders { get; set; }
    public int PrepaidCount { get; set; }
    public decimal PrepaidAmount { get; set; }
    public int DepositCount { get; set; }
    public decimal DepositAmount { get; set; }
    /// <summary>
    /// Balance still owed on deposit orders, kept apart from DepositAmount, which is what was put
    /// down up front.
    /// </summary>
    public decimal DepositBalance { get; set; }
    public int PayLaterCount { get; set; }
    public decimal PayLaterAmount { get; set; }
    public decimal PaidAtPickup { get; set; }

    // Collections
    public int Collected { get; set; }
    public decimal Received { get; set; }
    public decimal CashReceived { get; set; }
    public decimal Surcharges { get; set; }
    public decimal Expenses { get; set; }
    public decimal CashExpenses { get; set; }
    /// <summary>
    /// Whatever part of Expenses was not paid in cash; it goes negative if CashExpenses exceeds
    /// Expenses, since nothing here clamps it.
    /// </summary>
    public decimal OtherExpenses => Expenses - CashExpenses;
    /// <summary>
    /// Cash left in the drawer after cash expenses. For example, 500 cash received less 120 cash
    /// expenses gives 380.
    /// </summary>
    public decimal NetCash => CashReceived - CashExpenses;
    public decimal OutstandingNow { get; set; }
    /// <summary>
    /// Every list starts empty rather than null, so a period with no activity binds without null
    /// checks.
    /// </summary>
    public List<NameTotal> ByMethod { get; set; } = new();
    public List<NameTotal> ByExpense { get; set; } = new();
    public List<ServiceTotal> ByService { get; set; } = new();
    public List<ServiceTotal> ByCategory { get; set; } = new();
    public List<ServiceTotal> TopItems { get; set; } = new();
    public List<StaffTotal> ByStaff { get; set; } = new();
    public List<DayTotal> ByDay { get; set; } = new();
    public List<ExpenseRecord> ExpenseList { get; set; } = new();
}
