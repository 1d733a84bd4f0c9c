/*
 * Builds the Settings hub as a list of buttons, one per entry in the static Cards list, shown in
 * list order. A card is dropped when it is Developer-only and the session is not a developer
 * session. The corporate card is also dropped unless the licence reports the "corporate" feature.
 * Clicking a card navigates to "/settings/" plus its key, which SettingsComingSoon resolves back
 * to the same card. A header status line reports a load error from the store settings or the
 * catalogue, or the saved message when both loaded.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.SettingsPages;

/// <summary>
/// The Settings landing page: a hub of cards, one per configuration area. Each
/// card opens its own screen; nothing here edits anything itself. Cards a given
/// session cannot use — Developer-only sections for the owner, tiers a shop has
/// not paid for — are hidden rather than greyed out.
/// </summary>
[Route("/settings")]
public class SettingsHome : ComponentBase
{
    [Inject] private LicenceService Licence { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;
    [Inject] private CatalogueService Catalogue { get; set; } = null!;
    [Inject] private StoreSettingsService Store { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;

    /// <summary>Sections only the Developer account may open.</summary>
    public static readonly string[] DeveloperOnly = ["subscription", "import", "templates"];

    /// <summary>
    /// The keys here form the URL segment and the lookup key for SettingsComingSoon, so renaming a
    /// key changes the link and the DeveloperOnly match, which compares keys with case. Of the 16
    /// entries, a non-developer session without the corporate feature sees 12, and a developer
    /// session with it sees all 16.
    /// </summary>
    public static readonly List<SettingCard> Cards =
    [
        new("store", "🏪", "Store & Branch", "Branch information, receipt identity and order numbering."),
        new("items", "🏷", "Items & Pricing", "Categories, items, services, prices and billing methods."),
        new("turnaround", "🕒", "Turnaround", "Ready days & time, Express service, closed days and holidays."),
        new("colours", "🎨", "Colours & Brands", "Colour and brand lists used when tagging garments."),
        new("discounts", "%", "Discounts & Charges", "Discount buttons, discount limit and storage charge."),
        new("payments", "💳", "Payment Methods", "Cash, card, DuitNow QR, Touch 'n Go and bank transfer."),
        new("cash", "💵", "Cash & Closing", "Expense categories, notes & coins for the closing count, first-day float."),
        new("whatsapp", "💬", "WhatsApp", "Ready notices, receipts and reminders to customers."),
        new("users", "👤", "Users & Permissions", "Admin, manager and cashier access permissions."),
        new("printing", "🧾", "Receipts & Printing", "Thermal printer, receipt format and cash drawer."),
        new("devices", "🔌", "Devices", "Scale, scanner, cash drawer and peripherals."),
        new("corporate", "🏢", "Corporate", "Estimate, invoice, PDF and corporate account settings."),
        new("system", "⚙", "System & Backup", "Cloud sync, backup, touchscreen and database settings."),
        new("subscription", "🔑", "Subscription", "Activate DorviNor on this device, plan and paid-until date."),
        new("templates", "📦", "Starter Templates", "What new shops get: the Full price list, published from this PC."),
        new("import", "📥", "Data Import", "Bring customers and open tickets over from the old system."),
    ];

    /// <summary>
    /// Title and Description hold untranslated text; every place that shows them passes them
    /// through Lang.T first.
    /// </summary>
    public sealed record SettingCard(string Key, string Icon, string Title, string Description);

    /// <summary>Why the catalogue or settings did not load, if they did not.</summary>
    private string? Error => Store.LoadError ?? Catalogue.LoadError;

    /// <summary>
    /// The error class is added only when Error is non-null, so an empty-string error still counts
    /// as an error.
    /// </summary>
    private string StatusClass => Error == null
        ? "settings-save-status" : "settings-save-status status-error";

    /// <summary>
    /// An error message is shown as it comes from the service without going through Lang.T, while
    /// the success text is passed through it.
    /// </summary>
    private string StatusText => Error ?? Lang.T("Saved on this PC");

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
        builder.AddContent(8, Lang.T("Settings"));
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n                ");
        builder.OpenElement(10, "p");
        builder.AddContent(11, Lang.T("Configure DorviNor for your laundry operation."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n\n        ");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", StatusClass);
        builder.AddMarkupContent(15, "<span class=\"settings-status-dot\"></span>\n            ");
        builder.OpenElement(16, "div");
        builder.OpenElement(17, "strong");
        builder.AddContent(18, Lang.T("Configuration"));
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n                ");
        builder.OpenElement(20, "small");
        builder.AddContent(21, StatusText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(22, "\n\n    ");

        builder.OpenElement(23, "main");
        builder.AddAttribute(24, "class", "settings-home");
        // Both conditions must hold. For example, "import" on a non-developer session fails the
        // first one, and "corporate" without the licence feature fails the second, whoever is
        // signed in.
        foreach (var card in Cards.Where(c =>
                     (!DeveloperOnly.Contains(c.Key) || Auth.IsDeveloperSession) &&
                     (c.Key != "corporate" || Licence.HasFeature("corporate"))))
        {
            // Sequence numbers 25–41 repeat on each pass of the loop, and the buttons carry no
            // key, so Blazor matches them by position between renders.
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "type", "button");
            builder.AddAttribute(27, "class", "settings-card");
            // The lambda captures the foreach variable, which C# creates fresh on each pass, so
            // every button navigates to its own card's key.
            builder.AddAttribute(28, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/settings/" + card.Key)));
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "settings-card-icon");
            builder.AddContent(31, card.Icon);
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n                ");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "settings-card-text");
            builder.OpenElement(35, "strong");
            builder.AddContent(36, Lang.T(card.Title));
            builder.CloseElement();
            builder.AddMarkupContent(37, "\n                    ");
            builder.OpenElement(38, "span");
            builder.AddContent(39, Lang.T(card.Description));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n                ");
            builder.AddMarkupContent(41, "<div class=\"settings-card-arrow\">›</div>");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
