/*
 * Implements full-screen sign-in as a small state machine held in step. Choose lists
 * Auth.ActiveUsers, Pin sends the entered PIN to Auth.Login, and NewPin forces a confirmed PIN
 * change when the user who just signed in must change it. Master accepts a master code and is
 * reached only through five quick logo taps. Each handler stores its outcome in error, which is
 * passed to the active PinPad as Error. A timer keeps the clock on the left side current.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.Layout;

/// <summary>Full-screen login: Choose user → enter PIN.</summary>
public class LoginScreen : ComponentBase, IDisposable
{
    /// <summary>
    /// Used only for the shop's display name in the heading.
    /// </summary>
    [Inject] private StoreSettingsService Store { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;

    /// <summary>
    /// Choose shows the user buttons, Pin shows the PIN pad for the chosen user, NewPin runs the
    /// two-entry PIN change, and Master shows the master-code pad.
    /// </summary>
    private enum Step { Choose, Pin, NewPin, Master }
    private bool showPower;
    private Step step = Step.Choose;
    private AppUser? chosen;
    private string? error;
    private DateTime now = DateTime.Now;
    private string? newPinFirst;            // first entry while choosing a new PIN
    /// <summary>
    /// Runs on a thread-pool thread, which is why its callback goes through InvokeAsync before
    /// re-rendering.
    /// </summary>
    private Timer? clock;
    /// <summary>
    /// Counts logo taps within a window that starts at firstTap. firstTap starts at DateTime's
    /// default value, so the very first tap always opens a fresh window.
    /// </summary>
    private int logoTaps;
    private DateTime firstTap;

    /// <summary>True when the only way in is the default Admin PIN — show a friendly welcome so
    /// the person doesn't stare at "Enter your PIN" without knowing what to type.</summary>
    private bool ShowFirstRunHint =>
        Auth.ActiveUsers.Any(u => u.MustChangePin && u.Role == UserRole.Admin);

    protected override void OnInitialized()
    {
        // Fires first after one second, then every 15 seconds, refreshing now and re-rendering.
        clock = new Timer(_ =>
        {
            now = DateTime.Now;
            _ = InvokeAsync(StateHasChanged);
        }, null, 1000, 15000);

        // Convenience: a single user skips the picker.
        var users = Auth.ActiveUsers.ToList();
        // With exactly one active user the picker is skipped and the PIN pad opens directly; with
        // zero users or several, the picker is shown.
        if (users.Count == 1)
            Choose(users[0]);
    }

    /// <summary>
    /// Clears any error left over from a previous user or step before showing the PIN pad.
    /// </summary>
    private void Choose(AppUser user)
    {
        chosen = user;
        error = null;
        step = Step.Pin;
    }

    /// <summary>
    /// Shared by the Back button on the master-code pad and the Change user button on the PIN pad.
    /// </summary>
    private void Back()
    {
        chosen = null;
        error = null;
        step = Step.Choose;
    }

    private void Login(string pin)
    {
        if (chosen == null)
            return;

        // Auth.Login returns null on success and otherwise returns the message shown under the PIN
        // pad. On failure the step stays at Pin so the user can try again.
        error = Auth.Login(chosen.Id, pin);
        if (error != null)
            return;

        // A reset PIN must be replaced before the app opens.
        if (Auth.Current?.MustChangePin == true)
        {
            // newPinFirst is cleared so the next submission counts as the first entry of the new
            // PIN. If no change is required, the step is left as it is.
            step = Step.NewPin;
            newPinFirst = null;
        }
    }

    /// <summary>
    /// Called once per PinPad submission and alternates between two calls. Example: entering 5678
    /// validates it and stores it; entering 5679 next reports a mismatch and resets; entering 5678
    /// twice in a row calls ChangeOwnPinAsync.
    /// </summary>
    private async Task NewPin(string pin)
    {
        if (newPinFirst == null)
        {
            error = AuthService.ValidatePin(pin);
            // Refuses 1234 even when ValidatePin accepts it, because that value is the default
            // shown in the first-run hint.
            if (error == null && pin == "1234")
                error = Lang.T("Choose a PIN other than 1234.");
            if (error == null)
                newPinFirst = pin;
            return;
        }

        if (pin != newPinFirst)
        {
            error = Lang.T("The two PINs are different — start again.");
            newPinFirst = null;
            return;
        }

        // If saving fails, both entries must be typed again; on success error becomes null and the
        // step is not changed here.
        error = await Auth.ChangeOwnPinAsync(pin);
        if (error != null)
            newPinFirst = null;
    }

    /// <summary>Five quick logo taps open Developer mode when it is available, otherwise
    /// the master-code entry if a master code is set.</summary>
    private void LogoTapped()
    {
        // Restarts the window when more than three seconds have passed since its first tap.
        // Example: taps at 0, 1, 2 and 3 seconds count 1 to 4, and a tap at 4 seconds is more than
        // three seconds after the first, so it resets and counts as 1.
        if ((DateTime.Now - firstTap).TotalSeconds > 3)
        {
            firstTap = DateTime.Now;
            logoTaps = 0;
        }

        // Pre-increment, so the fifth tap inside the window is the one that continues.
        if (++logoTaps < 5)
            return;

        // Reset so that a sixth quick tap starts a new count instead of triggering again.
        logoTaps = 0;
        if (AuthService.DeveloperModeAvailable)
        {
            Auth.LoginDeveloper();
            return;
        }

        // With no master code set, five taps do nothing visible.
        if (!MasterAccess.IsSet)
            return;

        // Clears the chosen user so the Pin branch can't render after Back, and removes any error
        // from the previous step.
        chosen = null;
        error = null;
        step = Step.Master;
    }

    /// <summary>
    /// On success the screen returns to the user picker; on failure it stays on the code pad with
    /// the error shown.
    /// </summary>
    private void MasterLogin(string code)
    {
        error = Auth.LoginMaster(code);
        if (error == null)
            step = Step.Choose;
    }

    /// <summary>
    /// Examples: "alpha beta gamma" gives "AB", "jo" gives "JO", "x" gives "X", and an empty or
    /// all-space name gives "?". The Math.Min guard keeps the slice valid for one-letter names.
    /// </summary>
    private static string Initials(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? "?"
            : parts.Length == 1 ? parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant()
            : $"{parts[0][0]}{parts[1][0]}".ToUpperInvariant();
    }

    /// <summary>
    /// Stops the clock timer so it doesn't keep re-rendering a component that is gone.
    /// </summary>
    public void Dispose() => clock?.Dispose();

    /// <summary>
    /// Hand-built render tree; the left column is always drawn, and the right column shows only the
    /// branch for the current step.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login-screen");

        // Left side: logo, shop name, clock, hints and power button.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "login-left");
        // Both logo images are wired to LogoTapped, so taps on either one count toward the same
        // five.
        builder.OpenElement(4, "img");
        builder.AddAttribute(5, "src", "images/dorvinor-logo.png");
        builder.AddAttribute(6, "alt", "DorviNor");
        builder.AddAttribute(7, "class", "login-logo logo-on-dark");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LogoTapped));
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n        ");
        builder.OpenElement(10, "img");
        builder.AddAttribute(11, "src", "images/dorvinor-logo-light.png");
        builder.AddAttribute(12, "alt", "DorviNor");
        builder.AddAttribute(13, "class", "login-logo logo-on-light");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LogoTapped));
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n        ");
        builder.OpenElement(16, "h1");
        builder.AddContent(17, Store.Current.DisplayName);
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n        ");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "login-clock");
        builder.OpenElement(21, "strong");
        builder.AddContent(22, now.ToString(Dates.F(""), CultureInfo.InvariantCulture));
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n            ");
        builder.OpenElement(24, "span");
        builder.AddContent(25, now.ToString("dddd, dd MMMM yyyy", Lang.Culture));
        builder.CloseElement();
        builder.CloseElement();

        // Shows the message from Auth.LoadError above the hint whenever one is present.
        if (Auth.LoadError != null)
        {
            builder.OpenElement(26, "p");
            builder.AddAttribute(27, "class", "login-warning");
            builder.AddContent(28, Auth.LoadError);
            builder.CloseElement();
        }

        // Shown while any active Admin still has MustChangePin set.
        if (ShowFirstRunHint)
        {
            builder.OpenElement(29, "p");
            builder.AddAttribute(30, "class", "login-hint");
            builder.AddContent(31, Lang.T("First time? Tap Admin and enter PIN 1234. You'll then choose your own PIN."));
            builder.CloseElement();
        }

        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "button");
        builder.AddAttribute(34, "class", "login-power");
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showPower = true; }));
        builder.AddMarkupContent(36, "⏻ ");
        builder.AddContent(37, Lang.T("Power"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n\n    ");

        // Right side: the current step.
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "login-right");
        if (step == Step.Choose)
        {
            builder.OpenElement(41, "h2");
            builder.AddContent(42, Lang.T("Who's working?"));
            builder.CloseElement();
            builder.AddMarkupContent(43, "\n            ");
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "login-users");
            // The foreach variable is a new variable on each pass, so every button's lambda
            // chooses its own user.
            foreach (var user in Auth.ActiveUsers)
            {
                builder.OpenElement(46, "button");
                builder.AddAttribute(47, "type", "button");
                builder.AddAttribute(48, "class", "login-user");
                builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(user)));
                builder.OpenElement(50, "span");
                // The role's enum name in lower case becomes a CSS class, for example role-admin
                // for UserRole.Admin.
                builder.AddAttribute(51, "class", "login-avatar role-" + user.Role.ToString().ToLowerInvariant());
                builder.AddContent(52, Initials(user.Name));
                builder.CloseElement();
                builder.AddMarkupContent(53, "\n                        ");
                builder.OpenElement(54, "strong");
                builder.AddContent(55, user.Name);
                builder.CloseElement();
                builder.AddMarkupContent(56, "\n                        ");
                builder.OpenElement(57, "small");
                builder.AddContent(58, Permissions.RoleName(user.Role));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (step == Step.Master)
        {
            builder.OpenElement(59, "button");
            builder.AddAttribute(60, "type", "button");
            builder.AddAttribute(61, "class", "login-back");
            builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
            builder.AddMarkupContent(63, "← ");
            builder.AddContent(64, Lang.T("Back"));
            builder.CloseElement();
            builder.AddMarkupContent(65, "\n            ");
            builder.OpenComponent<PinPad>(66);
            builder.AddComponentParameter(67, "OnSubmit", EventCallback.Factory.Create<string>(this, MasterLogin));
            builder.AddComponentParameter(68, "Error", error);
            builder.AddComponentParameter(69, "Hint", Lang.T("Code"));
            // Allows up to 12 characters for the master code; the PIN pads below leave MaxLength
            // at the PinPad default.
            builder.AddComponentParameter(70, "MaxLength", 12);
            builder.CloseComponent();
        }
        else if (step == Step.Pin && chosen != null)
        {
            builder.OpenElement(71, "button");
            builder.AddAttribute(72, "type", "button");
            builder.AddAttribute(73, "class", "login-back");
            builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
            builder.AddMarkupContent(75, "← ");
            builder.AddContent(76, Lang.T("Change user"));
            builder.CloseElement();
            builder.AddMarkupContent(77, "\n            ");
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "login-who");
            builder.OpenElement(80, "span");
            builder.AddAttribute(81, "class", "login-avatar role-" + chosen.Role.ToString().ToLowerInvariant());
            builder.AddContent(82, Initials(chosen.Name));
            builder.CloseElement();
            builder.AddMarkupContent(83, "\n                ");
            builder.OpenElement(84, "div");
            builder.OpenElement(85, "strong");
            builder.AddContent(86, chosen.Name);
            builder.CloseElement();
            builder.OpenElement(87, "small");
            builder.AddContent(88, Permissions.RoleName(chosen.Role));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(89, "\n            ");
            builder.OpenComponent<PinPad>(90);
            builder.AddComponentParameter(91, "OnSubmit", EventCallback.Factory.Create<string>(this, Login));
            builder.AddComponentParameter(92, "Error", error);
            builder.AddComponentParameter(93, "Hint", Lang.T("Enter your PIN"));
            builder.CloseComponent();
        }
        else if (step == Step.NewPin)
        {
            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "login-who");
            builder.AddMarkupContent(96, "<span class=\"login-avatar role-admin\">🔑</span>\n                ");
            builder.OpenElement(97, "div");
            builder.OpenElement(98, "strong");
            builder.AddContent(99, Lang.T("Choose your own PIN"));
            builder.CloseElement();
            builder.OpenElement(100, "small");
            // The prompt and the pad hint both switch on newPinFirst, so the user can see whether
            // this is the first entry or the confirmation.
            builder.AddContent(101, newPinFirst == null ? Lang.T("Type a new 4–6 digit PIN") : Lang.T("Type the same PIN again"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(102, "\n            ");
            builder.OpenComponent<PinPad>(103);
            builder.AddComponentParameter(104, "OnSubmit", EventCallback.Factory.Create<string>(this, NewPin));
            builder.AddComponentParameter(105, "Error", error);
            builder.AddComponentParameter(106, "Hint", newPinFirst == null ? Lang.T("New PIN") : Lang.T("Confirm new PIN"));
            builder.AddComponentParameter(107, "SubmitText", "✓ " + Lang.T("Save PIN"));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(108, "\n\n    ");

        // AtLogin is passed as true here, unlike the PowerMenu on the licence lock screen.
        builder.OpenComponent<PowerMenu>(109);
        builder.AddComponentParameter(110, "Visible", showPower);
        builder.AddComponentParameter(111, "AtLogin", true);
        builder.AddComponentParameter(112, "OnClose", EventCallback.Factory.Create(this, () => { showPower = false; }));
        builder.CloseComponent();
        builder.CloseElement();
    }
}
