namespace DorviNor.Desktop.Models;

/// <summary>
/// Cash-drawer policy, set up by the owner/admin.
/// </summary>
public sealed class CashSettings
{
    public List<string> ExpenseCategories { get; set; } = DefaultCategories();
    /// <summary>
    /// The denominations are listed largest first, which is the order the count screen steps
    /// through them.
    /// </summary>
    public List<decimal> Denominations { get; set; } =
        [100m, 50m, 20m, 10m, 5m, 1m, 0.50m, 0.20m, 0.10m];
    public bool OpenDrawerOnExpense { get; set; } = true;
    /// <summary>
    /// This is the opening float for a branch's first day, when no earlier closing exists to carry
    /// one over.
    /// </summary>
    public decimal FirstDayFloat { get; set; }

    public static List<string> DefaultCategories() =>
    [
        "Detergent & chemicals", "Plastic bags & hangers", "Utilities",
        "Repair & maintenance", "Transport & parking", "Food & drinks",
        "Staff advance", "Other",
    ];
}

/// <summary>
/// A petty-cash expense, branch-stamped, with who recorded it and, once
/// voided, who voided it and why.
/// </summary>
public sealed class ExpenseRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string BranchCode { get; set; } = "";
    public DateTime SpentAt { get; set; } = DateTime.Now;
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public decimal Amount { get; set; }
    /// <summary>
    /// Only expenses paid from the drawer should reduce expected cash. The false case is kept for
    /// spending from other money.
    /// </summary>
    public bool FromDrawer { get; set; } = true;
    public string Reference { get; set; } = "";
    public string RecordedBy { get; set; } = "";
    /// <summary>
    /// Voiding stamps these fields and keeps the record, so the audit trail survives. A null
    /// VoidedAt means the expense still counts.
    /// </summary>
    public DateTime? VoidedAt { get; set; }
    public string VoidedBy { get; set; } = "";
    public string VoidReason { get; set; } = "";
    public bool IsVoid => VoidedAt != null;
}

/// <summary>
/// One row of the shift's money breakdown — payment method or category,
/// with how many transactions and the total.
/// </summary>
public sealed record NameTotal(string Name, int Count, decimal Amount);

/// <summary>One denomination and how many notes/coins were counted.</summary>
public sealed record CountedNote(decimal Value, int Count);

/// <summary>
/// A saved end-of-day count, with the figures the closing was made from.
/// </summary>
public sealed class ClosingRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string BranchCode { get; set; } = "";
    public DateTime BusinessDate { get; set; } = DateTime.Today;
    public DateTime ClosedAt { get; set; } = DateTime.Now;
    public string ClosedBy { get; set; } = "";
    public string Notes { get; set; } = "";

    public decimal OpeningFloat { get; set; }
    public decimal CashSales { get; set; }
    public decimal CashExpenses { get; set; }
    /// <summary>
    /// Opening 200 plus cash sales 850 minus drawer expenses 50 gives 1000 expected.
    /// </summary>
    public decimal ExpectedCash => OpeningFloat + CashSales - CashExpenses;

    public decimal CountedCash { get; set; }
    /// <summary>
    /// Positive means the drawer is over, negative means short. Counting 990 against 1000 expected
    /// gives -10.
    /// </summary>
    public decimal Difference => CountedCash - ExpectedCash;

    public decimal FloatKept { get; set; }
    /// <summary>
    /// Whatever is not kept as the next float is banked. Counting 990 and keeping 200 sends 790.
    /// </summary>
    public decimal CashToBank => CountedCash - FloatKept;

    public decimal SalesTotal { get; set; }
    public decimal ReceivedTotal { get; set; }
    public int OrdersCount { get; set; }

    /// <summary>
    /// The breakdown the closing showed.
    /// </summary>
    public ClosingDetails Details { get; set; } = new();
}

/// <summary>
/// The breakdown of a closing day as it was shown when it was signed off.
/// </summary>
public sealed class ClosingDetails
{
    /// <summary>Each payment-method and expense-category breakdown.</summary>
    public List<NameTotal> Payments { get; set; } = [];
    public List<NameTotal> Expenses { get; set; } = [];

    public int Items { get; set; }
    public decimal Kg { get; set; }

    public int Collected { get; set; }
    public decimal Discounts { get; set; }
    public int Cancelled { get; set; }
    public decimal UnpaidNew { get; set; }
    public decimal OtherExpenses { get; set; }

    /// <summary>
    /// The count per denomination is stored so the counted total can be checked against its notes.
    /// </summary>
    public List<CountedNote> Counted { get; set; } = [];
}
