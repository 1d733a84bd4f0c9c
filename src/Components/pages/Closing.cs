/*
 * Runs the daily cash-up screen for one business day. It loads a drafted closing from the report
 * service and any saved closing from the cash service. The user counts notes and coins, or enters
 * one cash total, on an on-screen keypad, and the page saves and prints the result. Keypad input
 * goes from Press into fieldText, then Apply writes it into whichever field `active` names;
 * Counted, Expected and the difference are recomputed from that state on every render. Once a
 * closing is saved the page shows the locked record, with reprint and recount; a recount loads the
 * saved figures back into the same counting state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Components.Layout;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;
using static DorviNor.Desktop.Services.Lang;

namespace DorviNor.Desktop.Components.pages;

/// <summary>
/// Served at /closing. An optional day value in the query string chooses the business day;
/// OnInitializedAsync parses it.
/// </summary>
[Route("/closing")]
public class Closing : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private StoreSettingsService Store { get; set; } = default!;
    [Inject] private PrinterService Printer { get; set; } = default!;
    [Inject] private OrderService OrderDb { get; set; } = default!;
    [Inject] private CashService Cash { get; set; } = default!;
    [Inject] private ReportService ReportDb { get; set; } = default!;

    /// <summary>
    /// Keypad text and the "d:" field keys are always formatted and parsed with the invariant
    /// culture, so they round-trip whatever the UI language is. Lang.Culture is used only for dates
    /// shown to the user.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Count fields get whole numbers only, so this pad has a clear key but no decimal point.
    /// MoneyKeys swaps "C" for ".", which leaves backspace as the only way to delete in money
    /// fields.
    /// </summary>
    private static readonly string[] CountKeys = { "7", "8", "9", "4", "5", "6", "1", "2", "3", "C", "0", "⌫" };
    private static readonly string[] MoneyKeys = { "7", "8", "9", "4", "5", "6", "1", "2", "3", ".", "0", "⌫" };

    /// <summary>
    /// The business day being closed. It starts as today and can be set from the query string or
    /// from the day chips.
    /// </summary>
    private DateTime day = DateTime.Today;
    /// <summary>
    /// draft holds the figures computed for `day`; saved is the closing already on record for it,
    /// or null when the day is still open.
    /// </summary>
    private ClosingRecord draft = new();
    private ClosingRecord? saved;
    /// <summary>
    /// Dates that have a closing within the seven-day chip range, used to put a tick on those
    /// chips.
    /// </summary>
    private HashSet<DateTime> closedDays = new();
    private bool loading = true;
    /// <summary>
    /// recount shows the counting view even though `saved` exists. busy disables the action buttons
    /// while a save or print is awaited. confirming shows the close dialog.
    /// </summary>
    private bool recount;
    private bool busy;
    private bool confirming;
    private bool showSettings;
    private string message = "";
    private bool messageBad;
    private string dialogError = "";
    private string notes = "";

    /// <summary>
    /// Number of pieces per denomination value. A denomination with no entry counts as zero.
    /// </summary>
    private Dictionary<decimal, int> counts = new();
    /// <summary>
    /// The typed cash total, used only when no denominations are configured.
    /// </summary>
    private decimal countedManual;

    private decimal openingFloat;
    private decimal floatKept;
    /// <summary>
    /// Once the float to keep has been typed, or loaded from a saved record, editing the opening
    /// float stops copying its value into floatKept.
    /// </summary>
    private bool floatKeptTouched;

    // Which box the keypad is writing in.
    private string active = "";
    /// <summary>
    /// fieldText is the keypad's text for the active field. fresh means that field was just
    /// selected, so the next key other than backspace replaces the text instead of appending to it.
    /// </summary>
    private string fieldText = "";
    private bool fresh = true;

    /// <summary>
    /// One day chip: the date at midnight plus its display label.
    /// </summary>
    private sealed record DayChoice(DateTime Date, string Label);

    /// <summary>
    /// Subscribes to the order and cash change events first, so changes made while the first load
    /// runs still cause a refresh. Dispose removes the same handlers.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        OrderDb.Changed += OnDataChanged;
        Cash.Changed += OnDataChanged;
        // Splits the raw query into name=value pairs. Only "day" is read, and a later "day" pair
        // overrides an earlier one.
        foreach (var piece in new Uri(Nav.Uri).Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = piece.Split('=', 2);
            // The value must match yyyy-MM-dd exactly and must not be after today. A malformed
            // value or a future day is ignored and today is kept.
            if (kv.Length == 2 && kv[0] == "day"
                && DateTime.TryParseExact(kv[1], "yyyy-MM-dd", Inv, System.Globalization.DateTimeStyles.None, out var d)
                && d.Date <= DateTime.Today)
            {
                day = d.Date;
            }
        }
        // The first load resets the count, so the page opens with empty counts and the float
        // suggested from the draft.
        await LoadAsync(resetCount: true);
    }

    /// <summary>
    /// Unhooks the handlers added in OnInitializedAsync, so the services stop calling into this
    /// component once it is gone.
    /// </summary>
    public void Dispose()
    {
        OrderDb.Changed -= OnDataChanged;
        Cash.Changed -= OnDataChanged;
    }

    /// <summary>
    /// The events may be raised outside the renderer's context. InvokeAsync moves the reload onto
    /// the component's dispatcher, and StateHasChanged is needed because nothing else triggers a
    /// render there. The reload keeps the count in progress.
    /// </summary>
    private void OnDataChanged() => InvokeAsync(async () =>
    {
        await LoadAsync(resetCount: false);
        StateHasChanged();
    });

    /// <summary>Rebuild the draft. Opens the count only when asked — an automatic refresh must not wipe what was dialled in.</summary>
    private async Task LoadAsync(bool resetCount)
    {
        // Only a full reset shows "Loading…". A background refresh keeps the current view on
        // screen while the figures update.
        if (resetCount) loading = true;
        (draft, _) = await ReportDb.DraftClosingAsync(day);
        saved = await Cash.ClosingForAsync(day);

        // Covers the seven days shown as chips (today back to six days ago), so each chip can show
        // whether that day is closed.
        var recent = await Cash.ClosingsAsync(DateTime.Today.AddDays(-6), DateTime.Today.AddDays(1));
        closedDays = recent.Select(k => k.BusinessDate.Date).ToHashSet();

        // StartCount(null) fills the float from the new draft, so it must run after the draft has
        // loaded.
        if (resetCount) StartCount(null);
        loading = false;
    }

    /// <summary>
    /// Changing day drops any recount and clears the previous message before the full reload.
    /// </summary>
    private async Task SetDayAsync(DateTime d)
    {
        day = d;
        recount = false;
        message = "";
        await LoadAsync(resetCount: true);
    }

    /// <summary>
    /// Today and the six days before it, newest first: index 0 is "Today", 1 is "Yesterday", the
    /// rest are short weekday and date labels.
    /// </summary>
    private IEnumerable<DayChoice> Days => Enumerable.Range(0, 7).Select(i =>
    {
        var d = DateTime.Today.AddDays(-i);
        var text = i == 0 ? T("Today")
            : i == 1 ? T("Yesterday")
            : d.ToString("ddd dd MMM", Lang.Culture);
        return new DayChoice(d.Date, text);
    });

    /// <summary>
    /// The configured denominations. Their order sets the order of the note buttons and the order
    /// that Next walks through.
    /// </summary>
    private List<decimal> Notes => Cash.Settings.Denominations;

    private int CountOf(decimal note) => counts.TryGetValue(note, out var c) ? c : 0;

    /// <summary>
    /// With denominations, the count is the sum of value times pieces, e.g. 2 × 50 + 3 × 20 = 160.
    /// Without denominations, the typed total is used.
    /// </summary>
    private decimal Counted => Notes.Count > 0
        ? Notes.Sum(n => n * CountOf(n))
        : countedManual;

    /// <summary>
    /// Example: an opening float of 100, cash received of 450 and cash expenses of 30 give 520
    /// expected. A count of 515 then shows as short by 5.
    /// </summary>
    private decimal Expected => openingFloat + draft.CashSales - draft.CashExpenses;

    /// <summary>Start counting. <paramref name="from"/> puts an earlier record of the day back in (for a recount).</summary>
    private void StartCount(ClosingRecord? from)
    {
        // Clears earlier counts, so a denomination missing from `from` starts at zero.
        counts = new();
        countedManual = 0;
        if (from != null)
        {
            // Restores each counted denomination from the record. A value that is no longer
            // configured still goes into counts but adds nothing to Counted.
            foreach (var c in from.Details.Counted) counts[c.Value] = c.Count;
            // The record's total is used as the typed figure only when there are no denominations,
            // because with denominations Counted is rebuilt from the pieces.
            if (Notes.Count == 0) countedManual = from.CountedCash;
            openingFloat = from.OpeningFloat;
            floatKept = from.FloatKept;
            notes = from.Notes;
        }
        else
        {
            // Tomorrow's float is usually the same as today's, so start from last time's opening.
            openingFloat = draft.OpeningFloat;
            floatKept = draft.FloatKept;
            notes = "";
        }
        // A restored record keeps its own float to keep; a fresh count lets the opening float
        // drive it until the user edits it.
        floatKeptTouched = from != null;
        // Puts the keypad on the first denomination, or on the single total field when there are
        // none.
        Select(Notes.Count > 0 ? "d:" + Notes[0].ToString(Inv) : "counted");
    }

    /// <summary>
    /// Sets recount before loading the saved record, so the render switches from the locked view to
    /// the counting view.
    /// </summary>
    private void StartRecount()
    {
        recount = true;
        StartCount(saved);
    }

    /// <summary>
    /// Every field change goes through here: the keypad text is reloaded from the field's current
    /// value and marked fresh, so typing replaces that value.
    /// </summary>
    private void Select(string key)
    {
        active = key;
        fresh = true;
        fieldText = CurrentValueText();
    }

    /// <summary>
    /// Money fields are shown with up to two decimals and no trailing zeros (150.50 becomes
    /// "150.5", 100 becomes "100"). A "d:" key is parsed back into its denomination to look up the
    /// piece count.
    /// </summary>
    private string CurrentValueText() => active switch
    {
        "open" => openingFloat.ToString("0.##", Inv),
        "kept" => floatKept.ToString("0.##", Inv),
        "counted" => countedManual.ToString("0.##", Inv),
        _ when active.StartsWith("d:") => CountOf(decimal.Parse(active[2..], Inv)).ToString(Inv),
        _ => ""
    };

    /// <summary>
    /// Only the three money fields accept a decimal point. Denomination counts are whole numbers.
    /// </summary>
    private bool IsMoneyField => active is "open" or "kept" or "counted";

    /// <summary>
    /// Prompt text above the keypad display. For a denomination it names the note, e.g. "How many"
    /// plus the symbol and 20.
    /// </summary>
    private string ActiveLabel => active switch
    {
        "open" => T("Opening float"),
        "kept" => T("Float to keep"),
        "counted" => T("Cash counted"),
        _ when active.StartsWith("d:") => T("How many {0}?", NoteText(decimal.Parse(active[2..], Inv))),
        _ => ""
    };

    /// <summary>
    /// Edits fieldText one key at a time, then Apply writes the parsed value into the active field.
    /// </summary>
    private void Press(string key)
    {
        // The first key after Select clears the shown value. Backspace is the exception, so it can
        // trim the existing value instead of wiping it.
        if (fresh && key != "⌫") fieldText = "";
        fresh = false;

        switch (key)
        {
            case "C": fieldText = ""; break;
            case "⌫":
                // Backspace on empty text does nothing; otherwise it drops the last character.
                if (fieldText.Length > 0) fieldText = fieldText[..^1];
                break;
            case ".":
                // A second point is ignored, and a point typed first becomes "0.", so the text
                // always parses.
                if (IsMoneyField && !fieldText.Contains('.'))
                    fieldText = (fieldText.Length == 0 ? "0" : fieldText) + ".";
                break;
            default:
                // Caps the entry at nine characters, which also keeps count values well within int
                // range before Apply's cap.
                if (fieldText.Length >= 9) return;
                var dot = fieldText.IndexOf('.');
                // Example: with "12.34" the dot is at index 2 and the length is 5; 5 − 2 = 3 > 2,
                // so a third decimal is refused. "12.3" gives 2 and still accepts one more digit.
                if (dot >= 0 && fieldText.Length - dot > 2) return; // cash has two decimals
                // Stops leading zeros: after "0", typing "5" gives "5", not "05".
                if (fieldText == "0") fieldText = "";
                fieldText += key;
                break;
        }
        // Runs on every key, so the drawer table and totals follow the typing without a separate
        // confirm step.
        Apply();
    }

    /// <summary>
    /// Writes fieldText into the field named by `active`. Empty or unparsable text counts as zero.
    /// </summary>
    private void Apply()
    {
        // Number style with the invariant culture accepts the dotted decimals the keypad produces.
        var value = decimal.TryParse(fieldText.Length == 0 ? "0" : fieldText, System.Globalization.NumberStyles.Number, Inv, out var d) ? d : 0m;
        switch (active)
        {
            case "open":
                openingFloat = value;
                // Until the float to keep is edited, it follows the opening float, e.g. typing 150
                // as the opening float also sets 150 to keep.
                if (!floatKeptTouched) floatKept = value; // first entry: suggest keeping the same
                break;
            case "kept":
                floatKept = value;
                // From now on, edits to the opening float no longer overwrite the float to keep.
                floatKeptTouched = true;
                break;
            case "counted":
                countedManual = value;
                break;
            default:
                if (active.StartsWith("d:"))
                    counts[decimal.Parse(active[2..], Inv)] = (int)Math.Min(value, 99999);
                break;
        }
    }

    /// <summary>
    /// Moves the keypad to the next denomination in the configured order. It does nothing on money
    /// fields and stays put on the last denomination.
    /// </summary>
    private void Next()
    {
        if (!active.StartsWith("d:") || Notes.Count == 0) return;
        // The key suffix is the invariant string of the value, so parsing it gives back an equal
        // decimal that IndexOf can find.
        var current = decimal.Parse(active[2..], Inv);
        var i = Notes.IndexOf(current);
        if (i >= 0 && i < Notes.Count - 1) Select("d:" + Notes[i + 1].ToString(Inv));
    }

    /// <summary>
    /// Whole values show without decimals and others with two, e.g. 50 becomes "50" and 0.5 becomes
    /// "0.50", after the currency symbol.
    /// </summary>
    private static string NoteText(decimal note)
        => Money.Symbol + " " + note.ToString(note % 1 == 0 ? "0" : "0.00", Inv);

    /// <summary>
    /// True when the freshly drafted cash sales, cash expenses or received total differ from what
    /// the saved closing recorded, meaning activity happened after the day was closed.
    /// </summary>
    private bool ChangedSince => saved != null && (saved.CashSales != draft.CashSales || saved.CashExpenses != draft.CashExpenses || saved.ReceivedTotal != draft.ReceivedTotal);

    /// <summary>
    /// Checks the figures before the confirm dialog opens. The only check is that the float kept is
    /// not more than the cash counted.
    /// </summary>
    private void AskClose()
    {
        message = "";
        dialogError = "";
        // Keeping more than was counted would make the cash to bank negative, e.g. counted 300 and
        // kept 350. The keypad jumps to the float field so it can be corrected.
        if (floatKept > Counted)
        {
            message = T("The float to keep ({0}) is more than the cash counted ({1}).", Money.Show(floatKept), Money.Show(Counted));
            messageBad = true;
            Select("kept");
            return;
        }
        confirming = true;
    }

    /// <summary>
    /// Saves the closing, prints it when a printer exists, and then reloads so the page shows the
    /// stored record.
    /// </summary>
    private async Task CloseDayAsync()
    {
        // busy blocks a second click while the save is awaited; the dialog buttons are disabled by
        // the same flag.
        if (busy) return;
        busy = true;
        dialogError = "";

        // record is the same object as draft, so the assignments below also change draft until
        // LoadAsync replaces it.
        var record = draft;
        record.Id = Guid.NewGuid();
        record.BranchCode = Store.Current.BranchCode;
        record.ClosedAt = DateTime.Now;
        record.ClosedBy = Auth.Current?.Name ?? "";
        record.OpeningFloat = openingFloat;
        record.CountedCash = Counted;
        record.FloatKept = floatKept;
        record.Notes = notes;
        // Only denominations with at least one piece are stored, in configured order.
        record.Details.Counted = Notes.Select(n => new CountedNote(n, CountOf(n))).Where(n => n.Count > 0).ToList();

        // A non-null result is an error text. The dialog stays open and shows it, and nothing is
        // printed.
        var saveError = await Cash.SaveClosingAsync(record);
        if (saveError != null)
        {
            busy = false;
            dialogError = saveError;
            return;
        }

        // With no printer the day still closes and printError stays null, so the normal success
        // message is shown.
        var printError = Printer.HasPrinter
            ? await Printer.PrintLinesAsync(ReportPrint.Closing(record, Store.Current, Printer.CharsPerLine), "DorviNor closing")
            : null;

        busy = false;
        confirming = false;
        recount = false;
        // Reload without reset: `saved` now holds the new closing and recount is false, so the
        // locked view is rendered. The message is set after the reload so the reload cannot affect
        // it.
        await LoadAsync(resetCount: false);
        message = printError == null ? T("Day closed ✓") : T("Day closed ✓") + " " + T("Not printed: {0}", T(printError));
        messageBad = printError != null;
    }

    /// <summary>
    /// Prints the stored closing again with the same layout used when closing. It does nothing
    /// while no closing is saved.
    /// </summary>
    private async Task ReprintAsync()
    {
        if (saved == null) return;
        busy = true;
        var error = await Printer.PrintLinesAsync(ReportPrint.Closing(saved, Store.Current, Printer.CharsPerLine), "DorviNor closing");
        busy = false;
        message = error == null ? T("Printed ✓") : T(error);
        messageBad = error != null;
    }

    private async Task OpenSettingsAsync()
    {
        // Opens the settings dialog only if the permission check succeeds; otherwise the call
        // returns without changing anything.
        if (!await Auth.EnsureAsync(Permission.OpenSettings, "Cash settings")) return;
        showSettings = true;
    }

    /// <summary>
    /// After the settings dialog closes, the denominations may have changed, so the count is
    /// re-keyed to them.
    /// </summary>
    private async Task CloseSettingsAsync()
    {
        showSettings = false;
        // Only an open count is adjusted; the locked view of a saved day shows the stored record.
        if (saved == null || recount)
        {
            var old = counts;
            // Keeps the counts of denominations that still exist, sets new ones to zero and drops
            // removed ones, so Counted matches the current list.
            counts = Notes.ToDictionary(n => n, n => old.TryGetValue(n, out var c) ? c : 0);
            // If the selected denomination was removed, or the keypad was on a money field,
            // selection moves to the first denomination, or to the single total when none are
            // left.
            if (!active.StartsWith("d:") || !Notes.Contains(decimal.Parse(active[2..], Inv)))
                Select(Notes.Count > 0 ? "d:" + Notes[0].ToString(Inv) : "counted");
        }
        // The reload keeps the adjusted counts and picks up any new figures.
        await LoadAsync(resetCount: false);
    }

    /// <summary>
    /// CSS class for a difference: zero balances, positive is over, negative is short.
    /// </summary>
    private static string DiffClass(decimal diff) => diff switch
    {
        0 => "good",
        > 0 => "over",
        _ => "short"
    };

    /// <summary>
    /// Shortages are shown as a positive amount, e.g. −5 becomes "Short" plus 5.
    /// </summary>
    private static string DiffText(decimal diff) => diff switch
    {
        0 => "✓ " + T("Balanced"),
        > 0 => T("Over {0}", Money.Show(diff)),
        _ => T("Short {0}", Money.Show(-diff))
    };

    /// <summary>
    /// Builds the page by hand: the header, the day chips, an optional message, then a loading,
    /// closed or counting body, the confirm overlay and the settings dialog.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wv-themed");
        builder.AddAttribute(2, "style", "display:contents");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "storebranch-screen");

        builder.OpenElement(5, "header");
        builder.AddAttribute(6, "class", "storebranch-header");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "storebranch-header-left");
        builder.OpenElement(9, "div");
        builder.OpenElement(10, "h1");
        builder.AddContent(11, T("Daily Closing"));
        builder.CloseElement();
        builder.OpenElement(12, "p");
        builder.AddContent(13, day.ToString(Dates.F("dddd, dd/MM/yyyy"), Lang.Culture));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "corp-head-actions");
        builder.OpenElement(43, "button");
        builder.AddAttribute(44, "type", "button");
        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSettingsAsync));
        builder.AddMarkupContent(46, "⚙ ");
        builder.AddContent(47, T("Cash settings"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "set-chips");
        // One chip per recent day. A chip is highlighted when it is the current day and ticked
        // when that day has a closing.
        foreach (var dd in Days)
        {
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "type", "button");
            builder.AddAttribute(18, "class", day == dd.Date ? "set-chip on" : "set-chip");
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDayAsync(dd.Date)));
            builder.AddContent(20, dd.Label);
            builder.AddContent(21, " ");
            builder.AddContent(22, closedDays.Contains(dd.Date) ? "✓" : "");
            builder.CloseElement();
        }
        // A day from the query string older than the chip range gets its own highlighted chip. It
        // has no click handler, and its tick comes from `saved`.
        if (!Days.Any(x => x.Date == day))
        {
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "class", "set-chip on");
            builder.AddContent(26, day.ToString("ddd dd MMM", Lang.Culture));
            builder.AddContent(27, " ");
            builder.AddContent(28, saved != null ? "✓" : "");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!string.IsNullOrEmpty(message))
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", messageBad ? "corp-msg bad" : "corp-msg");
            builder.AddContent(31, message);
            builder.CloseElement();
        }

        // The three body states do not overlap: loading first, then the locked record when a
        // closing exists and no recount is running, otherwise the count.
        if (loading)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "rp-empty");
            builder.AddContent(34, T("Loading…"));
            builder.CloseElement();
        }
        else if (saved != null && !recount)
        {
            // The day is shut — show the record, and let them check the figures again.
            builder.OpenRegion(35);
            RenderClosedDay(builder, saved);
            builder.CloseRegion();
        }
        else
        {
            // Counting for today (or for a day that is not closed yet).
            builder.OpenRegion(36);
            RenderCount(builder);
            builder.CloseRegion();
        }

        builder.CloseElement();

        if (confirming)
        {
            builder.OpenRegion(37);
            RenderConfirm(builder);
            builder.CloseRegion();
        }

        // The settings dialog is always in the tree; Visible shows or hides it, and OnClose runs
        // the re-keying in CloseSettingsAsync.
        builder.OpenComponent<CashSettingsDialog>(38);
        builder.AddComponentParameter(39, "Visible", showSettings);
        builder.AddComponentParameter(40, "OnClose", EventCallback.Factory.Create(this, CloseSettingsAsync));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Locked view of a saved closing: its status and difference, a warning if figures moved since,
    /// any notes, reprint and recount buttons, and the full summary.
    /// </summary>
    private void RenderClosedDay(RenderTreeBuilder builder, ClosingRecord record)
    {
        builder.OpenElement(0, "main");
        builder.AddAttribute(1, "class", "corp-layout cl-layout");

        builder.OpenElement(2, "section");
        builder.AddAttribute(3, "class", "storebranch-panel");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "cl-closed");
        builder.AddMarkupContent(6, "<div class=\"cl-closed-icon\">🔒</div>");
        builder.OpenElement(7, "strong");
        builder.AddContent(8, T("This day is closed"));
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddContent(10, T("Closed {0} by {1}", record.ClosedAt.ToString(Dates.F(""), Lang.Culture), record.ClosedBy));
        builder.CloseElement();
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "cl-big " + DiffClass(record.Difference));
        builder.AddContent(13, DiffText(record.Difference));
        builder.CloseElement();
        builder.CloseElement();

        // Compares the saved figures with the freshly drafted ones, so the warning appears after
        // orders or cash entries are added to a day that is already closed.
        if (ChangedSince)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "rp-empty error");
            builder.AddContent(16, "⚠ ");
            builder.AddContent(17, T("Cash came in or went out after the closing. Count again to update it."));
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(record.Notes))
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "corp-msg");
            builder.AddContent(20, "📝 ");
            builder.AddContent(21, record.Notes);
            builder.CloseElement();
        }

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "corp-actions");
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "disabled", busy);
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReprintAsync));
        builder.AddContent(28, "🖨 ");
        builder.AddContent(29, T("Print again"));
        builder.CloseElement();
        builder.AddContent(30, " ");
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "type", "button");
        builder.AddAttribute(33, "class", "main");
        builder.AddAttribute(34, "disabled", busy);
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartRecount));
        builder.AddContent(36, "🔢 ");
        builder.AddContent(37, T("Count again"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(38, "section");
        builder.AddAttribute(39, "class", "storebranch-panel corp-preview-panel");
        builder.OpenComponent<TouchScroller>(40);
        builder.AddComponentParameter(41, "BodyClass", "rep-body");
        // The day is passed as the reset key, so changing day gives the scroller a new key.
        builder.AddComponentParameter(42, "ResetKey", day);
        builder.AddComponentParameter(43, "ChildContent", (RenderFragment)(content => content.AddContent(0, SummaryFor(record))));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Counting view: denomination buttons or the single total, the keypad, the live drawer table,
    /// the draft summary and the action buttons.
    /// </summary>
    private void RenderCount(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "main");
        builder.AddAttribute(1, "class", "corp-layout cl-layout");

        builder.OpenElement(2, "section");
        builder.AddAttribute(3, "class", "storebranch-panel cl-count");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "cl-count-body");

        builder.OpenComponent<TouchScroller>(6);
        builder.AddComponentParameter(7, "BodyClass", "cl-notes");
        builder.AddComponentParameter(8, "ResetKey", day);
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(list =>
        {
            // With denominations, each row shows value, piece count and subtotal, and clicking it
            // selects that denomination. Without them, one row edits the typed total.
            if (Notes.Count > 0)
            {
                foreach (var n in Notes)
                {
                    var key = "d:" + n.ToString(Inv);
                    list.OpenElement(0, "button");
                    list.AddAttribute(1, "type", "button");
                    list.AddAttribute(2, "class", active == key ? "cl-note on" : "cl-note");
                    list.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(key)));
                    list.OpenElement(4, "span");
                    list.AddAttribute(5, "class", "cl-note-value");
                    list.AddContent(6, NoteText(n));
                    list.CloseElement();
                    list.AddContent(7, " ");
                    list.AddMarkupContent(8, "<span class=\"cl-note-x\">×</span>");
                    list.AddContent(9, " ");
                    list.OpenElement(10, "span");
                    list.AddAttribute(11, "class", "cl-note-count");
                    list.AddContent(12, CountOf(n));
                    list.CloseElement();
                    list.AddContent(13, " ");
                    list.OpenElement(14, "strong");
                    list.AddContent(15, Money.Show(n * CountOf(n)));
                    list.CloseElement();
                    list.CloseElement();
                }
            }
            else
            {
                list.OpenElement(16, "button");
                list.AddAttribute(17, "type", "button");
                list.AddAttribute(18, "class", active == "counted" ? "cl-note on" : "cl-note");
                list.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select("counted")));
                list.OpenElement(20, "span");
                list.AddAttribute(21, "class", "cl-note-value");
                list.AddContent(22, T("Cash counted"));
                list.CloseElement();
                list.AddContent(23, " ");
                list.OpenElement(24, "strong");
                list.AddContent(25, Money.Show(countedManual));
                list.CloseElement();
                list.CloseElement();
            }
        }));
        builder.CloseComponent();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "exp-pad cl-pad");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "exp-amount");
        builder.AddContent(14, ActiveLabel);
        builder.AddContent(15, ": ");
        builder.AddContent(16, fieldText.Length == 0 ? "0" : fieldText);
        builder.CloseElement();
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "exp-keys");
        // The keypad layout follows the active field, so a decimal point is offered only for money
        // fields.
        foreach (var k in IsMoneyField ? MoneyKeys : CountKeys)
        {
            var keyText = k;
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "class", keyText == "⌫" ? "back" : keyText == "C" ? "clear" : "");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Press(keyText)));
            builder.AddContent(23, keyText);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "class", "cl-next");
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Next));
        builder.AddContent(28, T("Next"));
        builder.AddContent(29, " ↓");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(30, "section");
        builder.AddAttribute(31, "class", "storebranch-panel corp-preview-panel");
        builder.OpenComponent<TouchScroller>(32);
        builder.AddComponentParameter(33, "BodyClass", "rep-body");
        builder.AddComponentParameter(34, "ResetKey", day);
        builder.AddComponentParameter(35, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(0, "h3");
            body.AddContent(1, T("Cash drawer"));
            body.CloseElement();
            body.OpenElement(2, "div");
            body.AddAttribute(3, "class", "rep-table cl-table");
            EditRow(body, 4, "open", T("Opening float"), openingFloat);
            Row(body, 5, null, "+ " + T("Cash received"), Money.Show(draft.CashSales));
            Row(body, 6, null, "− " + T("Cash expenses"), Money.Show(draft.CashExpenses));
            Row(body, 7, "total", "= " + T("Expected in drawer"), Money.Show(Expected));
            Row(body, 8, "total", T("Counted"), Money.Show(Counted));
            Row(body, 9, "cl-diff " + DiffClass(Counted - Expected), T("Difference"), DiffText(Counted - Expected));
            EditRow(body, 10, "kept", T("Float to keep for tomorrow"), floatKept);
            // Cash to bank is the count minus the float kept; AskClose refuses a close where this
            // would be negative.
            Row(body, 11, "total", "🏦 " + T("Cash to bank"), Money.Show(Counted - floatKept));
            body.CloseElement();
            body.AddContent(12, SummaryFor(draft));
        }));
        builder.CloseComponent();

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "corp-actions");
        // Back appears only during a recount. It returns to the locked view and leaves the typed
        // counts in place.
        if (recount)
        {
            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "type", "button");
            builder.AddAttribute(40, "disabled", busy);
            // Sets only the flag; counts and floats are left as they are.
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => recount = false));
            builder.AddContent(42, T("Back"));
            builder.CloseElement();
        }
        builder.OpenElement(43, "button");
        builder.AddAttribute(44, "type", "button");
        builder.AddAttribute(45, "class", "ok");
        builder.AddAttribute(46, "disabled", busy);
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskClose));
        builder.AddContent(48, "🔒 ");
        builder.AddContent(49, T("Close the day"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Confirm overlay: the expected and counted totals, the difference, an optional note, and the
    /// button that saves the closing.
    /// </summary>
    private void RenderConfirm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dxpos-overlay top");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "corp-dialog");

        builder.OpenElement(4, "h2");
        builder.AddContent(5, "🔒 ");
        builder.AddContent(6, T("Close {0}?", day.ToString("ddd dd MMM", Lang.Culture)));
        builder.CloseElement();
        builder.OpenElement(7, "p");
        builder.AddContent(8, T("Expected {0} • Counted {1}", Money.Show(Expected), Money.Show(Counted)));
        builder.CloseElement();
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "cl-big " + DiffClass(Counted - Expected));
        builder.AddContent(11, DiffText(Counted - Expected));
        builder.CloseElement();
        // The extra prompt appears only when the count and the expected amount differ.
        if (Counted != Expected)
        {
            builder.OpenElement(12, "p");
            builder.AddContent(13, T("The cash does not match. Count again, or write down why."));
            builder.CloseElement();
        }

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "storebranch-field");
        builder.OpenElement(16, "label");
        builder.AddContent(17, T("Notes"));
        builder.AddContent(18, " ");
        builder.AddContent(19, T("(optional)"));
        builder.CloseElement();
        builder.OpenElement(20, "input");
        builder.AddAttribute(21, "type", "text");
        builder.AddAttribute(22, "maxlength", "200");
        builder.AddAttribute(23, "placeholder", T("e.g. wrong change given to a customer"));
        builder.AddAttribute(24, "value", BindConverter.FormatValue(notes));
        // Updates notes on every keystroke. SetUpdatesAttributeName tells the renderer that this
        // handler keeps the value attribute in sync.
        builder.AddAttribute(25, "oninput", EventCallback.Factory.CreateBinder(this, value => notes = value, notes));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrEmpty(dialogError))
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "rp-empty error");
            builder.AddContent(28, dialogError);
            builder.CloseElement();
        }

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "corp-dialog-actions");
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "type", "button");
        builder.AddAttribute(33, "disabled", busy);
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirming = false));
        builder.AddContent(35, T("Back"));
        builder.CloseElement();
        builder.AddContent(36, " ");
        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "type", "button");
        builder.AddAttribute(39, "class", "ok");
        builder.AddAttribute(40, "disabled", busy);
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDayAsync));
        builder.AddContent(42, "✓ ");
        builder.AddContent(43, T("Close & print"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shared summary for the draft and for a saved record. The drawer and denomination tables
    /// appear only for the saved record, because the counting view draws its own editable drawer
    /// table.
    /// </summary>
    private RenderFragment SummaryFor(ClosingRecord k) => builder =>
    {
        builder.OpenElement(0, "h3");
        builder.AddContent(1, T("Sales"));
        builder.CloseElement();
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "rep-table");
        Row(builder, 4, null, T("Orders dropped"), k.OrdersCount.ToString());
        Row(builder, 5, null, T("Items"), k.Details.Items + " " + (k.Details.Kg > 0 ? "• " + k.Details.Kg.ToString("0.#", Inv) + " kg" : ""));
        if (k.Details.Discounts > 0)
        {
            Row(builder, 6, null, T("Discounts"), "− " + Money.Show(k.Details.Discounts));
        }
        Row(builder, 7, "total", T("Sales"), Money.Show(k.SalesTotal));
        Row(builder, 8, null, T("Collected"), k.Details.Collected.ToString());
        Row(builder, 9, null, T("Still to pay (new orders)"), Money.Show(k.Details.UnpaidNew));
        builder.CloseElement();

        builder.OpenElement(10, "h3");
        builder.AddContent(11, T("Payments received"));
        builder.CloseElement();
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "rep-table");
        if (k.Details.Payments.Count == 0)
        {
            Row(builder, 14, null, T("No payments."), "");
        }
        foreach (var p in k.Details.Payments)
        {
            NameRow(builder, 15, p);
        }
        Row(builder, 16, "total", T("Total received"), Money.Show(k.ReceivedTotal));
        builder.CloseElement();

        builder.OpenElement(17, "h3");
        builder.AddContent(18, T("Expenses"));
        builder.CloseElement();
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "rep-table");
        if (k.Details.Expenses.Count == 0)
        {
            Row(builder, 21, null, T("No expenses."), "");
        }
        foreach (var e in k.Details.Expenses)
        {
            NameRow(builder, 22, e);
        }
        if (k.Details.OtherExpenses > 0)
        {
            Row(builder, 23, null, T("of which not from the drawer"), Money.Show(k.Details.OtherExpenses));
        }
        builder.CloseElement();

        // An identity check, not value equality: the draft object is never the same object as
        // `saved`, so the count view never gets this section.
        if (ReferenceEquals(k, saved))
        {
            builder.OpenElement(24, "h3");
            builder.AddContent(25, T("Cash drawer"));
            builder.CloseElement();
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "rep-table");
            Row(builder, 28, null, T("Opening float"), Money.Show(k.OpeningFloat));
            Row(builder, 29, null, "+ " + T("Cash received"), Money.Show(k.CashSales));
            Row(builder, 30, null, "− " + T("Cash expenses"), Money.Show(k.CashExpenses));
            Row(builder, 31, "total", "= " + T("Expected in drawer"), Money.Show(k.ExpectedCash));
            Row(builder, 32, "total", T("Counted"), Money.Show(k.CountedCash));
            Row(builder, 33, "cl-diff " + DiffClass(k.Difference), T("Difference"), DiffText(k.Difference));
            Row(builder, 34, null, T("Float kept for tomorrow"), Money.Show(k.FloatKept));
            Row(builder, 35, "total", "🏦 " + T("Cash to bank"), Money.Show(k.CashToBank));
            builder.CloseElement();
            // Denominations are listed only if the closing stored some; a closing counted as a
            // single total has none.
            if (k.Details.Counted.Count > 0)
            {
                builder.OpenElement(36, "h3");
                builder.AddContent(37, T("Notes & coins"));
                builder.CloseElement();
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "rep-table");
                foreach (var c in k.Details.Counted)
                {
                    Row(builder, 40, null, NoteText(c.Value) + " × " + c.Count, Money.Show(c.Value * c.Count));
                }
                builder.CloseElement();
            }
        }
    };

    /// <summary>
    /// A label and value row. The region gives each call its own sequence-number space, so the
    /// inner numbers can repeat while the caller's sequence marks the row.
    /// </summary>
    private static void Row(RenderTreeBuilder builder, int sequence, string? rowClass, string label, string value)
    {
        // A null rowClass adds no class attribute at all, not an empty one.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        if (rowClass != null) builder.AddAttribute(1, "class", rowClass);
        builder.OpenElement(2, "span");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.OpenElement(4, "strong");
        builder.AddContent(5, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A row for a named total with its count, e.g. a payment method or expense category, in its
    /// own region like Row.
    /// </summary>
    private static void NameRow(RenderTreeBuilder builder, int sequence, NameTotal line)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.OpenElement(1, "span");
        // The name is passed through the translation lookup before it is shown.
        builder.AddContent(2, T(line.Name));
        builder.AddContent(3, " ");
        builder.OpenElement(4, "small");
        builder.AddContent(5, "× ");
        builder.AddContent(6, line.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(7, "strong");
        builder.AddContent(8, Money.Show(line.Amount));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A money row that works as a button: clicking it selects that field on the keypad, and it is
    /// highlighted while active.
    /// </summary>
    private void EditRow(RenderTreeBuilder builder, int sequence, string key, string label, decimal value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", active == key ? "edit on" : "edit");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(key)));
        builder.OpenElement(4, "span");
        builder.AddContent(5, label);
        builder.AddContent(6, " ✎");
        builder.CloseElement();
        builder.OpenElement(7, "strong");
        builder.AddContent(8, Money.Show(value));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
