/*
 * Shows a power dialog in two steps: a list of system actions, and then a confirmation for the
 * chosen one. Clicking an option stores it in pending, which switches the render from the list to
 * the confirmation; Cancel clears it and the list comes back. Confirm reads the chosen key and
 * calls Close, which clears pending and raises OnClose. It then runs the action through
 * PowerService or AuthService. Exit, restart and shut down ask AuthService for a permission first,
 * unless AtLogin is set. The parent decides visibility through Visible and is expected to hide the
 * menu when OnClose fires.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.Layout;

/// <summary>
/// Power menu dialog, with a confirmation step before any action runs.
/// </summary>
public class PowerMenu : ComponentBase
{
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private PowerService Power { get; set; } = default!;

    /// <summary>
    /// List order is display order. Each Key selects a case in Confirm, and the text fields are
    /// stored untranslated and passed through Lang.T when rendered.
    /// </summary>
    private static readonly List<PowerOption> Options =
    [
        new("exit", "✕", "Exit DorviNor", "Close the POS application",
            "Exit DorviNor?", "The POS application will close. Windows will remain running.",
            "Exit DorviNor", "power-option", "power-option-icon"),

        new("logoff", "↪", "Log Off / Lock", "Back to the login screen",
            "Log Off User?", "The current DorviNor user will be signed out.", "Log Off",
            "power-option", "power-option-icon"),

        new("restart", "↻", "Restart Computer", "Restart this POS computer",
            "Restart Computer?", "The POS computer will restart immediately.", "Restart",
            "power-option restart-option", "power-option-icon restart-icon"),

        new("shutdown", "⏻", "Shut Down Computer", "Turn off this POS computer",
            "Shut Down Computer?", "The POS computer will shut down immediately.", "Shut Down",
            "power-option shutdown-option", "power-option-icon shutdown-icon")
    ];

    /// <summary>
    /// CssClass is applied to the option button and IconClass to its icon.
    /// </summary>
    private sealed record PowerOption(string Key, string Icon, string Title, string Description,
        string ConfirmTitle, string ConfirmMessage, string ConfirmButton,
        string CssClass, string IconClass);

    /// <summary>
    /// Nothing is rendered while this is false, whatever pending holds.
    /// </summary>
    [Parameter] public bool Visible { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    // At the login screen there is no session: actions run without approval
    // and logging off is not offered.
    [Parameter] public bool AtLogin { get; set; }

    /// <summary>
    /// The option awaiting confirmation; null while the list is shown.
    /// </summary>
    private PowerOption? pending;

    /// <summary>
    /// At the login screen the "logoff" entry is filtered out; otherwise all four options are
    /// shown.
    /// </summary>
    private IEnumerable<PowerOption> Shown => AtLogin ? Options.Where(o => o.Key != "logoff") : Options;

    /// <summary>
    /// Clears pending before notifying the parent, so a later reopen starts at the list.
    /// </summary>
    private async Task Close()
    {
        pending = null;
        await OnClose.InvokeAsync();
    }

    /// <summary>
    /// Returns to the option list without notifying the parent.
    /// </summary>
    private void Cancel() => pending = null;

    private async Task Confirm()
    {
        // The key is captured before Close, because Close sets pending to null.
        var action = pending?.Key;
        // The dialog is closed before any approval prompt or power action runs.
        await Close();

        switch (action)
        {
            case "exit":
                // Exits only if at login or if EnsureAsync returns true for ExitApp.
                if (AtLogin || await Auth.EnsureAsync(Permission.ExitApp, "Exit DorviNor"))
                    Power.ExitApp();
                break;
            // Logging off needs no permission; it is not offered at login.
            case "logoff":
                Auth.Lock();
                break;
            case "restart":
                // Restart and shut down both require PowerOff.
                if (AtLogin || await Auth.EnsureAsync(Permission.PowerOff, "Restart computer"))
                    Power.RestartComputer();
                break;
            case "shutdown":
                if (AtLogin || await Auth.EnsureAsync(Permission.PowerOff, "Shut down computer"))
                    Power.ShutDownComputer();
                break;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The list and the confirmation are mutually exclusive: pending picks which one renders.
        if (Visible && pending is null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "power-overlay");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "power-dialog");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "power-header");
            builder.OpenElement(6, "div");
            builder.OpenElement(7, "h2");
            builder.AddContent(8, Lang.T("Power"));
            builder.CloseElement();
            builder.OpenElement(9, "p");
            builder.AddContent(10, Lang.T("Choose a system action"));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "power-close");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddMarkupContent(15, "×");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "power-options");
            foreach (var option in Shown)
            {
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "type", "button");
                builder.AddAttribute(20, "class", option.CssClass);
                // Each button's closure captures its own option; choosing one re-renders into the
                // confirmation view.
                builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { pending = option; }));
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", option.IconClass);
                builder.AddContent(24, option.Icon);
                builder.CloseElement();
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "power-option-text");
                builder.OpenElement(27, "strong");
                builder.AddContent(28, Lang.T(option.Title));
                builder.CloseElement();
                builder.OpenElement(29, "span");
                builder.AddContent(30, Lang.T(option.Description));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(31, "<div class=\"power-option-arrow\">›</div>");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // The confirmation uses the chosen option's icon and its confirm texts.
        if (Visible && pending is not null)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "power-overlay");
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "power-confirm");
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "power-confirm-icon");
            builder.AddContent(46, pending.Icon);
            builder.CloseElement();
            builder.OpenElement(47, "h2");
            builder.AddContent(48, Lang.T(pending.ConfirmTitle));
            builder.CloseElement();
            builder.OpenElement(49, "p");
            builder.AddContent(50, Lang.T(pending.ConfirmMessage));
            builder.CloseElement();

            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "power-confirm-actions");
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "type", "button");
            builder.AddAttribute(55, "class", "power-cancel-button");
            // Cancel keeps the menu open and returns to the list.
            builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddContent(57, Lang.T("Cancel"));
            builder.CloseElement();
            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "type", "button");
            builder.AddAttribute(60, "class", "power-confirm-button");
            // Confirm closes the menu and then runs the chosen action.
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
            builder.AddContent(62, Lang.T(pending.ConfirmButton));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
