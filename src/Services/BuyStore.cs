/*
 * Declares immutable records for a purchase offer, an issued invoice with its payment URL, and an
 * invoice's status, whose payment and period dates may be null.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace DorviNor.Desktop.Services;

public sealed record BuyOffer(bool CanBuy, string Reason, bool Online, bool TestMode,
    string Currency, decimal TaxRate, BuyTerm[] Terms, BuyPlan[] Plans);

public sealed record BuyInvoice(Guid Id, string Number, string Description, decimal Total,
    string Currency, string PayUrl);

public sealed record BuyStatus(Guid Id, string Number, string Status, DateTime? PaidAt,
    DateTime? PeriodTo, decimal Total);
