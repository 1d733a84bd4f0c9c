/*
 * Drives the ready-and-collect screen against seeded orders. One test ticks two in-process orders
 * and marks them ready with one press; the other collects a late order and takes its storage fee
 * in cash. Each test reads the saved orders back through OrderService instead of relying on the
 * screen.
 */
using Bunit;
using DorviNor.Desktop.Components.pages;

namespace DorviNor.Desktop.Tests;

[Collection("data folder")]
public class ReadyCollectionTests
{
    [Fact]
    public async Task Two_ticked_orders_in_process_are_marked_ready_together()
    {
        using var ctx = await Counter.SignedInAsync();
        var name = "Ready " + Guid.NewGuid().ToString("N")[..8];
        var first = await ctx.SeedOrderAsync(name, DateTime.Today.AddDays(-30));
        var second = await ctx.SeedOrderAsync(name, DateTime.Today.AddDays(-30));
        var cut = ctx.Open<ReadyCollection>("/ready");

        await cut.Click("In Process");
        // Each tick is clicked inside InvokeAsync so the component handles it on its renderer, and
        // the row is found by order number because the list may hold other tests' orders.
        foreach (var number in new[] { first.Number, second.Number })
            await cut.InvokeAsync(() => cut.FindAll(".rc-row").Single(r => r.TextContent.Contains(number))
                .QuerySelector(".rc-tick")!.ClickAsync(new()));
        // The button label carries the count of ticked rows, so "(2)" also shows that both ticks
        // registered.
        await cut.Click("Mark Ready (2)");

        var orders = ctx.Get<OrderService>();
        Assert.Equal(OrderStatus.Ready, (await orders.GetAsync(first.Number))!.Status);
        Assert.Equal(OrderStatus.Ready, (await orders.GetAsync(second.Number))!.Status);
    }

    [Fact]
    public async Task A_late_order_is_collected_with_its_storage_fee_paid_in_cash()
    {
        using var ctx = await Counter.SignedInAsync();
        var storage = ctx.Get<PosSettingsService>().Current.Storage;
        (storage.Enabled, storage.ChargeAfterDays, storage.IsPercent, storage.Amount, storage.MinimumCharge, storage.RepeatEnabled)
            = (true, 3, false, 5m, 0m, false);
        var order = await ctx.SeedOrderAsync("Collect " + Guid.NewGuid().ToString("N")[..8], DateTime.Today.AddDays(-10));
        var cut = ctx.Open<ReadyCollection>("/ready?number=" + order.Number);

        await cut.ClickOn(".corp-actions button.ok");
        await cut.Click("Pay & Collect");

        var saved = (await ctx.Get<OrderService>().GetAsync(order.Number))!;
        Assert.Equal(OrderStatus.Collected, saved.Status);
        Assert.Equal(5m, saved.StorageFee);
        // Paid 25 is the seeded order's charge plus the 5 storage fee, which leaves nothing owing.
        Assert.Equal(25m, saved.Paid);
        Assert.Equal(0m, saved.Balance);
    }
}
