using System;
using System.Collections.Generic;
using System.Linq;

namespace DorviNor.Desktop.Models;

/// <summary>One item the cashier has measured (weight) or counted, with its
/// service, price and per-item detail. Several lines make a basket for one
/// order.</summary>
public sealed class OrderLine
{
    public Guid Id { get; set; }
    public string ItemName { get; set; } = "";   // "Shirt" / "Dry Cleaning" / "Iron"
    public string ServiceName { get; set; } = ""; // "Wash", "Dry clean", "Service only"
    public string Unit { get; set; } = "pcs";    // kg uses the scale; the rest are pcs
    public decimal Measure { get; set; }         // whatever's counted: weight in kg, or a piece count
    public decimal UnitPrice { get; set; }
    public bool IsExpress { get; set; }
    /// <summary>Item colour, from the item picker.</summary>
    public string Colour { get; set; } = "";
    /// <summary>Item brand, from the item picker.</summary>
    public string Brand { get; set; } = "";
    /// <summary>Special handling instructions - stain removal, button repair,
    /// care tags.</summary>
    public List<string> Notes { get; set; } = new();
    public string Category { get; set; } = "";
    public decimal Total => Math.Round(Measure * UnitPrice, 2, MidpointRounding.AwayFromZero);
}

public sealed class SavedOrder
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Number { get; set; } = "";        // 032301
    public string BranchCode { get; set; } = "";    // 01
    /// <summary>Link to the Customers tab - the picked customer's Id. Null for
    /// walk-ins.</summary>
    public Guid? CustomerId { get; set; }
    /// <summary>Linked corporate account. Empty = walk-up customer.</summary>
    public string CorporateAccountId { get; set; } = "";
    /// <summary>The document number behind this order, when invoiced through a
    /// corporate account.</summary>
    public string CorporateDocNumber { get; set; } = "";
    /// <summary>Name on the order at checkout — picked from recents or typed by
    /// the cashier. May be a walk-in with no record in the customers tab.</summary>
    public string CustomerName { get; set; } = "";
    public string CustomerPhone { get; set; } = "";
    public OrderStatus Status { get; set; } = OrderStatus.InProcess;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime DueAt { get; set; }
    /// <summary>When the order reached Ready — the storage-charge grace window
    /// runs from here, not from creation date.</summary>
    public DateTime? ReadyAt { get; set; }
    public DateTime? CollectedAt { get; set; }
    public DateTime? CancelledAt { get; set; }
    public string CancelReason { get; set; } = "";
    /// <summary>Which kind of discount was applied. Empty when nothing came off.</summary>
    public string DiscountType { get; set; } = "";
    public decimal DiscountPercent { get; set; }
    public decimal ExpressPercent { get; set; }
    public decimal StorageFee { get; set; }
    /// <summary>Net of discount and express. Excludes storage fees added at
    /// collection — those get their own receipt.</summary>
    public decimal Total { get; set; }
    public decimal Paid => Payments.Count > 0 ? Payments.Sum(p => p.Amount) : PaidSaved;
    public decimal GrandTotal => Total + StorageFee;
    public decimal Balance => Math.Max(0, GrandTotal - Paid);
    public decimal PaidSaved { get; set; }         // cached total paid, set when payments change
    /// <summary>Discount as a flat amount.</summary>
    public decimal Discount { get; set; }
    public decimal Subtotal { get; set; }
    public int PieceCount { get; set; }     // total pieces across lines
    public string Notes { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    public List<OrderLine> Lines { get; set; } = new();
    /// <summary>True when the order is linked to a corporate account.</summary>
    public bool IsCorporate => CorporateAccountId.Length > 0;

    /// <summary>Past due but not yet Ready.</summary>
    public bool IsOverdue => Status == OrderStatus.InProcess && DueAt < DateTime.Now;

    /// <summary>Null is a walk-in with no account — the print label and the
    /// corporate invoice both need a non-null fallback string, so it lives
    /// here once rather than as a ?? chain at every call site.</summary>
    public string CustomerDisplay =>
        !string.IsNullOrWhiteSpace(CustomerName) ? CustomerName! : "Walk-In Customer";

    /// <summary>Per-payment detail (method, reference, amount, change) for the receipt
    /// footer. Empty on older records; PaidSaved still covers the total.</summary>
    public List<OrderPayment> Payments { get; set; } = new();
}

/// <summary>Audit trail entry: a price change, voucher,
/// edit, reprint, collection, or cancellation on an order, with who and when.</summary>
public sealed record OrderEvent(DateTime At, string Kind, string Detail, string By);

/// <summary>One payment recorded against an order at the
/// till (or at collection).</summary>
public sealed class OrderPayment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Which configured method was taken — the Id of a
    /// PaymentMethodSetting. Empty on older saves.</summary>
    public string MethodId { get; set; } = "";
    public string MethodName { get; set; } = "";     // "Cash" | "Card" | "DuitNow QR" | "Online Transfer"
    public PaymentMethod Method { get; set; }        // enum kept separate so historic rows still parse
    public decimal Amount { get; set; }
    public decimal Tendered { get; set; }            // cash handed over
    public decimal Change { get; set; }
    /// <summary>Cash rounding applied to hit the nearest 5 sen (Malaysia).</summary>
    public decimal RoundingAdjustment { get; set; }
    public string Reference { get; set; } = "";      // card approval / transfer ref
    public string TakenBy { get; set; } = "";
    public DateTime PaidAt { get; set; }
    /// <summary>Surcharge applied for this payment method.</summary>
    public decimal Surcharge { get; set; }
}
