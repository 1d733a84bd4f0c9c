/*
 * Drives the drop-order page end to end with bUnit: a signed-in context gets an in-memory category
 * with a Shirt at 5.00 and Trousers at 7.00. Each test clicks through registering or linking a
 * customer, adding items and then paying, holding or saving. The results are read back through
 * OrderService, HoldService, the navigation URI and a loopback printer. Orders are told apart by a
 * name with a random suffix, so runs against the same data folder do not pick up each other's
 * tickets.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Components.pages;
using DropOrder = DorviNor.Desktop.Components.Pages.DropOrder;

namespace DorviNor.Desktop.Tests;

/// <summary>
/// Tests in the same xUnit collection do not run in parallel with one another.
/// </summary>
[Collection("data folder")]
public class DropOrderTests
{
    private const string Category = "Counter test";

    /// <summary>A context whose catalogue holds one category of two items, in memory only.</summary>
    private static async Task<BunitContext> CounterAsync()
    {
        var ctx = await Counter.SignedInAsync();
        // The category is put first in the catalogue's category list.
        ctx.Get<CatalogueService>().Current.Categories.Insert(0, new CategorySetting
        {
            Name = Category,
            Items =
            [
                new ItemSetting { Name = "Shirt", Services = [new ServiceSetting { Name = "Wash", Price = 5m }] },
                new ItemSetting { Name = "Trousers", Services = [new ServiceSetting { Name = "Wash", Price = 7m }] },
            ],
        });
        return ctx;
    }

    /// <summary>
    /// Gives "01" followed by eight random digits, ten digits in all.
    /// </summary>
    private static string Phone() => "01" + Random.Shared.Next(10_000_000, 99_999_999);

    private static async Task AddAsync(IRenderedComponent<DropOrder> cut, string item)
    {
        // Clicks the first item button whose text contains the name, then a service button, which
        // adds the line at that item's price.
        await cut.InvokeAsync(() => cut.FindAll(".dxpos-item-button").First(b => b.TextContent.Contains(item)).ClickAsync(new MouseEventArgs()));
        await cut.ClickOn(".dxpos-service");
    }

    /// <summary>The search also finds phones holding the digits of the name's random part, so the
    /// order is picked out by its whole name.</summary>
    private static async Task<SavedOrder> SavedForAsync(BunitContext ctx, string name)
    {
        var orders = ctx.Get<OrderService>();
        // Single fails the test unless exactly one matching order carries the whole name.
        return (await orders.GetAsync((await orders.SearchAsync(new OrderQuery { Filter = "all", Text = name })).Single(o => o.CustomerName == name).Number))!;
    }

    [Fact]
    public async Task A_new_customer_with_two_items_pays_cash_and_the_receipt_goes_out_after_a_drawer_kick()
    {
        using var ctx = await CounterAsync();
        using var printer = ctx.UseLoopbackPrinter();
        var name = "Drop " + Guid.NewGuid().ToString("N")[..8];
        var cut = ctx.Open<DropOrder>("/drop");

        await cut.Click("Register new customer");
        await cut.Type("input.dxpos-cust-search[maxlength='60']", name);
        await cut.Click("Next →");
        foreach (var key in Phone())
            await cut.Key(".dxpos-reg-keys", key);
        await cut.Click("Register & Start Order");
        await AddAsync(cut, "Shirt");
        await AddAsync(cut, "Trousers");
        await cut.ClickOn(".dxpos-payment");
        // The due-date dialog is confirmed before the payment itself is confirmed.
        await cut.ClickOn(".dxpos-due-actions .confirm");
        await cut.ClickOn(".dxpos-pay-confirm");

        var order = await SavedForAsync(ctx, name);
        Assert.Equal(["Shirt", "Trousers"], order.Lines.Select(l => l.ItemName));
        // 5.00 for the shirt plus 7.00 for the trousers.
        Assert.Equal(12m, order.Total);
        Assert.Equal(0m, order.Balance);
        Assert.NotNull(await ctx.Get<OrderService>().FindCustomerByNameAsync(name));
        cut.WaitForAssertion(() => Assert.Contains(order.Number, printer.Text));
        // The first five bytes printed have to be the drawer-kick command for the configured pin.
        Assert.Equal(EscPos.DrawerKick(ctx.Get<PosSettingsService>().Current.Devices.Drawer.Pin), printer.Bytes[..5]);
        Assert.Contains("CUSTOMER COPY", printer.Text);
    }

    [Fact]
    public async Task Pay_later_saves_the_order_with_its_whole_balance_owing()
    {
        using var ctx = await CounterAsync();
        var name = "Later " + Guid.NewGuid().ToString("N")[..8];
        var cut = ctx.Open<DropOrder>($"/drop?phone={Phone()}&name={Uri.EscapeDataString(name)}");

        await AddAsync(cut, "Shirt");
        // Express at a two-digit percentage keyed one digit after the other: 45% of 5.00.
        await cut.ClickOn(".dxpos-top-express");
        await cut.ClickOn(".dxpos-top-express");
        // The buffer starts fresh, so 4 then 5 give 45% rather than extending the applied figure.
        await cut.Key(".dxpos-express-layout .dxpos-keypad", '4');
        await cut.Key(".dxpos-express-layout .dxpos-keypad", '5');
        await cut.ClickOn(".dxpos-express-actions .apply");
        await cut.ClickOn(".dxpos-payment");
        await cut.ClickOn(".dxpos-due-actions .confirm");
        await cut.Click("Pay Later");
        await cut.ClickOn(".dxpos-pay-confirm");

        var order = await SavedForAsync(ctx, name);
        // 5.00 plus the 2.25 upcharge; Pay later records no payment leg.
        Assert.Equal(7.25m, order.Balance);
        Assert.Empty(order.Payments);
    }

    [Fact]
    public async Task A_held_order_is_continued_from_the_hold_list_with_its_items()
    {
        using var ctx = await CounterAsync();
        var name = "Held " + Guid.NewGuid().ToString("N")[..8];
        var drop = ctx.Open<DropOrder>($"/drop?phone={Phone()}&name={Uri.EscapeDataString(name)}");
        await AddAsync(drop, "Trousers");
        await drop.ClickOn(".dxpos-hold");
        // Holding takes the ticket off the screen and into HoldService, from which its number is
        // read.
        var number = ctx.Get<HoldService>().Orders.Single(h => h.CustomerName == name).Number;

        var list = ctx.Open<HoldOrders>("/hold");
        await list.InvokeAsync(() => list.FindAll(".hold-card").Single(c => c.TextContent.Contains(name))
            .QuerySelectorAll("button").First(b => b.TextContent.Contains("Continue")).ClickAsync(new()));
        Assert.EndsWith("/drop?resume=" + number, ctx.Get<NavigationManager>().Uri);

        // The page is rendered again to pick up the resume query left by Continue.
        var resumed = ctx.Render<DropOrder>();
        resumed.WaitForAssertion(() => Assert.Contains("Trousers", resumed.Find(".dxpos-order-lines").TextContent));
        Assert.Contains(name, resumed.Find(".dxpos-cust-field").TextContent);
        // Resuming removes the order from the hold list.
        Assert.DoesNotContain(ctx.Get<HoldService>().Orders, h => h.Number == number);
    }

    [Fact]
    public async Task An_edited_ticket_saves_its_new_items()
    {
        using var ctx = await CounterAsync();
        var order = await ctx.SeedOrderAsync("Edit " + Guid.NewGuid().ToString("N")[..8], DateTime.Today.AddDays(2));
        var cut = ctx.Open<DropOrder>("/drop?edit=" + order.Number);
        // The ticket loads from the database after the first render; items go on after its own.
        cut.WaitForAssertion(() => Assert.Contains("Save changes", cut.Markup));

        await AddAsync(cut, "Trousers");
        await cut.Click("Save changes");

        var saved = (await ctx.Get<OrderService>().GetAsync(order.Number))!;
        Assert.Equal(["Shirt", "Trousers"], saved.Lines.Select(l => l.ItemName));
        // The 7.00 trousers raise the seeded ticket to 27.00, so the seeded lines account for
        // 20.00.
        Assert.Equal(27m, saved.Total);
        Assert.EndsWith("/orders?number=" + order.Number, ctx.Get<NavigationManager>().Uri);
    }
}
