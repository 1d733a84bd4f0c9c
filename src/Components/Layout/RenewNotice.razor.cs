/*
 * Renders the licence notice overlay directly into the render tree, reading all its state from the
 * injected licence service on each render. The component subscribes to the service's Changed event
 * when it initializes and unsubscribes when it is disposed, so every change triggers a re-render.
 * The computed properties classify the current licence state into a tone, icon, title and message,
 * and BuildRenderTree assembles the overlay from them. The backdrop and dismiss button call
 * CloseNotice, the purchase button calls ShowBuy, and the service's NoticeVisible flag decides
 * whether anything appears.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.Layout;

/// <summary>
/// The "subscription expiring / expired" notice.
/// Shown as an overlay when the licence needs attention. The owner can tap
/// "Renew now" to start the purchase. If the cashier's login can't buy here,
/// the notice falls back to asking them to contact DorviNor.
/// </summary>
public class RenewNotice : ComponentBase, IDisposable
{
    [Inject] private LicenceService Licence { get; set; } = default!;

    /// <summary>
    /// This subscription must be paired with the removal in Dispose; otherwise the service keeps a
    /// reference to this component and keeps re-rendering it after it leaves the page.
    /// </summary>
    protected override void OnInitialized() => Licence.Changed += OnChanged;

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, so the handler works even
    /// when Changed is raised from another thread.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => Licence.Changed -= OnChanged;

    private void Close() => Licence.CloseNotice();
    private void Buy() => Licence.ShowBuy();

    // ---------------------------------------------------------------
    // Presentation helpers
    // ---------------------------------------------------------------

    private bool Stopped => Licence.State is LicenceState.Expired or LicenceState.Suspended or LicenceState.Cancelled;

    /// <summary>ok / soon / bad — drives the coloured banner tone.</summary>
    private string Tone => Stopped || Licence.InGrace ? "bad" : (Licence.NeedsRenewal ? "soon" : "ok");

    /// <summary>
    /// Stopped is checked before NeedsRenewal, so a stopped licence shows the stop icon even if
    /// renewal is also flagged.
    /// </summary>
    private string Icon => Stopped ? "⛔" : (Licence.NeedsRenewal ? "⏰" : "🔑");

    /// <summary>
    /// The arms are tried in order: the three stopped states first, then the grace period, then a
    /// trial nearing its end, then a paid plan nearing its end. Math.Max clamps day counts, so a
    /// DaysLeft of -2 is shown as 0.
    /// </summary>
    private string Title => Licence.State switch
    {
        LicenceState.Expired => Lang.T("Subscription ended"),
        LicenceState.Suspended => Lang.T("Subscription suspended"),
        LicenceState.Cancelled => Lang.T("Subscription cancelled"),
        _ when Licence.InGrace => Lang.T("Payment overdue — locks in {0} day(s)", Licence.GraceDaysLeft),
        _ when Licence.NeedsRenewal && Lic?.Status == "trial" => Lang.T("Free trial ends in {0} day(s)", Math.Max(Licence.DaysLeft, 0)),
        _ when Licence.NeedsRenewal => Lang.T("Subscription ends in {0} day(s)", Math.Max(Licence.DaysLeft, 0)),
        _ => Lang.T("Subscription"),
    };

    /// <summary>
    /// Title reads this with a null-conditional, so a missing Info does not throw and falls through
    /// to the plain renewal wording.
    /// </summary>
    private LicenceInfo? Lic => Licence.Info;

    private string Message
    {
        get
        {
            // When the licence is neither stopped nor in grace, the text is the renewal or active
            // wording, and CanBuyHere picks the closing sentence. The grace branch below uses a
            // single wording whatever CanBuyHere is.
            if (!Stopped)
            {
                if (!Licence.InGrace)
                    return Licence.NeedsRenewal
                        ? (Licence.CanBuyHere
                            ? Lang.T("Please renew before the date below so this branch can keep taking new orders. Tap Renew now to pay online.")
                            : Lang.T("Please renew before the date below so this branch can keep taking new orders. Contact DorviNor to renew."))
                        : Lang.T("Your DorviNor subscription is active.");
                return Lang.T("The subscription ended on the date below. DorviNor still works for a few days, then it locks. Tap Renew now to pay online.");
            }
            // Stopped states get the locked wording, again split on whether this login can buy.
            return Licence.CanBuyHere
                ? Lang.T("DorviNor is locked until the subscription is renewed. Tap Renew now to pay online.")
                : Lang.T("DorviNor is locked until the subscription is renewed. Please contact DorviNor to renew.");
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing renders while the notice is hidden or no licence info is loaded. The pattern
        // also captures Info once, so the whole render uses one snapshot.
        if (!Licence.NoticeVisible || Licence.Info is not { } info)
            return;

        bool isTrial = info.Status == "trial";

        // Sequence numbers are fixed literals, unique per position, so the render diff can match
        // elements between renders. The conditional row and button keep their own numbers, so any
        // new element needs a fresh number.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "power-overlay");
        // Clicking the backdrop dismisses the notice.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "power-confirm lic-notice " + Tone);
        // Stopping propagation keeps clicks inside the card from reaching the backdrop handler and
        // closing the notice.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "power-confirm-icon");
        builder.AddContent(8, Icon);
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n            ");

        builder.OpenElement(10, "h2");
        builder.AddContent(11, Title);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n            ");

        builder.OpenElement(13, "p");
        builder.AddContent(14, Message);
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n\n            ");

        // Licence details
        builder.OpenElement(16, "table");
        builder.AddAttribute(17, "class", "sys-info");

        builder.OpenElement(18, "tr");
        builder.OpenElement(19, "th");
        builder.AddContent(20, Lang.T("Plan"));
        builder.CloseElement();
        builder.OpenElement(21, "td");
        builder.AddContent(22, info.PlanName);
        builder.AddContent(23, " ");
        // Non-trial plans get an empty string here, which leaves only the space after the plan
        // name.
        builder.AddContent(24, isTrial ? "(" + Lang.T("free trial") + ")" : "");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n                ");

        builder.OpenElement(26, "tr");
        builder.OpenElement(27, "th");
        builder.AddContent(28, Lang.T("Paid until"));
        builder.CloseElement();
        builder.OpenElement(29, "td");
        // The expiry is converted to local time and formatted with Lang.Culture, so month
        // abbreviations follow that culture.
        builder.AddContent(30, info.ExpiresAt.ToLocalTime().ToString("d MMM yyyy", Lang.Culture));
        builder.CloseElement();
        builder.CloseElement();

        // The time-left row appears only in the Ok state.
        if (Licence.State == LicenceState.Ok)
        {
            builder.OpenElement(31, "tr");
            builder.OpenElement(32, "th");
            builder.AddContent(33, Lang.T("Time left"));
            builder.CloseElement();
            builder.OpenElement(34, "td");
            builder.AddContent(35, Lang.T("{0} day(s) left", Math.Max(Licence.DaysLeft, 0)));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement(); // table
        builder.AddMarkupContent(36, "\n\n            ");

        // Actions
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "power-confirm-actions");

        // Without purchase rights no buy button is rendered, leaving only the dismiss button.
        if (Licence.CanBuyHere)
        {
            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "type", "button");
            builder.AddAttribute(41, "class", "power-confirm-button wv-renew-now");
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Buy));
            builder.AddMarkupContent(43, "🛒 ");
            // Trials are offered "Buy now" instead of "Renew now".
            builder.AddContent(44, isTrial ? Lang.T("Buy now") : Lang.T("Renew now"));
            builder.CloseElement();
        }

        builder.OpenElement(45, "button");
        builder.AddAttribute(46, "type", "button");
        // The renew-later class is added only alongside a buy button; otherwise the class list
        // ends in a trailing space.
        builder.AddAttribute(47, "class", "power-confirm-button " + (Licence.CanBuyHere ? "wv-renew-later" : ""));
        builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        // The button reads "Later" only when a purchase is possible and renewal is due; otherwise
        // it reads OK.
        builder.AddContent(49, Licence.CanBuyHere && Licence.NeedsRenewal ? Lang.T("Later") : Lang.T("OK"));
        builder.CloseElement();

        // Elements close in reverse of their opening order: actions, then card, then backdrop.
        builder.CloseElement(); // actions
        builder.CloseElement(); // notice
        builder.CloseElement(); // overlay
    }
}
