/*
 * A settings screen, written directly as a Blazor render tree, that shows this device's licence
 * and sync state and offers activation, check, send, renew and developer-only server actions.
 * OnInitialized first checks CanOpen and redirects if it fails; otherwise it subscribes to the
 * auth, licence and sync Changed events so that any reading arriving later repaints the screen,
 * and Dispose removes those handlers. BuildRenderTree always draws the device panel, then the
 * renew panel for ordinary sessions or the activate panel for developer sessions. Every action
 * handler writes its outcome into the shared message and messageBad fields, and the device panel
 * displays them.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.SettingsPages;

/// <summary>
/// Settings - Subscription. The plan/licence view (name, who pays, period, days left, state). Renewal
/// and upgrade open the buy screen — here it reports and directs.
///
/// The whole layout and behaviour of this screen, including the Activate section, is translated, so
/// every dialog box comes out in the operator's language too.
/// </summary>
[Route("/settings/subscription")]
public class SubscriptionPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Injected services are read on every render rather than copied into fields, so each repaint
    /// reflects their current state.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private SyncService Sync { get; set; } = default!;
    [Inject] private LicenceService Licence { get; set; } = default!;

    /// <summary>
    /// Status line shared by all action handlers; null or empty hides it, and the device panel then
    /// falls back to Licence.LastError.
    /// </summary>
    private string? message;
    /// <summary>
    /// True when message reports a failure, which adds the error style to the status line.
    /// </summary>
    private bool messageBad;

    /// <summary>
    /// The developer can always open this; everyone else only after activation.
    /// </summary>
    private bool CanOpen => Auth.IsDeveloperSession || Licence.IsActivated;

    protected override void OnInitialized()
    {
        // The same gate is repeated in OnAuthChanged and BuildRenderTree, so a session that loses
        // access is routed away at any point, not only on entry.
        if (!CanOpen)
        {
            // replace: true swaps the history entry, so going back does not land on the blocked
            // screen again; the early return also skips the event subscriptions.
            Nav.NavigateTo("/settings", forceLoad: false, replace: true);
            return;
        }

        Auth.Changed += OnAuthChanged;

        // The editable address field is seeded once here, so typing into it does not alter the
        // service until Save is pressed.
        serverUrl = Licence.ServerUrl;

        // A reading can land while this screen is open (a scheduled check after a renewal).
        Licence.Changed += OnChanged;
        // Both services share one handler because either change only needs a repaint.
        Sync.Changed += OnChanged;
        // Not awaited, so initialisation does not wait on the count; it runs after the
        // Sync.Changed subscription, so a change raised while counting is not missed.
        _ = Sync.CountPendingAsync();
    }

    /// <summary>
    /// Events can be raised off the renderer's context, so the repaint is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Signing in or out while the screen is open routes it again, same as any other settings screen.
    /// </summary>
    private void OnAuthChanged() => InvokeAsync(() =>
    {
        // Re-checked inside the dispatched callback so it reads the auth state as it stands when
        // the callback runs.
        if (!CanOpen)
        {
            Nav.NavigateTo("/settings", forceLoad: false, replace: true);
            return;
        }
        StateHasChanged();
    });

    /// <summary>
    /// Removing a handler that was never added does nothing, so this is also correct after the
    /// early redirect in OnInitialized.
    /// </summary>
    public void Dispose()
    {
        Auth.Changed -= OnAuthChanged;
        Licence.Changed -= OnChanged;
        Sync.Changed -= OnChanged;
    }

    // ── Cloud data ──

    private string SyncText =>
        (Sync.LastSyncAt is { } t ? Lang.T("sent {0}", t.ToLocalTime().ToString("d MMM, h:mm tt")) : Lang.T("not sent yet"))
        + (Sync.Pending > 0 ? " · " + Lang.T("{0} waiting", Sync.Pending)
          : Sync.Pending == 0 ? " · " + Lang.T("all sent ✓") : "");

    /// <summary>
    /// Sync.SyncNowAsync returns null on success or an error text, which becomes the status line.
    /// </summary>
    private async Task SendAsync()
    {
        // Cleared before the await, so the repaint during sending no longer shows the previous
        // outcome.
        message = null;
        var error = await Sync.SyncNowAsync();
        message = error ?? Lang.T("Data sent ✓");
        messageBad = error != null;
    }

    // ── Display ──

    /// <summary>Everything is fine — the “Subscription Active ✅” state.</summary>
    private bool Good =>
        Licence.State == LicenceState.Ok && Licence.Warning == null;

    /// <summary>
    /// Stored times are UTC and are converted to local time before formatting, date only; for
    /// example, 2 March 23:30 UTC shown in UTC+8 reads "3 Mar".
    /// </summary>
    private static string Day(DateTime utc) => utc.ToLocalTime().ToString("d MMM yyyy");

    /// <summary>
    /// Ok splits on Info.Status being "trial"; any state not listed here falls to the generic
    /// invalid title.
    /// </summary>
    private string StateTitle => Licence.State switch
    {
        LicenceState.NotActivated => Lang.T("Not activated"),
        LicenceState.Ok => Licence.Info?.Status == "trial" ? Lang.T("Free trial — active") : Lang.T("Active"),
        LicenceState.Expired => Lang.T("Subscription ended"),
        LicenceState.Suspended => Lang.T("Subscription suspended"),
        LicenceState.Cancelled => Lang.T("Subscription cancelled"),
        LicenceState.Removed => Lang.T("This device was removed"),
        LicenceState.CheckOverdue => Lang.T("Needs to go online"),
        _ => Lang.T("Licence not valid"),
    };

    /// <summary>
    /// NotActivated wording depends on the static RequireActivation switch; the catch-all covers
    /// the ended, suspended, cancelled and removed states and words the lock differently for a
    /// developer session.
    /// </summary>
    private string StateDetail => Licence.State switch
    {
        LicenceState.NotActivated => LicenceService.RequireActivation
            ? Lang.T("Type your activation code on the right.")
            : Lang.T("DorviNor works as usual. Activate when DorviNor gives you a code."),
        LicenceState.Ok => Licence.Warning ?? Lang.T("Everything is working."),
        LicenceState.CheckOverdue => Lang.T("Locked until this device connects to the internet once."),
        _ => Auth.IsDeveloperSession
            ? Lang.T("Locked for staff until renewed. Only you (developer) can still use DorviNor on this device.")
            : Lang.T("Locked until the subscription is renewed."),
    };

    // ── Activate ──

    private string code = "";

    /// <summary>
    /// Returns without doing anything for non-developer sessions; those sessions never see the
    /// activate panel that calls this.
    /// </summary>
    private async Task ActivateAsync()
    {
        if (!Auth.IsDeveloperSession) return;

        message = null;

        // A non-null result is the error text; a null result means activation succeeded.
        if (await Licence.ActivateAsync(code) is { } error)
        {
            message = error;
            messageBad = true;
            return;
        }

        // The code is cleared only on success, so a rejected code stays in the box to be
        // corrected.
        code = "";
        // Missing Info yields empty parts rather than null in the confirmation text.
        message = Lang.T("Activated ✓ {0} — {1}", Licence.Info?.CompanyName ?? "", Licence.Info?.BranchCode ?? "");
        messageBad = false;
    }

    private async Task CheckAsync()
    {
        message = null;
        // Same null-means-success convention as the other actions; the text comes back from
        // LicenceService.CheckAsync.
        var error = await Licence.CheckAsync();
        message = error ?? Lang.T("Checked ✓");
        messageBad = error != null;
    }

    // ── Developer - server address ──

    private string serverUrl = "";

    /// <summary>
    /// The value is not validated here; whatever the field holds is handed to the service.
    /// </summary>
    private async Task SaveServerAsync()
    {
        await Licence.SetServerUrlAsync(serverUrl);
        // The field is reloaded from the service, so it shows the value the service holds rather
        // than the raw text that was typed.
        serverUrl = Licence.ServerUrl;
        message = Lang.T("Saved ✓");
        messageBad = false;
    }

    /// <summary>
    /// No result is inspected, so the success text is set once the call completes without throwing.
    /// </summary>
    private async Task RemoveAsync()
    {
        await Licence.RemoveActivationAsync();
        message = Lang.T("Activation removed from this device.");
        messageBad = false;
    }

    // ── Layout ──

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A render can happen before the redirect from OnInitialized takes effect, so nothing is
        // drawn for a session that may not open the page.
        if (!CanOpen) return;

        // Sequence numbers are fixed per call site so Blazor can diff renders; each render method
        // keeps its own range (0–12, 100–189, 200–218, 300–379) so their numbers never collide.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "storebranch-screen");

        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "storebranch-header");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "storebranch-header-left");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "h1");
        builder.AddContent(8, Lang.T("Subscription"));
        builder.CloseElement();
        builder.OpenElement(9, "p");
        builder.AddContent(10, Auth.IsDeveloperSession
            ? Lang.T("Activate DorviNor on this device and see your plan.")
            : Lang.T("Your plan and paid-until date — renew or change plan."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "main");
        builder.AddAttribute(12, "class", "storebranch-layout");

        RenderDevicePanel(builder);

        // Exactly one right-hand panel is drawn: ordinary sessions get renewal, developer sessions
        // get activation and tools.
        if (!Auth.IsDeveloperSession)
            RenderRenewPanel(builder);
        else
            RenderActivatePanel(builder);

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderDevicePanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(100, "section");
        builder.AddAttribute(101, "class", "storebranch-panel rp-panel");

        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "storebranch-panel-title");
        builder.AddMarkupContent(104, "<span class=\"storebranch-panel-icon\">🔑</span>");
        builder.OpenElement(105, "div");
        builder.OpenElement(106, "h2");
        builder.AddContent(107, Lang.T("This device"));
        builder.CloseElement();
        builder.OpenElement(108, "p");
        builder.AddContent(109, Lang.T("Checked with DorviNor every 6 hours when online."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(110, "div");
        // When Good, the class becomes "sys-status " with only a trailing space, so no warn
        // styling applies.
        builder.AddAttribute(111, "class", "sys-status " + (Good ? "" : "warn"));
        builder.OpenElement(112, "span");
        builder.AddContent(113, Good ? "✓" : "⚠");
        builder.CloseElement();
        builder.OpenElement(114, "div");
        builder.OpenElement(115, "strong");
        builder.AddContent(116, StateTitle);
        builder.CloseElement();
        builder.OpenElement(117, "small");
        builder.AddContent(118, StateDetail);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The details table appears only once the licence holds Info; before activation only the
        // state box is shown.
        if (Licence.Info is { } info)
        {
            builder.OpenElement(120, "table");
            builder.AddAttribute(121, "class", "sys-info");

            builder.OpenElement(122, "tr");
            builder.OpenElement(123, "th");
            builder.AddContent(124, Lang.T("Shop"));
            builder.CloseElement();
            builder.OpenElement(125, "td");
            builder.AddContent(126, info.CompanyName);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(127, "tr");
            builder.OpenElement(128, "th");
            builder.AddContent(129, Lang.T("Branch"));
            builder.CloseElement();
            builder.OpenElement(130, "td");
            builder.AddContent(131, info.BranchCode);
            builder.AddMarkupContent(132, " — ");
            builder.AddContent(133, info.BranchName);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(134, "tr");
            builder.OpenElement(135, "th");
            builder.AddContent(136, Lang.T("Plan"));
            builder.CloseElement();
            builder.OpenElement(137, "td");
            builder.AddContent(138, info.PlanName);
            builder.AddContent(139, " ");
            builder.AddContent(140, info.Status == "trial" ? "(" + Lang.T("free trial") + ")" : "");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(141, "tr");
            builder.OpenElement(142, "th");
            builder.AddContent(143, Lang.T("Paid until"));
            builder.CloseElement();
            builder.OpenElement(144, "td");
            builder.AddContent(145, Day(info.ExpiresAt));
            builder.AddContent(146, " ");
            // A negative DaysLeft omits the suffix; 0 still prints "· 0 day(s) left".
            builder.AddContent(147, Licence.DaysLeft >= 0 ? "· " + Lang.T("{0} day(s) left", Licence.DaysLeft) : "");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(148, "tr");
            builder.OpenElement(149, "th");
            builder.AddContent(150, Lang.T("Device"));
            builder.CloseElement();
            builder.OpenElement(151, "td");
            builder.AddContent(152, info.DeviceName);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(153, "tr");
            builder.OpenElement(154, "th");
            builder.AddContent(155, Lang.T("Last check"));
            builder.CloseElement();
            builder.OpenElement(156, "td");
            // LastCheckAt may be null, for example before any check has run, and then shows a
            // dash.
            builder.AddContent(157, Licence.LastCheckAt is { } last ? last.ToLocalTime().ToString("d MMM yyyy, h:mm tt") : "—");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(158, "tr");
            builder.OpenElement(159, "th");
            builder.AddContent(160, Lang.T("Works offline until"));
            builder.CloseElement();
            builder.OpenElement(161, "td");
            // CheckBy is the date this device may run without a successful online check.
            builder.AddContent(162, Day(info.CheckBy));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(163, "tr");
            builder.OpenElement(164, "th");
            builder.AddMarkupContent(165, "☁ ");
            builder.AddContent(166, Lang.T("Cloud data"));
            builder.CloseElement();
            builder.OpenElement(167, "td");
            builder.AddContent(168, SyncText);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        // At most one line is shown, and a message from this page's own last action takes priority
        // over the service's stored error.
        if (!string.IsNullOrEmpty(message))
        {
            builder.OpenElement(170, "div");
            builder.AddAttribute(171, "class", "rp-empty " + (messageBad ? "error" : ""));
            builder.AddContent(172, message);
            builder.CloseElement();
        }
        else if (!string.IsNullOrEmpty(Licence.LastError))
        {
            builder.OpenElement(173, "div");
            builder.AddAttribute(174, "class", "rp-empty error");
            builder.AddContent(175, Licence.LastError);
            builder.CloseElement();
        }

        // Check and Send need an activated device, so neither button is offered before activation.
        if (Licence.IsActivated)
        {
            builder.OpenElement(176, "div");
            builder.AddAttribute(177, "class", "lic-row");

            builder.OpenElement(178, "button");
            builder.AddAttribute(179, "type", "button");
            builder.AddAttribute(180, "class", "lic-btn grow");
            // Blazor omits a disabled attribute whose value is false, so the button is disabled
            // only while the licence service is busy.
            builder.AddAttribute(181, "disabled", Licence.Busy);
            builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckAsync));
            // The label also follows Busy, so it reads "Checking…" while the check runs.
            builder.AddContent(183, Licence.Busy ? Lang.T("Checking…") : "🔄 " + Lang.T("Check Now"));
            builder.CloseElement();

            builder.OpenElement(184, "button");
            builder.AddAttribute(185, "type", "button");
            builder.AddAttribute(186, "class", "lic-btn plain grow");
            // Sending is gated by Sync.Busy, independently of the licence check, so both can be
            // pressed separately.
            builder.AddAttribute(187, "disabled", Sync.Busy);
            builder.AddAttribute(188, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendAsync));
            builder.AddContent(189, Sync.Busy ? Lang.T("Sending…") : "☁ " + Lang.T("Send Data Now"));
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderRenewPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(200, "section");
        builder.AddAttribute(201, "class", "storebranch-panel rp-panel lic-panel");

        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "storebranch-panel-title");
        builder.AddMarkupContent(204, "<span class=\"storebranch-panel-icon\">🛒</span>");
        builder.OpenElement(205, "div");
        builder.OpenElement(206, "h2");
        builder.AddContent(207, Lang.T("Renew or change plan"));
        builder.CloseElement();
        builder.OpenElement(208, "p");
        builder.AddContent(209, Lang.T("Choose Basic or Pro and 1, 3, 6 or 12 months, then pay online by DuitNow QR, FPX or card. The new date arrives by itself."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // When buying from this device is not possible, a contact note is shown instead of the
        // button.
        if (Licence.CanBuyHere)
        {
            builder.OpenElement(210, "button");
            builder.AddAttribute(211, "type", "button");
            builder.AddAttribute(212, "class", "wv-lock-renew");
            builder.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Licence.ShowBuy()));
            builder.AddMarkupContent(214, "🛒 ");
            // A trial is offered Buy rather than Renew, using the same trial test as StateTitle.
            builder.AddContent(215, Licence.Info?.Status == "trial" ? Lang.T("Buy now") : Lang.T("Renew now"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(216, "div");
            builder.AddAttribute(217, "class", "rp-empty");
            builder.AddContent(218, Lang.T("Please contact DorviNor about this subscription."));
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderActivatePanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(300, "section");
        builder.AddAttribute(301, "class", "storebranch-panel rp-panel lic-panel");

        builder.OpenElement(302, "div");
        builder.AddAttribute(303, "class", "storebranch-panel-title");
        builder.AddMarkupContent(304, "<span class=\"storebranch-panel-icon\">✅</span>");
        builder.OpenElement(305, "div");
        builder.OpenElement(306, "h2");
        builder.AddContent(307, Licence.IsActivated ? Lang.T("Activate again") : Lang.T("Activate"));
        builder.CloseElement();
        builder.OpenElement(308, "p");
        builder.AddContent(309, Licence.IsActivated
            ? Lang.T("Only needed if DorviNor gave you a new code (new branch, or after a device was removed).")
            : Lang.T("Type the activation code you received from DorviNor."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(310, "div");
        builder.AddAttribute(311, "class", "storebranch-field");
        builder.OpenElement(312, "label");
        builder.AddContent(313, Lang.T("Activation code"));
        builder.CloseElement();
        builder.OpenElement(314, "div");
        builder.AddAttribute(315, "class", "lic-row");
        builder.OpenElement(316, "input");
        builder.AddAttribute(317, "type", "text");
        builder.AddAttribute(318, "class", "lic-code");
        // 14 characters fits the placeholder's shape plus room; the helper text says dashes are
        // optional.
        builder.AddAttribute(319, "maxlength", "14");
        builder.AddAttribute(320, "placeholder", "WV-XXXX-XXXX");
        builder.AddAttribute(321, "autocomplete", "off");
        builder.AddAttribute(322, "spellcheck", "false");
        // Manual two-way binding: the value is written from code, and oninput updates code on
        // every keystroke, so the Activate button's disabled state follows the text as it is
        // typed.
        builder.AddAttribute(323, "value", BindConverter.FormatValue(code));
        builder.AddAttribute(324, "oninput", EventCallback.Factory.CreateBinder(this, value => code = value, code));
        // Tells the renderer that the element updates "value" itself, so the diff does not fight
        // the user's typing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(325, "button");
        builder.AddAttribute(326, "type", "button");
        builder.AddAttribute(327, "class", "lic-btn");
        // Disabled while the licence service is busy or while the box is empty or only whitespace.
        builder.AddAttribute(328, "disabled", Licence.Busy || string.IsNullOrWhiteSpace(code));
        builder.AddAttribute(329, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ActivateAsync));
        builder.AddContent(330, Licence.Busy ? Lang.T("Activating…") : "✅ " + Lang.T("Activate"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(331, "small");
        builder.AddContent(332, Lang.T("One code activates one device. Letters and numbers only — dashes are optional."));
        builder.CloseElement();
        builder.CloseElement();

        // Shown whenever the service reports no public key, whether or not the device is
        // activated.
        if (!Licence.HasPublicKey)
        {
            builder.OpenElement(333, "div");
            builder.AddAttribute(334, "class", "rp-empty error");
            builder.AddContent(335, Lang.T("This copy of DorviNor has no licence key built in. Ask DorviNor for a new version."));
            builder.CloseElement();
        }

        // The developer tools block is drawn only for developer sessions.
        if (Auth.IsDeveloperSession)
        {
            builder.OpenElement(336, "div");
            builder.AddAttribute(337, "class", "storebranch-panel-title rp-subtitle");
            builder.AddMarkupContent(338, "<span class=\"storebranch-panel-icon\">🛠</span>");
            builder.OpenElement(339, "div");
            builder.OpenElement(340, "h2");
            builder.AddContent(341, Lang.T("Developer"));
            builder.CloseElement();
            builder.OpenElement(342, "p");
            builder.AddContent(343, Lang.T("Only you see this."));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(344, "div");
            builder.AddAttribute(345, "class", "storebranch-field");
            builder.OpenElement(346, "label");
            builder.AddContent(347, Lang.T("DorviNor server address"));
            builder.CloseElement();
            builder.OpenElement(348, "div");
            builder.AddAttribute(349, "class", "lic-row");
            builder.OpenElement(350, "input");
            builder.AddAttribute(351, "type", "text");
            builder.AddAttribute(352, "maxlength", "200");
            builder.AddAttribute(353, "spellcheck", "false");
            builder.AddAttribute(354, "value", BindConverter.FormatValue(serverUrl));
            // Same oninput binding pattern as the code box; the typed address stays local until
            // Save Address is pressed.
            builder.AddAttribute(355, "oninput", EventCallback.Factory.CreateBinder(this, value => serverUrl = value, serverUrl));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(356, "button");
            builder.AddAttribute(357, "type", "button");
            builder.AddAttribute(358, "class", "lic-btn plain");
            builder.AddAttribute(359, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveServerAsync));
            builder.AddMarkupContent(360, "💾 ");
            builder.AddContent(361, Lang.T("Save Address"));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(362, "small");
            // Two example addresses are passed in as format arguments, so the translated sentence
            // does not contain them.
            builder.AddContent(363, Lang.T("Testing on this PC: {0} · Real server: {1}", "http://localhost:5080", "https://api.dorvinor.example"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(364, "div");
            builder.AddAttribute(365, "class", "lic-row lic-foot");
            builder.OpenElement(366, "small");
            // MachineId is a static call made on every render of this block.
            builder.AddContent(367, Lang.T("Machine ID: {0}", LicenceService.MachineId()));
            builder.CloseElement();
            // Removal is offered only when there is an activation to remove.
            if (Licence.IsActivated)
            {
                builder.OpenElement(368, "button");
                builder.AddAttribute(369, "type", "button");
                builder.AddAttribute(370, "class", "lic-btn danger");
                builder.AddAttribute(371, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveAsync));
                builder.AddMarkupContent(372, "🗑 ");
                builder.AddContent(373, Lang.T("Remove Activation"));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // This buy button always reads "Renew now", unlike the renew panel, which switches to "Buy
        // now" for trials.
        if (Licence.CanBuyHere)
        {
            builder.OpenElement(374, "button");
            builder.AddAttribute(375, "type", "button");
            builder.AddAttribute(376, "class", "wv-lock-renew");
            builder.AddAttribute(377, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Licence.ShowBuy()));
            builder.AddMarkupContent(378, "🛒 ");
            builder.AddContent(379, Lang.T("Renew now"));
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
