/*
 * Edits the two preset lists a cashier picks from, colours and brands (brands sorted into named
 * groups), directly in the shared `Presets.Current` data. Each change is persisted with
 * `SaveAsync`, and the outcome is shown in the header status. One set of `editor`/draft fields
 * drives a single dialog for adding or editing a colour, brand or group; `SaveEditor` checks the
 * name for uniqueness and applies it. Deletes and resets go through `Confirm`, which stores a
 * deferred action that `RunConfirm` runs only after the user agrees. The page is rendered by hand:
 * each helper is wrapped in a region so its own sequence numbers can start at 0.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.SettingsPages;

[Route("/settings/colours")]
[Route("/settings/brands")]
public class ColoursBrands : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    /// <summary>
    /// The page mutates the lists inside `Presets.Current` in place, then calls `SaveAsync`, so the
    /// service's in-memory copy and what is shown stay the same object.
    /// </summary>
    [Inject] private PresetService Presets { get; set; } = null!;

    /// <summary>
    /// Holds "colours" or "brands"; `BuildRenderTree` shows the brands panel for any value other
    /// than "colours".
    /// </summary>
    private string tab = "colours";
    /// <summary>
    /// Stays as the header status until the first save result, a reset result or a load error
    /// replaces it.
    /// </summary>
    private string statusText = Lang.T("Saved on this PC");
    private bool statusIsError;

    protected override void OnInitialized()
    {
        // Both routes reach this component, so the URL only chooses which tab opens first.
        if (Nav.Uri.Contains("/settings/brands", StringComparison.OrdinalIgnoreCase))
            tab = "brands";
        // Starts on the first group; with no groups this is "", which empties the brand grid and
        // hides the rename and delete group buttons.
        selectedGroup = Presets.Current.BrandGroups.FirstOrDefault() ?? "";
        // A load failure reported by the service is shown as an error status in place of the
        // default text.
        if (Presets.LoadError is not null)
        {
            statusText = Presets.LoadError;
            statusIsError = true;
        }
    }

    // ---- Colours --------------------------------------------------

    private string selectedColour = "";

    /// <summary>
    /// Looks up by exact, case-sensitive name; null when nothing is selected, which disables Edit,
    /// Move and Delete in `RenderTools`.
    /// </summary>
    private ColourOption? SelectedColour =>
        Presets.Current.Colours.FirstOrDefault(c => c.Name == selectedColour);

    private void SwitchTab(string t) => tab = t;

    // ---- Brands ---------------------------------------------------

    private string selectedGroup = "";
    private string selectedBrand = "";

    /// <summary>
    /// Same lookup as `SelectedColour`, but for brands; null disables the brand tools.
    /// </summary>
    private BrandOption? SelectedBrand =>
        Presets.Current.Brands.FirstOrDefault(b => b.Name == selectedBrand);

    private void SelectGroup(string g)
    {
        selectedGroup = g;
        // Cleared because the old brand may belong to another group and would no longer be visible
        // in the grid, yet the tools would still act on it.
        selectedBrand = "";
    }

    // ---- Editor (shared by add/edit of colour, brand and group) ---

    private string editor = "";        // "" closed; colour-add/edit, brand-add/edit, group-add/edit
    private string editorTitle = "";
    private string editorError = "";
    private string draftName = "";
    /// <summary>
    /// Default picker value used for new colours and for colours whose Css is not a plain hex.
    /// </summary>
    private string draftHex = "#2477e8";
    private string draftLook = "Plain";
    private string draftGroup = "";
    private string originalName = "";   // name being edited (for uniqueness checks / renames)
    /// <summary>
    /// Css of the colour being edited, so that the "Keep current" look can save it back unchanged.
    /// </summary>
    private string originalCss = "";

    /// <summary>
    /// Order here is the order of the look chips; "Keep current" is only offered when
    /// `hasCustomLook` is true.
    /// </summary>
    private static readonly string[] Looks =
        ["Plain", "Stripe", "Check", "Dots", "Multi colour", "Keep current"];

    /// <summary>
    /// Builds the saved Css from the picker hex and the chosen look, e.g. hex "#ff0000" with
    /// "Stripe" gives 6px red bands alternating with 6px light grey. "Multi colour" ignores the
    /// hex, "Keep current" returns `originalCss`, and "Plain" or any unknown look yields the bare
    /// hex.
    /// </summary>
    private string DraftCss => draftLook switch
    {
        "Stripe" => $"repeating-linear-gradient(90deg,{draftHex} 0 6px,#f2f2f2 6px 12px)",
        "Check" => $"repeating-conic-gradient({draftHex} 0 25%,#f2f2f2 0 50%) 0 0/14px 14px",
        "Dots" => $"radial-gradient(circle,#f7f7f7 0 22%,transparent 24%) 0 0/12px 12px,{draftHex}",
        "Multi colour" => "linear-gradient(90deg,#f44336,#ffeb3b,#4caf50,#2196f3,#9c27b0)",
        "Keep current" => originalCss,
        _ => draftHex,
    };

    /// <summary>
    /// True when the colour being edited has a Css that is not a plain six-digit hex, which makes
    /// the "Keep current" chip appear.
    /// </summary>
    private bool hasCustomLook;

    private void AddColour()
    {
        // `OpenEditor` resets the name fields first; the colour-specific defaults are set after
        // it.
        OpenEditor("colour-add", Lang.T("Add Colour"), "");
        draftHex = "#2477e8";
        draftLook = "Plain";
        hasCustomLook = false;
    }

    private void EditColour()
    {
        // With no colour selected, no editor opens.
        if (SelectedColour is not { } c) return;
        OpenEditor("colour-edit", Lang.T("Edit Colour"), c.Name);
        originalCss = c.Css;
        // Only "#" plus exactly six hex digits counts as plain, e.g. "#A1b2C3". "#abc" or a
        // gradient does not, so the picker starts at the default and the look is "Keep current";
        // saving untouched then keeps the original Css.
        var simple = System.Text.RegularExpressions.Regex.IsMatch(c.Css ?? "", "^#[0-9a-fA-F]{6}$");
        draftHex = simple ? c.Css : "#2477e8";
        hasCustomLook = !simple;
        draftLook = simple ? "Plain" : "Keep current";
    }

    /// <summary>
    /// `direction` is -1 or +1 and swaps with the neighbour. Example: [Red, Blue, Green] with Blue
    /// selected and -1 gives i=1, j=0, resulting in [Blue, Red, Green].
    /// </summary>
    private async Task MoveColour(int direction)
    {
        var list = Presets.Current.Colours;
        var i = list.FindIndex(c => c.Name == selectedColour);
        var j = i + direction;
        // An unselected colour or a move past either end does nothing and skips the save.
        if (i < 0 || j < 0 || j >= list.Count) return;
        (list[i], list[j]) = (list[j], list[i]);
        await SaveAsync();
    }

    private void AskDeleteColour()
    {
        // The delete only happens inside the deferred action, which runs once the user presses the
        // confirm button.
        if (SelectedColour is not { } c) return;
        Confirm(Lang.T("Delete {0}?", c.Name), Lang.T("It will no longer appear in the colour picker."),
            "🗑 Delete", async () =>
            {
                Presets.Current.Colours.Remove(c);
                selectedColour = "";
                await SaveAsync();
            });
    }

    private void AddBrand()
    {
        OpenEditor("brand-add", Lang.T("Add Brand"), "");
        // A new brand defaults to the selected group, otherwise to the first group in the list.
        draftGroup = selectedGroup.Length > 0 ? selectedGroup : Presets.Current.BrandGroups.First();
    }

    private void EditBrand()
    {
        if (SelectedBrand is not { } b) return;
        OpenEditor("brand-edit", Lang.T("Edit Brand"), b.Name);
        // Editing starts from the brand's current group, which can be changed with the group
        // chips.
        draftGroup = b.Group;
    }

    private async Task MoveBrand(int direction)
    {
        // Moves within its own group only
        var list = Presets.Current.Brands;
        var i = list.FindIndex(b => b.Name == selectedBrand);
        if (i < 0) return;
        // Steps over brands of other groups until it reaches the nearest brand in the same group.
        // Example: [A(g1), X(g2), B(g1)] with A selected and +1 checks X, skips it, lands on B and
        // gives [B, X, A]; X keeps its place.
        var j = i + direction;
        while (j >= 0 && j < list.Count && list[j].Group != list[i].Group) j += direction;
        // No same-group neighbour in that direction means nothing is moved or saved.
        if (j < 0 || j >= list.Count) return;
        (list[i], list[j]) = (list[j], list[i]);
        await SaveAsync();
    }

    private void AskDeleteBrand()
    {
        if (SelectedBrand is not { } b) return;
        Confirm(Lang.T("Delete {0}?", b.Name), Lang.T("It will no longer appear in the brand picker."),
            "🗑 Delete", async () =>
            {
                Presets.Current.Brands.Remove(b);
                selectedBrand = "";
                await SaveAsync();
            });
    }

    private void AddGroup() => OpenEditor("group-add", Lang.T("Add Brand Group"), "");

    private void RenameGroup()
    {
        // Renaming needs a selected group.
        if (selectedGroup.Length == 0) return;
        OpenEditor("group-edit", Lang.T("Rename Group"), selectedGroup);
    }

    private void AskDeleteGroup()
    {
        var g = selectedGroup;
        if (g.Length == 0) return;
        // The last remaining group cannot be deleted; an error status is shown instead of a
        // confirm dialog.
        if (Presets.Current.BrandGroups.Count <= 1)
        {
            ShowError(Lang.T("Keep at least one group."));
            return;
        }
        // Counted when the dialog opens, so the message shows the number of brands at that moment.
        var count = Presets.Current.Brands.Count(b => b.Group == g);
        Confirm(Lang.T("Delete group {0}?", g),
            Lang.T("This also deletes the {0} brand(s) inside it.", count),
            "🗑 Delete", async () =>
            {
                // Brands of the group are removed first, then the group itself; the selection then
                // moves to the first remaining group, or "" if none are left.
                Presets.Current.Brands.RemoveAll(b => b.Group == g);
                Presets.Current.BrandGroups.Remove(g);
                selectedGroup = Presets.Current.BrandGroups.FirstOrDefault() ?? "";
                await SaveAsync();
            });
    }

    // ---- Editor save ----------------------------------------------

    private void OpenEditor(string kind, string title, string name)
    {
        // Clears any earlier error and records the starting name, which `SaveEditor` uses for its
        // uniqueness check and to find the entry being edited.
        editor = kind;
        editorTitle = title;
        editorError = "";
        draftName = name;
        originalName = name;
    }

    private async Task SaveEditor()
    {
        // A blank or whitespace name leaves the dialog open without any message; the Save button
        // is also disabled in that case.
        var name = (draftName ?? "").Trim();
        if (name.Length == 0) return;
        var data = Presets.Current;
        // Matches any existing name ignoring case, but is always false when the new name equals
        // `originalName` ignoring case. So keeping a name, or changing only its letter case (e.g.
        // "Red" to "red"), passes. For adds `originalName` is "", so any clash is caught.
        bool Exists(IEnumerable<string> names) =>
            names.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(name, originalName, StringComparison.OrdinalIgnoreCase));

        switch (editor)
        {
            case "colour-add":
            case "colour-edit":
                if (Exists(data.Colours.Select(c => c.Name)))
                {
                    editorError = Lang.T("That colour already exists.");
                    return;
                }
                // The Css is taken from `DraftCss` at save time, so it reflects the last picker
                // value and look.
                var colour = new ColourOption(name, DraftCss);
                if (editor == "colour-add") data.Colours.Add(colour);
                else
                {
                    // The edited entry is found by its exact original name and replaced at the
                    // same index, so its position in the list is kept; if it is not found, the
                    // list is left as it was.
                    var i = data.Colours.FindIndex(c => c.Name == originalName);
                    if (i >= 0) data.Colours[i] = colour;
                }
                // The selection follows the new name, so the tools stay enabled after a rename.
                selectedColour = name;
                break;

            case "brand-add":
            case "brand-edit":
                if (Exists(data.Brands.Select(b => b.Name)))
                {
                    editorError = Lang.T("That brand already exists.");
                    return;
                }
                var brand = new BrandOption(name, draftGroup);
                if (editor == "brand-add") data.Brands.Add(brand);
                else
                {
                    var i = data.Brands.FindIndex(b => b.Name == originalName);
                    if (i >= 0) data.Brands[i] = brand;
                }
                // Switching to the brand's group keeps the saved brand visible in the grid, even
                // if it was moved to another group.
                selectedGroup = draftGroup;
                selectedBrand = name;
                break;

            case "group-add":
                if (Exists(data.BrandGroups))
                {
                    editorError = Lang.T("That group already exists.");
                    return;
                }
                data.BrandGroups.Add(name);
                selectedGroup = name;
                break;

            case "group-edit":
                if (Exists(data.BrandGroups))
                {
                    editorError = Lang.T("That group already exists.");
                    return;
                }
                // Renaming a group replaces it in place and rewrites every brand whose group
                // exactly matches the old name through a `with` copy, so those brands stay in the
                // renamed group.
                var gi = data.BrandGroups.IndexOf(originalName);
                if (gi >= 0) data.BrandGroups[gi] = name;
                for (var i = 0; i < data.Brands.Count; i++)
                    if (data.Brands[i].Group == originalName)
                        data.Brands[i] = data.Brands[i] with { Group = name };
                selectedGroup = name;
                break;
        }

        // Reached only after validation passes; every error path returns earlier, which leaves the
        // dialog open with `editorError` shown.
        editor = "";
        await SaveAsync();
    }

    // ---- Defaults -------------------------------------------------

    private void AskReset(string which)
    {
        // `which` is "colours" for the colour list; any other value resets brands and groups.
        Confirm(Lang.T("Reset to the default list?"),
            which == "colours"
                ? Lang.T("Your colour list will be replaced by the standard DorviNor list.")
                : Lang.T("Your brands and groups will be replaced by the standard Malaysia list."),
            "↺ Reset", async () =>
            {
                // The reset is done by the service, which returns an error message or null; the
                // page does not call `SaveAsync` here.
                var error = which == "colours"
                    ? await Presets.ResetColoursAsync()
                    : await Presets.ResetBrandsAsync();
                // Selections are cleared because the old names may not exist in the default lists.
                selectedColour = "";
                selectedBrand = "";
                selectedGroup = Presets.Current.BrandGroups.FirstOrDefault() ?? "";
                ShowResult(error);
            });
    }

    // ---- Confirm dialog and save ----------------------------------

    private string confirmTitle = "";
    private string confirmText = "";
    private string confirmButton = "Delete";
    /// <summary>
    /// A non-null value is what makes `BuildRenderTree` show the confirm dialog.
    /// </summary>
    private Func<Task>? confirmAction;

    /// <summary>
    /// Only stores the dialog's texts and action; the dialog appears on the next render, and
    /// nothing runs until `RunConfirm`.
    /// </summary>
    private void Confirm(string title, string text, string button, Func<Task> action)
    {
        confirmTitle = title;
        confirmText = text;
        confirmButton = button;
        confirmAction = action;
    }

    private async Task RunConfirm()
    {
        // The action is taken and the field cleared before awaiting, so the dialog closes and a
        // second click cannot run the same action again.
        var action = confirmAction;
        confirmAction = null;
        if (action is not null) await action();
    }

    private async Task SaveAsync()
    {
        // The service returns null on success or an error message, which `ShowResult` turns into
        // the status text.
        ShowResult(await Presets.SaveAsync());
    }

    private void ShowResult(string? error)
    {
        statusIsError = error is not null;
        // On success the status shows the current local time, formatted with the pattern from
        // `Dates.F("")` under the invariant culture.
        statusText = error ?? Lang.T("Saved {0}", DateTime.Now.ToString(Dates.F(""),
            System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Sets an error status without saving anything.
    /// </summary>
    private void ShowError(string message)
    {
        statusIsError = true;
        statusText = message;
    }

    /// <summary>
    /// Two letters for the brand badge: "Ralph Lauren" gives "RL", "nike" gives "NI", "X" gives
    /// "X", "A b c" gives "AB" (only the first two words count), and a blank name gives "?".
    /// </summary>
    private static string Initials(string brand)
    {
        var words = brand.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "?";
        if (words.Length == 1) return words[0][..Math.Min(2, words[0].Length)].ToUpperInvariant();
        return $"{words[0][0]}{words[1][0]}".ToUpperInvariant();
    }

    // ---- Layout ---------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The outer div holds the header, tabs and active panel; the editor and confirm overlays
        // are emitted after it closes, as siblings.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-screen");

        builder.OpenRegion(2);
        RenderHeader(builder);
        builder.CloseRegion();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "cb-tabs");
        builder.OpenRegion(5);
        RenderTab(builder, "colours", "🎨", Lang.T("Colours"), Presets.Current.Colours.Count);
        builder.CloseRegion();
        builder.OpenRegion(6);
        RenderTab(builder, "brands", "🏷", Lang.T("Brands"), Presets.Current.Brands.Count);
        builder.CloseRegion();
        builder.CloseElement();

        if (tab == "colours")
        {
            builder.OpenRegion(7);
            RenderColours(builder);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(8);
            RenderBrands(builder);
            builder.CloseRegion();
        }
        builder.CloseElement();

        // An empty `editor` means the dialog is closed.
        if (editor != "")
        {
            builder.OpenRegion(9);
            RenderEditor(builder);
            builder.CloseRegion();
        }

        if (confirmAction is not null)
        {
            builder.OpenRegion(10);
            RenderConfirm(builder);
            builder.CloseRegion();
        }
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "settings-header");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "settings-header-left");
        builder.OpenElement(4, "div");
        builder.OpenElement(5, "h1");
        builder.AddContent(6, Lang.T("Colours & Brands"));
        builder.CloseElement();
        builder.OpenElement(7, "p");
        builder.AddContent(8, Lang.T("Lists the cashier picks from when tagging garments."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "div");
        // The extra class marks a failed save or load in the header.
        builder.AddAttribute(10, "class", statusIsError ? "settings-save-status status-error" : "settings-save-status");
        builder.AddMarkupContent(11, "<span class=\"settings-status-dot\"></span>");
        builder.OpenElement(12, "div");
        builder.OpenElement(13, "strong");
        builder.AddContent(14, Lang.T("Auto Save"));
        builder.CloseElement();
        builder.OpenElement(15, "small");
        builder.AddContent(16, statusText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderTab(RenderTreeBuilder builder, string name, string icon, string label, int count)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", tab == name ? "cb-tab on" : "cb-tab");
        // Each tab's handler captures its own `name`, so a click switches to that tab.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchTab(name)));
        builder.AddMarkupContent(4, icon + " ");
        builder.AddContent(5, label);
        builder.AddContent(6, " ");
        builder.OpenElement(7, "small");
        builder.AddContent(8, count);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderColours(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cb-panel");

        // The grid is passed as the scroller's child content and reads `Presets.Current.Colours`
        // each time it renders.
        RenderFragment grid = content =>
        {
            content.OpenElement(0, "div");
            content.AddAttribute(1, "class", "cb-grid");
            foreach (var colour in Presets.Current.Colours)
            {
                content.OpenElement(2, "button");
                content.AddAttribute(3, "type", "button");
                content.AddAttribute(4, "class", selectedColour == colour.Name ? "cb-colour selected" : "cb-colour");
                // Each iteration's `colour` is captured separately, so a click selects the swatch
                // that was pressed.
                content.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => selectedColour = colour.Name));
                content.OpenElement(6, "span");
                content.AddAttribute(7, "class", "cb-swatch");
                content.AddAttribute(8, "style", "background:" + colour.Css + ";");
                content.CloseElement();
                content.OpenElement(9, "strong");
                // Colour names are passed through `Lang.T` for display, unlike brand names, which
                // are shown as stored.
                content.AddContent(10, Lang.T(colour.Name));
                content.CloseElement();
                content.CloseElement();
            }
            content.CloseElement();
        };

        builder.OpenComponent<TouchScroller>(2);
        builder.AddComponentParameter(3, "BodyClass", "cb-grid-scroll");
        builder.AddAttribute(4, "ChildContent", grid);
        builder.CloseComponent();

        builder.OpenRegion(5);
        // The shared toolbar gets the colour handlers; `SelectedColour is null` disables Edit,
        // Move and Delete.
        RenderTools(builder, Lang.T("Add Colour"), SelectedColour is null,
            AddColour, EditColour, MoveColour, AskDeleteColour, "colours");
        builder.CloseRegion();

        builder.CloseElement();
    }

    private void RenderBrands(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cb-panel");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "cb-groups");
        foreach (var group in Presets.Current.BrandGroups)
        {
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "class", selectedGroup == group ? "cb-group on" : "cb-group");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectGroup(group)));
            builder.AddContent(8, group);
            builder.AddContent(9, " ");
            builder.OpenElement(10, "small");
            // Per-group counts are recomputed on every render, so they follow adds, moves and
            // deletes.
            builder.AddContent(11, Presets.Current.Brands.Count(b => b.Group == group));
            builder.CloseElement();
            builder.CloseElement();
        }
        ToolButton(builder, 12, "cb-group add", false, "＋ ", Lang.T("Group"),
            EventCallback.Factory.Create<MouseEventArgs>(this, AddGroup));
        // Rename and delete-group buttons are only shown while a group is selected.
        if (selectedGroup.Length > 0)
        {
            ToolButton(builder, 13, "cb-group tool", false, "✎ ", Lang.T("Rename"),
                EventCallback.Factory.Create<MouseEventArgs>(this, RenameGroup));
            ToolButton(builder, 14, "cb-group tool danger", false, "🗑 ", Lang.T("Group"),
                EventCallback.Factory.Create<MouseEventArgs>(this, AskDeleteGroup));
        }
        builder.CloseElement();

        RenderFragment grid = content =>
        {
            content.OpenElement(0, "div");
            content.AddAttribute(1, "class", "cb-grid brands");
            // Only brands of the selected group are listed, in their list order, which is the
            // order `MoveBrand` changes.
            foreach (var brand in Presets.Current.Brands.Where(n => n.Group == selectedGroup))
            {
                content.OpenElement(2, "button");
                content.AddAttribute(3, "type", "button");
                content.AddAttribute(4, "class", selectedBrand == brand.Name ? "cb-brand selected" : "cb-brand");
                content.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => selectedBrand = brand.Name));
                content.OpenElement(6, "span");
                content.AddContent(7, Initials(brand.Name));
                content.CloseElement();
                content.OpenElement(8, "strong");
                content.AddContent(9, brand.Name);
                content.CloseElement();
                content.CloseElement();
            }
            content.CloseElement();
        };

        builder.OpenComponent<TouchScroller>(15);
        builder.AddComponentParameter(16, "BodyClass", "cb-grid-scroll");
        // The selected group goes in as `ResetKey`, so the scroller receives a new value whenever
        // the group changes.
        builder.AddComponentParameter(17, "ResetKey", selectedGroup);
        builder.AddAttribute(18, "ChildContent", grid);
        builder.CloseComponent();

        builder.OpenRegion(19);
        RenderTools(builder, Lang.T("Add Brand"), SelectedBrand is null,
            AddBrand, EditBrand, MoveBrand, AskDeleteBrand, "brands");
        builder.CloseRegion();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the same six buttons for either list; the move buttons call `move` with -1 for left
    /// and +1 for right, and Default list asks to reset `resetList`.
    /// </summary>
    private void RenderTools(RenderTreeBuilder builder, string addLabel, bool noneSelected,
        Action add, Action edit, Func<int, Task> move, Action delete, string resetList)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cb-tools");
        ToolButton(builder, 2, "cb-add", false, "＋ ", addLabel,
            EventCallback.Factory.Create<MouseEventArgs>(this, add));
        ToolButton(builder, 3, null, noneSelected, "✎ ", Lang.T("Edit"),
            EventCallback.Factory.Create<MouseEventArgs>(this, edit));
        ToolButton(builder, 4, null, noneSelected, "◀ ", Lang.T("Move"),
            EventCallback.Factory.Create<MouseEventArgs>(this, () => move(-1)));
        ToolButton(builder, 5, null, noneSelected, "", Lang.T("Move ▶"),
            EventCallback.Factory.Create<MouseEventArgs>(this, () => move(1)));
        ToolButton(builder, 6, "cb-delete", noneSelected, "🗑 ", Lang.T("Delete"),
            EventCallback.Factory.Create<MouseEventArgs>(this, delete));
        ToolButton(builder, 7, "cb-reset", false, "↺ ", Lang.T("Default list"),
            EventCallback.Factory.Create<MouseEventArgs>(this, () => AskReset(resetList)));
        builder.CloseElement();
    }

    /// <summary>
    /// Each button sits in its own region at `sequence`, so its inner numbers 0 to 6 never clash
    /// between calls. A null class or a false `disabled` leaves that attribute out of the rendered
    /// button.
    /// </summary>
    private static void ToolButton(RenderTreeBuilder builder, int sequence, string? cssClass, bool disabled,
        string icon, string label, EventCallback<MouseEventArgs> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, "disabled", disabled);
        builder.AddAttribute(4, "onclick", onClick);
        builder.AddMarkupContent(5, icon);
        builder.AddContent(6, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderEditor(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-overlay");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "settings-dialog");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "settings-dialog-header");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "small");
        builder.AddContent(8, Lang.T("Colours & Brands"));
        builder.CloseElement();
        builder.OpenElement(9, "h2");
        builder.AddContent(10, editorTitle);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "dialog-close");
        // Closing only clears `editor`; the drafts are overwritten the next time the editor is
        // opened.
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => editor = ""));
        builder.AddMarkupContent(15, "×");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "editor-field");
        builder.OpenElement(18, "label");
        // The label is chosen by the editor kind prefix: colour, group, or otherwise brand.
        builder.AddContent(19, editor.StartsWith("colour") ? Lang.T("Colour name")
            : editor.StartsWith("group") ? Lang.T("Group name")
            : Lang.T("Brand name"));
        builder.CloseElement();
        builder.OpenElement(20, "input");
        builder.AddAttribute(21, "type", "text");
        // Caps typed names at 40 characters in the input itself.
        builder.AddAttribute(22, "maxlength", "40");
        builder.AddAttribute(23, "value", BindConverter.FormatValue(draftName));
        // Updates `draftName` on every keystroke, so the Save button's disabled state follows
        // typing; `SetUpdatesAttributeName` marks "value" as set by this event.
        builder.AddAttribute(24, "oninput", EventCallback.Factory.CreateBinder(this, value => draftName = value, draftName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        if (editor.StartsWith("colour"))
        {
            builder.OpenRegion(25);
            RenderColourFields(builder);
            builder.CloseRegion();
        }

        if (editor.StartsWith("brand"))
        {
            builder.OpenRegion(26);
            RenderGroupChoice(builder);
            builder.CloseRegion();
        }

        if (!string.IsNullOrEmpty(editorError))
        {
            builder.OpenElement(27, "p");
            builder.AddAttribute(28, "class", "icon-error");
            builder.AddContent(29, editorError);
            builder.CloseElement();
        }

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "dialog-actions");
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "button");
        builder.AddAttribute(34, "class", "cancel-button");
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => editor = ""));
        builder.AddContent(36, Lang.T("Cancel"));
        builder.CloseElement();
        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "type", "button");
        builder.AddAttribute(39, "class", "save-button");
        // Save stays disabled while the name is empty or whitespace.
        builder.AddAttribute(40, "disabled", string.IsNullOrWhiteSpace(draftName));
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditor));
        builder.AddMarkupContent(42, "✓ ");
        builder.AddContent(43, Lang.T("Save"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderColourFields(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "editor-field");
        builder.OpenElement(2, "label");
        builder.AddContent(3, Lang.T("Colour"));
        builder.CloseElement();
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "cb-colour-edit");
        builder.OpenElement(6, "input");
        builder.AddAttribute(7, "type", "color");
        builder.AddAttribute(8, "class", "cb-picker");
        builder.AddAttribute(9, "value", BindConverter.FormatValue(draftHex));
        // The colour input yields a "#rrggbb" value; the big swatch previews `DraftCss` with the
        // chosen look on every change.
        builder.AddAttribute(10, "oninput", EventCallback.Factory.CreateBinder(this, value => draftHex = value, draftHex));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "cb-swatch big");
        builder.AddAttribute(13, "style", "background:" + DraftCss + ";");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "editor-field");
        builder.OpenElement(16, "label");
        builder.AddContent(17, Lang.T("Look"));
        builder.CloseElement();
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "set-chips");
        foreach (var look in Looks)
        {
            // "Keep current" is hidden for new colours and for colours that were plain hex, since
            // there is no custom Css to keep.
            if (look == "Keep current" && !hasCustomLook) continue;
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "type", "button");
            builder.AddAttribute(22, "class", draftLook == look ? "set-chip on" : "set-chip");
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => draftLook = look));
            builder.AddContent(24, Lang.T(look));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderGroupChoice(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "editor-field");
        builder.OpenElement(2, "label");
        builder.AddContent(3, Lang.T("Group"));
        builder.CloseElement();
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "set-chips");
        foreach (var group in Presets.Current.BrandGroups)
        {
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "class", draftGroup == group ? "set-chip on" : "set-chip");
            // Choosing a chip only sets `draftGroup`; the brand moves to that group when Save is
            // pressed.
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => draftGroup = group));
            builder.AddContent(10, group);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderConfirm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-overlay");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "settings-dialog");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "settings-dialog-header");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "small");
        builder.AddContent(8, Lang.T("Please confirm"));
        builder.CloseElement();
        builder.OpenElement(9, "h2");
        builder.AddContent(10, confirmTitle);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "class", "settings-confirm-text");
        builder.AddContent(13, confirmText);
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "dialog-actions");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "class", "cancel-button");
        // Cancel drops the stored action without running it, which also hides the dialog.
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmAction = null));
        builder.AddContent(20, Lang.T("Cancel"));
        builder.CloseElement();
        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "type", "button");
        builder.AddAttribute(23, "class", "save-button danger-button");
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunConfirm));
        // Title and text arrive already translated, but the button label is translated here.
        builder.AddContent(25, Lang.T(confirmButton));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
