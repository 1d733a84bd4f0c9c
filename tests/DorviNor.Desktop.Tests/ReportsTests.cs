/*
 * Checks the reports end to end: the menu, on-screen tiles, the customer statement, printing,
 * Excel export and the PDF page. SeedDayAsync writes a known day of orders, payments and an
 * expense through the real services. Report opens ReportView on that single day through the query
 * string, and Tiles turns its summary tiles into text for comparison. Every expected figure
 * follows from one seeded day.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Bunit;
using DorviNor.Desktop.Components.pages;
using Microsoft.AspNetCore.Components;

namespace DorviNor.Desktop.Tests;

/// <summary>The reports: the menu, reports on screen, the statement, print, Excel and the PDF page.
/// Each test keeps to days of its own in 2034, so the totals are only its own.</summary>
[Collection("data folder")]
public class ReportsTests
{
    /// <summary>Two orders of 30 dropped at ten: one paid in cash there and then, one paid 10 by
    /// card in the afternoon; and 12 spent from the drawer.</summary>
    private static async Task SeedDayAsync(BunitContext ctx, DateTime day, string customer = "", string phone = "")
    {
        // Both orders are dropped at ten; the third tuple value is how many hours later the
        // payment was taken, so cash is paid at ten and card at three.
        foreach (var (method, amount, after) in new[] { (PaymentMethod.Cash, 30m, 0), (PaymentMethod.Card, 10m, 5) })
        {
            var at = day.AddHours(10);
            var order = new SavedOrder
            {
                Number = "R" + Random.Shared.Next(10_000_000, 99_999_999), CustomerName = customer, CustomerPhone = phone,
                CreatedAt = at, DueAt = at.AddDays(2), Subtotal = 30, Total = 30, CreatedBy = "tester",
                Lines = [new() { Id = Guid.NewGuid(), ItemName = "Shirt", ServiceName = "Wash", Measure = 3, UnitPrice = 10 }],
                Payments = [new() { MethodId = method.ToString(), MethodName = method.ToString(), Method = method, Amount = amount, PaidAt = at.AddHours(after), TakenBy = "tester" }],
            };
            // The save is expected to return no error message; any message fails the test here.
            Assert.Null(await ctx.Get<OrderService>().SaveAsync(order));
        }
        Assert.Null(await ctx.Get<CashService>().AddExpenseAsync(new ExpenseRecord
            { SpentAt = day.AddHours(12), Category = "Detergent & chemicals", Description = "Soap", Amount = 12 }));
    }

    /// <summary>204 Cash Expenses of a seeded day, built untranslated as the printer gets it.</summary>
    private static async Task<ReportDoc> CashExpensesAsync(BunitContext ctx, DateTime day)
    {
        await SeedDayAsync(ctx, day);
        // The range runs from the day to the next one, and the identity translator with the
        // invariant culture gives the untranslated text the printer gets.
        return await ReportBook.BuildAsync(ctx.Get<ReportService>(), "204", day, day.AddDays(1), s => s, CultureInfo.InvariantCulture);
    }

    private static IRenderedComponent<ReportView> Report(BunitContext ctx, string code, DateTime day, string more = "")
    {
        // The page reads its range from the query, so the address is set before the component
        // renders; the custom range covers only this day.
        ctx.Get<NavigationManager>().NavigateTo($"/reports/{code}?range=custom&from={day:yyyy-MM-dd}&to={day.AddDays(1):yyyy-MM-dd}{more}");
        var cut = ctx.Render<ReportView>(p => p.Add(x => x.Code, code));
        // Data arrives after the first render, so the test waits until the loading text is gone.
        cut.WaitForAssertion(() => Assert.DoesNotContain("Loading…", cut.Markup));
        return cut;
    }

    /// <summary>
    /// Each tile is keyed by its caption, and its value is the big figure, a space and the small
    /// note, so a tile with no note ends in a space.
    /// </summary>
    private static Dictionary<string, string> Tiles(IRenderedComponent<ReportView> cut) =>
        cut.FindAll(".corp-sum").ToDictionary(t => t.QuerySelector("span")!.TextContent, t => t.QuerySelector("strong")!.TextContent + " " + t.QuerySelector("small")!.TextContent);

    [Fact]
    public async Task The_menu_shows_a_groups_reports_and_a_report_opens_from_it()
    {
        using var ctx = TestHost.Context();
        var cut = ctx.Render<Reports>();

        await cut.Click("Counter");
        Assert.Contains("Payment Journal", cut.Find(".rep-sub-grid").TextContent);
        await cut.Click("Voided Payments");

        Assert.EndsWith("/reports/206", ctx.Get<NavigationManager>().Uri);
    }

    [Fact]
    public async Task The_sales_summary_totals_the_periods_orders_payments_and_expenses()
    {
        using var ctx = TestHost.Context();
        var day = new DateTime(2034, 3, 14);
        await SeedDayAsync(ctx, day);

        // From the seeded day: sales 2 × 30 = 60, received 30 cash + 10 card = 40, and net cash 30
        // − 12 = 18.
        var tiles = Tiles(Report(ctx, "101", day));

        Assert.Equal(Money.Show(60) + " 2 orders", tiles["Sales"]);
        Assert.Equal(Money.Show(40) + " Cash " + Money.Show(30), tiles["Received"]);
        Assert.Equal(Money.Show(12) + " Net cash " + Money.Show(18), tiles["Cash expenses"]);
    }

    [Fact]
    public void A_period_with_nothing_in_it_shows_the_reports_own_empty_words()
    {
        using var ctx = TestHost.Context();
        // Nothing is seeded on this date, so the payments report shows its empty text.
        var cut = Report(ctx, "201", new DateTime(2034, 3, 20));

        Assert.Equal("No payments.", cut.Find(".rep-card .rp-empty").TextContent);
    }

    [Fact]
    public async Task The_customer_statement_lists_that_customers_orders_only()
    {
        using var ctx = TestHost.Context();
        var day = new DateTime(2034, 3, 15);
        var name = "Statement " + Guid.NewGuid().ToString("N")[..8];
        await SeedDayAsync(ctx, day, name, "01" + Random.Shared.NextInt64(10_000_000, 99_999_999));
        // This second seed has no customer, so it puts other orders on the same day that the
        // statement must leave out.
        await SeedDayAsync(ctx, day);
        var customer = (await ctx.Get<OrderService>().SearchCustomersAsync(name, 5)).Single();

        var cut = Report(ctx, "205", day, "&customer=" + customer.Id);

        Assert.Contains("✓ " + name, cut.Find(".rep-party-chosen").TextContent);
        // Only the named customer's two orders appear as rows.
        Assert.Equal(2, cut.FindAll(".rep-tbl tbody tr.link").Count);
        // A balance of 20 is the customer's two orders of 30 less the 30 and 10 paid, and the tile
        // has no note, hence the trailing space.
        Assert.Equal(Money.Show(20) + " ", Tiles(cut)["Balance"]);
    }

    [Fact]
    public async Task Print_sends_the_report_to_the_receipt_printer()
    {
        using var ctx = TestHost.Context();
        // The loopback printer captures as text whatever would have gone to the receipt printer.
        using var printer = ctx.UseLoopbackPrinter();
        var day = new DateTime(2034, 3, 16);
        await SeedDayAsync(ctx, day);
        var cut = Report(ctx, "101", day);

        await cut.Click("Print");

        cut.WaitForAssertion(() => Assert.Contains("Printed ✓", cut.Markup));
        Assert.Contains("101 SALES SUMMARY", printer.Text);
        // Regex.Escape stops currency symbols or dots in Money.Show from acting as pattern syntax.
        Assert.Matches("Net cash +" + Regex.Escape(Money.Show(18)), printer.Text);
    }

    [Fact]
    public async Task Excel_saves_a_workbook_that_reads_back_with_the_reports_tables()
    {
        using var ctx = TestHost.Context();
        var doc = await CashExpensesAsync(ctx, new DateTime(2034, 3, 17));
        var path = Path.Combine(TestData.Root, "report.xlsx");

        Assert.Null(ReportExport.SaveExcel(doc, path, "Test Shop"));

        // The workbook is read back with the customer importer's reader: the first row is the shop
        // name, the second the report title, and one row is the category with its count and total.
        var rows = CustomerImport.Read(path).Rows;
        Assert.Equal(["Test Shop"], rows[0]);
        Assert.Equal(["204 Cash Expenses"], rows[1]);
        Assert.Contains(rows, r => r.SequenceEqual(["Detergent & chemicals", "1", Money.Show(12)]));
    }

    [Fact]
    public async Task The_pdf_page_renders_the_report_then_goes_back_with_its_message()
    {
        using var ctx = TestHost.Context();
        var doc = await CashExpensesAsync(ctx, new DateTime(2034, 3, 18));
        // PendingPdf is static and is set before rendering, because the page takes its report and
        // its return address from it.
        ReportExport.PendingPdf = (doc, "/reports/204?range=month");
        var back = new TaskCompletionSource<string>();
        // The page navigates back when it is done, and the first location change completes this
        // task.
        ctx.Get<NavigationManager>().LocationChanged += (_, e) => back.TrySetResult(e.Location);

        var cut = ctx.Render<ReportPdf>();

        Assert.Equal("204 Cash Expenses", cut.Find(".rpdf h1").TextContent);
        Assert.Contains(Money.Show(12), cut.Find(".rpdf tr.total").TextContent);
        Assert.EndsWith("/reports/204?range=month", await back.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // WebView2 makes the PDF; here there is none, so the page hands back the service's refusal.
        Assert.StartsWith("⚠ ", ReportExport.LastMessage);
        // LastMessage is static, so it is cleared for the tests that follow.
        ReportExport.LastMessage = null;
    }
}
