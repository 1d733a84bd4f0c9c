/*
 * Drives the corporate billing flow: the settings page saving a company and document settings, the
 * drop-off screen saving an estimate for an account, the approve, convert, pay and cancel actions
 * on the Corporate page, the refusals of steps out of order, the document view and the PDF page.
 * SetupAsync saves a new account with 8% tax before most tests, and Estimate gives only subtotal
 * and discount, so tax and total come from the service. Results are read back through a new
 * CorporateService rather than the page's own instance.
 */
using Bunit;
using DorviNor.Desktop.Components;
using DorviNor.Desktop.Components.SettingsPages;
using DorviNor.Desktop.Components.pages;
using DorviNor.Desktop.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace DorviNor.Desktop.Tests;

[Collection("data folder")]
public class CorporateTests
{
    /// <summary>
    /// Eight hex characters from one Guid per run, shared by all tests here, added to names and
    /// numbers so they never meet data an earlier run left in the data folder.
    /// </summary>
    private static readonly string Tag = Guid.NewGuid().ToString("N")[..8];

    /// <summary>An estimate as the drop-off screen builds it: only the subtotal and discount.</summary>
    private static CorporateDocument Estimate(CorporateAccount a, string number) => new()
    {
        Number = number, AccountId = a.Id, AccountName = a.Name, Phone = a.Phone, CreditDays = a.CreditDays,
        CreatedBy = "Test", ReadyAt = DateTime.Today.AddDays(2),
        Lines =
        [
            new() { Id = Guid.NewGuid(), ItemName = "Bedsheet", ServiceName = "Wash", Measure = 3, UnitPrice = 12.50m },
            new() { Id = Guid.NewGuid(), ItemName = "Curtain", ServiceName = "Dry clean", Measure = 1, UnitPrice = 85m },
        ],
        Subtotal = 122.50m, Discount = 2.50m,
    };

    /// <summary>
    /// Edits a clone of the accounts and settings and saves both; null means saved. With Estimate's
    /// lines, 122.50 − 2.50 = 120 and 8% tax gives 9.60, so 129.60 in total, the figure later tests
    /// check.
    /// </summary>
    private static async Task<(CorporateService, CorporateAccount)> SetupAsync(string name)
    {
        var svc = new CorporateService();
        var (accounts, settings) = svc.CloneSetup();
        var acc = new CorporateAccount { Name = name + " " + Tag, Phone = "0123456789", CreditDays = 30 };
        accounts.Add(acc);
        settings.TaxEnabled = true;
        settings.TaxPercent = 8;
        settings.TaxLabel = "SST";
        Assert.Null(await svc.SaveSetupAsync(accounts, settings));
        return (svc, acc);
    }

    [Fact]
    public async Task The_settings_page_adds_a_company_and_the_document_settings()
    {
        // From a shop with no corporate setup yet, so the tax switch starts off.
        Directory.CreateDirectory(JsonFileStore.DataFolder);
        // Both the file and its .bak are removed so no earlier setup is left for the page to load.
        File.Delete(JsonFileStore.PathFor("corporate.json"));
        File.Delete(JsonFileStore.PathFor("corporate.json.bak"));
        using var ctx = TestHost.Context();
        var page = ctx.Render<CorporateSettingsPage>();
        page.Find("button.corp-add").Click();
        page.Find("input[placeholder='e.g. Sunway Hotel Sdn Bhd']").Input("Hotel " + Tag);
        // Picks the 14-day chip, checked below as the account's CreditDays.
        page.FindAll(".corp-dialog .set-chips button").Single(b => b.TextContent == "14 days").Click();
        page.Find(".corp-dialog button.ok").Click();
        page.Find("input[placeholder='e.g. Maybank']").Input("Bank " + Tag);
        page.FindAll(".storebranch-toggle").Single(t => t.TextContent.Contains("Charge tax")).Click();
        // Awaited so the save is done before a new service reads it back.
        await page.Find(".storebranch-save-button").ClickAsync(new());

        var saved = new CorporateService();
        Assert.Equal(14, saved.ActiveAccounts.Single(a => a.Name == "Hotel " + Tag).CreditDays);
        Assert.Equal("Bank " + Tag, saved.Settings.BankName);
        Assert.True(saved.Settings.TaxEnabled);
    }

    [Fact]
    public async Task The_drop_off_screen_saves_an_order_for_the_account_as_an_estimate()
    {
        var (_, acc) = await SetupAsync("Drop");
        using var ctx = await Counter.SignedInAsync();
        var page = ctx.Open<DropOrder>("/drop");
        await page.Click("Corporate customer");
        await page.Click(acc.Name);
        await page.ClickOn(".dxpos-typein-tile");
        await page.Type(".dxpos-typein-name", "Banquet cloth");
        // The keys '5' and '0' enter a price of 50.
        foreach (var key in "50")
            await page.InvokeAsync(() => page.FindAll(".dxpos-keypad button").First(b => b.TextContent == key.ToString()).Click());
        await page.Click("Add to Order");
        await page.ClickOn(".dxpos-estimate");
        await page.ClickOn("button.confirm");

        // Saved, the screen goes back to the dashboard.
        Assert.Equal(ctx.Get<NavigationManager>().BaseUri, ctx.Get<NavigationManager>().Uri);
        var doc = ctx.Get<CorporateService>().Data.Documents.Single(d => d.AccountId == acc.Id);
        // The line is 50, so 8% tax is 4.00 and the total 54.00.
        Assert.Equal((CorporateDocStatus.Estimate, "Banquet cloth", 4.00m, 54.00m), (doc.Status, doc.Lines.Single().ItemName, doc.Tax, doc.Total));
    }

    /// <summary>Taps an action on the selected document, fills its dialog and confirms it.</summary>
    private static async Task StepAsync(IRenderedComponent<Corporate> page, string action, string text = "")
    {
        // Matched on contained text, since a button may hold more than its label.
        page.FindAll(".corp-actions button").Single(b => b.TextContent.Contains(action)).Click();
        if (text.Length > 0) page.Find(".corp-dialog input").Input(text);
        // Confirms with the last button of the dialog's actions.
        await page.Find(".corp-dialog-actions button:last-child").ClickAsync(new());
        // A "bad" class on the message would mark the step as refused.
        Assert.DoesNotContain("bad", page.Find(".corp-msg").ClassName);
    }

    [Fact]
    public async Task An_estimate_is_approved_invoiced_and_paid_and_another_cancelled()
    {
        var (svc, acc) = await SetupAsync("Steps");
        Assert.Null(await svc.SaveEstimateAsync(Estimate(acc, "E1-" + Tag)));
        Assert.Null(await svc.SaveEstimateAsync(Estimate(acc, "E2-" + Tag)));
        using var ctx = TestHost.Context();
        Assert.Null(await ctx.Services.GetRequiredService<AuthService>().CreateOwnerAsync("Owner " + Tag, "2580", "en"));
        var nav = ctx.Services.GetRequiredService<NavigationManager>();

        // The doc query parameter selects the document when the page renders.
        nav.NavigateTo("/corporate?doc=E1-" + Tag);
        var page = ctx.Render<Corporate>();
        await StepAsync(page, "Approve", "PO-7");
        await StepAsync(page, "Convert");
        await StepAsync(page, "Mark Paid", "TX1");
        nav.NavigateTo("/corporate?doc=E2-" + Tag);
        // Re-rendering after navigation switches the page to E2.
        page.Render();
        await StepAsync(page, "Cancel", "Customer withdrew");

        var paid = new CorporateService().Find("E1-" + Tag)!;
        // Paid is the whole 129.60 total.
        Assert.Equal((CorporateDocStatus.Paid, 129.60m, "PO-7", "TX1"), (paid.Status, paid.Paid, paid.PurchaseOrderNo, paid.PaymentReference));
        // The due date is today plus the account's 30 credit days, counted from the conversion.
        Assert.Equal(DateTime.Today.AddDays(30), paid.InvoiceDueDate);
        Assert.Equal(CorporateDocStatus.Cancelled, new CorporateService().Find("E2-" + Tag)!.Status);
    }

    [Fact]
    public async Task Paying_an_estimate_or_a_cancelled_document_is_refused()
    {
        var (svc, acc) = await SetupAsync("Refused");
        await svc.SaveEstimateAsync(Estimate(acc, "E3-" + Tag));
        // An estimate is not yet an invoice, so paying is refused.
        Assert.Equal("Only an unpaid invoice can be marked paid.", await svc.MarkPaidAsync("E3-" + Tag, "Boss", "Cash", ""));
        await svc.CancelAsync("E3-" + Tag, "Boss", "Wrong company");
        // Once cancelled, conversion is refused and the status stays Cancelled.
        Assert.Equal("Only an estimate can become an invoice.", await svc.ConvertToInvoiceAsync("E3-" + Tag, "Boss"));
        Assert.Equal(CorporateDocStatus.Cancelled, svc.Find("E3-" + Tag)!.Status);
    }

    [Fact]
    public async Task The_document_view_shows_the_account_lines_totals_and_words()
    {
        var (svc, acc) = await SetupAsync("View");
        await svc.SaveEstimateAsync(Estimate(acc, "E4-" + Tag));
        // The currency words come from the store settings; other tests may save another country's.
        var store = new StoreSettings();
        // Default store settings fix the currency words, whatever another test saved.
        Money.Configure(store);
        using var ctx = TestHost.Context();
        var view = ctx.Render<CorporateDocView>(p => p
            .Add(v => v.Doc, svc.Find("E4-" + Tag)!)
            .Add(v => v.Store, store)
            .Add(v => v.Settings, svc.Settings));

        var text = view.Find(".cdoc").TextContent;
        Assert.Contains(acc.Name, text);
        Assert.Contains("Curtain", text);
        Assert.Contains("129.60", view.Find(".cdoc-totals .grand").TextContent);
        // 129.60 spelled out in ringgit and sen.
        Assert.Equal("RINGGIT MALAYSIA ONE HUNDRED AND TWENTY-NINE AND SEN SIXTY ONLY", view.Find(".cdoc-words strong").TextContent);
    }

    [Fact]
    public async Task The_pdf_page_renders_the_document_and_goes_back_with_the_result()
    {
        var (svc, acc) = await SetupAsync("Pdf");
        // The slash, not allowed in a file name, tests the number's escaping.
        await svc.SaveEstimateAsync(Estimate(acc, "E5/" + Tag));
        using var ctx = TestHost.Context();
        var back = new TaskCompletionSource<string>();
        // TrySetResult keeps only the first navigation, the page's return.
        ctx.Services.GetRequiredService<NavigationManager>().LocationChanged += (_, e) => back.TrySetResult(e.Location);
        var page = ctx.Render<CorporatePdf>(p => p.Add(c => c.Number, Uri.EscapeDataString("E5/" + Tag)));

        Assert.Contains("ESTIMATE", page.Find("#cdoc-pdf").TextContent);
        Assert.Contains(acc.Name, page.Find("#cdoc-pdf").TextContent);
        // No WebView here: the page reports the service's own refusal and returns to the list.
        Assert.EndsWith("/corporate?doc=E5%2F" + Tag + "&pdf=1", await back.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // No WebView is attached, so SaveScreenAsPdfAsync answers with its not-ready message and
        // the result is not Ok.
        Assert.False(ctx.Services.GetRequiredService<PdfService>().LastResult!.Ok);
    }
}
