/*
 * Carries one read-only snapshot of dashboard totals, with money as decimal and counts as int.
 */
namespace DorviNor.Desktop.Services;

public sealed record DashboardFigures(
    decimal SalesToday,
    decimal ReceivedToday,
    decimal CashToday,
    int DropsToday,
    int PiecesToday,
    int PickupsToday,
    decimal Outstanding,
    int OutstandingCount,
    int Overdue,
    int DueToday,
    int ReadyWaiting)
{
    /// <summary>
    /// These extra figures are not constructor parameters, so they stay zero unless set in an
    /// object initializer or with-expression.
    /// </summary>
    public decimal DropKg { get; init; }

    public int PickupItems { get; init; }
    public decimal PickupKg { get; init; }
}
