/*
 * Immutable record that bundles one order's receipt values (customer, times, lines, money amounts,
 * payments and cashier) into a single value.
 */
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

/// <summary>
/// Record equality compares each field, but the two lists compare by reference, not by their
/// contents.
/// </summary>
public sealed record ReceiptData(
    string OrderNumber,
    string CustomerName,
    string? CustomerPhone,
    DateTime CreatedAt,
    DateTime ReadyAt,
    IReadOnlyList<OrderLine> Lines,
    decimal Subtotal,
    decimal Discount,
    decimal Total,
    decimal Paid,
    decimal Balance,
    IReadOnlyList<OrderPayment> Payments,
    string CashierName
);
