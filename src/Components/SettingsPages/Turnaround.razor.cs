/*
 * A Blazor settings screen edits a working copy of the shop's turnaround settings: normal ready
 * days and time, the late-drop cut-off, Express upcharge and ready date, Express-exempt
 * categories, closed weekdays and holidays. On start it clones the current settings from
 * PosSettingsService and keeps a JSON snapshot of that clone. Each render re-serializes the form
 * and compares it with the snapshot to show "Unsaved changes" and to enable Undo. Every edit
 * changes only the clone. Save passes the clone to the service and, on success, reloads a fresh
 * clone and snapshot; Undo just reloads. The ready-date previews come from
 * TurnaroundRules.DefaultDue run against the unsaved form.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.SettingsPages;

[Route("/settings/turnaround")]
public class Turnaround : ComponentBase
{
    /// <summary>
    /// Working copy that every control binds to. Load replaces it wholesale, so nothing should hold
    /// a reference to an older instance across Load calls.
    /// </summary>
    private PosSettings form = new();
    /// <summary>
    /// JSON of the form as it stood at the last Load. It is the baseline that IsDirty compares
    /// against.
    /// </summary>
    private string snapshot = "";
    private string statusText = "";
    /// <summary>
    /// CSS modifier appended to the status box class. It is "" (neutral), "ok" after a save, or
    /// "error".
    /// </summary>
    private string statusKind = "";
    /// <summary>
    /// Nullable because the date input can be cleared. AddHoliday refuses to add while this is
    /// null.
    /// </summary>
    private DateTime? newHolidayDate = DateTime.Today;
    private string newHolidayName = "";
    /// <summary>
    /// True while SaveAsync awaits the service. The render uses it to disable both Undo and Save
    /// and to change the Save label.
    /// </summary>
    private bool saving;

    /// <summary>
    /// Display order for the closed-day buttons. It starts on Monday, whereas the DayOfWeek enum
    /// itself starts on Sunday.
    /// </summary>
    private static readonly DayOfWeek[] Week =
    [
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
        DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday,
    ];

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private CatalogueService Catalogue { get; set; } = default!;
    [Inject] private PosSettingsService Pos { get; set; } = default!;

    /// <summary>
    /// The status line prefers the service's load error, shown in error style. With no error it
    /// tells whether settings came from a file or are unsaved defaults.
    /// </summary>
    protected override void OnInitialized()
    {
        Load();
        statusText = Pos.LoadError ?? (Pos.FileExists ? Lang.T("Loaded from this PC") : Lang.T("Defaults — press Save to keep"));
        statusKind = Pos.LoadError == null ? "" : "error";
    }

    /// <summary>
    /// The clone must happen before the snapshot, because Snapshot serializes whatever form
    /// currently holds.
    /// </summary>
    private void Load()
    {
        form = Pos.CloneCurrent();
        snapshot = Snapshot();
    }

    /// <summary>
    /// Serializes the whole form with default System.Text.Json options, so a change to any
    /// serialized property counts as an edit.
    /// </summary>
    private string Snapshot() =>
        System.Text.Json.JsonSerializer.Serialize(form);

    /// <summary>
    /// Recomputed on every access rather than tracked by flags. If a value is set back to what it
    /// was, the form counts as clean again. Each render serializes the form once for each IsDirty
    /// read.
    /// </summary>
    private bool IsDirty => Snapshot() != snapshot;

    /// <summary>
    /// Decimal view of the whole-day count, because Stepper works in decimal. The setter's int cast
    /// truncates, so 2.9 would be stored as 2.
    /// </summary>
    private decimal ReadyDays
    {
        get => form.Turnaround.ReadyDays;
        set => form.Turnaround.ReadyDays = (int)value;
    }

    /// <summary>
    /// Same decimal adapter for the Express day count, with the same truncation on write.
    /// </summary>
    private decimal ExpressDays
    {
        get => form.Express.ReadyDays;
        set => form.Express.ReadyDays = (int)value;
    }

    /// <summary>
    /// Builds the chip list. Catalogue categories come first, in SortOrder. Any excluded names the
    /// catalogue no longer has are added next, so they can still be switched off. "Type In" is
    /// added last if absent. All checks ignore case. Example: catalogue [Shirts, Suits] with
    /// excluded [suits, Curtains] gives [Shirts, Suits, Curtains, Type In].
    /// </summary>
    private List<string> CategoryNames
    {
        get
        {
            var names = Catalogue.Current.Categories.OrderBy(c => c.SortOrder).Select(c => c.Name).ToList();
            foreach (var excluded in form.Express.ExcludedCategories)
                if (!names.Contains(excluded, StringComparer.OrdinalIgnoreCase))
                    names.Add(excluded);
            if (!names.Contains("Type In", StringComparer.OrdinalIgnoreCase))
                names.Add("Type In");
            return names;
        }
    }

    /// <summary>
    /// Due date for an order dropped at this moment, worked out from the unsaved form, so the
    /// preview follows edits before they are saved. The express flag selects the Express rules. The
    /// format comes from Dates.F and is rendered with the invariant culture.
    /// </summary>
    private string Preview(bool express) =>
        TurnaroundRules.DefaultDue(form, DateTime.Now, express).ToString(Dates.F("dddd, dd MMM yyyy • hh:mm tt"),
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Matches ignoring case and removes the stored entry (match), not the argument. A chip
    /// labelled "Suits" therefore still clears a stored "suits".
    /// </summary>
    private void ToggleExcluded(string category)
    {
        var list = form.Express.ExcludedCategories;
        var match = list.FirstOrDefault(x => string.Equals(x, category, StringComparison.OrdinalIgnoreCase));
        if (match == null) list.Add(category); else list.Remove(match);
    }

    /// <summary>
    /// Remove returns true when the day was closed, so one call reopens it. Otherwise the day is
    /// being closed.
    /// </summary>
    private void ToggleWeekday(DayOfWeek day)
    {
        var set = form.Turnaround.ClosedWeekdays;
        if (!set.Remove(day))
        {
            // With six days already closed, closing a seventh would leave no open day. Example:
            // Mon–Sat closed and Sunday clicked shows the error and leaves the set unchanged.
            if (set.Count >= 6)
            {
                ShowError(Lang.T("The shop must be open at least one day a week."));
                return;
            }
            set.Add(day);
        }
    }

    /// <summary>
    /// Stores only the calendar date, with a trimmed name (null counts as empty). The date picker
    /// keeps its value after an add and only the name box is cleared.
    /// </summary>
    private void AddHoliday()
    {
        if (newHolidayDate is not DateTime date) { ShowError(Lang.T("Choose a date first.")); return; }
        var list = form.Turnaround.Holidays;
        // At most one holiday per calendar date. Adding on a date that is already listed replaces
        // the old entry, which in effect renames it.
        var existing = list.FirstOrDefault(h => h.Date.Date == date.Date);
        if (existing != null) list.Remove(existing);
        list.Add(new Holiday { Date = date.Date, Name = (newHolidayName ?? "").Trim() });
        newHolidayName = "";
        statusText = Lang.T("Holiday added — press Save"); statusKind = "";
    }

    /// <summary>
    /// Strictly earlier than today, so a holiday dated today is kept.
    /// </summary>
    private void RemovePastHolidays() => form.Turnaround.Holidays.RemoveAll(h => h.Date.Date < DateTime.Today);

    /// <summary>
    /// Throws away all edits by re-cloning the service's current settings and re-taking the
    /// snapshot.
    /// </summary>
    private void Undo()
    {
        Load();
        statusText = Lang.T("Changes undone");
        statusKind = "";
    }

    /// <summary>
    /// saving is set before the await so that the render during the await shows "Saving…" with both
    /// buttons disabled.
    /// </summary>
    private async Task SaveAsync()
    {
        saving = true;
        // The service returns an error message, or null on success.
        var error = await Pos.SaveAsync(form);
        saving = false;
        // On failure the edited form is left as it was, so the user can retry without losing
        // changes.
        if (error != null) { ShowError(error); return; }
        // Re-cloning after a successful save makes the new snapshot match what the service now
        // holds, so IsDirty becomes false.
        Load();
        statusText = Lang.T("Saved ✓ {0}", DateTime.Now.ToString(Dates.F(""), System.Globalization.CultureInfo.InvariantCulture));
        statusKind = "ok";
    }

    /// <summary>
    /// Sets the message and the error style together, so no caller can set one without the other.
    /// </summary>
    private void ShowError(string message) => (statusText, statusKind) = (message, "error");

    /// <summary>
    /// The render tree is built by hand. Each sequence number is a fixed literal tied to its place
    /// in the source, and the renderer's diffing relies on that. Numbers must stay unique and must
    /// not be computed. Inside the loops the same numbers repeat on every iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "storebranch-screen");

        // Header with title and status
        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "storebranch-header");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "storebranch-header-left");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "h1");
        builder.AddContent(8, Lang.T("Turnaround"));
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n                ");
        builder.OpenElement(10, "p");
        builder.AddContent(11, Lang.T("Ready date & time, Express service, closed days and holidays."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n        ");
        builder.OpenElement(13, "div");
        // statusKind is appended to the base class and restyles the box, for example
        // "storebranch-status error".
        builder.AddAttribute(14, "class", "storebranch-status " + statusKind);
        builder.AddMarkupContent(15, "<span class=\"storebranch-status-dot\"></span>\n            ");
        builder.OpenElement(16, "div");
        builder.OpenElement(17, "strong");
        // The title switches to "Unsaved changes" whenever the form differs from the snapshot.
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

        // Normal turnaround and Express panel
        builder.OpenElement(25, "section");
        builder.AddAttribute(26, "class", "storebranch-panel");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "storebranch-panel-title");
        builder.AddMarkupContent(29, "<span class=\"storebranch-panel-icon\">🕒</span>\n                ");
        builder.OpenElement(30, "div");
        builder.OpenElement(31, "h2");
        builder.AddContent(32, Lang.T("Normal Turnaround"));
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n                    ");
        builder.OpenElement(34, "p");
        builder.AddContent(35, Lang.T("Default ready date for every new order."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n\n            ");

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "set-row");
        builder.OpenElement(39, "label");
        builder.AddContent(40, Lang.T("Ready after"));
        builder.CloseElement();
        builder.AddMarkupContent(41, "\n                ");
        builder.OpenComponent<Stepper>(42);
        builder.AddComponentParameter(43, "Min", 0m);
        builder.AddComponentParameter(44, "Max", 30m);
        builder.AddComponentParameter(45, "Suffix", "day(s)");
        builder.AddComponentParameter(46, "Value", ReadyDays);
        // Writes through the ReadyDays setter, so the stepper's decimal is truncated to whole
        // days.
        builder.AddComponentParameter(47, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => ReadyDays = value));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n\n            ");

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "set-row");
        builder.OpenElement(51, "label");
        builder.AddContent(52, Lang.T("Ready time"));
        builder.CloseElement();
        builder.AddMarkupContent(53, "\n                ");
        builder.OpenComponent<TimeStepper>(54);
        // TimeStepper works on the int ReadyMinutes value directly, so no adapter is needed.
        builder.AddComponentParameter(55, "Value", form.Turnaround.ReadyMinutes);
        builder.AddComponentParameter(56, "ValueChanged", EventCallback.Factory.Create<int>(this, value => form.Turnaround.ReadyMinutes = value));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(57, "\n\n            ");

        builder.OpenElement(58, "button");
        builder.AddAttribute(59, "type", "button");
        // The "enabled" class alone marks the toggle as on. The click handler flips the bool and
        // the next render restyles it.
        builder.AddAttribute(60, "class", "storebranch-toggle " + (form.Turnaround.CountOpenDaysOnly ? "enabled" : ""));
        builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => form.Turnaround.CountOpenDaysOnly = !form.Turnaround.CountOpenDaysOnly));
        builder.AddMarkupContent(62, "<span class=\"storebranch-toggle-switch\"><span></span></span>\n                ");
        builder.OpenElement(63, "div");
        builder.OpenElement(64, "strong");
        builder.AddContent(65, Lang.T("Count open days only"));
        builder.CloseElement();
        builder.AddMarkupContent(66, "\n                    ");
        builder.OpenElement(67, "small");
        builder.AddContent(68, Lang.T("e.g. \"3 days\" skips Sundays and holidays when counting."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(69, "\n\n            ");

        builder.OpenElement(70, "button");
        builder.AddAttribute(71, "type", "button");
        builder.AddAttribute(72, "class", "storebranch-toggle " + (form.Turnaround.CutOffEnabled ? "enabled" : ""));
        builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => form.Turnaround.CutOffEnabled = !form.Turnaround.CutOffEnabled));
        builder.AddMarkupContent(74, "<span class=\"storebranch-toggle-switch\"><span></span></span>\n                ");
        builder.OpenElement(75, "div");
        builder.OpenElement(76, "strong");
        builder.AddContent(77, Lang.T("Late drop cut-off"));
        builder.CloseElement();
        builder.AddMarkupContent(78, "\n                    ");
        builder.OpenElement(79, "small");
        builder.AddContent(80, Lang.T("Orders dropped after the cut-off time count from the next day."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The cut-off time row shows only while the cut-off is on. When hidden, CutOffMinutes
        // keeps its value and is still saved with the form.
        if (form.Turnaround.CutOffEnabled)
        {
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "set-row");
            builder.OpenElement(83, "label");
            builder.AddContent(84, Lang.T("Cut-off time"));
            builder.CloseElement();
            builder.AddMarkupContent(85, "\n                    ");
            builder.OpenComponent<TimeStepper>(86);
            builder.AddComponentParameter(87, "Value", form.Turnaround.CutOffMinutes);
            builder.AddComponentParameter(88, "ValueChanged", EventCallback.Factory.Create<int>(this, value => form.Turnaround.CutOffMinutes = value));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "set-preview");
        builder.OpenElement(91, "span");
        builder.AddContent(92, Lang.T("If an order is dropped"));
        builder.AddContent(93, " ");
        builder.OpenElement(94, "b");
        builder.AddContent(95, Lang.T("now"));
        builder.CloseElement();
        builder.AddContent(96, ", ");
        builder.AddContent(97, Lang.T("it will be ready"));
        builder.CloseElement();
        builder.AddMarkupContent(98, "\n                ");
        builder.OpenElement(99, "strong");
        // Recomputed on every render, so it follows both unsaved edits and the passing clock.
        builder.AddContent(100, Preview(false));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(101, "\n\n            ");

        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "storebranch-panel-title set-subtitle");
        builder.AddMarkupContent(104, "<span class=\"storebranch-panel-icon express\">⚡</span>\n                ");
        builder.OpenElement(105, "div");
        builder.OpenElement(106, "h2");
        builder.AddContent(107, Lang.T("Express Service"));
        builder.CloseElement();
        builder.AddMarkupContent(108, "\n                    ");
        builder.OpenElement(109, "p");
        builder.AddContent(110, Lang.T("Used by the ⚡ Express button on New Drop Order."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(111, "\n\n            ");

        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "set-row");
        builder.OpenElement(114, "label");
        builder.AddContent(115, Lang.T("Upcharge"));
        builder.CloseElement();
        builder.AddMarkupContent(116, "\n                ");
        builder.OpenComponent<Stepper>(117);
        builder.AddComponentParameter(118, "Min", 0m);
        builder.AddComponentParameter(119, "Max", 500m);
        builder.AddComponentParameter(120, "Step", 5m);
        builder.AddComponentParameter(121, "Suffix", "%");
        builder.AddComponentParameter(122, "Value", form.Express.UpchargePercent);
        // The upcharge is stored as a decimal percentage with no conversion. The stepper allows 0
        // to 500 in steps of 5.
        builder.AddComponentParameter(123, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => form.Express.UpchargePercent = value));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(124, "\n\n            ");

        builder.OpenElement(125, "button");
        builder.AddAttribute(126, "type", "button");
        builder.AddAttribute(127, "class", "storebranch-toggle " + (form.Express.ChangesReadyDate ? "enabled" : ""));
        builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => form.Express.ChangesReadyDate = !form.Express.ChangesReadyDate));
        builder.AddMarkupContent(129, "<span class=\"storebranch-toggle-switch\"><span></span></span>\n                ");
        builder.OpenElement(130, "div");
        builder.OpenElement(131, "strong");
        builder.AddContent(132, Lang.T("Express brings the ready date forward"));
        builder.CloseElement();
        builder.AddMarkupContent(133, "\n                    ");
        builder.OpenElement(134, "small");
        builder.AddContent(135, Lang.T("When Express is added, the due date changes to the Express ready time."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The Express day, time and preview controls show only when Express moves the ready date.
        // Their values stay in the form while hidden.
        if (form.Express.ChangesReadyDate)
        {
            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "set-row");
            builder.OpenElement(138, "label");
            builder.AddContent(139, Lang.T("Express ready after"));
            builder.CloseElement();
            builder.AddMarkupContent(140, "\n                    ");
            builder.OpenComponent<Stepper>(141);
            builder.AddComponentParameter(142, "Min", 0m);
            builder.AddComponentParameter(143, "Max", 10m);
            // A value of 0 reads as "same day" rather than "0 day(s)".
            builder.AddComponentParameter(144, "Suffix", ExpressDays == 0m ? "same day" : "day(s)");
            builder.AddComponentParameter(145, "Value", ExpressDays);
            builder.AddComponentParameter(146, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => ExpressDays = value));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(147, "\n                ");

            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "set-row");
            builder.OpenElement(150, "label");
            builder.AddContent(151, Lang.T("Express ready time"));
            builder.CloseElement();
            builder.AddMarkupContent(152, "\n                    ");
            builder.OpenComponent<TimeStepper>(153);
            builder.AddComponentParameter(154, "Value", form.Express.ReadyMinutes);
            builder.AddComponentParameter(155, "ValueChanged", EventCallback.Factory.Create<int>(this, value => form.Express.ReadyMinutes = value));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(156, "\n                ");

            builder.OpenElement(157, "div");
            builder.AddAttribute(158, "class", "set-preview express");
            builder.OpenElement(159, "span");
            builder.AddContent(160, Lang.T("Express dropped"));
            builder.AddContent(161, " ");
            builder.OpenElement(162, "b");
            builder.AddContent(163, Lang.T("now"));
            builder.CloseElement();
            builder.AddContent(164, " ");
            builder.AddContent(165, Lang.T("will be ready"));
            builder.CloseElement();
            builder.AddMarkupContent(166, "\n                    ");
            builder.OpenElement(167, "strong");
            // Same preview as above but with the Express rules applied.
            builder.AddContent(168, Preview(true));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(169, "label");
        builder.AddAttribute(170, "class", "set-label");
        builder.AddContent(171, Lang.T("No Express charge on these categories"));
        builder.CloseElement();
        builder.AddMarkupContent(172, "\n            ");
        builder.OpenElement(173, "div");
        builder.AddAttribute(174, "class", "set-chips");
        foreach (var category in CategoryNames)
        {
            // Membership ignores case, matching how CategoryNames merged the lists and how
            // ToggleExcluded looks entries up.
            var excluded = form.Express.ExcludedCategories.Contains(category, StringComparer.OrdinalIgnoreCase);
            builder.OpenElement(175, "button");
            builder.AddAttribute(176, "type", "button");
            builder.AddAttribute(177, "class", excluded ? "set-chip on" : "set-chip");
            // The lambda captures this iteration's category. A C# foreach gives each iteration its
            // own variable, so each chip toggles its own name.
            builder.AddAttribute(178, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleExcluded(category)));
            builder.AddContent(179, excluded ? "✕ " : "");
            builder.AddContent(180, category);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(181, "\n\n        ");

        // Closed days and holidays panel
        builder.OpenElement(182, "section");
        builder.AddAttribute(183, "class", "storebranch-panel");
        builder.OpenElement(184, "div");
        builder.AddAttribute(185, "class", "storebranch-panel-title");
        builder.AddMarkupContent(186, "<span class=\"storebranch-panel-icon\">📅</span>\n                ");
        builder.OpenElement(187, "div");
        builder.OpenElement(188, "h2");
        builder.AddContent(189, Lang.T("Closed Days & Holidays"));
        builder.CloseElement();
        builder.AddMarkupContent(190, "\n                    ");
        builder.OpenElement(191, "p");
        builder.AddContent(192, Lang.T("Orders are never due on a day the shop is closed."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(193, "\n\n            ");

        builder.OpenElement(194, "label");
        builder.AddAttribute(195, "class", "set-label");
        builder.AddContent(196, Lang.T("Shop closed every"));
        builder.CloseElement();
        builder.AddMarkupContent(197, "\n            ");
        builder.OpenElement(198, "div");
        builder.AddAttribute(199, "class", "set-days");
        foreach (var day in Week)
        {
            // Checked against the form's set on each render, so a blocked ToggleWeekday leaves the
            // button as it was.
            var closed = form.Turnaround.ClosedWeekdays.Contains(day);
            builder.OpenElement(200, "button");
            builder.AddAttribute(201, "type", "button");
            builder.AddAttribute(202, "class", closed ? "set-day closed" : "set-day");
            builder.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleWeekday(day)));
            builder.OpenElement(204, "strong");
            // The short label is the first three letters of the enum name. It is not passed
            // through Lang.T, so it stays in English.
            builder.AddContent(205, day.ToString().Substring(0, 3));
            builder.CloseElement();
            builder.AddMarkupContent(206, "\n                        ");
            builder.OpenElement(207, "small");
            builder.AddContent(208, closed ? Lang.T("Closed") : Lang.T("Open"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(209, "\n\n            ");

        builder.OpenElement(210, "button");
        builder.AddAttribute(211, "type", "button");
        builder.AddAttribute(212, "class", "storebranch-toggle " + (form.Turnaround.SkipClosedDays ? "enabled" : ""));
        builder.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => form.Turnaround.SkipClosedDays = !form.Turnaround.SkipClosedDays));
        builder.AddMarkupContent(214, "<span class=\"storebranch-toggle-switch\"><span></span></span>\n                ");
        builder.OpenElement(215, "div");
        builder.OpenElement(216, "strong");
        builder.AddContent(217, Lang.T("Move due date to the next open day"));
        builder.CloseElement();
        builder.AddMarkupContent(218, "\n                    ");
        builder.OpenElement(219, "small");
        builder.AddContent(220, Lang.T("If the ready date lands on a closed day or holiday."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(221, "\n\n            ");

        builder.OpenElement(222, "label");
        builder.AddAttribute(223, "class", "set-label");
        builder.AddContent(224, Lang.T("Public holidays / shop closures"));
        builder.CloseElement();
        builder.AddMarkupContent(225, "\n            ");
        builder.OpenElement(226, "div");
        builder.AddAttribute(227, "class", "set-holiday-add");
        builder.OpenElement(228, "input");
        builder.AddAttribute(229, "type", "date");
        // The value and the binder both use yyyy-MM-dd with the invariant culture, which is the
        // value format of an HTML date input. Parsing and display therefore match in any locale.
        builder.AddAttribute(230, "value", BindConverter.FormatValue(newHolidayDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(231, "onchange", EventCallback.Factory.CreateBinder(this, value => newHolidayDate = value,
            newHolidayDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Tells the renderer that the browser itself changes this element's value attribute, so
        // later diffs set it correctly.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(232, "\n                ");
        builder.OpenElement(233, "input");
        builder.AddAttribute(234, "type", "text");
        builder.AddAttribute(235, "maxlength", "40");
        builder.AddAttribute(236, "placeholder", Lang.T("Name, e.g. Hari Raya Aidilfitri"));
        builder.AddAttribute(237, "value", BindConverter.FormatValue(newHolidayName, (CultureInfo?)null));
        // Binds on oninput rather than onchange, so newHolidayName is current even if Add is
        // clicked while the box still has focus.
        builder.AddAttribute(238, "oninput", EventCallback.Factory.CreateBinder(this, value => newHolidayName = value,
            newHolidayName, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(239, "\n                ");
        builder.OpenElement(240, "button");
        builder.AddAttribute(241, "type", "button");
        builder.AddAttribute(242, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddHoliday));
        builder.AddMarkupContent(243, "＋ ");
        builder.AddContent(244, Lang.T("Add"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(245, "\n\n            ");

        builder.OpenElement(246, "div");
        builder.AddAttribute(247, "class", "set-holidays");
        // The empty message appears only when the list has no entries. With zero items the loop
        // below renders nothing.
        if (form.Turnaround.Holidays.Count == 0)
        {
            builder.OpenElement(248, "div");
            builder.AddAttribute(249, "class", "set-empty");
            builder.AddContent(250, Lang.T("No holidays added yet."));
            builder.CloseElement();
        }
        // Sorting happens only for display. The stored list keeps insertion order, which the
        // snapshot compare also sees.
        foreach (var holiday in form.Turnaround.Holidays.OrderBy(h => h.Date))
        {
            builder.OpenElement(251, "div");
            // Past dates get the "past" style but stay in the list until removed.
            builder.AddAttribute(252, "class", holiday.Date.Date < DateTime.Today ? "set-holiday past" : "set-holiday");
            builder.OpenElement(253, "div");
            builder.AddAttribute(254, "class", "set-holiday-date");
            builder.OpenElement(255, "strong");
            builder.AddContent(256, holiday.Date.ToString("dd MMM", CultureInfo.InvariantCulture));
            builder.CloseElement();
            builder.AddMarkupContent(257, "\n                            ");
            builder.OpenElement(258, "small");
            builder.AddContent(259, holiday.Date.ToString("ddd yyyy", CultureInfo.InvariantCulture));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(260, "\n                        ");
            builder.OpenElement(261, "span");
            builder.AddContent(262, string.IsNullOrWhiteSpace(holiday.Name) ? Lang.T("Shop closed") : holiday.Name);
            builder.CloseElement();
            builder.AddMarkupContent(263, "\n                        ");
            builder.OpenElement(264, "button");
            builder.AddAttribute(265, "type", "button");
            // Removes this exact Holiday object, by reference, from the form's list.
            builder.AddAttribute(266, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => form.Turnaround.Holidays.Remove(holiday)));
            builder.AddMarkupContent(267, "🗑");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The bulk-remove link appears only when at least one holiday is dated before today, using
        // the same test as RemovePastHolidays.
        if (form.Turnaround.Holidays.Any(h => h.Date.Date < DateTime.Today))
        {
            builder.OpenElement(268, "button");
            builder.AddAttribute(269, "type", "button");
            builder.AddAttribute(270, "class", "set-link-button");
            builder.AddAttribute(271, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemovePastHolidays));
            builder.AddContent(272, Lang.T("Remove past holidays"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(273, "\n\n    ");

        // Save bar
        builder.OpenElement(274, "div");
        builder.AddAttribute(275, "class", "storebranch-save-bar");
        builder.OpenElement(276, "div");
        builder.OpenElement(277, "strong");
        builder.AddContent(278, Lang.T("Turnaround Configuration"));
        builder.CloseElement();
        builder.AddMarkupContent(279, "\n            ");
        builder.OpenElement(280, "small");
        builder.AddContent(281, Lang.T("Used by New Drop Order straight after saving."));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(282, "\n        ");
        builder.OpenElement(283, "div");
        builder.AddAttribute(284, "class", "storebranch-save-actions");
        builder.OpenElement(285, "button");
        builder.AddAttribute(286, "type", "button");
        builder.AddAttribute(287, "class", "storebranch-undo-button");
        // Undo is enabled only when there are edits to discard and no save is in progress.
        builder.AddAttribute(288, "disabled", !IsDirty || saving);
        builder.AddAttribute(289, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Undo));
        builder.AddMarkupContent(290, "↺ ");
        builder.AddContent(291, Lang.T("Undo"));
        builder.CloseElement();
        builder.AddMarkupContent(292, "\n            ");
        builder.OpenElement(293, "button");
        builder.AddAttribute(294, "type", "button");
        builder.AddAttribute(295, "class", "storebranch-save-button");
        // Save stays clickable even when nothing has changed. Only an in-progress save disables
        // it.
        builder.AddAttribute(296, "disabled", saving);
        // The async handler is wrapped in an EventCallback, which awaits it and re-renders, so the
        // status and the cleared dirty state appear once the save completes.
        builder.AddAttribute(297, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddContent(298, saving ? Lang.T("Saving…") : Lang.T("✓ Save Turnaround"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
}
