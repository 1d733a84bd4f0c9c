namespace DorviNor.Desktop.Services;

/// <summary>manifest.json of a .wvhist file: where it came from and what it holds.</summary>
public sealed class HistoryManifest
{
    public string Format { get; set; } = "";
    public int Version { get; set; }
    public string Source { get; set; } = "";
    public string Branch { get; set; } = "";
    public string BranchCode { get; set; } = "";
    public string FirstDate { get; set; } = "";
    public string LastDate { get; set; } = "";
    public int Customers { get; set; }
    public int Orders { get; set; }
    public int Lines { get; set; }
    public int OpenOrders { get; set; }
    public string OpenBalance { get; set; } = "";
    public int Payments { get; set; }
    public int Expenses { get; set; }
    public List<HistoryYear> Years { get; set; } = new();
}

/// <summary>One year's totals in the file: tickets and sales by drop-off, money by payment date.</summary>
public sealed class HistoryYear
{
    public int Year { get; set; }
    public int Orders { get; set; }
    public string Sales { get; set; } = "";
    public string Received { get; set; } = "";
    public string Cash { get; set; } = "";
    public string Card { get; set; } = "";
    public string Transfer { get; set; } = "";
    public string Expenses { get; set; } = "";
}

/// <summary>What a history import did, and its totals read back per year beside the file's.</summary>
public sealed class HistoryResult
{
    public int OrdersAdded { get; init; }
    public int OrdersReplaced { get; init; }
    public int OrdersKept { get; init; }
    public int CustomersAdded { get; init; }
    public int CustomersMatched { get; init; }
    public int Expenses { get; init; }
    public int OpenOrders { get; init; }
    public List<HistoryYearCheck> Check { get; init; } = new();
    public bool AllMatch => Check.All(c => c.Matches);
}

public sealed record HistoryYearCheck(int Year, int Orders, decimal Sales, decimal Received, decimal Expenses,
    int FileOrders, decimal FileSales, decimal FileReceived, decimal FileExpenses)
{
    public bool Matches => Orders == FileOrders && Sales == FileSales && Received == FileReceived && Expenses == FileExpenses;
}

// The records inside a .wvhist file, one JSON object a line: money as invariant text, dates in
// HistoryPack.DateFormat. Orders, lines and payments are joined by the ticket number.

public sealed class HistoryCustomer
{
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Address { get; set; } = "";
    public string Notes { get; set; } = "";
    public string CreatedAt { get; set; } = "";
}

public sealed class HistoryOrder
{
    public string Number { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string CustomerPhone { get; set; } = "";
    /// <summary>An OrderStatus name: InProcess and Ready are tickets still in the shop.</summary>
    public string Status { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string DueAt { get; set; } = "";
    public string ReadyAt { get; set; } = "";
    public string CollectedAt { get; set; } = "";
    public string CancelledAt { get; set; } = "";
    public string CancelReason { get; set; } = "";
    public string Subtotal { get; set; } = "";
    public string Discount { get; set; } = "";
    public string Total { get; set; } = "";
    public string StorageFee { get; set; } = "";
    public string Notes { get; set; } = "";
    public string CreatedBy { get; set; } = "";
}

public sealed class HistoryLine
{
    public string Order { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string ServiceName { get; set; } = "";
    public string Category { get; set; } = "";
    public string Unit { get; set; } = "";
    public string Measure { get; set; } = "";
    public string UnitPrice { get; set; } = "";
    public bool IsExpress { get; set; }
}

public sealed class HistoryPayment
{
    public string Order { get; set; } = "";
    /// <summary>A PaymentMethodKind name; StorageFee for the old system's storage charges.</summary>
    public string Kind { get; set; } = "";
    public string MethodName { get; set; } = "";
    public string Amount { get; set; } = "";
    public string PaidAt { get; set; } = "";
    public string TakenBy { get; set; } = "";
    public string Reference { get; set; } = "";
}

public sealed class HistoryExpense
{
    public string SpentAt { get; set; } = "";
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public string Amount { get; set; } = "";
    public bool FromDrawer { get; set; }
    public string RecordedBy { get; set; } = "";
}
