/*
 * Edits the staff list, role permissions and sign-in options on a copy taken from
 * AuthService.CloneData, and writes the copy back with AuthService.SaveAsync. Unsaved changes are
 * detected by serialising the copy to JSON and comparing the result with the snapshot taken at
 * load. New PINs wait in a side dictionary until Set PIN hashes them into the user record, which
 * still needs Save to be kept. The status text and kind drive the header badge, and both Undo and
 * a successful save reload from AuthService.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.SettingsPages;

/// <summary>
/// Users & Permissions: the staff accounts, what Managers and Cashiers may do, the auto-lock,
/// manager approval and the languages. Edits a copy of the user store and saves it whole
/// through AuthService, which keeps at least one active Admin.
/// </summary>
[Route("/settings/users")]
public class UsersPermissions : ComponentBase
{
    /// <summary>
    /// These roles are offered as chips, so Developer is never offered. The permissions panel uses
    /// Skip(1), which relies on Admin being first so that only Manager and Cashier get toggles.
    /// </summary>
    private static readonly UserRole[] Roles = [UserRole.Admin, UserRole.Manager, UserRole.Cashier];

    /// <summary>
    /// The working copy. Load replaces it, so after Undo or Save the render lambdas bind to the new
    /// copy's users.
    /// </summary>
    private UserStoreData form = new();
    /// <summary>
    /// JSON of the form as last loaded. IsDirty compares a fresh serialisation against it.
    /// </summary>
    private string snapshot = "";
    private string statusText = "";
    /// <summary>
    /// Either empty, "error" or "ok". It is appended to the status element's class.
    /// </summary>
    private string statusKind = "";
    /// <summary>
    /// True while SaveAsync awaits. It disables both Save and Undo, so the form can neither be
    /// reloaded nor saved again mid-write.
    /// </summary>
    private bool saving;
    /// <summary>New PINs typed per user id; only applied (hashed) when "Set PIN" is pressed.</summary>
    private readonly Dictionary<string, string> pins = new();

    [Inject] private AuthService Auth { get; set; } = default!;

    protected override void OnInitialized()
    {
        Load();
        // When Auth.LoadError is set, it replaces the loaded message and marks the status as an
        // error.
        statusText = Auth.LoadError ?? Lang.T("Loaded from this PC");
        statusKind = Auth.LoadError == null ? "" : "error";
    }

    private void Load()
    {
        // Pending PINs belong to the old copy, so they are cleared with the reload. The snapshot
        // is taken last so that the fresh copy counts as unchanged.
        form = Auth.CloneData();
        pins.Clear();
        snapshot = Snapshot();
    }

    /// <summary>
    /// Serialises the whole store, so any change to users, permissions or options marks the form
    /// dirty. PINs typed but not yet set live in pins rather than form, so on their own they do
    /// not.
    /// </summary>
    private string Snapshot() => System.Text.Json.JsonSerializer.Serialize(form);

    /// <summary>
    /// Recomputed on every access. Each render reads it for both the header label and the Undo
    /// button.
    /// </summary>
    private bool IsDirty => Snapshot() != snapshot;

    private void AddUser()
    {
        // The new user starts as a Cashier with no PIN hash and is written to the store only when
        // Save succeeds.
        form.Users.Add(new AppUser { Role = UserRole.Cashier });
        statusText = Lang.T("Type a name and set a PIN, then press Save"); statusKind = "";
    }

    private void ResetPin(AppUser user)
    {
        // A missing entry reads as an empty string and goes through ValidatePin like any other. A
        // non-null result is shown as an error and leaves the user unchanged.
        var pin = pins.GetValueOrDefault(user.Id, "");
        var bad = AuthService.ValidatePin(pin);
        if (bad != null) { (statusText, statusKind) = (bad, "error"); return; }
        // SetPin changes only the user in the working copy. That is why the status asks for Save:
        // nothing reaches AuthService until SaveAsync.
        AuthService.SetPin(user, pin);
        // A PIN someone else chose is only for the first sign-in; the login screen then asks for a new one.
        user.MustChangePin = true;
        // Removing the typed PIN empties its input box on the next render.
        pins.Remove(user.Id);
        statusText = Lang.T("PIN set for {0} — press Save", user.Name); statusKind = "";
    }

    private void TogglePermission(UserRole role, Permission permission)
    {
        // Any role other than Manager edits the cashier list. This screen only calls it for
        // Manager and Cashier.
        var list = role == UserRole.Manager ? form.ManagerPermissions : form.CashierPermissions;
        // Remove returns false when the permission was absent, and then it is added, so one call
        // flips the state either way. For example, the first press grants a Cashier the permission
        // and a second press removes it.
        if (!list.Remove(permission)) list.Add(permission);
    }

    private void Undo()
    {
        Load();
        (statusText, statusKind) = (Lang.T("Changes undone"), "");
    }

    private async Task SaveAsync()
    {
        saving = true;
        // Returns null on success or an error message otherwise. On failure the form and pending
        // PINs are kept so the user can correct them and press Save again.
        var error = await Auth.SaveAsync(form);
        saving = false;
        if (error != null) { (statusText, statusKind) = (error, "error"); return; }
        // Reloading after success makes the saved data the new snapshot, so IsDirty turns false.
        Load();
        (statusText, statusKind) = (Lang.T("Saved ✓ {0}", DateTime.Now.ToString(Dates.F(""), System.Globalization.CultureInfo.InvariantCulture)), "ok");
    }

    /// <summary>
    /// Wraps a plain action as a click callback on this component, so the component re-renders
    /// after the action runs.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Action action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);

    /// <summary>An on/off switch in the settings screens' style, in a region of its own numbering.</summary>
    private void Toggle(RenderTreeBuilder builder, int sequence, bool on, string title, Action flip)
    {
        // The region gives the helper its own sequence numbering starting at 0, so it can be
        // called from any place. The outer sequence passed in identifies the call site.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "storebranch-toggle " + (on ? "enabled" : ""));
        builder.AddAttribute(3, "onclick", Click(flip));
        builder.AddMarkupContent(4, "<span class=\"storebranch-toggle-switch\"><span></span></span>");
        builder.OpenElement(5, "strong");
        builder.AddContent(6, title);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void TextInput(RenderTreeBuilder builder, int sequence, string type, string placeholder, string value, Action<string?> set)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "type", type);
        builder.AddAttribute(2, "placeholder", placeholder);
        // FormatValue, CreateBinder and SetUpdatesAttributeName together act like a value binding
        // on the input event. Each keystroke calls set, and the renderer knows the browser updates
        // the value attribute itself.
        builder.AddAttribute(3, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(4, "oninput", EventCallback.Factory.CreateBinder(this, set, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void PanelTitle(RenderTreeBuilder builder, int sequence, string icon, string title, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "storebranch-panel-title");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "storebranch-panel-icon");
        builder.AddContent(4, icon);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.OpenElement(6, "h2");
        builder.AddContent(7, title);
        builder.CloseElement();
        builder.OpenElement(8, "p");
        builder.AddContent(9, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "storebranch-screen");

        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "storebranch-header");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "storebranch-header-left");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "h1");
        builder.AddContent(8, Lang.T("Users & Permissions"));
        builder.CloseElement();
        builder.OpenElement(9, "p");
        builder.AddContent(10, Lang.T("Staff accounts and PINs, what each role may do, auto-lock and language."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "storebranch-status " + statusKind);
        builder.AddMarkupContent(13, "<span class=\"storebranch-status-dot\"></span>");
        builder.OpenElement(14, "div");
        builder.OpenElement(15, "strong");
        builder.AddContent(16, IsDirty ? Lang.T("Unsaved changes") : Lang.T("Configuration"));
        builder.CloseElement();
        builder.OpenElement(17, "small");
        builder.AddContent(18, statusText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(19, "main");
        builder.AddAttribute(20, "class", "storebranch-layout");

        // Users
        builder.OpenElement(21, "section");
        builder.AddAttribute(22, "class", "storebranch-panel");
        // Each helper call site is given its own sequence number, one not used by the elements
        // written directly in this method.
        PanelTitle(builder, 87, "👥", Lang.T("Users"), Lang.T("Everyone signs in with their own PIN."));
        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "type", "button");
        builder.AddAttribute(25, "class", "pm-add");
        builder.AddAttribute(26, "onclick", Click(AddUser));
        builder.AddContent(27, "＋ " + Lang.T("Add"));
        builder.CloseElement();
        // Developer accounts remain in form and are saved back unchanged, but they are not listed
        // for editing.
        foreach (var user in form.Users.Where(u => u.Role != UserRole.Developer))
        {
            builder.OpenElement(28, "div");
            // Keyed by user id so that rows are matched to their users when users are added,
            // keeping each input with the right user.
            builder.SetKey(user.Id);
            // Inactive users stay listed and editable; only the row class differs.
            builder.AddAttribute(29, "class", user.Active ? "set-user" : "set-user inactive");
            TextInput(builder, 90, "text", Lang.T("Name"), user.Name, value => user.Name = value ?? "");
            foreach (var role in Roles)
            {
                builder.OpenElement(30, "button");
                builder.AddAttribute(31, "type", "button");
                builder.AddAttribute(32, "class", user.Role == role ? "set-chip on" : "set-chip");
                // This only changes the copy. What the role may do comes from the lists edited in
                // the Permissions panel.
                builder.AddAttribute(33, "onclick", Click(() => user.Role = role));
                builder.AddContent(34, Permissions.RoleName(role));
                builder.CloseElement();
            }
            // The user's own language; blank follows the shop's default.
            builder.OpenElement(95, "select");
            builder.AddAttribute(96, "title", Lang.T("Language"));
            builder.AddAttribute(97, "value", user.Language);
            // The binder writes the chosen code back to the user, or an empty string when Shop
            // default is chosen.
            builder.AddAttribute(98, "onchange", EventCallback.Factory.CreateBinder(this, value => user.Language = value ?? "", user.Language));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(99, "option");
            builder.AddAttribute(100, "value", "");
            builder.AddContent(101, Lang.T("Shop default"));
            builder.CloseElement();
            foreach (var option in Lang.All)
            {
                builder.OpenElement(102, "option");
                builder.AddAttribute(103, "value", option.Code);
                builder.AddContent(104, option.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            Toggle(builder, 92, user.Active, Lang.T("Active"), () => user.Active = !user.Active);
            // The typed PIN goes into pins under the user's id, not onto the user. The password
            // type keeps it masked on screen.
            TextInput(builder, 91, "password", Lang.T("New PIN"), pins.GetValueOrDefault(user.Id, ""), value => pins[user.Id] = value ?? "");
            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "type", "button");
            builder.AddAttribute(37, "class", "set-pin-reset");
            builder.AddAttribute(38, "onclick", Click(() => ResetPin(user)));
            // The label depends on PinHash in the copy, so it changes from Set to Reset as soon as
            // ResetPin runs, before any save.
            builder.AddContent(39, string.IsNullOrEmpty(user.PinHash) ? Lang.T("Set PIN") : Lang.T("Reset PIN"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Permissions: Admin always holds them all, so only Manager and Cashier are chosen here.
        builder.OpenElement(40, "section");
        builder.AddAttribute(41, "class", "storebranch-panel");
        PanelTitle(builder, 88, "🔑", Lang.T("Permissions"), Lang.T("Administrators can always do everything."));
        // GroupBy keeps groups in the order each one first appears in Permissions.All, and entries
        // keep their order within a group.
        foreach (var group in Permissions.All.GroupBy(p => p.Group))
        {
            builder.OpenElement(42, "h3");
            builder.AddContent(43, group.Key);
            builder.CloseElement();
            foreach (var info in group)
            {
                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "set-permission");
                builder.OpenElement(46, "div");
                builder.OpenElement(47, "strong");
                builder.AddContent(48, info.Title);
                builder.CloseElement();
                builder.OpenElement(49, "small");
                builder.AddContent(50, info.Description);
                builder.CloseElement();
                builder.CloseElement();
                // Skip(1) drops Admin, leaving Manager and Cashier. RoleHas reads the form copy,
                // so each toggle shows its unsaved state.
                foreach (var role in Roles.Skip(1))
                    Toggle(builder, 93, AuthService.RoleHas(form, role, info.Permission), Permissions.RoleName(role),
                        () => TogglePermission(role, info.Permission));
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // Sign-in
        builder.OpenElement(51, "section");
        builder.AddAttribute(52, "class", "storebranch-panel");
        PanelTitle(builder, 89, "🔒", Lang.T("Sign-in"), Lang.T("Auto-lock, manager approval and the shop language."));
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "set-row");
        builder.OpenElement(55, "label");
        builder.AddContent(56, Lang.T("Auto-lock after (0 = never)"));
        builder.CloseElement();
        builder.OpenComponent<Stepper>(57);
        builder.AddComponentParameter(58, "Min", 0m);
        builder.AddComponentParameter(59, "Max", 240m);
        builder.AddComponentParameter(60, "Suffix", "min");
        // Stepper works in decimals. The new value is cast back to int, which drops any fraction,
        // and the stepper limits it to 0–240 minutes.
        builder.AddComponentParameter(61, "Value", (decimal)form.AutoLockMinutes);
        builder.AddComponentParameter(62, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => form.AutoLockMinutes = (int)value));
        builder.CloseComponent();
        builder.CloseElement();
        Toggle(builder, 94, form.AllowManagerApproval, Lang.T("Manager approval: a PIN of someone allowed can approve a blocked action"),
            () => form.AllowManagerApproval = !form.AllowManagerApproval);
        builder.OpenElement(63, "label");
        builder.AddAttribute(64, "class", "set-label");
        builder.AddContent(65, Lang.T("Default language"));
        builder.CloseElement();
        foreach (var option in Lang.All)
        {
            builder.OpenElement(66, "button");
            builder.AddAttribute(67, "type", "button");
            builder.AddAttribute(68, "class", form.DefaultLanguage == option.Code ? "set-chip on" : "set-chip");
            // Each chip sets the shop-wide language code. The one chip whose code matches is drawn
            // as selected.
            builder.AddAttribute(69, "onclick", Click(() => form.DefaultLanguage = option.Code));
            builder.AddContent(70, option.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Save bar
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "storebranch-save-bar");
        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "storebranch-save-actions");
        builder.OpenElement(75, "button");
        builder.AddAttribute(76, "type", "button");
        builder.AddAttribute(77, "class", "storebranch-undo-button");
        // Disabled when the form is unchanged, since there is nothing to restore, and also while a
        // save is running.
        builder.AddAttribute(78, "disabled", !IsDirty || saving);
        builder.AddAttribute(79, "onclick", Click(Undo));
        builder.AddContent(80, "↺ " + Lang.T("Undo"));
        builder.CloseElement();
        builder.OpenElement(81, "button");
        builder.AddAttribute(82, "type", "button");
        builder.AddAttribute(83, "class", "storebranch-save-button");
        builder.AddAttribute(84, "disabled", saving);
        // Save stays enabled even without changes. Saving an unchanged form sends the same data to
        // AuthService again.
        builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddContent(86, saving ? Lang.T("Saving…") : Lang.T("✓ Save Users"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
}
