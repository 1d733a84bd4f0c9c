/*
 * Records cash expenses typed on an on-screen keypad and lists the expenses of one chosen day from
 * the past week, with drawer and non-drawer totals and a dialog to cancel an entry. Key presses
 * build the text in amountText, and Amount parses it; SaveAsync checks the permission, builds an
 * ExpenseRecord, hands it to CashService, may open the cash drawer, then clears the form for the
 * next entry. The shown list lives in list and is refilled by LoadAsync whenever the day changes
 * or CashService raises Changed. It subscribes to Changed in OnInitializedAsync and unsubscribes
 * in Dispose. The markup is written by hand in BuildRenderTree.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Components.Layout;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.pages;

[Route("/expenses")]
public class Expenses : ComponentBase, IDisposable
{
    /// <summary>
    /// Raw keypad text that only Press edits: digits and at most one '.', with no more than two
    /// decimals and no more than 9 characters in all; Amount is derived from it on every read.
    /// </summary>
    private string amountText = "";
    private string category = "";
    private string description = "";
    private string reference = "";
    /// <summary>
    /// Starts on the drawer and is left unchanged after a save, so a run of drawer expenses needs
    /// no extra tap.
    /// </summary>
    private bool fromDrawer = true;
    /// <summary>
    /// True while a save or a cancel is waiting on a service call; it blocks re-entry and disables
    /// the related buttons.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Outcome text of the last save; messageBad picks the error style, and any key press or new
    /// save clears it.
    /// </summary>
    private string message = "";
    private bool messageBad;

    /// <summary>
    /// Day whose expenses are in list; it starts as today's midnight and changes only through
    /// SetDayAsync.
    /// </summary>
    private DateTime day = DateTime.Today;
    private List<ExpenseRecord> list = [];
    /// <summary>
    /// A non-null value opens the detail and cancel dialog for that expense; voidReason and
    /// dialogError belong to that dialog.
    /// </summary>
    private ExpenseRecord? picked;
    private string voidReason = "";
    private string dialogError = "";
    private bool showSettings;

    private sealed record DayChoice(DateTime Date, string Label);

    /// <summary>
    /// Keypad buttons in the order they are emitted; Press handles "." and "⌫" itself and appends
    /// every other key as a digit.
    /// </summary>
    private static readonly string[] Keys = ["7", "8", "9", "4", "5", "6", "1", "2", "3", ".", "0", "⌫"];
    /// <summary>
    /// Amounts are parsed with the invariant culture so that '.' is always the decimal separator,
    /// whatever Lang.Culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private StoreSettingsService Store { get; set; } = null!;
    [Inject] private PrinterService Printer { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;
    [Inject] private CashService Cash { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        // The handler is attached before the first load, so a change raised during that load still
        // triggers a reload; Dispose removes it again.
        Cash.Changed += OnCashChanged;
        await LoadAsync();
    }

    /// <summary>
    /// The event holds a delegate to this component, so without this the service would keep calling
    /// into a page that has been closed.
    /// </summary>
    public void Dispose() => Cash.Changed -= OnCashChanged;

    // Money changed somewhere else — reload the day list so the totals
    // stay current.
    private void OnCashChanged() => _ = InvokeAsync(async () =>
    {
        // InvokeAsync moves the work onto the renderer's dispatcher because the event may be
        // raised outside a UI callback, and StateHasChanged is needed because no UI event will
        // re-render the page.
        await LoadAsync();
        StateHasChanged();
    });

    /// <summary>
    /// Replaces list with what CashService returns for the span from the selected midnight to the
    /// next midnight; callers rely on the render that follows their own event.
    /// </summary>
    private async Task LoadAsync()
        => list = await Cash.ExpensesAsync(day, day.AddDays(1));

    private async Task SetDayAsync(DateTime d)
    {
        // The day is set before loading so the chip highlight and the list agree once the render
        // happens.
        day = d;
        await LoadAsync();
    }

    // Past week; today plus the six days back.
    private IEnumerable<DayChoice> Days => Enumerable.Range(0, 7).Select(i =>
    {
        // Counting back from DateTime.Today keeps every date at midnight, which the exact
        // comparison with day in the chip markup depends on.
        var d = DateTime.Today.AddDays(-i);
        // Only offsets 0 and 1 get words; older days use a short weekday, day and month in the UI
        // culture.
        var label = i switch
        {
            0 => Lang.T("Today"),
            1 => Lang.T("Yesterday"),
            _ => d.ToString("ddd dd MMM", Lang.Culture),
        };
        return new DayChoice(d, label);
    });

    /// <summary>
    /// Voided entries are left out of both totals; with a 20 drawer expense, a 15 other expense and
    /// a voided 5 from the drawer, the totals are 20 and 15.
    /// </summary>
    private decimal DrawerTotal => list.Where(e => !e.IsVoid && e.FromDrawer).Sum(e => e.Amount);
    private decimal OtherTotal => list.Where(e => !e.IsVoid && !e.FromDrawer).Sum(e => e.Amount);

    private decimal Amount
    {
        get
        {
            // The result of TryParse is ignored because v is zero on failure, so "" gives 0, and a
            // half-typed "0." also counts as 0.
            decimal.TryParse(amountText, System.Globalization.NumberStyles.Number, Inv, out var v);
            // Rounds to cents; the keypad already stops at two decimals, so this only matters for
            // text that did not come from Press.
            return Math.Round(v, 2);
        }
    }

    private void Press(string key)
    {
        // Typing again hides the previous save message.
        message = "";
        switch (key)
        {
            case "⌫":
                // Backspace on an empty amount does nothing; on "0." it leaves "0".
                if (amountText.Length > 0)
                    amountText = amountText[..^1];
                return;
            case ".":
                // A second '.' is ignored, and a leading '.' becomes "0.", so "" turns into "0."
                // and "12" into "12.".
                if (!amountText.Contains('.'))
                    amountText = (amountText.Length == 0 ? "0" : amountText) + ".";
                return;
        }

        var dot = amountText.IndexOf('.');
        // Stops at two digits after the dot: with "1.25" the length is 4 and the dot is at 1, and
        // 4 - 1 = 3 is more than 2, so the key is dropped; "1.2" gives 2 and still takes a digit.
        if (dot >= 0 && amountText.Length - dot > 2) return;           // two decimals
        // Text made only of zeros with no dot is cleared before the digit is added, so "0"
        // followed by "9" becomes "9" and repeated zeros stay a single "0".
        if (dot < 0 && amountText.Replace("0", "").Length == 0 && amountText.Length > 0)
            amountText = "";                                           // 0 then 9 -> 9, not 09
        // The 9-character cap counts the dot and decimals, so the largest amounts are 999999999
        // and 999999.99.
        if (amountText.Length >= 9) return;
        amountText += key;
    }

    private async Task SaveAsync()
    {
        // Guards against a second tap while a save is still running.
        if (busy) return;
        message = "";

        // The permission check comes before busy is set, so a refused or abandoned check leaves
        // the form fully usable.
        if (!await Auth.EnsureAsync(Permission.CashExpense, "Cash expense")) return;

        busy = true;

        // SpentAt is always now, even when an older day is being viewed, and the amount comes from
        // the rounded Amount.
        var item = new ExpenseRecord
        {
            BranchCode = Store.Current.BranchCode,
            SpentAt = DateTime.Now,
            Category = category,
            Description = description,
            Reference = reference,
            Amount = Amount,
            FromDrawer = fromDrawer,
            // By name so the report reads without a lookup.
            RecordedBy = Auth.Current?.Name ?? "",
        };

        // A null result means the save worked; any other value is the text shown to the user.
        var error = await Cash.AddExpenseAsync(item);

        // Pull the drawer out now — we are handing that money over — but
        // only on a good save.
        if (error is null && item.FromDrawer && Cash.Settings.OpenDrawerOnExpense)
            await Printer.OpenDrawerAsync();

        // busy is cleared before the outcome branch so both success and error enable the buttons
        // again.
        busy = false;

        if (error is not null)
        {
            message = error;
            messageBad = true;
            return;
        }

        // Shows the saved category and amount so the user can confirm the entry before typing the
        // next one.
        message = $"{Lang.T("Saved ✓")} {Lang.T(item.Category)} {Money.Show(item.Amount)}";
        messageBad = false;

        // Ready for the next one; category and drawer stay, they are
        // usually the same run.
        amountText = "";
        // Description and reference are per-expense details, so they are cleared along with the
        // amount.
        description = "";
        reference = "";

        // The new record is stamped with today's time, so the view moves to today where it
        // appears; when today is already shown, no reload happens here.
        if (day != DateTime.Today)
            await SetDayAsync(DateTime.Today);
    }

    private void Pick(ExpenseRecord e)
    {
        // Resets the reason and error so nothing from a previously opened expense carries into
        // this dialog.
        picked = e;
        voidReason = "";
        dialogError = "";
    }

    private async Task VoidAsync()
    {
        // Nothing to cancel without a picked expense, and a call already running must finish
        // first.
        if (picked is null || busy) return;
        if (!await Auth.EnsureAsync(Permission.DeleteExpense, "Cancel an expense")) return;

        busy = true;
        // Sends the typed reason and the current user's name; an empty string is used when no user
        // is signed in.
        var error = await Cash.VoidExpenseAsync(picked, voidReason, Auth.Current?.Name ?? "");
        busy = false;

        if (error is not null)
        {
            dialogError = error;
            return;
        }

        // Only a successful cancel closes the dialog; on error it stays open with dialogError
        // shown.
        picked = null;
    }

    private async Task OpenSettingsAsync()
    {
        // The settings dialog opens only after the permission check succeeds.
        if (!await Auth.EnsureAsync(Permission.OpenSettings, "Cash settings")) return;
        showSettings = true;
    }

    private void CloseSettings()
    {
        // Hides the dialog; CashSettingsDialog stays in the tree, and Visible decides whether it
        // shows.
        showSettings = false;
        // The category set may have changed; a removed one must not
        // stay selected where it can no longer be saved.
        if (category.Length > 0 && !Cash.Settings.ExpenseCategories.Contains(category))
            category = "";
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed for each source position so the renderer can match output
        // between renders; the loops below reuse the same numbers on every pass.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wv-themed");
        builder.AddAttribute(2, "style", "display:contents");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "storebranch-screen");

        // Header
        builder.OpenElement(5, "header");
        builder.AddAttribute(6, "class", "storebranch-header");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "storebranch-header-left");
        builder.OpenElement(9, "div");
        builder.OpenElement(10, "h1");
        builder.AddContent(11, Lang.T("Cash Expense"));
        builder.CloseElement();
        builder.OpenElement(12, "p");
        builder.AddContent(13, Lang.T("Money taken out for shop costs. It shows in Reports and the Daily Closing."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(194, "div");
        builder.AddAttribute(195, "class", "corp-head-actions");
        builder.OpenElement(196, "button");
        builder.AddAttribute(197, "type", "button");
        builder.AddAttribute(198, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSettingsAsync));
        builder.AddMarkupContent(199, "⚙ ");
        builder.AddContent(200, Lang.T("Cash settings"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "main");
        builder.AddAttribute(15, "class", "corp-layout exp-layout");

        // Entry form
        builder.OpenElement(16, "section");
        builder.AddAttribute(17, "class", "storebranch-panel exp-form");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "storebranch-two-col");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "storebranch-field");
        builder.OpenElement(22, "label");
        builder.AddContent(23, Lang.T("What for? (e.g. 2 bottles softener)"));
        builder.CloseElement();
        builder.OpenElement(24, "input");
        builder.AddAttribute(25, "type", "text");
        builder.AddAttribute(26, "maxlength", "120");
        // One-way value plus an oninput binder mirrors @bind with the input event, so description
        // updates on each keystroke rather than on change.
        builder.AddAttribute(27, "value", BindConverter.FormatValue(description));
        builder.AddAttribute(28, "oninput", EventCallback.Factory.CreateBinder(this, v => description = v, description));
        // Marks value as the attribute this input changes, so the renderer keeps the DOM value and
        // the field in step.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "storebranch-field");
        builder.OpenElement(31, "label");
        builder.AddContent(32, Lang.T("Bill / receipt no."));
        builder.AddContent(33, " ");
        builder.AddContent(34, Lang.T("(optional)"));
        builder.CloseElement();
        builder.OpenElement(35, "input");
        builder.AddAttribute(36, "type", "text");
        builder.AddAttribute(37, "maxlength", "40");
        builder.AddAttribute(38, "value", BindConverter.FormatValue(reference));
        builder.AddAttribute(39, "oninput", EventCallback.Factory.CreateBinder(this, v => reference = v, reference));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "exp-body");

        // Keypad
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "exp-pad");
        builder.OpenElement(44, "div");
        // The "empty" style applies whenever the parsed amount is zero, including for text such as
        // "0.".
        builder.AddAttribute(45, "class", "exp-amount " + (Amount > 0 ? "" : "empty"));
        builder.AddContent(46, Money.Symbol);
        builder.AddContent(47, " ");
        // Shows the raw text rather than a formatted number, so a trailing "." stays visible while
        // typing.
        builder.AddContent(48, amountText.Length == 0 ? "0.00" : amountText);
        builder.CloseElement();
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "exp-keys");
        // Each lambda captures its own key because a foreach variable is new on every pass.
        foreach (var key in Keys)
        {
            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "type", "button");
            builder.AddAttribute(53, "class", key == "⌫" ? "back" : key == "C" ? "clear" : "");
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Press(key)));
            builder.AddContent(55, key);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Category, source and save
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "exp-side");
        builder.OpenElement(58, "label");
        builder.AddAttribute(59, "class", "set-label");
        builder.AddContent(60, Lang.T("Category"));
        builder.CloseElement();
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "set-chips exp-cats");
        // Chips come straight from the current cash settings, so a category added or removed in
        // settings shows on the next render.
        foreach (var cat in Cash.Settings.ExpenseCategories)
        {
            builder.OpenElement(63, "button");
            builder.AddAttribute(64, "type", "button");
            // The chip equal to the selected category gets the "on" style.
            builder.AddAttribute(65, "class", category == cat ? "set-chip on" : "set-chip");
            builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => category = cat));
            builder.AddContent(67, Lang.T(cat));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(68, "label");
        builder.AddAttribute(69, "class", "set-label");
        builder.AddContent(70, Lang.T("Paid from"));
        builder.CloseElement();
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "exp-from");

        builder.OpenElement(73, "button");
        builder.AddAttribute(74, "type", "button");
        // The two buttons set fromDrawer true or false; the "on" style follows that value.
        builder.AddAttribute(75, "class", fromDrawer ? "on" : "");
        builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => fromDrawer = true));
        builder.OpenElement(77, "strong");
        builder.AddMarkupContent(78, "💵 ");
        builder.AddContent(79, Lang.T("Cash drawer"));
        builder.CloseElement();
        builder.OpenElement(80, "small");
        builder.AddContent(81, Lang.T("Counts at closing"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(82, "button");
        builder.AddAttribute(83, "type", "button");
        builder.AddAttribute(84, "class", !fromDrawer ? "on" : "");
        builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => fromDrawer = false));
        builder.OpenElement(86, "strong");
        builder.AddMarkupContent(87, "🏦 ");
        builder.AddContent(88, Lang.T("Other"));
        builder.CloseElement();
        builder.OpenElement(89, "small");
        builder.AddContent(90, Lang.T("Bank, card, own money"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // The message block is only rendered when there is text, so clearing message hides it.
        if (!string.IsNullOrEmpty(message))
        {
            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", (messageBad ? "corp-msg bad" : "corp-msg") + " exp-msg");
            builder.AddContent(93, message);
            builder.CloseElement();
        }

        builder.OpenElement(94, "div");
        builder.AddAttribute(95, "class", "corp-actions exp-save");
        builder.OpenElement(96, "button");
        builder.AddAttribute(97, "type", "button");
        builder.AddAttribute(98, "class", "ok");
        // Only this button stops a save with no amount or no category; SaveAsync itself repeats
        // none of these checks.
        builder.AddAttribute(99, "disabled", busy || Amount <= 0 || category.Length == 0);
        builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddMarkupContent(101, "✓ ");
        builder.AddContent(102, Lang.T("Save expense"));
        builder.AddContent(103, " ");
        builder.AddContent(104, Amount > 0 ? Money.Show(Amount) : "");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Day list
        builder.OpenElement(105, "section");
        builder.AddAttribute(106, "class", "storebranch-panel corp-preview-panel");

        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "set-chips");
        foreach (var choice in Days)
        {
            builder.OpenElement(109, "button");
            builder.AddAttribute(110, "type", "button");
            // Exact DateTime equality, so day must stay at midnight for its chip to show as
            // selected.
            builder.AddAttribute(111, "class", day == choice.Date ? "set-chip on" : "set-chip");
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDayAsync(choice.Date)));
            builder.AddContent(113, choice.Label);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(114, "div");
        builder.AddAttribute(115, "class", "ord-facts exp-facts");
        builder.OpenElement(116, "div");
        builder.OpenElement(117, "small");
        builder.AddContent(118, Lang.T("From cash drawer"));
        builder.CloseElement();
        builder.OpenElement(119, "strong");
        // Both totals and the count below are computed from list on each render.
        builder.AddContent(120, Money.Show(DrawerTotal));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(121, "div");
        builder.OpenElement(122, "small");
        builder.AddContent(123, Lang.T("Paid other ways"));
        builder.CloseElement();
        builder.OpenElement(124, "strong");
        builder.AddContent(125, Money.Show(OtherTotal));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(126, "div");
        builder.OpenElement(127, "small");
        builder.AddContent(128, Lang.T("Expenses"));
        builder.CloseElement();
        builder.OpenElement(129, "strong");
        // Voided expenses stay in the list but are not counted here.
        builder.AddContent(130, list.Count(e => !e.IsVoid));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<TouchScroller>(131);
        builder.AddComponentParameter(132, "BodyClass", "corp-list");
        builder.AddComponentParameter(133, "ResetKey", day);
        // The row markup is built by the child content's own builder, so its sequence numbers
        // start again at 0.
        builder.AddAttribute(134, "ChildContent", (RenderFragment)(rows =>
        {
            // The empty note is shown only for an empty list, and the loop then adds nothing.
            if (list.Count == 0)
            {
                rows.OpenElement(0, "div");
                rows.AddAttribute(1, "class", "rp-empty");
                rows.AddContent(2, Lang.T("No expenses on this day."));
                rows.CloseElement();
            }

            // Voided rows stay visible with the "off" style, and every row, voided or not, opens
            // the dialog when tapped.
            foreach (var exp in list)
            {
                rows.OpenElement(3, "button");
                rows.AddAttribute(4, "type", "button");
                rows.AddAttribute(5, "class", exp.IsVoid ? "corp-row off" : "corp-row");
                rows.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(exp)));

                rows.OpenElement(7, "div");
                rows.AddAttribute(8, "class", "corp-row-main");
                rows.OpenElement(9, "strong");
                rows.AddContent(10, exp.SpentAt.ToString(Dates.F(""), Lang.Culture));
                rows.AddMarkupContent(11, " • ");
                rows.AddContent(12, Lang.T(exp.Category));
                rows.CloseElement();
                rows.OpenElement(13, "span");
                // A dash stands in for a blank description, and the reference is only added when
                // it has text.
                rows.AddContent(14, string.IsNullOrWhiteSpace(exp.Description) ? "—" : exp.Description);
                rows.AddContent(15, " ");
                rows.AddContent(16, string.IsNullOrWhiteSpace(exp.Reference) ? "" : "• " + exp.Reference);
                rows.CloseElement();
                rows.OpenElement(17, "small");
                rows.AddContent(18, exp.FromDrawer ? "💵 " + Lang.T("Cash drawer") : "🏦 " + Lang.T("Other"));
                rows.AddMarkupContent(19, " • ");
                rows.AddContent(20, exp.RecordedBy);
                // Voided entries also show the reason and who cancelled them.
                if (exp.IsVoid)
                {
                    rows.AddMarkupContent(21, " • ✕ ");
                    rows.AddContent(22, Lang.T("Cancelled"));
                    rows.AddContent(23, ": ");
                    rows.AddContent(24, exp.VoidReason);
                    rows.AddContent(25, " (");
                    rows.AddContent(26, exp.VoidedBy);
                    rows.AddContent(27, ")");
                }
                rows.CloseElement();
                rows.CloseElement();

                rows.OpenElement(28, "div");
                rows.AddAttribute(29, "class", "corp-row-side");
                rows.OpenElement(30, "strong");
                // The amount style marks a voided entry apart from an active one.
                rows.AddAttribute(31, "class", exp.IsVoid ? "exp-void" : "ord-due");
                rows.AddContent(32, Money.Show(exp.Amount));
                rows.CloseElement();
                rows.CloseElement();

                rows.CloseElement();
            }
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Detail / cancel dialog
        var current = picked;
        // The dialog is built from a single read of picked, and only when an expense is selected.
        if (current is not null)
        {
            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "dxpos-overlay top");
            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "corp-dialog");

            builder.OpenElement(139, "h2");
            builder.AddContent(140, Lang.T(current.Category));
            builder.AddMarkupContent(141, " • ");
            builder.AddContent(142, Money.Show(current.Amount));
            builder.CloseElement();

            builder.OpenElement(143, "p");
            builder.AddContent(144, current.SpentAt.ToString(Dates.F(""), Lang.Culture));
            builder.AddMarkupContent(145, " • ");
            builder.AddContent(146, current.RecordedBy);
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(current.Description))
            {
                builder.OpenElement(147, "p");
                builder.AddContent(148, current.Description);
                builder.CloseElement();
            }

            // A voided expense can only be viewed; its dialog offers no action but Back.
            if (current.IsVoid)
            {
                builder.OpenElement(149, "div");
                builder.AddAttribute(150, "class", "rp-empty error");
                builder.AddMarkupContent(151, "✕ ");
                builder.AddContent(152, Lang.T("Cancelled"));
                builder.AddContent(153, ": ");
                builder.AddContent(154, current.VoidReason);
                builder.AddContent(155, " (");
                builder.AddContent(156, current.VoidedBy);
                builder.AddContent(157, ")");
                builder.CloseElement();

                builder.OpenElement(158, "div");
                builder.AddAttribute(159, "class", "corp-dialog-actions");
                builder.OpenElement(160, "button");
                builder.AddAttribute(161, "type", "button");
                builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => picked = null));
                builder.AddContent(163, Lang.T("Back"));
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(164, "div");
                builder.AddAttribute(165, "class", "storebranch-field");
                builder.OpenElement(166, "label");
                builder.AddContent(167, Lang.T("Cancel this expense? Type the reason"));
                builder.CloseElement();
                // The reason input is bound like the form inputs, so the cancel button's state
                // follows each keystroke.
                builder.OpenElement(168, "input");
                builder.AddAttribute(169, "type", "text");
                builder.AddAttribute(170, "maxlength", "120");
                builder.AddAttribute(171, "placeholder", Lang.T("e.g. typed the wrong amount"));
                builder.AddAttribute(172, "value", BindConverter.FormatValue(voidReason));
                builder.AddAttribute(173, "oninput", EventCallback.Factory.CreateBinder(this, v => voidReason = v, voidReason));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                if (!string.IsNullOrEmpty(dialogError))
                {
                    builder.OpenElement(174, "div");
                    builder.AddAttribute(175, "class", "rp-empty error");
                    builder.AddContent(176, dialogError);
                    builder.CloseElement();
                }

                builder.OpenElement(177, "div");
                builder.AddAttribute(178, "class", "corp-dialog-actions");
                builder.OpenElement(179, "button");
                builder.AddAttribute(180, "type", "button");
                // Back is disabled while a cancel is running, so the dialog stays open until
                // VoidAsync returns.
                builder.AddAttribute(181, "disabled", busy);
                builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => picked = null));
                builder.AddContent(183, Lang.T("Back"));
                builder.CloseElement();
                builder.OpenElement(184, "button");
                builder.AddAttribute(185, "type", "button");
                builder.AddAttribute(186, "class", "danger");
                // Cancelling needs a reason that is not blank and no call in progress.
                builder.AddAttribute(187, "disabled", busy || string.IsNullOrWhiteSpace(voidReason));
                builder.AddAttribute(188, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VoidAsync));
                builder.AddMarkupContent(189, "✕ ");
                builder.AddContent(190, Lang.T("Cancel expense"));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        // Its OnClose runs CloseSettings, which hides the dialog and drops a selected category
        // that no longer exists.
        builder.OpenComponent<CashSettingsDialog>(191);
        builder.AddComponentParameter(192, "Visible", showSettings);
        builder.AddComponentParameter(193, "OnClose", EventCallback.Factory.Create(this, CloseSettings));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
