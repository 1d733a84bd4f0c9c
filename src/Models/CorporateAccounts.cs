namespace DorviNor.Desktop.Models;

/// <summary>
/// A corporate laundry account.
/// </summary>
public sealed class CorporateAccount
{
    /// <summary>
    /// The id is a 32-character hex GUID with no dashes. Documents link to it through AccountId.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string RegistrationNo { get; set; } = "";
    public string Address { get; set; } = "";
    public string ContactPerson { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";

    /// <summary>Credit terms in days from invoice to due date.</summary>
    public int CreditDays { get; set; } = 30;

    public string Notes { get; set; } = "";

    public bool Active { get; set; } = true;
}

/// <summary>
/// One corporate estimate or invoice.
/// </summary>
public sealed class CorporateDocument
{
    public string Number { get; set; } = "";
    public string AccountId { get; set; } = "";

    // Account details copied onto the document.
    public string AccountName { get; set; } = "";
    public string AccountRegNo { get; set; } = "";
    public string AccountAddress { get; set; } = "";
    public string ContactPerson { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    /// <summary>
    /// This is copied from the account and is the number of days from invoice to due date.
    /// </summary>
    public int CreditDays { get; set; } = 30;

    public string BranchName { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string CreatedBy { get; set; } = "";

    /// <summary>
    /// When the work is scheduled to be ready.
    /// </summary>
    public DateTime ReadyAt { get; set; }

    public List<OrderLine> Lines { get; set; } = [];

    public decimal Subtotal { get; set; }
    public decimal Discount { get; set; }

    /// <summary>The tax rate applied, the tax amount and its label.</summary>
    public decimal TaxPercent { get; set; }
    public decimal Tax { get; set; }
    public string TaxLabel { get; set; } = "";

    /// <summary>After tax.</summary>
    public decimal Total { get; set; }

    /// <summary>Received so far.</summary>
    public decimal Paid { get; set; }

    public CorporateDocStatus Status { get; set; }

    /// <summary>The customer's own PO reference.</summary>
    public string PurchaseOrderNo { get; set; } = "";

    // Lifecycle audit trail — who moved the document on, and when.
    public DateTime? ApprovedAt { get; set; }
    public string ApprovedBy { get; set; } = "";
    public DateTime? InvoicedAt { get; set; }
    public string InvoicedBy { get; set; } = "";
    /// <summary>
    /// Read by IsOverdue; a null date means the invoice never becomes overdue.
    /// </summary>
    public DateTime? InvoiceDueDate { get; set; }
    public DateTime? PaidAt { get; set; }
    public string PaidBy { get; set; } = "";
    public string PaymentMethod { get; set; } = "";
    public string PaymentReference { get; set; } = "";

    public DateTime? CancelledAt { get; set; }
    public string CancelledBy { get; set; } = "";
    public string CancelReason { get; set; } = "";

    /// <summary>A document is an invoice once Invoiced or Paid.</summary>
    public bool IsInvoice => Status is CorporateDocStatus.Invoiced or CorporateDocStatus.Paid;

    /// <summary>The printed heading — ESTIMATE or INVOICE follows the state.</summary>
    public string Title => IsInvoice ? "INVOICE" : "ESTIMATE";

    /// <summary>What is still owed, never below zero.</summary>
    public decimal Balance => Math.Max(0, Total - Paid);

    /// <summary>An invoice whose due date has passed.</summary>
    public bool IsOverdue => Status == CorporateDocStatus.Invoiced && InvoiceDueDate is { } due && due.Date < DateTime.Today;

    /// <summary>
    /// Any value not listed, including undefined enum values, shows as Cancelled.
    /// </summary>
    public static string StatusName(CorporateDocStatus s) => s switch
    {
        CorporateDocStatus.Estimate => "Estimate",
        CorporateDocStatus.Approved => "Approved",
        CorporateDocStatus.Invoiced => "Invoiced",
        CorporateDocStatus.Paid => "Paid",
        _ => "Cancelled",
    };
}

/// <summary>
/// Owner-configured document policy: estimate validity, tax, bank details,
/// standing notes and logo.
/// </summary>
public sealed class CorporateSettings
{
    public bool TaxEnabled { get; set; }
    public string TaxLabel { get; set; } = "";
    /// <summary>
    /// A default of 8 is stored, but it only applies when TaxEnabled is set.
    /// </summary>
    public decimal TaxPercent { get; set; } = 8;
    public string TaxRegistrationNo { get; set; } = "";

    /// <summary>
    /// This is the number of days an estimate is quoted as valid, which the estimate notes refer
    /// to.
    /// </summary>
    public int EstimateValidDays { get; set; } = 14;

    /// <summary>Bank details the invoice shows so the customer knows where to pay.</summary>
    public string BankName { get; set; } = "";
    public string BankAccountName { get; set; } = "";
    public string BankAccountNo { get; set; } = "";

    /// <summary>Standing lines printed under each document.</summary>
    public string EstimateNotes { get; set; } =
        "This estimate is valid for the period stated above.\nPrices may change if additional work is required after inspection.";
    public string InvoiceNotes { get; set; } =
        "Please make payment by the due date stated above.\nKindly quote the invoice number in your payment reference.";

    /// <summary>The logo as a data URL. Empty = none chosen.</summary>
    public string LogoDataUrl { get; set; } = "";

    /// <summary>Whether to print the logo on documents.</summary>
    public bool ShowLogo { get; set; } = true;

    /// <summary>Whether a printed invoice also goes to the receipt printer.
    /// Off by default.</summary>
    public bool PrintThermalCopy { get; set; }
}

/// <summary>The corporate section of the settings.</summary>
public sealed class CorporateData
{
    public List<CorporateAccount> Accounts { get; set; } = [];
    public List<CorporateDocument> Documents { get; set; } = [];
    public CorporateSettings Settings { get; set; } = new();
}
