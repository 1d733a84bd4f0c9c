/*
 * Checks with bUnit that the Cash settings dialog opens from the header of both the Expenses and
 * the Closing page; the first test also adds an expense category and finds it both as a category
 * button and in the saved cash settings.
 */
using Bunit;
using DorviNor.Desktop.Components.pages;

namespace DorviNor.Desktop.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, so these do not overlap the other "data
/// folder" classes.
/// </summary>
[Collection("data folder")]
public class CashSettingsDialogTests
{
    [Fact]
    public async Task Cash_settings_open_from_the_expenses_header_and_a_new_category_is_offered()
    {
        using var ctx = await Counter.SignedInAsync();
        // A random six-character suffix makes the category new on every run, though saved settings
        // outlive each test.
        var name = "Gas " + Guid.NewGuid().ToString("N")[..6];
        var cut = ctx.Render<Expenses>();

        await cut.Click("Cash settings");
        await cut.Type("input[placeholder='New category, e.g. Gas']", name);
        await cut.ClickOn(".exp-add-row button");
        await cut.ClickOn(".corp-dialog-actions button.ok");

        // The overlay must be gone, meaning the dialog closed after OK, before the category list
        // is checked.
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".dxpos-overlay")));
        Assert.Contains(cut.FindAll(".exp-cats button"), b => b.TextContent == name);
        Assert.Contains(name, JsonFileStore.Read<CashSettings>(CashService.FileName)!.ExpenseCategories);
    }

    [Fact]
    public async Task Cash_settings_open_from_the_closing_header()
    {
        using var ctx = await Counter.SignedInAsync();
        var cut = ctx.Render<Closing>();

        await cut.Click("Cash settings");

        cut.WaitForAssertion(() => Assert.Contains("Save", cut.Find(".dxpos-overlay .corp-dialog-actions").TextContent));
    }
}
