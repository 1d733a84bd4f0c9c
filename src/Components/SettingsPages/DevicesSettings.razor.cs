/*
 * Settings page for this PC's weighing scale, barcode scanner, cash drawer and screen options,
 * built as a hand-written Blazor render tree. Load takes a settings object from PosSettingsService
 * into form and stores its JSON in snapshot. Every chip and toggle writes straight into form
 * through the SC, SN, DR and SY shortcuts, and IsDirty compares fresh JSON against that snapshot.
 * SaveAsync checks the scale port, hands form to the service and reloads, while Undo only reloads;
 * both end any live screen preview, as Dispose does. Scanner and display events are subscribed in
 * OnInitialized and removed again in Dispose.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.SettingsPages;

/// <summary>The Devices page — weighing scale, barcode scanner, cash drawer,
/// and the device display.</summary>
[Route("/settings/devices")]
public class DevicesSettings : ComponentBase, IDisposable
{
    /// <summary>
    /// The working settings object every control on the page edits. Load replaces the whole object,
    /// which is why the SC/SN/DR/SY shortcuts below are computed properties and not cached fields.
    /// </summary>
    PosSettings form = new();
    /// <summary>
    /// JSON of form taken right after the last Load. Only IsDirty reads it, so it must be refreshed
    /// whenever form is replaced, as Load does.
    /// </summary>
    string snapshot = "";
    /// <summary>
    /// True while Pos.SaveAsync is pending. It disables both save-bar buttons and switches the Save
    /// label to "Saving…".
    /// </summary>
    bool saving;
    /// <summary>
    /// Text shown under the header title. It is set on load, undo, a failed check, and a failed or
    /// successful save.
    /// </summary>
    string statusText = "";
    /// <summary>
    /// Appended to the header status CSS class. It is "" for neutral, "error" for a load,
    /// validation or save failure, and "ok" after a successful save.
    /// </summary>
    string statusKind = "";

    /// <summary>
    /// True while a scale read is awaited. It disables the Read Weight button and changes its
    /// label.
    /// </summary>
    bool reading;
    /// <summary>
    /// View-only switch for the extra scale chips. It is not part of form, so toggling it never
    /// makes IsDirty true.
    /// </summary>
    bool scaleMore;
    /// <summary>
    /// Port names from the last RefreshPorts call. An empty list shows the "No COM ports found"
    /// hint in place of a port warning.
    /// </summary>
    List<string> ports = [];
    /// <summary>
    /// Result of the last Read Weight press. It is null before the first read and during a read,
    /// which makes the result box show its prompt.
    /// </summary>
    ScaleReading? lastReading;

    /// <summary>
    /// Last code raised by the scanner service. Empty means nothing has been scanned since the page
    /// opened, and the box shows "— waiting —".
    /// </summary>
    string lastScan = "";
    DateTime? lastScanAt;
    /// <summary>
    /// Drives the "flash" CSS class on the scan box for a short time after each scan.
    /// </summary>
    bool scanFlash;

    /// <summary>
    /// True while the drawer signal is awaited. It disables the Test Open Drawer button.
    /// </summary>
    bool drawerBusy;
    /// <summary>
    /// Message from the last drawer test. It stays empty until the first test, and only then is the
    /// result box rendered.
    /// </summary>
    string drawerResult = "";
    bool drawerOk;

    /// <summary>
    /// Choices offered as chips. A chip is highlighted only when the form value equals an entry
    /// exactly. A value outside these lists, for example a baud rate of 115200, leaves every chip
    /// in that row off, and the value is kept until a chip is tapped.
    /// </summary>
    static readonly int[] Bauds = [2400, 4800, 9600, 19200, 38400];
    static readonly string[] Commands = ["W", "P", "R", "ENQ"];
    static readonly string[] Parities = ["None", "Even", "Odd"];
    static readonly decimal[] RoundSteps = [0.1m, 0.5m, 1.0m];
    static readonly int[] MinLengths = [3, 4, 6, 8];

    /// <summary>
    /// Screen modes with untranslated labels. Each label goes through Lang.T only when the chip is
    /// rendered.
    /// </summary>
    static readonly (DeviceMode Mode, string Label)[] Modes =
    [
        (DeviceMode.Automatic, "Automatic"),
        (DeviceMode.Desktop, "🖥 Desktop (1920×1080)"),
        (DeviceMode.Tablet, "📱 Tablet (1280×800)"),
    ];

    /// <summary>
    /// These four are read again from the current form on every access. After Load swaps form, the
    /// render code and the click lambdas that use them reach the new object.
    /// </summary>
    ScaleSettings SC => form.Devices.Scale;
    ScannerSettings SN => form.Devices.Scanner;
    DrawerSettings DR => form.Devices.Drawer;
    SystemSettings SY => form.SystemSetup;

    [Inject] DisplayService Display { get; set; } = default!;
    [Inject] NavigationManager Nav { get; set; } = default!;
    [Inject] AuthService Auth { get; set; } = default!;
    [Inject] PrinterService Printer { get; set; } = default!;
    [Inject] ScannerService Scanner { get; set; } = default!;
    [Inject] ScaleService Scale { get; set; } = default!;
    [Inject] PosSettingsService Pos { get; set; } = default!;

    /// <summary>
    /// Writes the mode into form, which is kept only if Save is pressed, and shows it at once
    /// through Display.Preview. Undo, a successful Save and Dispose all call EndPreview to drop the
    /// preview.
    /// </summary>
    void ChooseMode(DeviceMode mode)
    {
        SY.DeviceMode = mode;
        Display.Preview(mode);
    }

    /// <summary>
    /// Same pattern as ChooseMode, but for the colour theme: it writes to form and then previews.
    /// </summary>
    void ChooseTheme(ScreenTheme theme)
    {
        SY.ScreenTheme = theme;
        Display.PreviewTheme(theme);
    }

    /// <summary>
    /// Handler for Display.Changed. InvokeAsync runs StateHasChanged on the component's dispatcher,
    /// because the event is raised by the service and not by a UI event on this page. The re-render
    /// refreshes the "Now showing" text.
    /// </summary>
    void OnDisplayChanged()
    {
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Load runs before the first render, so form and snapshot match and the page starts clean.
    /// </summary>
    protected override void OnInitialized()
    {
        Load();
        RefreshPorts();
        // Both subscriptions keep this component reachable from the services until Dispose removes
        // them.
        Scanner.Scanned += OnScanned;
        Display.Changed += OnDisplayChanged;
        // A non-null Pos.LoadError replaces the neutral "Loaded from this PC" text and turns the
        // status red through the "error" kind.
        statusText = Pos.LoadError ?? Lang.T("Loaded from this PC");
        statusKind = Pos.LoadError == null ? "" : "error";
    }

    void Load()
    {
        // All later edits go to the object returned here. Pos itself only sees them when SaveAsync
        // passes form back.
        form = Pos.CloneCurrent();
        // Taken immediately after the fetch, so IsDirty is false until a control changes
        // something.
        snapshot = JsonSerializer.Serialize(form);
    }

    /// <summary>
    /// Serializes form again on every read, and the header and the Undo button both read it during
    /// each render. Example: snapshot holds BaudRate 9600, tapping 19200 changes the JSON so the
    /// header shows "Unsaved changes", and tapping 9600 again restores an exact match so the page
    /// counts as clean.
    /// </summary>
    bool IsDirty => JsonSerializer.Serialize(form) != snapshot;

    void RefreshPorts()
    {
        // Static call on ScaleService that only lists port names and does not open a port. The
        // Refresh chip calls this again, and form is left untouched.
        ports = ScaleService.PortNames();
    }

    /// <summary>
    /// Passes SC from the unsaved form, so the read uses whatever port, baud, parity and mode chips
    /// are selected now. Settings can therefore be tested before Save.
    /// </summary>
    async Task ReadWeightAsync()
    {
        // Both fields are set before the await. Blazor renders at that first await, so the button
        // shows "Reading…" and the old result is cleared while the scale answers.
        reading = true;
        lastReading = null;
        lastReading = await Scale.ReadAsync(SC);
        reading = false;
    }

    /// <summary>
    /// Runs for each code the scanner service raises. InvokeAsync moves the work onto the
    /// component's dispatcher before any field changes or renders.
    /// </summary>
    void OnScanned(string code)
    {
        InvokeAsync(async () =>
        {
            lastScan = code;
            lastScanAt = DateTime.Now;
            scanFlash = true;
            // First render shows the new code with the flash class on.
            StateHasChanged();

            // After 600 ms the flash is cleared. A second scan 400 ms after the first gets only
            // about 200 ms of flash, because the first delay ends and clears the shared flag.
            await Task.Delay(600);
            scanFlash = false;
            StateHasChanged();
        });
    }

    /// <summary>
    /// Opens the drawer once as a test, using the pin now selected on the page.
    /// </summary>
    async Task TestDrawerAsync()
    {
        // The permission check comes first. When EnsureAsync returns false the method returns
        // before any drawer state changes, so the previous result stays on screen.
        if (!await Auth.EnsureAsync(Permission.OpenCashDrawer, "Open the cash drawer"))
        {
            return;
        }

        drawerBusy = true;
        // The pin comes from form and not from saved settings, so Pin 5 can be tried straight
        // after tapping its chip. A null result means the signal was sent.
        var error = await Printer.OpenDrawerAsync(null, DR.Pin);
        drawerBusy = false;
        drawerOk = error == null;
        // On success the message names the pin used. For example, with Pin 5 selected it reads
        // "Signal sent on Pin 5 ✓ …".
        drawerResult = error ?? Lang.T("Signal sent on Pin {0} ✓ — did the drawer open? If not, try the other pin.", DR.Pin);
    }

    /// <summary>
    /// Discards every edit by fetching the settings from Pos again and resetting snapshot. It ends
    /// any mode or theme preview so the screen matches the reloaded values.
    /// </summary>
    void Undo()
    {
        Load();
        Display.EndPreview();
        statusText = Lang.T("Changes undone");
        statusKind = "";
    }

    async Task SaveAsync()
    {
        // Save is blocked when the scale is on but has no port, because a read would have no port
        // to open. Switching the scale off lets the save go through with an empty port.
        if (SC.Enabled && string.IsNullOrEmpty(SC.PortName))
        {
            statusText = Lang.T("Choose the scale port, or switch the scale off.");
            statusKind = "error";
            return;
        }

        saving = true;
        // Returns an error string, or null when the settings were stored. On an error, form and
        // snapshot are left alone, so the edits remain and the page stays dirty.
        var error = await Pos.SaveAsync(form);
        saving = false;

        if (error != null)
        {
            statusText = error;
            statusKind = "error";
            return;
        }

        // Reloading after a successful save resets snapshot to the stored state, so IsDirty turns
        // false and Undo is disabled again.
        Load();
        // The saved mode and theme take over from the preview.
        Display.EndPreview();
        // The time is formatted with the format from Dates.F and the invariant culture, so the
        // digits do not depend on the PC's regional settings.
        statusText = Lang.T("Saved ✓ {0}", DateTime.Now.ToString(Dates.F(), CultureInfo.InvariantCulture));
        statusKind = "ok";
    }

    /// <summary>
    /// Each element gets a fixed sequence number so Blazor's diff can match frames between renders.
    /// Loops reuse the same numbers for every item and are matched by position, since no keys are
    /// set. Changing a number, or conditional branches that share numbers, changes how the page is
    /// diffed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "storebranch-screen");

        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "storebranch-header");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "storebranch-header-left");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "h1"); builder.AddContent(8, Lang.T("Devices")); builder.CloseElement();
        builder.AddMarkupContent(9, "\n                ");
        builder.OpenElement(10, "p"); builder.AddContent(11, Lang.T("Weighing scale, barcode scanner and cash drawer.")); builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n        ");
        builder.OpenElement(13, "div");
        // statusKind is appended to the class, for example "storebranch-status error" after a
        // failed save.
        builder.AddAttribute(14, "class", "storebranch-status " + statusKind);
        builder.AddMarkupContent(15, "<span class=\"storebranch-status-dot\"></span>\n            ");
        builder.OpenElement(16, "div");
        // The title is re-derived from IsDirty on every render, so it flips back to
        // "Configuration" as soon as an edit is reversed.
        builder.OpenElement(17, "strong"); builder.AddContent(18, IsDirty ? Lang.T("Unsaved changes") : Lang.T("Configuration")); builder.CloseElement();
        builder.AddMarkupContent(19, "\n                ");
        builder.OpenElement(20, "small"); builder.AddContent(21, statusText); builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(22, "\n\n    ");
        builder.OpenElement(23, "main");
        builder.AddAttribute(24, "class", "storebranch-layout");

        builder.OpenElement(25, "section");
        builder.AddAttribute(26, "class", "storebranch-panel rp-panel");
        // The left panel's entire content is passed as the ChildContent fragment of TouchScroller.
        // The lambda reads the same fields as the rest of the page.
        builder.OpenComponent<TouchScroller>(27);
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(29, "div");
            b.AddAttribute(30, "class", "storebranch-panel-title");
            b.AddMarkupContent(31, "<span class=\"storebranch-panel-icon\">⚖\uFE0F</span>\n                    ");
            b.OpenElement(32, "div");
            b.OpenElement(33, "h2"); b.AddContent(34, Lang.T("Weighing Scale")); b.CloseElement();
            b.AddMarkupContent(35, "\n                        ");
            b.OpenElement(36, "p"); b.AddContent(37, Lang.T("For per-KG laundry. Tap \"Read Scale\" on New Drop Order.")); b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(38, "\n\n                ");
            // Toggle returns a RenderFragment. AddContent places it in its own region, so the
            // 500-range numbers inside Toggle do not clash with the numbers here.
            b.AddContent(39, Toggle(SC.Enabled, v => SC.Enabled = v, "Use a weighing scale", "Switch on if your scale is connected to this PC by cable (USB or RS-232)."));

            // Turning the scale off only hides these controls. Port, baud and the other scale
            // values stay in form and are saved as they are.
            if (SC.Enabled)
            {
                b.OpenElement(40, "label");
                b.AddAttribute(41, "class", "set-label");
                b.AddContent(42, Lang.T("Scale port"));
                b.CloseElement();
                b.AddMarkupContent(43, "\n                    ");
                b.OpenElement(44, "div");
                b.AddAttribute(45, "class", "set-chips");
                // Each iteration has its own port variable, so every chip's click lambda sets the
                // port it was built for.
                foreach (var port in ports)
                {
                    b.OpenElement(46, "button");
                    b.AddAttribute(47, "type", "button");
                    b.AddAttribute(48, "class", SC.PortName == port ? "set-chip on" : "set-chip");
                    b.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SC.PortName = port; }));
                    b.AddContent(50, port);
                    b.CloseElement();
                }
                b.OpenElement(51, "button");
                b.AddAttribute(52, "type", "button");
                b.AddAttribute(53, "class", "set-chip");
                // Rebuilds the port list only. A selected port that has disappeared keeps its
                // value, and the warning below reports it.
                b.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshPorts));
                b.AddMarkupContent(55, "↻ ");
                b.AddContent(56, Lang.T("Refresh"));
                b.CloseElement();
                b.CloseElement();

                // The two hints exclude each other. With no ports at all only the empty-list hint
                // shows. With ports present, a saved port that is not in the list, such as a saved
                // port absent from a list of two others, produces the "not connected now" warning.
                if (ports.Count == 0)
                {
                    b.OpenElement(57, "div");
                    b.AddAttribute(58, "class", "rp-empty");
                    b.AddContent(59, Lang.T("No COM ports found. Plug in the scale cable, install its USB driver, then tap Refresh."));
                    b.CloseElement();
                }
                else if (!string.IsNullOrEmpty(SC.PortName) && !ports.Contains(SC.PortName))
                {
                    b.OpenElement(60, "div");
                    b.AddAttribute(61, "class", "rp-empty error");
                    b.AddContent(62, Lang.T("{0} is not connected now. Choose another port.", SC.PortName));
                    b.CloseElement();
                }

                b.OpenElement(63, "small");
                b.AddAttribute(64, "class", "set-help");
                b.AddContent(65, Lang.T("Not sure which? Unplug the scale, tap Refresh, plug it back, tap Refresh — the new one is your scale."));
                b.CloseElement();

                b.OpenElement(66, "div");
                b.AddAttribute(67, "class", "dv-test");
                b.OpenElement(68, "button");
                b.AddAttribute(69, "type", "button");
                b.AddAttribute(70, "class", "rp-primary");
                // Reading needs a chosen port and no read already running.
                b.AddAttribute(71, "disabled", reading || string.IsNullOrEmpty(SC.PortName));
                b.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReadWeightAsync));
                b.AddContent(73, reading ? Lang.T("Reading…") : Lang.T("⚖ Read Weight"));
                b.CloseElement();
                b.AddMarkupContent(74, "\n                        ");
                b.OpenElement(75, "div");
                // The "bad" class is added only for a finished read that failed. A null reading
                // keeps the neutral style.
                b.AddAttribute(76, "class", "dv-test-result " + (lastReading != null && !lastReading.Ok ? "bad" : ""));
                if (lastReading == null)
                {
                    b.OpenElement(77, "span");
                    b.AddContent(78, Lang.T("Put something on the scale and tap Read Weight."));
                    b.CloseElement();
                }
                else if (lastReading.Ok)
                {
                    b.OpenElement(79, "strong");
                    // "0.0#" always shows one decimal and at most two, so 2 prints as "2.0", 2.5
                    // as "2.5" and 2.25 as "2.25".
                    b.AddContent(80, lastReading.Kg.ToString("0.0#"));
                    b.AddContent(81, " kg");
                    b.CloseElement();
                    b.AddMarkupContent(82, "\n                                ");
                    b.OpenElement(83, "span");
                    b.AddContent(84, lastReading.Message);
                    b.CloseElement();
                }
                else
                {
                    b.OpenElement(85, "span");
                    b.AddMarkupContent(86, "⚠ ");
                    b.AddContent(87, lastReading.Message);
                    b.CloseElement();
                }
                // The raw text the scale sent is shown whenever present, after both good and
                // failed reads, so a wrong parse can be compared with the input.
                if (lastReading != null && !string.IsNullOrEmpty(lastReading.Raw))
                {
                    b.OpenElement(88, "code");
                    b.AddContent(89, Lang.T("Scale sent:"));
                    b.AddContent(90, " ");
                    b.AddContent(91, lastReading.Raw);
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(92, "div");
                b.AddAttribute(93, "class", "set-chips");
                b.OpenElement(94, "button");
                b.AddAttribute(95, "type", "button");
                b.AddAttribute(96, "class", scaleMore ? "set-chip on" : "set-chip");
                // Flips the view-only flag. The advanced chips below render only while it is on.
                b.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { scaleMore = !scaleMore; }));
                b.AddMarkupContent(98, "⚙ ");
                b.AddContent(99, scaleMore ? Lang.T("Hide scale settings") : Lang.T("More scale settings"));
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(100, "\n                    ");
                b.OpenElement(101, "small");
                b.AddAttribute(102, "class", "set-help");
                b.AddContent(103, Lang.T("Speed, rounding and cable settings — only needed when the weight reads wrong."));
                b.CloseElement();

                if (scaleMore)
                {
                    b.OpenElement(104, "label");
                    b.AddAttribute(105, "class", "set-label");
                    b.AddContent(106, Lang.T("Speed (baud)"));
                    b.AddContent(107, " ");
                    b.OpenElement(108, "small");
                    b.AddMarkupContent(109, "— ");
                    b.AddContent(110, Lang.T("must match the scale's setting, usually 9600"));
                    b.CloseElement();
                    b.CloseElement();
                    b.AddMarkupContent(111, "\n                    ");
                    b.OpenElement(112, "div");
                    b.AddAttribute(113, "class", "set-chips");
                    foreach (var baud in Bauds)
                    {
                        b.OpenElement(114, "button");
                        b.AddAttribute(115, "type", "button");
                        // Each baud chip captures its own value from the loop, and tapping it
                        // changes only form.
                        b.AddAttribute(116, "class", SC.BaudRate == baud ? "set-chip on" : "set-chip");
                        b.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SC.BaudRate = baud; }));
                        b.AddContent(118, baud);
                        b.CloseElement();
                    }
                    b.CloseElement();

                    b.OpenElement(119, "label");
                    b.AddAttribute(120, "class", "set-label");
                    b.AddContent(121, Lang.T("How the scale sends the weight"));
                    b.CloseElement();
                    b.AddMarkupContent(122, "\n                    ");
                    b.OpenElement(123, "div");
                    b.AddAttribute(124, "class", "set-chips");
                    b.OpenElement(125, "button");
                    b.AddAttribute(126, "type", "button");
                    // The two mode chips are mutually exclusive because both compare and write the
                    // same SC.Mode field.
                    b.AddAttribute(127, "class", SC.Mode == ScaleMode.Continuous ? "set-chip on" : "set-chip");
                    b.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SC.Mode = ScaleMode.Continuous; }));
                    b.AddContent(129, Lang.T("All the time"));
                    b.CloseElement();
                    b.AddMarkupContent(130, "\n                        ");
                    b.OpenElement(131, "button");
                    b.AddAttribute(132, "type", "button");
                    b.AddAttribute(133, "class", SC.Mode == ScaleMode.AskForWeight ? "set-chip on" : "set-chip");
                    b.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SC.Mode = ScaleMode.AskForWeight; }));
                    b.AddContent(135, Lang.T("Only when asked"));
                    b.CloseElement();
                    b.CloseElement();

                    // An ask command only matters when the scale answers on request, so its chips
                    // appear only in that mode. The stored command is kept when the mode switches
                    // back.
                    if (SC.Mode == ScaleMode.AskForWeight)
                    {
                        b.OpenElement(136, "label");
                        b.AddAttribute(137, "class", "set-label");
                        b.AddContent(138, Lang.T("Ask command"));
                        b.AddContent(139, " ");
                        b.OpenElement(140, "small");
                        b.AddMarkupContent(141, "— ");
                        b.AddContent(142, Lang.T("from the scale manual"));
                        b.CloseElement();
                        b.CloseElement();
                        b.AddMarkupContent(143, "\n                        ");
                        b.OpenElement(144, "div");
                        b.AddAttribute(145, "class", "set-chips");
                        foreach (var command in Commands)
                        {
                            b.OpenElement(146, "button");
                            b.AddAttribute(147, "type", "button");
                            b.AddAttribute(148, "class", SC.AskCommand == command ? "set-chip on" : "set-chip");
                            b.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SC.AskCommand = command; }));
                            b.AddContent(150, command);
                            b.CloseElement();
                        }
                        b.CloseElement();
                    }

                    b.OpenElement(151, "label");
                    b.AddAttribute(152, "class", "set-label");
                    b.AddContent(153, Lang.T("Round the weight"));
                    b.CloseElement();
                    b.AddMarkupContent(154, "\n                    ");
                    b.OpenElement(155, "div");
                    b.AddAttribute(156, "class", "set-chips");
                    foreach (var step in RoundSteps)
                    {
                        b.OpenElement(157, "button");
                        b.AddAttribute(158, "type", "button");
                        // The step value is also the chip text, formatted with one decimal, for
                        // example 0.5 is shown as "0.5 kg".
                        b.AddAttribute(159, "class", SC.RoundTo == step ? "set-chip on" : "set-chip");
                        b.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SC.RoundTo = step; }));
                        b.AddContent(161, step.ToString("0.0"));
                        b.AddContent(162, " kg");
                        b.CloseElement();
                    }
                    b.CloseElement();
                    // The rounding direction is a separate flag from the step. With a 0.1 step,
                    // 2.31 becomes 2.4 when rounding up and 2.3 when rounding to nearest, as the
                    // help text states.
                    b.AddContent(163, Toggle(SC.RoundUp, v => SC.RoundUp = v, "Always round UP", "e.g. 2.31 kg becomes 2.4 kg. Off = nearest (2.31 → 2.3)."));

                    b.OpenElement(164, "div");
                    b.AddAttribute(165, "class", "storebranch-panel-title rp-subtitle");
                    b.AddMarkupContent(166, "<span class=\"storebranch-panel-icon\">🔧</span>\n                        ");
                    b.OpenElement(167, "div");
                    b.OpenElement(168, "h2"); b.AddContent(169, Lang.T("Advanced")); b.CloseElement();
                    b.AddMarkupContent(170, "\n                            ");
                    b.OpenElement(171, "p"); b.AddContent(172, Lang.T("Only change if Read Weight shows a wrong number.")); b.CloseElement();
                    b.CloseElement();
                    b.CloseElement();

                    b.OpenElement(173, "label");
                    b.AddAttribute(174, "class", "set-label");
                    b.AddContent(175, Lang.T("Data bits / Parity / Stop bits"));
                    b.CloseElement();
                    b.AddMarkupContent(176, "\n                    ");
                    b.OpenElement(177, "div");
                    b.AddAttribute(178, "class", "set-chips");
                    b.OpenElement(179, "button");
                    b.AddAttribute(180, "type", "button");
                    // Data bits, parity and stop bits share one chip row. Each group still writes
                    // its own field, so one chip from each group can be lit at once.
                    b.AddAttribute(181, "class", SC.DataBits == 8 ? "set-chip on" : "set-chip");
                    b.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SC.DataBits = 8; }));
                    b.AddContent(183, Lang.T("8 bits"));
                    b.CloseElement();
                    b.AddMarkupContent(184, "\n                        ");
                    b.OpenElement(185, "button");
                    b.AddAttribute(186, "type", "button");
                    b.AddAttribute(187, "class", SC.DataBits == 7 ? "set-chip on" : "set-chip");
                    b.AddAttribute(188, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SC.DataBits = 7; }));
                    b.AddContent(189, Lang.T("7 bits"));
                    b.CloseElement();
                    foreach (var parity in Parities)
                    {
                        b.OpenElement(190, "button");
                        b.AddAttribute(191, "type", "button");
                        // The stored parity is the untranslated list entry such as "Even". Only
                        // the label goes through Lang.T.
                        b.AddAttribute(192, "class", SC.Parity == parity ? "set-chip on" : "set-chip");
                        b.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SC.Parity = parity; }));
                        b.AddContent(194, Lang.T("Parity"));
                        b.AddContent(195, " ");
                        b.AddContent(196, Lang.T(parity));
                        b.CloseElement();
                    }
                    b.OpenElement(197, "button");
                    b.AddAttribute(198, "type", "button");
                    b.AddAttribute(199, "class", SC.StopBits == 1 ? "set-chip on" : "set-chip");
                    b.AddAttribute(200, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SC.StopBits = 1; }));
                    b.AddContent(201, Lang.T("1 stop"));
                    b.CloseElement();
                    b.AddMarkupContent(202, "\n                        ");
                    b.OpenElement(203, "button");
                    b.AddAttribute(204, "type", "button");
                    b.AddAttribute(205, "class", SC.StopBits == 2 ? "set-chip on" : "set-chip");
                    b.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SC.StopBits = 2; }));
                    b.AddContent(207, Lang.T("2 stop"));
                    b.CloseElement();
                    b.CloseElement();

                    b.OpenElement(208, "label");
                    b.AddAttribute(209, "class", "set-label");
                    b.AddContent(210, Lang.T("If the scale sends no unit, it means"));
                    b.CloseElement();
                    b.AddMarkupContent(211, "\n                    ");
                    b.OpenElement(212, "div");
                    b.AddAttribute(213, "class", "set-chips");
                    b.OpenElement(214, "button");
                    b.AddAttribute(215, "type", "button");
                    // The unit is stored as the plain strings "kg" or "g", and the chips compare
                    // against those exact strings.
                    b.AddAttribute(216, "class", SC.DefaultUnit == "kg" ? "set-chip on" : "set-chip");
                    b.AddAttribute(217, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SC.DefaultUnit = "kg"; }));
                    b.AddContent(218, Lang.T("kg"));
                    b.CloseElement();
                    b.AddMarkupContent(219, "\n                        ");
                    b.OpenElement(220, "button");
                    b.AddAttribute(221, "type", "button");
                    b.AddAttribute(222, "class", SC.DefaultUnit == "g" ? "set-chip on" : "set-chip");
                    b.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SC.DefaultUnit = "g"; }));
                    b.AddContent(224, Lang.T("grams"));
                    b.CloseElement();
                    b.CloseElement();
                    b.AddContent(225, Toggle(SC.ReversedDigits, v => SC.ReversedDigits = v, "Digits come backwards", "Switch on if 2.345 kg shows as 543.2 (some Chinese scales)."));
                }
            }

            b.OpenElement(226, "div");
            b.AddAttribute(227, "class", "storebranch-panel-title rp-subtitle");
            b.AddMarkupContent(228, "<span class=\"storebranch-panel-icon\">🔍</span>\n                    ");
            b.OpenElement(229, "div");
            b.OpenElement(230, "h2"); b.AddContent(231, Lang.T("Barcode Scanner")); b.CloseElement();
            b.AddMarkupContent(232, "\n                        ");
            b.OpenElement(233, "p"); b.AddContent(234, Lang.T("USB scanner — no driver needed. Scan the barcode on a receipt.")); b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(235, "\n\n                ");
            // Scanner settings below stay visible whether this switch is on or off.
            b.AddContent(236, Toggle(SN.Enabled, v => SN.Enabled = v, "Use a barcode scanner", "Scanned codes go to the search box at the top (and to Collection once Orders are added)."));
            b.AddMarkupContent(237, "\n\n                ");

            b.OpenElement(238, "div");
            // Adds "flash" while scanFlash is true, producing for example "dv-scan flash".
            b.AddAttribute(239, "class", "dv-scan " + (scanFlash ? "flash" : ""));
            b.OpenElement(240, "span");
            b.AddContent(241, Lang.T("Test: scan any barcode now"));
            b.CloseElement();
            b.AddMarkupContent(242, "\n                    ");
            b.OpenElement(243, "strong");
            b.AddContent(244, string.IsNullOrEmpty(lastScan) ? Lang.T("— waiting —") : lastScan);
            b.CloseElement();
            // Pattern matching skips the timestamp until the first scan has been recorded.
            if (lastScanAt is DateTime scannedAt)
            {
                b.OpenElement(245, "small");
                b.AddContent(246, Lang.T("Read at {0}", scannedAt.ToString(Dates.F(), CultureInfo.InvariantCulture)));
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(247, "\n                ");
            b.OpenElement(248, "small");
            b.AddAttribute(249, "class", "set-help");
            b.AddContent(250, Lang.T("Test uses the saved settings — press Save first if you changed them. Nothing happens? Set the scanner to send \"Enter\" after each code (see its manual), or choose \"Slow\" below."));
            b.CloseElement();
            b.AddMarkupContent(251, "\n\n                ");

            b.OpenElement(252, "label");
            b.AddAttribute(253, "class", "set-label");
            b.AddContent(254, Lang.T("Scanner speed"));
            b.CloseElement();
            b.AddMarkupContent(255, "\n                ");
            b.OpenElement(256, "div");
            b.AddAttribute(257, "class", "set-chips");
            b.OpenElement(258, "button");
            b.AddAttribute(259, "type", "button");
            // The three speed chips set the gap to 30, 50 or 90. A stored gap with any other value
            // highlights none of them.
            b.AddAttribute(260, "class", SN.MaxGapMs == 30 ? "set-chip on" : "set-chip");
            b.AddAttribute(261, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SN.MaxGapMs = 30; }));
            b.AddContent(262, Lang.T("Fast"));
            b.CloseElement();
            b.AddMarkupContent(263, "\n                    ");
            b.OpenElement(264, "button");
            b.AddAttribute(265, "type", "button");
            b.AddAttribute(266, "class", SN.MaxGapMs == 50 ? "set-chip on" : "set-chip");
            b.AddAttribute(267, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SN.MaxGapMs = 50; }));
            b.AddContent(268, Lang.T("Normal"));
            b.CloseElement();
            b.AddMarkupContent(269, "\n                    ");
            b.OpenElement(270, "button");
            b.AddAttribute(271, "type", "button");
            b.AddAttribute(272, "class", SN.MaxGapMs == 90 ? "set-chip on" : "set-chip");
            b.AddAttribute(273, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SN.MaxGapMs = 90; }));
            b.AddContent(274, Lang.T("Slow / Bluetooth"));
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(275, "\n\n                ");

            b.OpenElement(276, "label");
            b.AddAttribute(277, "class", "set-label");
            b.AddContent(278, Lang.T("Shortest code"));
            b.CloseElement();
            b.AddMarkupContent(279, "\n                ");
            b.OpenElement(280, "div");
            b.AddAttribute(281, "class", "set-chips");
            foreach (var length in MinLengths)
            {
                b.OpenElement(282, "button");
                b.AddAttribute(283, "type", "button");
                // Each length chip sets the shortest code from the MinLengths list, shown as for
                // example "6 letters".
                b.AddAttribute(284, "class", SN.MinLength == length ? "set-chip on" : "set-chip");
                b.AddAttribute(285, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SN.MinLength = length; }));
                b.AddContent(286, length);
                b.AddContent(287, " ");
                b.AddContent(288, Lang.T("letters"));
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(289, "\n\n                ");

            b.OpenElement(290, "div");
            b.AddAttribute(291, "class", "storebranch-panel-title rp-subtitle");
            b.AddMarkupContent(292, "<span class=\"storebranch-panel-icon\">💰</span>\n                    ");
            b.OpenElement(293, "div");
            b.OpenElement(294, "h2"); b.AddContent(295, Lang.T("Cash Drawer")); b.CloseElement();
            b.AddMarkupContent(296, "\n                        ");
            b.OpenElement(297, "p"); b.AddContent(298, Lang.T("Opens by itself for cash payments (Receipts & Printing).")); b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(299, "\n\n                ");

            b.OpenElement(300, "label");
            b.AddAttribute(301, "class", "set-label");
            b.AddContent(302, Lang.T("Drawer is connected to"));
            b.CloseElement();
            b.AddMarkupContent(303, "\n                ");
            b.OpenElement(304, "div");
            b.AddAttribute(305, "class", "set-chips");
            b.OpenElement(306, "button");
            b.AddAttribute(307, "type", "button");
            // Only two connections are offered. Choosing "No cash drawer" hides the pin and test
            // controls but keeps the pin in form.
            b.AddAttribute(308, "class", DR.Connection == DrawerConnection.ReceiptPrinter ? "set-chip on" : "set-chip");
            b.AddAttribute(309, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { DR.Connection = DrawerConnection.ReceiptPrinter; }));
            b.AddMarkupContent(310, "🖨\uFE0F ");
            b.AddContent(311, Lang.T("Receipt printer"));
            b.CloseElement();
            b.AddMarkupContent(312, "\n                    ");
            b.OpenElement(313, "button");
            b.AddAttribute(314, "type", "button");
            b.AddAttribute(315, "class", DR.Connection == DrawerConnection.None ? "set-chip on" : "set-chip");
            b.AddAttribute(316, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { DR.Connection = DrawerConnection.None; }));
            b.AddContent(317, Lang.T("No cash drawer"));
            b.CloseElement();
            b.CloseElement();

            if (DR.Connection == DrawerConnection.ReceiptPrinter)
            {
                b.OpenElement(318, "label");
                b.AddAttribute(319, "class", "set-label");
                b.AddContent(320, Lang.T("Drawer pin"));
                b.AddContent(321, " ");
                b.OpenElement(322, "small");
                b.AddMarkupContent(323, "— ");
                b.AddContent(324, Lang.T("if Pin 2 does not open it, try Pin 5"));
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(325, "\n                    ");
                b.OpenElement(326, "div");
                b.AddAttribute(327, "class", "set-chips");
                b.OpenElement(328, "button");
                b.AddAttribute(329, "type", "button");
                // Pins 2 and 5 are the only choices, and the test below always sends on the
                // selected one.
                b.AddAttribute(330, "class", DR.Pin == 2 ? "set-chip on" : "set-chip");
                b.AddAttribute(331, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { DR.Pin = 2; }));
                b.AddContent(332, Lang.T("Pin 2 (most drawers)"));
                b.CloseElement();
                b.AddMarkupContent(333, "\n                        ");
                b.OpenElement(334, "button");
                b.AddAttribute(335, "type", "button");
                b.AddAttribute(336, "class", DR.Pin == 5 ? "set-chip on" : "set-chip");
                b.AddAttribute(337, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { DR.Pin = 5; }));
                b.AddContent(338, Lang.T("Pin 5"));
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(339, "div");
                b.AddAttribute(340, "class", "rp-actions");
                b.OpenElement(341, "button");
                b.AddAttribute(342, "type", "button");
                b.AddAttribute(343, "class", "rp-primary");
                // The test needs a configured receipt printer, as reported by Printer.HasPrinter,
                // and no test already running.
                b.AddAttribute(344, "disabled", drawerBusy || !Printer.HasPrinter);
                b.AddAttribute(345, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestDrawerAsync));
                b.AddMarkupContent(346, "💰 ");
                b.AddContent(347, Lang.T("Test Open Drawer"));
                b.CloseElement();
                b.CloseElement();

                // Without a printer, the setup hint replaces any earlier test result.
                if (!Printer.HasPrinter)
                {
                    b.OpenElement(348, "div");
                    b.AddAttribute(349, "class", "rp-empty");
                    b.AddContent(350, Lang.T("Choose the receipt printer first in Settings → Receipts & Printing."));
                    b.CloseElement();
                }
                else if (!string.IsNullOrEmpty(drawerResult))
                {
                    b.OpenElement(351, "div");
                    b.AddAttribute(352, "class", drawerOk ? "rp-empty" : "rp-empty error");
                    b.AddContent(353, drawerResult);
                    b.CloseElement();
                }
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(354, "\n\n        ");

        builder.OpenElement(355, "section");
        builder.AddAttribute(356, "class", "storebranch-panel rp-panel");
        // The right panel uses the same TouchScroller wrapper, with sequence numbers continuing
        // from the left panel's.
        builder.OpenComponent<TouchScroller>(357);
        builder.AddAttribute(358, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(359, "div");
            b.AddAttribute(360, "class", "storebranch-panel-title");
            b.AddMarkupContent(361, "<span class=\"storebranch-panel-icon\">🖥\uFE0F</span>\n                    ");
            b.OpenElement(362, "div");
            b.OpenElement(363, "h2"); b.AddContent(364, Lang.T("Screen")); b.CloseElement();
            b.AddMarkupContent(365, "\n                        ");
            b.OpenElement(366, "p"); b.AddContent(367, Lang.T("Layout for THIS device (each device has its own).")); b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(368, "\n\n                ");

            b.OpenElement(369, "div");
            b.AddAttribute(370, "class", "sys-now");
            b.AddContent(371, Lang.T("Now showing:"));
            b.AddContent(372, " ");
            // Describe is read on every render, and OnDisplayChanged re-renders the page when the
            // display changes.
            b.AddContent(373, Display.Describe());
            b.CloseElement();
            b.AddMarkupContent(374, "\n\n                ");

            b.OpenElement(375, "div");
            b.AddAttribute(376, "class", "set-chips");
            foreach (var (mode, label) in Modes)
            {
                b.OpenElement(377, "button");
                b.AddAttribute(378, "type", "button");
                b.AddAttribute(379, "class", SY.DeviceMode == mode ? "set-chip on" : "set-chip");
                // Each chip captures its own mode from the tuple deconstruction and previews it
                // through ChooseMode.
                b.AddAttribute(380, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseMode(mode)));
                b.AddContent(381, Lang.T(label));
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(382, "\n                ");
            b.OpenElement(383, "small");
            b.AddAttribute(384, "class", "set-help");
            b.AddContent(385, Lang.T("Automatic picks Desktop or Tablet from the screen size. Tap Save to keep your choice."));
            b.CloseElement();
            b.AddMarkupContent(386, "\n\n                ");

            b.OpenElement(387, "label");
            b.AddAttribute(388, "class", "set-label");
            b.AddContent(389, Lang.T("Colours"));
            b.CloseElement();
            b.AddMarkupContent(390, "\n                ");
            b.OpenElement(391, "div");
            b.AddAttribute(392, "class", "set-chips");
            b.OpenElement(393, "button");
            b.AddAttribute(394, "type", "button");
            b.AddAttribute(395, "class", SY.ScreenTheme == ScreenTheme.Light ? "set-chip on" : "set-chip");
            // Theme chips both go through ChooseTheme, so the colours change on screen before
            // Save.
            b.AddAttribute(396, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseTheme(ScreenTheme.Light)));
            b.AddMarkupContent(397, "☀\uFE0F ");
            b.AddContent(398, Lang.T("Light"));
            b.CloseElement();
            b.AddMarkupContent(399, "\n                    ");
            b.OpenElement(400, "button");
            b.AddAttribute(401, "type", "button");
            b.AddAttribute(402, "class", SY.ScreenTheme == ScreenTheme.Dark ? "set-chip on" : "set-chip");
            b.AddAttribute(403, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseTheme(ScreenTheme.Dark)));
            b.AddMarkupContent(404, "🌙 ");
            b.AddContent(405, Lang.T("Dark"));
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(406, "\n                ");
            b.OpenElement(407, "small");
            b.AddAttribute(408, "class", "set-help");
            b.AddContent(409, Lang.T("Light is easier to read on a touch screen in a bright shop; Dark suits a dim shop at night. Tap Save to keep your choice."));
            b.CloseElement();

            // The size trial buttons exist only when the display service reports it can resize.
            if (Display.CanTrySizes)
            {
                b.OpenElement(410, "label");
                b.AddAttribute(411, "class", "set-label");
                b.AddContent(412, Lang.T("See how it looks"));
                b.AddContent(413, " ");
                b.OpenElement(414, "small");
                b.AddMarkupContent(415, "— ");
                b.AddContent(416, Lang.T("on this PC, not saved"));
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(417, "\n                    ");
                b.OpenElement(418, "div");
                b.AddAttribute(419, "class", "set-chips");
                b.OpenElement(420, "button");
                b.AddAttribute(421, "type", "button");
                b.AddAttribute(422, "class", "set-chip");
                // TrySize is called directly without touching form, so these trials never mark the
                // page dirty and are not saved.
                b.AddAttribute(423, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Display.TrySize(null, null)));
                b.AddMarkupContent(424, "🖥 ");
                b.AddContent(425, Lang.T("Full screen"));
                b.CloseElement();
                b.AddMarkupContent(426, "\n                        ");
                b.OpenElement(427, "button");
                b.AddAttribute(428, "type", "button");
                b.AddAttribute(429, "class", "set-chip");
                b.AddAttribute(430, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Display.TrySize(1280, 800)));
                b.AddMarkupContent(431, "📱 ");
                b.AddContent(432, Lang.T("Tablet size 1280×800"));
                b.CloseElement();
                b.CloseElement();
            }

            b.OpenElement(433, "label");
            b.AddAttribute(434, "class", "set-label");
            b.AddMarkupContent(435, "⌨ ");
            b.AddContent(436, Lang.T("On-screen keyboard"));
            b.CloseElement();
            b.AddMarkupContent(437, "\n                ");
            b.OpenElement(438, "div");
            b.AddAttribute(439, "class", "set-chips");
            b.OpenElement(440, "button");
            b.AddAttribute(441, "type", "button");
            // Two flags encode three choices: Touch only is (on, not for mouse), Always is (on,
            // for mouse) and Off is (off, not for mouse). Each button sets both flags so the pair
            // stays in one of these states.
            b.AddAttribute(442, "class", SY.OnScreenKeyboard && !SY.OnScreenKeyboardForMouse ? "set-chip on" : "set-chip");
            b.AddAttribute(443, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                SY.OnScreenKeyboard = true;
                SY.OnScreenKeyboardForMouse = false;
            }));
            b.AddMarkupContent(444, "👆 ");
            b.AddContent(445, Lang.T("Touch only"));
            b.CloseElement();
            b.AddMarkupContent(446, "\n                    ");
            b.OpenElement(447, "button");
            b.AddAttribute(448, "type", "button");
            b.AddAttribute(449, "class", SY.OnScreenKeyboard && SY.OnScreenKeyboardForMouse ? "set-chip on" : "set-chip");
            b.AddAttribute(450, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                SY.OnScreenKeyboard = true;
                SY.OnScreenKeyboardForMouse = true;
            }));
            b.AddMarkupContent(451, "🖱 ");
            b.AddContent(452, Lang.T("Always"));
            b.CloseElement();
            b.AddMarkupContent(453, "\n                    ");
            b.OpenElement(454, "button");
            b.AddAttribute(455, "type", "button");
            // Off is lit whenever the keyboard flag is false. A loaded pair of (off, for mouse)
            // therefore still shows Off, and pressing it clears the second flag.
            b.AddAttribute(456, "class", !SY.OnScreenKeyboard ? "set-chip on" : "set-chip");
            b.AddAttribute(457, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                SY.OnScreenKeyboard = false;
                SY.OnScreenKeyboardForMouse = false;
            }));
            b.AddMarkupContent(458, "⛔ ");
            b.AddContent(459, Lang.T("Off"));
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(460, "\n                ");
            b.OpenElement(461, "small");
            b.AddAttribute(462, "class", "set-help");
            b.AddContent(463, Lang.T("Touch only: opens when a finger taps a typing box. Choose Always if it doesn't open on this touch screen (some screens act like a mouse), or when testing with a mouse. Off: this PC has a real keyboard. Tap Save to keep your choice."));
            b.CloseElement();
            b.AddMarkupContent(464, "\n\n                ");

            b.OpenElement(465, "div");
            b.AddAttribute(466, "class", "storebranch-panel-title rp-subtitle");
            b.AddMarkupContent(467, "<span class=\"storebranch-panel-icon\">🧩</span>\n                    ");
            b.OpenElement(468, "div");
            b.OpenElement(469, "h2"); b.AddContent(470, Lang.T("Coming Later")); b.CloseElement();
            b.AddMarkupContent(471, "\n                        ");
            b.OpenElement(472, "p"); b.AddContent(473, Lang.T("Garment tag / label printer and customer-facing screen.")); b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(474, "\n\n    ");

        builder.OpenElement(475, "div");
        builder.AddAttribute(476, "class", "storebranch-save-bar");
        builder.OpenElement(477, "div");
        builder.OpenElement(478, "strong"); builder.AddContent(479, Lang.T("Devices")); builder.CloseElement();
        builder.AddMarkupContent(480, "\n            ");
        builder.OpenElement(481, "small"); builder.AddContent(482, Lang.T("Saved on this PC — each branch PC has its own devices.")); builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(483, "\n        ");
        builder.OpenElement(484, "div");
        builder.AddAttribute(485, "class", "storebranch-save-actions");
        builder.OpenElement(486, "button");
        builder.AddAttribute(487, "type", "button");
        builder.AddAttribute(488, "class", "storebranch-undo-button");
        // Undo is enabled only when there are edits and no save is running.
        builder.AddAttribute(489, "disabled", !IsDirty || saving);
        builder.AddAttribute(490, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Undo));
        builder.AddMarkupContent(491, "↺ ");
        builder.AddContent(492, Lang.T("Undo"));
        builder.CloseElement();
        builder.AddMarkupContent(493, "\n            ");
        builder.OpenElement(494, "button");
        builder.AddAttribute(495, "type", "button");
        builder.AddAttribute(496, "class", "storebranch-save-button");
        // Save stays enabled on a clean page. Pressing it then saves unchanged settings and
        // refreshes the timestamp.
        builder.AddAttribute(497, "disabled", saving);
        builder.AddAttribute(498, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddContent(499, saving ? Lang.T("Saving…") : Lang.T("✓ Save Devices"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>A labelled on/off switch for the settings cards.</summary>
    RenderFragment Toggle(bool value, Action<bool> set, string title, string help)
    {
        // Captures value and set at render time. The click calls set with the opposite of the
        // rendered value, and the re-render after the click builds a new fragment with the new
        // value.
        return b =>
        {
            b.OpenElement(500, "button");
            b.AddAttribute(501, "type", "button");
            // The "enabled" class is what lights the switch. The title and help strings are
            // translated at render, so callers pass untranslated text.
            b.AddAttribute(502, "class", "storebranch-toggle " + (value ? "enabled" : ""));
            b.AddAttribute(503, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => set(!value)));
            b.AddMarkupContent(504, "<span class=\"storebranch-toggle-switch\"><span></span></span>\n            ");
            b.OpenElement(505, "div");
            b.OpenElement(506, "strong"); b.AddContent(507, Lang.T(title)); b.CloseElement();
            b.AddMarkupContent(508, "\n                ");
            b.OpenElement(509, "small"); b.AddContent(510, Lang.T(help)); b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        };
    }

    /// <summary>
    /// Unsubscribes both handlers so the services no longer call into this page after it closes.
    /// </summary>
    public void Dispose()
    {
        Scanner.Scanned -= OnScanned;
        Display.Changed -= OnDisplayChanged;
        // Ending the preview here means leaving the page without saving restores the stored mode
        // and theme.
        Display.EndPreview();
    }
}
