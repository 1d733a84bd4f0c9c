/*
 * Seeds two orders for one newly named customer, one unpaid and one paid 20, then checks the
 * payments screen: the balances-due view lists the unpaid order and the Received view lists the
 * paid one.
 */
using Bunit;
using DorviNor.Desktop.Components.pages;

namespace DorviNor.Desktop.Tests;

[Collection("data folder")]
public class PaymentsTests
{
    [Fact]
    public async Task Balances_due_list_the_unpaid_order_and_money_received_the_paid_one()
    {
        using var ctx = await Counter.SignedInAsync();
        // The random eight-letter suffix keeps this customer's orders apart from other tests'
        // data, so the search below narrows the list to these two.
        var name = "Pay " + Guid.NewGuid().ToString("N")[..8];
        var unpaid = await ctx.SeedOrderAsync(name, DateTime.Today.AddDays(2));
        var paid = await ctx.SeedOrderAsync(name, DateTime.Today.AddDays(2), paid: 20m);
        var cut = ctx.Open<Payments>("/payments");

        await cut.Type(".corp-search input", name);
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".corp-row"), r => r.TextContent.Contains(name)));
        Assert.Contains(unpaid.Number, cut.Find(".pay-panel").TextContent);

        await cut.Click("Received");
        Assert.Single(cut.FindAll(".corp-row"), r => r.TextContent.Contains(paid.Number) && r.TextContent.Contains(name));
    }
}
