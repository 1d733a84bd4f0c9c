/*
 * Shows a full-screen lock panel whose title and explanation are picked from Licence.State, with
 * shop, branch and paid-until rows added whenever Licence.Info is present. The "Check Now" button
 * runs CheckAsync, which asks LicenceService to check again and then reports either the returned
 * error or a note that the licence is still locked; the component only reports the result and
 * never unlocks anything itself. The Renew/Buy button appears only when CanRenew holds and calls
 * Licence.ShowBuy. The Power button sets showPower, which feeds PowerMenu's Visible parameter and
 * is cleared again through its OnClose callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.Layout;

/// <summary>
/// The full-screen lock shown when the licence doesn't allow working (not activated,
/// suspended, expired, check overdue, removed). Nothing is deleted, but you can't do
/// anything until the licence is good again. "Check now" asks the licence service again;
/// when it's renewed the app unlocks by itself.
/// </summary>
public class LicenceLock : ComponentBase
{
    /// <summary>
    /// Every computed property below reads this service on each render, so the panel always
    /// reflects the licence state as of the latest render.
    /// </summary>
    [Inject] private LicenceService Licence { get; set; } = default!;

    /// <summary>
    /// Set by the Power button and cleared by PowerMenu's OnClose; its value is passed straight to
    /// PowerMenu as Visible.
    /// </summary>
    private bool showPower;
    /// <summary>
    /// Text from the last Check Now; null or empty means the message box is not rendered at all.
    /// </summary>
    private string? message;
    /// <summary>
    /// Adds the "bad" CSS class to the message box; CheckAsync is the only place that sets it, and
    /// it only ever sets it to true.
    /// </summary>
    private bool messageBad;

    /// <summary>
    /// Any state without its own arm falls to the default text, so LicenceState.Invalid, for
    /// example, shows "Licence not valid".
    /// </summary>
    private string Title => Licence.State switch
    {
        LicenceState.Expired => Lang.T("Subscription ended"),
        LicenceState.Suspended => Lang.T("Subscription suspended"),
        LicenceState.Cancelled => Lang.T("Subscription cancelled"),
        LicenceState.Removed => Lang.T("This device was removed"),
        LicenceState.CheckOverdue => Lang.T("Needs to go online"),
        LicenceState.NotActivated => Lang.T("Not activated"),
        _ => Lang.T("Licence not valid"),
    };

    /// <summary>The Buy/Renew button shows only when the subscription has ended and it
    /// can be bought from this device.</summary>
    private bool CanRenew => Licence.State == LicenceState.Expired && Licence.CanBuyHere;

    /// <summary>
    /// Arms are tried top to bottom, so the trial arm must stay above the plain CanRenew arm. For
    /// example, Expired with CanRenew and Status "trial" gets the trial text, Expired with CanRenew
    /// and any other status gets the pay-online text, and Expired without CanRenew gets the contact
    /// text. Suspended and Cancelled have no arm of their own and use the default text.
    /// </summary>
    private string Message => Licence.State switch
    {
        // Expired: pay online when possible, otherwise ask for a renewal.
        LicenceState.Expired when CanRenew && Licence.Info?.Status == "trial"
            => Lang.T("Your free trial has ended. Tap Buy now to choose a plan and pay online — DorviNor unlocks by itself."),
        LicenceState.Expired when CanRenew
            => Lang.T("DorviNor is locked until the subscription is renewed. Tap Renew now to pay online — it unlocks by itself."),
        LicenceState.Expired
            => Lang.T("DorviNor is locked until the subscription is renewed. Please contact DorviNor to renew, then press Check Now."),
        LicenceState.CheckOverdue
            => Lang.T("DorviNor hasn't been able to check the subscription online for too long. Connect this PC to the internet, then press Check Now."),
        LicenceState.NotActivated or LicenceState.Removed or LicenceState.Invalid
            => Lang.T("Please contact DorviNor to activate this device."),
        _ => Lang.T("DorviNor is locked until the subscription is renewed. Please contact DorviNor to renew, then press Check Now."),
    };

    /// <summary>
    /// Runs on the Check Now click. Blazor re-renders after the handler completes, so the message
    /// and the Busy-driven button label update without an explicit StateHasChanged.
    /// </summary>
    private async Task CheckAsync()
    {
        // Cleared first so text from an earlier check doesn't linger; if the check succeeds and
        // the licence is no longer locked, message stays null and nothing is shown.
        message = null;
        // A non-null result is treated as error text and shown as it stands.
        var error = await Licence.CheckAsync();
        if (error != null)
        {
            message = error;
            messageBad = true;
        }
        else if (Licence.IsLocked)
        {
            // The check itself worked, but the licence state still keeps the app locked.
            message = Lang.T("Checked — the subscription is still not active.");
            messageBad = true;
        }
    }

    /// <summary>
    /// Hand-built render tree. Each sequence number must stay fixed for its position so the diff
    /// can match elements between renders; blocks that are only sometimes rendered keep their own
    /// fixed numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "lic-lock");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "lic-lock-box");
        builder.AddMarkupContent(4, "<div class=\"lic-lock-icon\">🔒</div>\n        ");
        builder.OpenElement(5, "h1");
        builder.AddContent(6, Title);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n        ");
        builder.OpenElement(8, "p");
        builder.AddContent(9, Message);
        builder.CloseElement();

        // Read once into a local so every row below uses the same object; the whole table is
        // skipped when no licence info is known.
        var info = Licence.Info;
        if (info != null)
        {
            builder.OpenElement(10, "table");
            builder.AddAttribute(11, "class", "sys-info");

            builder.OpenElement(12, "tr");
            builder.OpenElement(13, "th");
            builder.AddContent(14, Lang.T("Shop"));
            builder.CloseElement();
            builder.OpenElement(15, "td");
            builder.AddContent(16, info.CompanyName);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(17, "\n                ");

            builder.OpenElement(18, "tr");
            builder.OpenElement(19, "th");
            builder.AddContent(20, Lang.T("Branch"));
            builder.CloseElement();
            builder.OpenElement(21, "td");
            builder.AddContent(22, info.BranchCode);
            builder.AddMarkupContent(23, " — ");
            builder.AddContent(24, info.BranchName);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n                ");

            builder.OpenElement(26, "tr");
            builder.OpenElement(27, "th");
            builder.AddContent(28, Lang.T("Paid until"));
            builder.CloseElement();
            builder.OpenElement(29, "td");
            // Converted from the stored time to local time and formatted as day, short month name
            // and four-digit year in the UI culture.
            builder.AddContent(30, info.ExpiresAt.ToLocalTime().ToString("d MMM yyyy", Lang.Culture));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(message))
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "lic-lock-msg " + (messageBad ? "bad" : ""));
            builder.AddContent(33, message);
            builder.CloseElement();
        }

        // Uses the same CanRenew condition as the Message switch, so the button appears only when
        // the message tells the user to tap it.
        if (CanRenew)
        {
            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "type", "button");
            builder.AddAttribute(36, "class", "wv-lock-renew");
            // The click only calls Licence.ShowBuy; nothing in this component passes state to the
            // BuyDialog rendered below.
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Licence.ShowBuy()));
            builder.AddMarkupContent(38, "🛒 ");
            builder.AddContent(39, Licence.Info?.Status == "trial" ? Lang.T("Buy now") : Lang.T("Renew now"));
            builder.CloseElement();
        }

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "lic-lock-actions");
        builder.OpenElement(42, "button");
        builder.AddAttribute(43, "type", "button");
        builder.AddAttribute(44, "class", "lic-lock-check");
        // Blazor leaves the disabled attribute out when the value is false, so the button is
        // disabled only while a check is running.
        builder.AddAttribute(45, "disabled", Licence.Busy);
        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckAsync));
        builder.AddContent(47, Licence.Busy ? Lang.T("Checking…") : "🔄 " + Lang.T("Check Now"));
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n            ");
        builder.OpenElement(49, "button");
        builder.AddAttribute(50, "type", "button");
        builder.AddAttribute(51, "class", "lic-lock-power");
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showPower = true; }));
        builder.AddMarkupContent(53, "⏻ ");
        builder.AddContent(54, Lang.T("Power"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n\n        ");

        builder.OpenElement(56, "small");
        builder.AddContent(57, Lang.T("Your orders, customers and settings are safe — nothing is deleted."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(58, "\n\n");

        // PowerMenu is always part of the tree; whether it shows is controlled entirely by the
        // Visible parameter.
        builder.OpenComponent<PowerMenu>(59);
        builder.AddComponentParameter(60, "Visible", showPower);
        builder.AddComponentParameter(61, "OnClose", EventCallback.Factory.Create(this, () => { showPower = false; }));
        builder.CloseComponent();
        builder.AddMarkupContent(62, "\n");
        // Rendered unconditionally and with no parameters from this component.
        builder.OpenComponent<BuyDialog>(63);
        builder.CloseComponent();
    }
}
