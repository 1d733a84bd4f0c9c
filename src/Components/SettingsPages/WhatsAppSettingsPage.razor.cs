/*
 * Renders the WhatsApp settings screen as a hand-built Blazor render tree and lets the user edit,
 * test, undo and save those settings. On initialisation the component takes a working settings
 * object from PosSettingsService.CloneCurrent and stores its JSON as a snapshot. Every input and
 * toggle then changes that object's WhatsApp section in place, and comparing a fresh serialisation
 * with the snapshot decides whether there are unsaved changes. Save hands the whole object back to
 * PosSettingsService and, on success, reloads so the snapshot matches; Undo simply reloads. One
 * panel holds the sending-mode buttons, the fields for the chosen mode and a test sender; the
 * other has a tab per message with an editor, tag chips, a filled-in preview and Cloud API
 * template fields.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using System.Text.Json;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.SettingsPages;

/// <summary>
/// Routable at /settings/whatsapp. The UI is built in BuildRenderTree rather than in markup, so all
/// page state lives in the private fields below. Every handler created with this as the receiver
/// makes the component re-render after it runs.
/// </summary>
[Route("/settings/whatsapp")]
public class WhatsAppSettingsPage : ComponentBase
{
    /// <summary>
    /// Injected properties are set by the framework before OnInitialized runs, which is why they
    /// start as null! and are used there without checks.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = null!;
    /// <summary>
    /// Store supplies only the store's phone country code, which is shown as the placeholder and in
    /// the hint next to the WhatsApp country code field.
    /// </summary>
    [Inject] private StoreSettingsService Store { get; set; } = null!;
    /// <summary>
    /// WhatsApp is used for the test send, for the plan check that gates automatic sending, and for
    /// filling the preview with sample data.
    /// </summary>
    [Inject] private WhatsAppService WhatsApp { get; set; } = null!;
    /// <summary>
    /// Pos is both source and sink of the form: it provides the working settings object, reports
    /// any load error and whether a settings file exists, and performs the save.
    /// </summary>
    [Inject] private PosSettingsService Pos { get; set; } = null!;

    /// <summary>
    /// The editable settings object. Every input and toggle writes straight into it, so it holds
    /// unsaved edits until SaveAsync or Undo replaces it through Load.
    /// </summary>
    private PosSettings form = new();
    /// <summary>
    /// JSON of form as last loaded or saved. IsDirty compares against it, so it must be refreshed
    /// whenever form is replaced.
    /// </summary>
    private string snapshot = "";
    /// <summary>
    /// Second line of the header status box; set from a load error, a save result or the undo
    /// notice.
    /// </summary>
    private string statusText = "";
    /// <summary>
    /// Extra CSS class on the status box: empty for neutral, "error" after a load or save failure,
    /// and "ok" after a successful save.
    /// </summary>
    private string statusKind = "";
    /// <summary>
    /// True while SaveAsync awaits the service; it disables both save-bar buttons and switches the
    /// save label.
    /// </summary>
    private bool saving;
    /// <summary>
    /// Key of the message shown in the editor. It starts on order_received and changes only when a
    /// tab is clicked.
    /// </summary>
    private string selectedKey = "order_received";

    /// <summary>
    /// Number typed for the test send. It is kept outside form, so it is never part of the saved
    /// settings or the dirty check.
    /// </summary>
    private string testPhone = "";
    /// <summary>
    /// Message returned by the last test; an empty value hides the result line.
    /// </summary>
    private string testResult = "";
    /// <summary>
    /// True while a test is pending; it disables the test button and shows the sending label.
    /// </summary>
    private bool testing;
    /// <summary>
    /// Picks the ok style of the result line; it only matters when testResult is non-empty.
    /// </summary>
    private bool testOk;

    /// <summary>
    /// Shorthand for the WhatsApp section of form. Because it reads form on each access, it follows
    /// the new object after Load replaces form.
    /// </summary>
    private WhatsAppSettings W => form.WhatsApp;
    /// <summary>
    /// Null when no message has the selected key, for example if the loaded list lacks
    /// order_received. The editor and reset button are then not rendered.
    /// </summary>
    private WhatsAppMessage? Selected =>
        W.Messages.FirstOrDefault(m => m.Key == selectedKey);

    /// <summary>
    /// Runs once before the first render: it loads the form, then fills the header status.
    /// </summary>
    protected override void OnInitialized()
    {
        Load();
        // A load error takes precedence over the file-exists message. Without an error, the text
        // tells whether the settings came from a file or are unsaved defaults.
        statusText = Pos.LoadError ?? (Pos.FileExists
            ? Lang.T("Loaded from this PC")
            : Lang.T("Defaults — press Save to keep"));
        // The error style depends on LoadError alone, so the defaults message stays neutral.
        statusKind = Pos.LoadError == null ? "" : "error";
    }

    /// <summary>
    /// Replaces form with the object from CloneCurrent and resets the dirty baseline. It is used at
    /// start, after Undo and after a successful save.
    /// </summary>
    private void Load()
    {
        form = Pos.CloneCurrent();
        // The snapshot is taken right after form is set; otherwise IsDirty would compare against
        // stale JSON.
        snapshot = JsonSerializer.Serialize(form);
    }

    /// <summary>
    /// Serialises the whole form on every read, so a difference in any serialised property counts,
    /// not just in the field last edited. An edit typed back to its old value reads as clean again.
    /// It is read twice per render, by the header and by the Undo button.
    /// </summary>
    private bool IsDirty => JsonSerializer.Serialize(form) != snapshot;

    /// <summary>
    /// Appends a placeholder tag to a message's text with one separating space. Example: "Hi  "
    /// plus tag T gives "Hi T"; null, empty or whitespace-only text gives just T.
    /// </summary>
    private static void AddTag(WhatsAppMessage message, string tag)
    {
        // TrimEnd also strips trailing line breaks, so a tag added after a closing newline joins
        // the previous line.
        var current = (message.Text ?? "").TrimEnd();
        message.Text = current.Length == 0 ? tag : current + " " + tag;
    }

    /// <summary>
    /// Restores the selected message's text and template values from a fresh default list. Its
    /// Enabled flag, AutoSend flag, template name and template language are left as they are.
    /// </summary>
    private void ResetSelected()
    {
        // Defaults are matched by key, so a message whose key has no default is left unchanged.
        var defaults = WhatsAppMessage.Defaults()
            .FirstOrDefault(m => m.Key == selectedKey);
        // Both lookups must succeed; if either returns null, the reset does nothing.
        if (defaults != null && Selected is { } m)
        {
            m.Text = defaults.Text;
            m.TemplateParams = defaults.TemplateParams;
        }
    }

    /// <summary>
    /// Sends a test to testPhone only. Form is not passed, so unsaved edits play no part, which
    /// matches the hint shown below the button.
    /// </summary>
    private async Task SendTest()
    {
        // Set before the await, so the render that happens when the handler yields shows the
        // disabled button and the sending label. The old result is cleared at the same time.
        testing = true;
        testResult = "";
        var result = await WhatsApp.SendTestAsync(testPhone);
        // The result's Ok flag and Message are stored separately: Message is what is shown, and Ok
        // only chooses its style.
        testOk = result.Ok;
        testResult = result.Message;
        testing = false;
    }

    /// <summary>
    /// Discards edits by reloading form through Load, which also resets the dirty baseline. The
    /// status returns to a neutral style even after an earlier error.
    /// </summary>
    private void Undo()
    {
        Load();
        statusText = Lang.T("Changes undone");
        statusKind = "";
    }

    /// <summary>
    /// Saves the whole form. On failure, form and snapshot are kept, so the edits remain and still
    /// count as unsaved.
    /// </summary>
    private async Task SaveAsync()
    {
        // saving is set before the await so both save-bar buttons are disabled while the save is
        // pending. It is reset before the result is checked, so it clears on both paths.
        saving = true;
        // A null return means success; any other string is the error text to show.
        var saveError = await Pos.SaveAsync(form);
        saving = false;
        if (saveError != null)
        {
            statusText = saveError;
            statusKind = "error";
            return;
        }
        // Reloading after success makes the snapshot match the saved state, so IsDirty becomes
        // false.
        Load();
        // The time is formatted with the invariant culture, so the stamp does not change with the
        // PC's regional settings.
        statusText = Lang.T("Saved ✓ {0}", DateTime.Now.ToString(Dates.F("TimeSec"), CultureInfo.InvariantCulture));
        statusKind = "ok";
    }

    /// <summary>
    /// Builds the page by hand. Sequence numbers are fixed per source position and are reused on
    /// every loop pass, which is what Blazor's diffing expects; a new element needs its own unused
    /// number. Every OpenElement must be matched by a CloseElement within the same branch.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Root div; it is closed by the last CloseElement, after the save bar.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "storebranch-screen");

        // Header with title and status
        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "storebranch-header");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "storebranch-header-left");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "h1");
        builder.AddContent(8, Lang.T("WhatsApp"));
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n                ");
        builder.OpenElement(10, "p");
        builder.AddContent(11, Lang.T("Receipts, ready notices and reminders to customers."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n        ");
        builder.OpenElement(13, "div");
        // statusKind is appended as a second class, so an empty kind leaves just the base class.
        builder.AddAttribute(14, "class", "storebranch-status " + statusKind);
        builder.AddMarkupContent(15, "<span class=\"storebranch-status-dot\"></span>\n            ");
        builder.OpenElement(16, "div");
        builder.OpenElement(17, "strong");
        // The heading switches to the unsaved notice whenever IsDirty is true, whatever statusText
        // currently says.
        builder.AddContent(18, IsDirty ? Lang.T("Unsaved changes") : Lang.T("Configuration"));
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n                ");
        builder.OpenElement(20, "small");
        builder.AddContent(21, statusText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n\n    ");

        builder.OpenElement(23, "main");
        builder.AddAttribute(24, "class", "storebranch-layout");

        // Sending mode panel
        builder.OpenElement(25, "section");
        builder.AddAttribute(26, "class", "storebranch-panel");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "storebranch-panel-title");
        builder.AddMarkupContent(29, "<span class=\"storebranch-panel-icon wa\">💬</span>\n                ");
        builder.OpenElement(30, "div");
        builder.OpenElement(31, "h2");
        builder.AddContent(32, Lang.T("How to send"));
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n                    ");
        builder.OpenElement(34, "p");
        builder.AddContent(35, Lang.T("Choose how DorviNor sends WhatsApp messages."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n\n            ");

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "wa-modes");
        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "type", "button");
        // Each mode button gets the on class only when it matches W.Mode. Clicking sets the mode,
        // and the re-render that follows shows or hides the mode-dependent blocks below.
        builder.AddAttribute(41, "class", W.Mode == WhatsAppMode.Off ? "wa-mode on" : "wa-mode");
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { W.Mode = WhatsAppMode.Off; }));
        builder.OpenElement(43, "strong");
        builder.AddMarkupContent(44, "⛔ ");
        builder.AddContent(45, Lang.T("Off"));
        builder.CloseElement();
        builder.AddMarkupContent(46, "\n                    ");
        builder.OpenElement(47, "small");
        builder.AddContent(48, Lang.T("No WhatsApp messages."));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(49, "\n                ");
        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "type", "button");
        builder.AddAttribute(52, "class", W.Mode == WhatsAppMode.ClickToChat ? "wa-mode on" : "wa-mode");
        builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { W.Mode = WhatsAppMode.ClickToChat; }));
        builder.OpenElement(54, "strong");
        builder.AddMarkupContent(55, "👆 ");
        builder.AddContent(56, Lang.T("Click-to-chat"));
        builder.CloseElement();
        builder.AddMarkupContent(57, "\n                    ");
        builder.OpenElement(58, "small");
        builder.AddContent(59, Lang.T("Free. Opens WhatsApp with the message typed — cashier presses Send."));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(60, "\n                ");
        builder.OpenElement(61, "button");
        builder.AddAttribute(62, "type", "button");
        builder.AddAttribute(63, "class", W.Mode == WhatsAppMode.CloudApi ? "wa-mode on" : "wa-mode");
        builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { W.Mode = WhatsAppMode.CloudApi; }));
        builder.OpenElement(65, "strong");
        builder.AddMarkupContent(66, "⚡ ");
        builder.AddContent(67, Lang.T("Automatic"));
        builder.CloseElement();
        builder.AddMarkupContent(68, "\n                    ");
        builder.OpenElement(69, "small");
        builder.AddContent(70, Lang.T("WhatsApp Business Cloud API. Sends by itself. Needs Meta setup & approved templates."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The open-in choice only applies to click-to-chat; its two buttons are the opposite
        // states of one bool.
        if (W.Mode == WhatsAppMode.ClickToChat)
        {
            builder.OpenElement(71, "label");
            builder.AddAttribute(72, "class", "set-label");
            builder.AddContent(73, Lang.T("Open in"));
            builder.CloseElement();
            builder.AddMarkupContent(74, "\n                ");
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "set-seg");
            builder.OpenElement(77, "button");
            builder.AddAttribute(78, "type", "button");
            builder.AddAttribute(79, "class", W.OpenInDesktopApp ? "on" : "");
            builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { W.OpenInDesktopApp = true; }));
            builder.AddContent(81, Lang.T("WhatsApp Desktop app"));
            builder.CloseElement();
            builder.AddMarkupContent(82, "\n                    ");
            builder.OpenElement(83, "button");
            builder.AddAttribute(84, "type", "button");
            builder.AddAttribute(85, "class", W.OpenInDesktopApp ? "" : "on");
            builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { W.OpenInDesktopApp = false; }));
            builder.AddContent(87, Lang.T("WhatsApp Web (browser)"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(88, "\n                ");
            builder.OpenElement(89, "small");
            builder.AddAttribute(90, "class", "set-help wa-help");
            builder.AddContent(91, Lang.T("Log in to WhatsApp (Desktop or Web) on this PC once with the shop's WhatsApp number. Messages come from that number."));
            builder.CloseElement();
        }

        // The country code field is shown for both sending modes and hidden when sending is off.
        if (W.Mode != WhatsAppMode.Off)
        {
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "storebranch-field");
            builder.OpenElement(94, "label");
            builder.AddContent(95, Lang.T("Country code"));
            builder.CloseElement();
            builder.AddMarkupContent(96, "\n                    ");
            builder.OpenElement(97, "input");
            builder.AddAttribute(98, "type", "text");
            builder.AddAttribute(99, "inputmode", "numeric");
            builder.AddAttribute(100, "maxlength", "4");
            // The placeholder shows the store's phone country code, so an empty field displays
            // that value.
            builder.AddAttribute(101, "placeholder", Store.Current.PhoneCountryCode);
            builder.AddAttribute(102, "value", BindConverter.FormatValue(W.CountryCode));
            // CreateBinder on oninput writes on every keystroke rather than on change.
            // SetUpdatesAttributeName tells the renderer that this handler updates the value
            // attribute.
            builder.AddAttribute(103, "oninput", EventCallback.Factory.CreateBinder(this, value => W.CountryCode = value, W.CountryCode));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(104, "\n                    ");
            builder.OpenElement(105, "small");
            builder.AddContent(106, "Leave empty to use the country in Store & Branch (now ");
            builder.AddContent(107, Store.Current.PhoneCountryCode);
            builder.AddContent(108, "). E.g. 60: 012-345 6789 becomes 60123456789.");
            builder.CloseElement();
            builder.CloseElement();
        }

        // The warning shows when automatic mode is chosen but the plan check is false. The Cloud
        // API fields below still render and can still be saved.
        if (W.Mode == WhatsAppMode.CloudApi && !WhatsApp.PlanAllowsApi)
        {
            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "rp-empty error");
            builder.AddContent(111, Lang.T("Automatic sending is part of the DorviNor Pro plan. Until then DorviNor opens WhatsApp with the message ready."));
            builder.CloseElement();
        }

        // The connection fields render only in automatic mode. Switching modes only sets W.Mode,
        // so values entered here stay in the form and are saved with it.
        if (W.Mode == WhatsAppMode.CloudApi)
        {
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "wa-cloud");
            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "set-calc-title");
            builder.AddMarkupContent(116, "⚙ ");
            builder.AddContent(117, Lang.T("WhatsApp Business Cloud API"));
            builder.CloseElement();
            builder.AddMarkupContent(118, "\n                    ");

            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "storebranch-field");
            builder.OpenElement(121, "label");
            builder.AddContent(122, Lang.T("Phone Number ID"));
            builder.CloseElement();
            builder.AddMarkupContent(123, "\n                        ");
            builder.OpenElement(124, "input");
            builder.AddAttribute(125, "type", "text");
            builder.AddAttribute(126, "maxlength", "40");
            builder.AddAttribute(127, "placeholder", Lang.T("From Meta → WhatsApp → API Setup"));
            builder.AddAttribute(128, "value", BindConverter.FormatValue(W.PhoneNumberId));
            builder.AddAttribute(129, "oninput", EventCallback.Factory.CreateBinder(this, value => W.PhoneNumberId = value, W.PhoneNumberId));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(130, "\n                    ");

            builder.OpenElement(131, "div");
            builder.AddAttribute(132, "class", "storebranch-field");
            builder.OpenElement(133, "label");
            builder.AddContent(134, Lang.T("Access Token (permanent / system user token)"));
            builder.CloseElement();
            builder.AddMarkupContent(135, "\n                        ");
            builder.OpenElement(136, "input");
            // The password type masks the token on screen; the value is still held in form like
            // every other field.
            builder.AddAttribute(137, "type", "password");
            builder.AddAttribute(138, "maxlength", "400");
            builder.AddAttribute(139, "placeholder", Lang.T("EAAG…"));
            builder.AddAttribute(140, "value", BindConverter.FormatValue(W.AccessToken));
            builder.AddAttribute(141, "oninput", EventCallback.Factory.CreateBinder(this, value => W.AccessToken = value, W.AccessToken));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(142, "\n                    ");

            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "class", "storebranch-field");
            builder.OpenElement(145, "label");
            builder.AddContent(146, Lang.T("API version"));
            builder.CloseElement();
            builder.AddMarkupContent(147, "\n                        ");
            builder.OpenElement(148, "input");
            builder.AddAttribute(149, "type", "text");
            builder.AddAttribute(150, "maxlength", "8");
            builder.AddAttribute(151, "value", BindConverter.FormatValue(W.ApiVersion));
            builder.AddAttribute(152, "oninput", EventCallback.Factory.CreateBinder(this, value => W.ApiVersion = value, W.ApiVersion));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(153, "\n                        ");
            builder.OpenElement(154, "small");
            builder.AddContent(155, Lang.T("Leave as is unless Meta tells you the version is no longer supported."));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(156, "\n                    ");
            builder.OpenElement(157, "small");
            builder.AddAttribute(158, "class", "set-help");
            builder.AddContent(159, Lang.T("Steps: 1) Meta Business account → 2) WhatsApp Business app in developers.facebook.com → 3) add & verify the shop number → 4) create message templates (category: Utility) and wait for approval → 5) paste the Phone Number ID and token here → 6) type each template's name on the right."));
            builder.CloseElement();
            builder.CloseElement();
        }

        // The test sender is offered for both sending modes.
        if (W.Mode != WhatsAppMode.Off)
        {
            builder.OpenElement(160, "label");
            builder.AddAttribute(161, "class", "set-label");
            builder.AddContent(162, Lang.T("Send a test"));
            builder.CloseElement();
            builder.AddMarkupContent(163, "\n                ");
            builder.OpenElement(164, "div");
            builder.AddAttribute(165, "class", "wa-test");
            builder.OpenElement(166, "input");
            builder.AddAttribute(167, "type", "tel");
            builder.AddAttribute(168, "maxlength", "20");
            builder.AddAttribute(169, "placeholder", Lang.T(""));
            builder.AddAttribute(170, "value", BindConverter.FormatValue(testPhone));
            builder.AddAttribute(171, "oninput", EventCallback.Factory.CreateBinder(this, value => testPhone = value, testPhone));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(172, "\n                    ");
            builder.OpenElement(173, "button");
            builder.AddAttribute(174, "type", "button");
            // disabled follows testing, so a second click cannot start another test while one is
            // pending.
            builder.AddAttribute(175, "disabled", testing);
            // SendTest is async. The framework renders once when it yields and again when it
            // completes, which is how the sending label appears and is then replaced by the
            // result.
            builder.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendTest));
            builder.AddContent(177, testing ? Lang.T("Sending…") : Lang.T("📤 Send test"));
            builder.CloseElement();
            builder.CloseElement();
            // The result line stays hidden until a test returns a non-empty message.
            if (!string.IsNullOrEmpty(testResult))
            {
                builder.OpenElement(178, "small");
                builder.AddAttribute(179, "class", testOk ? "wa-result ok" : "wa-result");
                builder.AddContent(180, testResult);
                builder.CloseElement();
            }
            builder.OpenElement(181, "small");
            builder.AddAttribute(182, "class", "set-help");
            builder.AddContent(183, Lang.T("Save first — the test uses the saved settings."));
            builder.CloseElement();
        }
        // Closes the sending-mode section. Each conditional block above opens and closes its own
        // elements, so the nesting holds in every mode.
        builder.CloseElement();
        builder.AddMarkupContent(184, "\n\n        ");

        // Messages panel
        builder.OpenElement(185, "section");
        builder.AddAttribute(186, "class", "storebranch-panel");
        builder.OpenElement(187, "div");
        builder.AddAttribute(188, "class", "storebranch-panel-title");
        builder.AddMarkupContent(189, "<span class=\"storebranch-panel-icon wa\">✉</span>\n                ");
        builder.OpenElement(190, "div");
        builder.OpenElement(191, "h2");
        builder.AddContent(192, Lang.T("Messages"));
        builder.CloseElement();
        builder.AddMarkupContent(193, "\n                    ");
        builder.OpenElement(194, "p");
        builder.AddContent(195, Lang.T("What customers receive. Tap a message to edit it."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(196, "\n\n            ");

        builder.OpenElement(197, "div");
        builder.AddAttribute(198, "class", "wa-msg-tabs");
        // One tab per message, in list order; the dot shows whether that message is enabled.
        foreach (var m in W.Messages)
        {
            builder.OpenElement(199, "button");
            builder.AddAttribute(200, "type", "button");
            builder.AddAttribute(201, "class", selectedKey == m.Key ? "wa-msg-tab on" : "wa-msg-tab");
            // Each loop pass has its own m, so every tab's handler selects its own key rather than
            // the last one.
            builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { selectedKey = m.Key; }));
            builder.OpenElement(203, "span");
            builder.AddAttribute(204, "class", m.Enabled ? "wa-dot on" : "wa-dot");
            builder.CloseElement();
            builder.AddMarkupContent(205, "\n                        ");
            builder.AddContent(206, Lang.T(m.Title));
            builder.CloseElement();
        }
        builder.CloseElement();

        // Selected is read once into msg, so all the controls below and their handlers work on the
        // same message object.
        var msg = Selected;
        if (msg != null)
        {
            builder.OpenElement(207, "div");
            builder.AddAttribute(208, "class", "wa-when");
            builder.AddMarkupContent(209, "📍 ");
            builder.AddContent(210, Lang.T("Used:"));
            builder.AddContent(211, " ");
            builder.AddContent(212, Lang.T(msg.When));
            builder.CloseElement();

            builder.OpenElement(213, "button");
            builder.AddAttribute(214, "type", "button");
            builder.AddAttribute(215, "class", "storebranch-toggle " + (msg.Enabled ? "enabled" : ""));
            // Toggling changes the message inside form, so it affects IsDirty and is kept only
            // after saving.
            builder.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { msg.Enabled = !msg.Enabled; }));
            builder.AddMarkupContent(217, "<span class=\"storebranch-toggle-switch\"><span></span></span>\n                    ");
            builder.OpenElement(218, "div");
            builder.OpenElement(219, "strong");
            builder.AddContent(220, msg.Enabled ? Lang.T("Message ON") : Lang.T("Message OFF"));
            builder.CloseElement();
            builder.AddMarkupContent(221, "\n                        ");
            builder.OpenElement(222, "small");
            builder.AddContent(223, msg.Enabled ? Lang.T("The WhatsApp button appears for this message.") : Lang.T("This message is never sent."));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(224, "div");
            builder.AddAttribute(225, "class", "storebranch-field");
            builder.OpenElement(226, "label");
            builder.AddContent(227, Lang.T("Message text"));
            builder.CloseElement();
            builder.AddMarkupContent(228, "\n                    ");
            builder.OpenElement(229, "textarea");
            builder.AddAttribute(230, "rows", "6");
            builder.AddAttribute(231, "maxlength", "1000");
            builder.AddAttribute(232, "class", "wa-text");
            builder.AddAttribute(233, "value", BindConverter.FormatValue(msg.Text));
            // Text edits go straight into the message object, so the preview below updates on the
            // same render.
            builder.AddAttribute(234, "oninput", EventCallback.Factory.CreateBinder(this, value => msg.Text = value, msg.Text));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(235, "label");
            builder.AddAttribute(236, "class", "set-label");
            builder.AddContent(237, Lang.T("Tap to add"));
            builder.CloseElement();
            builder.AddMarkupContent(238, "\n                ");
            builder.OpenElement(239, "div");
            builder.AddAttribute(240, "class", "set-chips wa-tags");
            // Each placeholder pairs an insertable tag with a hint. The chip shows the hint, and
            // clicking it appends the tag through AddTag.
            foreach (var (tag, hint) in WhatsAppMessage.Placeholders)
            {
                builder.OpenElement(241, "button");
                builder.AddAttribute(242, "type", "button");
                builder.AddAttribute(243, "class", "set-chip");
                builder.AddAttribute(244, "title", hint);
                // The lambda captures msg and this pass's tag, so each chip inserts its own tag
                // into the message being shown.
                builder.AddAttribute(245, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddTag(msg, tag)));
                builder.AddContent(246, hint);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(247, "label");
            builder.AddAttribute(248, "class", "set-label");
            builder.AddContent(249, Lang.T("Preview"));
            builder.CloseElement();
            builder.AddMarkupContent(250, "\n                ");
            builder.OpenElement(251, "div");
            builder.AddAttribute(252, "class", "wa-bubble");
            builder.OpenElement(253, "div");
            builder.AddAttribute(254, "class", "wa-bubble-text");
            // The preview fills the current, possibly unsaved, text with WhatsAppService.Sample.
            // AddContent renders it as text, so any markup in the message is shown literally.
            builder.AddContent(255, WhatsApp.Fill(msg.Text, WhatsAppService.Sample));
            builder.CloseElement();
            builder.AddMarkupContent(256, "\n                    ");
            builder.OpenElement(257, "small");
            // The timestamp is DateTime.Now at render time, formatted with the invariant culture.
            builder.AddContent(258, DateTime.Now.ToString(Dates.F(""), CultureInfo.InvariantCulture));
            builder.AddMarkupContent(259, " ✓✓");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(260, "\n                ");
            builder.OpenElement(261, "small");
            builder.AddAttribute(262, "class", "set-help");
            builder.AddContent(263, Lang.T("The preview uses your saved store details and an example order."));
            builder.CloseElement();

            // Per-message template settings show only in automatic mode. AutoSend, name, language
            // and values stay in the message while hidden.
            if (W.Mode == WhatsAppMode.CloudApi)
            {
                builder.OpenElement(264, "div");
                builder.AddAttribute(265, "class", "wa-cloud");
                builder.OpenElement(266, "div");
                builder.AddAttribute(267, "class", "set-calc-title");
                builder.AddMarkupContent(268, "⚡ ");
                builder.AddContent(269, Lang.T("Automatic sending (Cloud API)"));
                builder.CloseElement();
                builder.AddMarkupContent(270, "\n                        ");
                builder.OpenElement(271, "button");
                builder.AddAttribute(272, "type", "button");
                // AutoSend is a per-message flag, separate from Enabled, and is toggled the same
                // way.
                builder.AddAttribute(273, "class", "storebranch-toggle " + (msg.AutoSend ? "enabled" : ""));
                builder.AddAttribute(274, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { msg.AutoSend = !msg.AutoSend; }));
                builder.AddMarkupContent(275, "<span class=\"storebranch-toggle-switch\"><span></span></span>\n                            ");
                builder.OpenElement(276, "div");
                builder.OpenElement(277, "strong");
                builder.AddContent(278, Lang.T("Send automatically"));
                builder.CloseElement();
                builder.AddMarkupContent(279, "\n                                ");
                builder.OpenElement(280, "small");
                builder.AddContent(281, Lang.T("No tap needed. Uses the approved template below (not the text above)."));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(282, "\n                        ");

                builder.OpenElement(283, "div");
                builder.AddAttribute(284, "class", "storebranch-two-col");
                builder.OpenElement(285, "div");
                builder.AddAttribute(286, "class", "storebranch-field");
                builder.OpenElement(287, "label");
                builder.AddContent(288, Lang.T("Template name (in Meta)"));
                builder.CloseElement();
                builder.AddMarkupContent(289, "\n                                ");
                builder.OpenElement(290, "input");
                builder.AddAttribute(291, "type", "text");
                builder.AddAttribute(292, "maxlength", "60");
                builder.AddAttribute(293, "placeholder", Lang.T("e.g. order_received"));
                builder.AddAttribute(294, "value", BindConverter.FormatValue(msg.TemplateName));
                builder.AddAttribute(295, "oninput", EventCallback.Factory.CreateBinder(this, value => msg.TemplateName = value, msg.TemplateName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(296, "\n                            ");
                builder.OpenElement(297, "div");
                builder.AddAttribute(298, "class", "storebranch-field");
                builder.OpenElement(299, "label");
                builder.AddContent(300, Lang.T("Language code"));
                builder.CloseElement();
                builder.AddMarkupContent(301, "\n                                ");
                builder.OpenElement(302, "input");
                builder.AddAttribute(303, "type", "text");
                builder.AddAttribute(304, "maxlength", "10");
                builder.AddAttribute(305, "placeholder", Lang.T("en / ms"));
                builder.AddAttribute(306, "value", BindConverter.FormatValue(msg.TemplateLanguage));
                builder.AddAttribute(307, "oninput", EventCallback.Factory.CreateBinder(this, value => msg.TemplateLanguage = value, msg.TemplateLanguage));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(308, "\n                        ");

                builder.OpenElement(309, "div");
                builder.AddAttribute(310, "class", "storebranch-field");
                builder.OpenElement(311, "label");
                builder.AddContent(312, Lang.T("Template values in order"));
                builder.AddMarkupContent(313, " ({{1}}, {{2}} …)");
                builder.CloseElement();
                builder.AddMarkupContent(314, "\n                            ");
                builder.OpenElement(315, "input");
                builder.AddAttribute(316, "type", "text");
                builder.AddAttribute(317, "maxlength", "200");
                builder.AddAttribute(318, "value", BindConverter.FormatValue(msg.TemplateParams));
                // Template values are kept as one comma-separated string and edited as typed; this
                // page does not split or check it.
                builder.AddAttribute(319, "oninput", EventCallback.Factory.CreateBinder(this, value => msg.TemplateParams = value, msg.TemplateParams));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(320, "\n                            ");
                builder.OpenElement(321, "small");
                builder.AddContent(322, Lang.T("Comma list from: customer, order, pieces, total, paid, balance, ready_date, store, whatsapp, phone, address, storage_days"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(323, "button");
            builder.AddAttribute(324, "type", "button");
            builder.AddAttribute(325, "class", "set-link-button");
            // Reset acts through ResetSelected on the message with selectedKey, which at this
            // point is the same object as msg.
            builder.AddAttribute(326, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetSelected));
            builder.AddMarkupContent(327, "↺ ");
            builder.AddContent(328, Lang.T("Reset this message to the default text"));
            builder.CloseElement();
        }
        // Closes the messages section and then the main layout, so the save bar sits directly
        // under the root div.
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(329, "\n\n    ");

        // Save bar
        builder.OpenElement(330, "div");
        builder.AddAttribute(331, "class", "storebranch-save-bar");
        builder.OpenElement(332, "div");
        builder.OpenElement(333, "strong");
        builder.AddContent(334, Lang.T("WhatsApp"));
        builder.CloseElement();
        builder.AddMarkupContent(335, "\n            ");
        builder.OpenElement(336, "small");
        builder.AddContent(337, Lang.T("Used by New Drop Order (and Ready / Collection later) straight after saving."));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(338, "\n        ");
        builder.OpenElement(339, "div");
        builder.AddAttribute(340, "class", "storebranch-save-actions");
        builder.OpenElement(341, "button");
        builder.AddAttribute(342, "type", "button");
        builder.AddAttribute(343, "class", "storebranch-undo-button");
        // Undo is enabled only when IsDirty is true and no save is pending.
        builder.AddAttribute(344, "disabled", !IsDirty || saving);
        builder.AddAttribute(345, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Undo));
        builder.AddMarkupContent(346, "↺ ");
        builder.AddContent(347, Lang.T("Undo"));
        builder.CloseElement();
        builder.AddMarkupContent(348, "\n            ");
        builder.OpenElement(349, "button");
        builder.AddAttribute(350, "type", "button");
        builder.AddAttribute(351, "class", "storebranch-save-button");
        builder.AddAttribute(352, "disabled", saving);
        // Save is not tied to IsDirty, so an unchanged form, such as the defaults loaded when no
        // file exists, can still be saved; only a pending save disables it.
        builder.AddAttribute(353, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddContent(354, saving ? Lang.T("Saving…") : Lang.T("✓ Save WhatsApp"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
