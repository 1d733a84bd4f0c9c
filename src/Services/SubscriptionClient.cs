/*
 * Immutable records describing subscription purchase options: each plan carries its limits,
 * features, whether it is current or allowed (with a reason), and a price breakdown per term.
 */
using System.Net.Http;
using System.Text.Json;

namespace DorviNor.Desktop.Services;

public sealed record BuyPrice(int Months, decimal Full, decimal Subtotal, decimal Tax, decimal Total);

public sealed record BuyTerm(int Months, decimal Discount);

public sealed record BuyPlan(
    string Code, string Name, decimal Monthly,
    int MaxBranches, int MaxDevices, string[] Features,
    bool Current, bool Allowed, string Why,
    int ExtraBranches,
    BuyPrice[] Prices);
