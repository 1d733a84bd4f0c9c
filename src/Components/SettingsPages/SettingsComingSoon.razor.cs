/*
 * Renders a placeholder page for any single path segment under /settings. The segment arrives as
 * Section and is matched without regard to case against the keys in SettingsHome.Cards. The
 * matching card's icon, title and description fill the page, and each text is passed through
 * Lang.T. When no card matches, the header shows empty strings, the panel heading falls back to
 * "Settings" and the icon falls back to a gear.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.SettingsPages;

/// <summary>
/// Stand-in card for a settings section whose editor has not come online yet.
/// </summary>
[Route("/settings/{Section}")]
public class SettingsComingSoon : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// Bound from the route segment, so "/settings/Items" sets "Items", which still finds the
    /// "items" card because the lookup ignores case.
    /// </summary>
    [Parameter] public string Section { get; set; } = "";

    /// <summary>The card that owns this route, if the link is one we know.</summary>
    private SettingsHome.SettingCard? Card =>
        SettingsHome.Cards.FirstOrDefault(c =>
            string.Equals(c.Key, Section, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The sequence numbers are fixed literals so Blazor's diff can line up the same node between
    /// renders; renumbering or reusing them out of order changes how updates are matched.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-screen");

        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "settings-header");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "settings-header-left");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "h1");
        // With no matching card this heading and the paragraph below render empty text, unlike the
        // panel heading, which has its own fallback.
        builder.AddContent(8, Lang.T(Card?.Title ?? ""));
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n                ");
        builder.OpenElement(10, "p");
        builder.AddContent(11, Lang.T(Card?.Description ?? ""));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(12, "\n\n    ");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "coming-panel");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "coming-icon");
        builder.AddContent(17, Card?.Icon ?? "⚙");
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n        ");
        builder.OpenElement(19, "h2");
        builder.AddContent(20, Lang.T(Card?.Title ?? "Settings"));
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n        ");
        builder.OpenElement(22, "p");
        // This message is the same for every section; only the icon and heading above vary with
        // the card.
        builder.AddContent(23, Lang.T("This section is part of the DorviNor plan and will be switched on in a later step."));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
}
