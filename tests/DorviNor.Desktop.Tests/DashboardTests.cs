using Microsoft.Extensions.DependencyInjection;

namespace DorviNor.Desktop.Tests;

[Collection("data folder")]
public class DashboardTests
{
    [Fact]
    public async Task Todays_figures_count_an_order_dropped_today_its_cash_and_what_is_owed()
    {
        var orders = TestHost.Context().Services.GetRequiredService<OrderService>();
        var before = await orders.DashboardAsync();
        var now = DateTime.Now;
        Assert.Null(await orders.SaveAsync(new SavedOrder
        {
            Number = "DB-" + Guid.NewGuid().ToString("N")[..8], CustomerName = "Dashboard Test", CustomerPhone = "0123456780",
            CreatedAt = now, DueAt = now.AddDays(2), Subtotal = 30, Total = 30, CreatedBy = "tester",
            Lines =
            [
                new() { Id = Guid.NewGuid(), ItemName = "Shirt", ServiceName = "Wash", Unit = "pcs", Measure = 2, UnitPrice = 10 },
                new() { Id = Guid.NewGuid(), ItemName = "Laundry", ServiceName = "Wash", Unit = "kg", Measure = 2, UnitPrice = 5 },
            ],
            Payments = [new() { MethodId = "cash", MethodName = "Cash", Method = PaymentMethod.Cash, Amount = 10, Tendered = 10, PaidAt = now, TakenBy = "tester" }],
        }));

        var after = await orders.DashboardAsync();
        Assert.Equal(before.SalesToday + 30, after.SalesToday);
        Assert.Equal(before.CashToday + 10, after.CashToday);
        Assert.Equal(before.DropsToday + 1, after.DropsToday);
        Assert.Equal(before.PiecesToday + 2, after.PiecesToday);
        Assert.Equal(before.DropKg + 2, after.DropKg);
        Assert.Equal(before.Outstanding + 20, after.Outstanding);
        Assert.Equal(before.OutstandingCount + 1, after.OutstandingCount);
    }
}
