using Bunit;
using DorviNor.Desktop.Components.Layout;

namespace DorviNor.Desktop.Tests;

[Collection("data folder")]
public class CashSettingsDialogTests
{
    [Fact]
    public async Task The_dialog_saves_a_new_expense_category_and_closes()
    {
        using var ctx = await Counter.SignedInAsync();
        var closed = false;
        var name = "Gas " + Guid.NewGuid().ToString("N")[..6];
        var cut = ctx.Render<CashSettingsDialog>(p => p.Add(d => d.Visible, true).Add(d => d.OnClose, () => closed = true));

        await cut.Type("input[placeholder='New category, e.g. Gas']", name);
        await cut.Click("Add");
        await cut.Click("Save");

        Assert.True(closed);
        Assert.Contains(name, ctx.Get<CashService>().Settings.ExpenseCategories);
        Assert.Contains(name, JsonFileStore.Read<CashSettings>(CashService.FileName)!.ExpenseCategories);
    }
}
