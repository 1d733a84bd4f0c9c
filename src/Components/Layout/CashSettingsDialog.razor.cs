/*
 * Edits the cash-register settings in a component that renders either as a modal overlay or
 * inline, and draws the same Form fragment in both cases. When Visible goes from false to true,
 * the injected cash service's current settings are copied into a private form object and two text
 * fields, so all edits work on copies. Category chips and the add box change the form's list
 * directly. The note/coin and float fields stay raw text until SaveAsync parses and validates
 * them, writes them into the form and passes it to the service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.Layout;

// Cash-drawer configuration — business cash-register setup.
public class CashSettingsDialog : ComponentBase
{
    [Inject] private CashService Cash { get; set; } = default!;

    [Parameter] public bool Visible { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>When true it renders inline (no overlay) as a tab/page.</summary>
    [Parameter] public bool Inline { get; set; }

    /// <summary>
    /// Amounts are parsed and formatted with the invariant culture, so "12.50" means the same on
    /// any regional setting and a comma is never a decimal separator. SaveAsync relies on this,
    /// because it splits the notes text on commas.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// True only while the service's save is awaited; it disables the Back, Default categories and
    /// Save buttons so a second save cannot start.
    /// </summary>
    private bool saving;

    /// <summary>
    /// Working copy filled by Load. Its Denominations and FirstDayFloat are updated from the text
    /// fields only after SaveAsync's checks all pass.
    /// </summary>
    private CashSettings form = new();
    private string newCategory = "";
    private string notesText = "";
    /// <summary>
    /// Raw user text for the float. It is validated only on save, so the user can type partial
    /// values freely.
    /// </summary>
    private string floatText = "";
    private string error = "";
    /// <summary>
    /// Set after a successful inline save, and shown only while error is empty.
    /// </summary>
    private string savedNote = "";

    /// <summary>
    /// Holds the last Visible value so OnParametersSet reloads only on the closed-to-open edge.
    /// Reloading on every parent re-render would wipe unsaved edits.
    /// </summary>
    private bool wasVisible;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When hidden, nothing renders, but the field values are kept until the next Load.
        if (!Visible) return;

        // The inline and overlay branches use different sequence numbers (0–2 and 3–7), so the
        // diff treats switching between them as different content.
        if (Inline)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "cash-inline");
            builder.AddContent(2, Form);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "dxpos-overlay top");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "corp-dialog wide");
        builder.AddContent(7, Form);
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Loads only when the dialog has just been opened.
        if (Visible && !wasVisible) Load();
        wasVisible = Visible;
    }

    private void Load()
    {
        var s = Cash.Settings;
        form = new CashSettings
        {
            ExpenseCategories = s.ExpenseCategories.ToList(),
            Denominations = s.Denominations.ToList(),
            OpenDrawerOnExpense = s.OpenDrawerOnExpense,
            FirstDayFloat = s.FirstDayFloat
        };
        // Whole values are written without decimals and fractional values with two. For example,
        // denominations 100 and 0.5 become "100, 0.50".
        notesText = string.Join(", ", form.Denominations.Select(d =>
            d.ToString(d % 1 == 0 ? "0" : "0.00", Inv)));
        // For example, a float of 200 is shown as "200.00".
        floatText = form.FirstDayFloat.ToString("0.00", Inv);
        newCategory = ""; error = "";
    }

    private void AddCategory()
    {
        // Input is trimmed, and blank input is ignored.
        var name = newCategory.Trim();
        if (name.Length == 0) return;
        // Duplicates are checked without regard to case, so "gas" is not added when "Gas" exists.
        // The box is still cleared either way.
        if (!form.ExpenseCategories.Any(c =>
                string.Equals(c, name, StringComparison.OrdinalIgnoreCase)))
            form.ExpenseCategories.Add(name);
        newCategory = "";
    }

    private void OnCategoryKey(KeyboardEventArgs e)
    {
        // Enter in the category box works like the Add button.
        if (e.Key == "Enter") AddCategory();
    }

    private void ResetCategories()
    {
        // Only the working form changes; the defaults are stored only if Save succeeds.
        form.ExpenseCategories = CashSettings.DefaultCategories();
    }

    private async Task SaveAsync()
    {
        error = "";
        var dens = new List<decimal>();
        // Splits on comma, semicolon or space and drops empty pieces, so "100, 50;20" yields three
        // parts. Empty text yields an empty list, which the help text describes as entering the
        // total cash instead of counting.
        foreach (var part in (notesText ?? "").Split(new[] { ',', ';', ' ' },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            // The first part that does not parse, or is zero or negative, stops the save with an
            // error naming it. For example, "20, abc" reports "abc", and the form is left
            // unchanged.
            if (!decimal.TryParse(part.Trim(), System.Globalization.NumberStyles.Number,
                    Inv, out var d) || d <= 0)
            { error = Lang.T("\"{0}\" is not a note or coin value.", part.Trim()); return; }
            dens.Add(d);
        }
        // A blank float counts as 0. A negative or non-numeric float stops the save.
        if (!decimal.TryParse((floatText ?? "").Trim().Length == 0 ? "0" : floatText.Trim(),
                System.Globalization.NumberStyles.Number, Inv, out var fl) || fl < 0)
        { error = Lang.T("Type the first day's cash as a number, e.g. 200."); return; }

        // An empty category list is refused, and this check runs after both text fields are
        // validated.
        if (form.ExpenseCategories.Count == 0)
        { error = Lang.T("Keep at least one category."); return; }

        // The form is written only after every check has passed.
        form.Denominations = dens;
        form.FirstDayFloat = fl;

        saving = true;
        // A non-null result from the service is treated as an error message. It is shown, and the
        // dialog stays open.
        var err = await Cash.SaveSettingsAsync(form);
        saving = false;
        if (err is not null) { error = err; return; }
        // Shown inline: stay open so the owner sees it saved
        // and can adjust again. In the overlay it closes.
        if (Inline) { savedNote = Lang.T("Saved ✓"); return; }
        // In the overlay, a successful save notifies the parent through OnClose.
        await OnClose.InvokeAsync();
    }

    private Task CloseAsync() => OnClose.InvokeAsync();

    /// <summary>
    /// Shared by both layouts. Its sequence numbers start at 8 so they stay apart from those in
    /// BuildRenderTree.
    /// </summary>
    private RenderFragment Form => builder =>
    {
        if (!Inline)
        {
            builder.OpenElement(8, "h2");
            builder.AddMarkupContent(9, "⚙ ");
            builder.AddContent(10, Lang.T("Cash settings"));
            builder.CloseElement();
            builder.AddMarkupContent(11, "\n");
            builder.OpenElement(12, "p");
            builder.AddContent(13, Lang.T("Expense buttons, notes & coins for counting, and the first day's float."));
            builder.CloseElement();
        }

        builder.OpenElement(14, "label");
        builder.AddAttribute(15, "class", "set-label");
        builder.AddContent(16, Lang.T("Expense categories"));
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "set-chips");
        // Loops over a copy of the category list, with one removable chip per category.
        foreach (var cat in form.ExpenseCategories.ToList())
        {
            // Each chip's click handler captures its own copy of the category and removes that
            // exact string.
            var c = cat;
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "type", "button");
            builder.AddAttribute(22, "class", "set-chip");
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => { form.ExpenseCategories.Remove(c); }));
            // The label is passed through Lang.T, but the removal uses the raw stored value.
            builder.AddContent(24, Lang.T(c));
            builder.AddMarkupContent(25, " ✕");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "exp-add-row");
        builder.OpenElement(29, "input");
        builder.AddAttribute(30, "type", "text");
        builder.AddAttribute(31, "maxlength", "40");
        builder.AddAttribute(32, "placeholder", Lang.T("New category, e.g. Gas"));
        builder.AddAttribute(33, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnCategoryKey));
        // The value attribute, the oninput binder and SetUpdatesAttributeName form a manual
        // two-way bind. newCategory updates on every keystroke, so the Add button's disabled state
        // follows the typing.
        builder.AddAttribute(34, "value", BindConverter.FormatValue(newCategory));
        builder.AddAttribute(35, "oninput", EventCallback.Factory.CreateBinder(this,
            value => newCategory = value, newCategory));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n");
        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "type", "button");
        // Add is disabled while the box is blank or only whitespace.
        builder.AddAttribute(39, "disabled", string.IsNullOrWhiteSpace(newCategory));
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCategory));
        builder.AddMarkupContent(41, "＋ ");
        builder.AddContent(42, Lang.T("Add"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "storebranch-two-col");

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "storebranch-field");
        builder.OpenElement(47, "label");
        builder.AddContent(48, Lang.T("Notes & coins for counting (comma between)"));
        builder.CloseElement();
        builder.AddMarkupContent(49, "\n");
        builder.OpenElement(50, "input");
        builder.AddAttribute(51, "type", "text");
        builder.AddAttribute(52, "maxlength", "120");
        // Same manual binding as the category box; the text is parsed only in SaveAsync.
        builder.AddAttribute(53, "value", BindConverter.FormatValue(notesText));
        builder.AddAttribute(54, "oninput", EventCallback.Factory.CreateBinder(this,
            value => notesText = value, notesText));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n");
        builder.OpenElement(56, "small");
        builder.AddAttribute(57, "class", "set-help");
        builder.AddContent(58, Lang.T("Empty = type the total cash instead of counting each note."));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n");

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "storebranch-field");
        builder.OpenElement(62, "label");
        builder.AddContent(63, Lang.T("Cash in the drawer on the first day"));
        builder.CloseElement();
        builder.AddMarkupContent(64, "\n");
        builder.OpenElement(65, "input");
        builder.AddAttribute(66, "type", "text");
        builder.AddAttribute(67, "inputmode", "decimal");
        builder.AddAttribute(68, "maxlength", "10");
        builder.AddAttribute(69, "value", BindConverter.FormatValue(floatText));
        builder.AddAttribute(70, "oninput", EventCallback.Factory.CreateBinder(this,
            value => floatText = value, floatText));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n");
        builder.OpenElement(72, "small");
        builder.AddAttribute(73, "class", "set-help");
        builder.AddContent(74, Lang.T("After the first closing, the float kept is used."));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(75, "button");
        builder.AddAttribute(76, "type", "button");
        // The "enabled" class marks the toggle as on; each click flips the flag on the working
        // form.
        builder.AddAttribute(77, "class", "storebranch-toggle " + (form.OpenDrawerOnExpense ? "enabled" : ""));
        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => { form.OpenDrawerOnExpense = !form.OpenDrawerOnExpense; }));
        builder.AddMarkupContent(79, "<span class=\"storebranch-toggle-switch\"><span></span></span>\n");
        builder.OpenElement(80, "div");
        builder.OpenElement(81, "strong");
        builder.AddContent(82, Lang.T("Open the cash drawer after an expense"));
        builder.CloseElement();
        builder.AddMarkupContent(83, "\n");
        builder.OpenElement(84, "small");
        builder.AddContent(85, Lang.T("Only for expenses paid from the drawer."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The saved note is hidden whenever an error is present.
        if (!string.IsNullOrEmpty(savedNote) && string.IsNullOrEmpty(error))
        {
            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "corp-msg");
            builder.AddContent(88, savedNote);
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(error))
        {
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "rp-empty error");
            builder.AddContent(91, error);
            builder.CloseElement();
        }

        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "corp-dialog-actions");
        // Back appears only in the overlay; the inline form has no close button.
        if (!Inline)
        {
            builder.OpenElement(94, "button");
            builder.AddAttribute(95, "type", "button");
            builder.AddAttribute(96, "disabled", saving);
            builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
            builder.AddContent(98, Lang.T("Back"));
            builder.CloseElement();
        }
        builder.OpenElement(99, "button");
        builder.AddAttribute(100, "type", "button");
        builder.AddAttribute(101, "disabled", saving);
        builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetCategories));
        builder.AddMarkupContent(103, "↺ ");
        builder.AddContent(104, Lang.T("Default categories"));
        builder.CloseElement();
        builder.AddMarkupContent(105, "\n");
        builder.OpenElement(106, "button");
        builder.AddAttribute(107, "type", "button");
        builder.AddAttribute(108, "class", "ok");
        builder.AddAttribute(109, "disabled", saving);
        // Save runs the validation and persistence in SaveAsync.
        builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddMarkupContent(111, "✓ ");
        builder.AddContent(112, Lang.T("Save"));
        builder.CloseElement();
        builder.CloseElement();
    };
}
