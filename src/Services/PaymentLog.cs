using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

/// One payment in the payments list — the order/customer and taker it belonged
/// to, with the surcharge split out.
public sealed record PaymentRow(
    DateTime At,
    string OrderNumber,
    string? CustomerName,
    string? CustomerPhone,
    string MethodName,
    PaymentMethod Kind,
    decimal Amount,
    decimal Surcharge,
    string? Reference,
    string? TakenBy);

/// One voided payment.
public sealed record VoidedPaymentRow(DateTime VoidedAt, DateTime PaidAt, string OrderNumber,
    string? CustomerName, string MethodName, decimal Amount, string? Reason, string? VoidedBy, string? TakenBy);
