/*
 * Closes one day on the Closing page by keypad count, then checks the closing CashService saved,
 * the page's closed notice and the printed slip.
 */
using System.Globalization;
using Bunit;
using DorviNor.Desktop.Components.pages;

namespace DorviNor.Desktop.Tests;

[Collection("data folder")]
public class ClosingTests
{
    [Fact]
    public async Task The_counted_drawer_closes_the_day_and_prints_the_closing_slip()
    {
        using var ctx = await Counter.SignedInAsync();
        using var printer = ctx.UseLoopbackPrinter();
        // A day of its own, far from every other test's orders and closings.
        var day = new DateTime(1990, 1, 1).AddDays(Random.Shared.Next(0, 3000));
        var cash = ctx.Get<CashService>();
        var cut = ctx.Open<Closing>("/closing?day=" + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The keypad count applies to the first denomination, so the expected cash is 20 times its
        // value.
        var firstNote = cash.Settings.Denominations[0];

        // Iterating the string sends the keys '2' then '0'.
        foreach (var key in "20")
            await cut.Key(".exp-keys", key);
        await cut.Click("Close the day");
        await cut.Click("Close & print");

        var closing = (await cash.ClosingForAsync(day))!;
        Assert.Equal(20 * firstNote, closing.CountedCash);
        Assert.Contains("This day is closed", cut.Markup);
        // The slip reaches the loopback printer after the click returns, so the test waits for it.
        cut.WaitForAssertion(() => Assert.Contains("DAILY CLOSING", printer.Text));
    }
}
