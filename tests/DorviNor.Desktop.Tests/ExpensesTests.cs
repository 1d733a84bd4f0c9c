/*
 * Enters an expense on the expenses screen, first without a category, which the page must refuse,
 * and then with one. The test then cancels that expense with a reason and checks the stored row.
 */
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Components.pages;

namespace DorviNor.Desktop.Tests;

[Collection("data folder")]
public class ExpensesTests
{
    [Fact]
    public async Task An_expense_needs_a_category_then_is_recorded_and_voided()
    {
        using var ctx = await Counter.SignedInAsync();
        var what = "Softener " + Guid.NewGuid().ToString("N")[..8];
        var cut = ctx.Render<Expenses>();

        await cut.Type("input[maxlength='120']", what);
        // The amount is keyed as 1 then 2, and the check at the end expects it to be stored as 12.
        await cut.Click("1");
        await cut.Click("2");
        await cut.Click("Save expense");
        Assert.Contains("Choose what the money was for.", cut.Markup);

        await cut.Click("Detergent & chemicals");
        await cut.Click("Save expense");
        cut.WaitForAssertion(() => Assert.Contains(what, cut.Markup));

        // The description is unique to this run, so only this expense's row is opened for
        // cancelling.
        await cut.FindAll(".corp-row").First(r => r.TextContent.Contains(what)).ClickAsync(new MouseEventArgs());
        await cut.Type("input[placeholder='e.g. typed the wrong amount']", "typed the wrong amount");
        await cut.Click("Cancel expense");

        // The query covers today only, so the expense is expected to be dated when it is entered.
        var saved = (await ctx.Get<CashService>().ExpensesAsync(DateTime.Today, DateTime.Today.AddDays(1)))
            .Single(e => e.Description == what);
        Assert.Equal(12m, saved.Amount);
        Assert.True(saved.IsVoid);
    }
}
