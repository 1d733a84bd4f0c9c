using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace DorviNor.Desktop.Components.SettingsPages;

/// <summary>
/// The Cash & Closing settings page (expense buttons, notes/coins, first day's
/// float), showing the cash settings dialog inline.
/// </summary>
[Route("/settings/cash")]
public class CashSettingsPage : ComponentBase
{
    /// <summary>
    /// Renders the page header and hosts CashSettingsDialog directly in the panel rather than as a
    /// popup.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "storebranch-screen");
        __builder.OpenElement(2, "header");
        __builder.AddAttribute(3, "class", "storebranch-header");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "storebranch-header-left");
        __builder.OpenElement(6, "div");
        __builder.OpenElement(7, "h1");
        // Heading and subtitle pass through Lang.T, so these literals act as translation keys and
        // must match the entries in the language table.
        __builder.AddContent(8, DorviNor.Desktop.Services.Lang.T("Cash & Closing"));
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\n                ");
        __builder.OpenElement(10, "p");
        __builder.AddContent(11, DorviNor.Desktop.Services.Lang.T("Expense buttons, notes & coins for counting, and the first day's float."));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\n\n    ");
        __builder.OpenElement(13, "section");
        __builder.AddAttribute(14, "class", "storebranch-panel cash-settings-panel");
        __builder.OpenComponent<DorviNor.Desktop.Components.Layout.CashSettingsDialog>(15);
        // Visible and Inline are fixed to true because the dialog is the whole page body and has
        // no open or closed state here.
        __builder.AddComponentParameter(16, "Visible", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>((true)));
        __builder.AddComponentParameter(17, "Inline", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>((true)));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
