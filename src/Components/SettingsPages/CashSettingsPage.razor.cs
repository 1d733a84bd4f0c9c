/*
 * Builds the Cash & Closing settings page served at /settings/cash: a header with a translated
 * title and subtitle, then a panel section that hosts CashSettingsDialog with both Visible and
 * Inline passed as true. The page holds no state or logic of its own, so any saving or editing
 * behaviour belongs to the dialog.
 */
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
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed constants per source position so that Blazor's diffing can
        // match elements between renders; renumbering or reusing them breaks that matching.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "storebranch-screen");
        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "storebranch-header");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "storebranch-header-left");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "h1");
        builder.AddContent(8, DorviNor.Desktop.Services.Lang.T("Cash & Closing"));
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n                ");
        builder.OpenElement(10, "p");
        builder.AddContent(11, DorviNor.Desktop.Services.Lang.T("Expense buttons, notes & coins for counting, and the first day's float."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n\n    ");
        builder.OpenElement(13, "section");
        builder.AddAttribute(14, "class", "storebranch-panel cash-settings-panel");
        // The dialog is always shown here, because Visible is a constant true rather than a
        // toggled field.
        builder.OpenComponent<DorviNor.Desktop.Components.Layout.CashSettingsDialog>(15);
        builder.AddComponentParameter(16, "Visible", true);
        builder.AddComponentParameter(17, "Inline", true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }
}
