/*
 * Builds the touch-screen settings page for editing the shared catalogue, which is a three-level
 * tree of categories, their items and each item's priced services. Selection is kept as three ids
 * (category, item, service), and every list is shown through SortOrder-ordered views that are
 * re-read on each access. Actions open one of three dialogs: the editor, the move/merge picker or
 * the delete confirmation. Each action changes the live catalogue objects in place and then calls
 * SaveAsync. SaveAsync holds the disk write back until 800 ms pass with no further change, and
 * Dispose writes any change still waiting when the page closes.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.SettingsPages;

/// <summary>
/// Items and pricing settings. Categories, items and services are chosen by tapping a tile
/// and changed with the buttons under each list, so everything works on a touch screen.
/// </summary>
[Route("/settings/items")]
public class ItemsPricing : ComponentBase, IDisposable
{
    /// <summary>
    /// Used only for the two picture-processing calls, dorvinor.pickIcon and
    /// dorvinor.reprocessIcon, which return either the finished icon text or an "ERROR:"-prefixed
    /// message.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    /// <summary>
    /// Holds the catalogue that every edit on this page changes directly; its SaveAsync returns an
    /// error text, or null when the write worked.
    /// </summary>
    [Inject] private CatalogueService Catalogue { get; set; } = null!;

    /// <summary>
    /// Reads through to Catalogue.Current each time rather than caching the list, so when
    /// MoveCategory swaps in a reordered list, every later lookup sees the new one. Adding to or
    /// removing from this list changes the shared catalogue itself.
    /// </summary>
    private List<CategorySetting> Categories => Catalogue.Current.Categories;

    /// <summary>Number of item tiles in one row of the grid.</summary>
    private const int ItemColumns = 5;

    // ── Selection (tap to choose) ────────────────────────────────────────────────
    private Guid? selectedCategoryId;
    /// <summary>
    /// The selection is held as ids, not object references, so a deleted or moved row just makes
    /// its lookup return null instead of keeping a stale object. The rule is that a service id only
    /// matters inside the selected item, and an item id only inside the selected category.
    /// </summary>
    private Guid? selectedItemId;
    private Guid? selectedServiceId;

    /// <summary>
    /// Status text shown under "Auto Save"; it is replaced by "Saving…", by the saved time or by
    /// the error that SaveAsync or the load reported. statusIsError switches the header to its
    /// error style.
    /// </summary>
    private string lastSavedText = Lang.T("Saved on this PC");
    private bool statusIsError;

    /// <summary>
    /// Runs once when the page is created and sets the status before the first render: a load error
    /// wins over "Nothing saved yet", and otherwise the default text stays.
    /// </summary>
    protected override void OnInitialized()
    {
        GettingStarted.Mark("prices");
        // The load error text is shown as the status, so the cashier sees it straight away in the
        // header.
        if (Catalogue.LoadError is not null)
        {
            lastSavedText = Catalogue.LoadError;
            statusIsError = true;
        }
        else if (!Catalogue.FileExists)
        {
            lastSavedText = Lang.T("Nothing saved yet");
        }

        // Starts with the first category, its first item and that item's first service chosen, so
        // the panels are never blank when data exists.
        SelectFirstCategory();
    }

    // ── Lookups ──────────────────────────────────────────────────────────────────

    private CategorySetting? SelectedCategory =>
        Categories.FirstOrDefault(x => x.Id == selectedCategoryId);

    /// <summary>
    /// The lookups chain on each other. With no category chosen, SelectedItem and SelectedService
    /// are null too, even if their ids still hold values.
    /// </summary>
    private ItemSetting? SelectedItem =>
        SelectedCategory?.Items.FirstOrDefault(x => x.Id == selectedItemId);

    private ServiceSetting? SelectedService =>
        SelectedItem?.Services.FirstOrDefault(x => x.Id == selectedServiceId);

    /// <summary>
    /// Each Ordered view sorts a fresh copy by SortOrder on every access. The stored lists can be
    /// in any order, and the page shows and moves rows in SortOrder sequence.
    /// </summary>
    private IEnumerable<CategorySetting> OrderedCategories =>
        Categories.OrderBy(x => x.SortOrder);

    /// <summary>
    /// Gives an empty sequence, not null, when no category is chosen, so rendering and counting
    /// need no null checks.
    /// </summary>
    private IEnumerable<ItemSetting> OrderedItems =>
        SelectedCategory?.Items.OrderBy(x => x.SortOrder) ?? Enumerable.Empty<ItemSetting>();

    private IEnumerable<ServiceSetting> OrderedServices =>
        SelectedItem?.Services.OrderBy(x => x.SortOrder) ?? Enumerable.Empty<ServiceSetting>();

    /// <summary>Zero-based position of the selected item within its category tiles.</summary>
    private int ItemPosition =>
        SelectedItem is null ? -1 : OrderedItems.ToList().IndexOf(SelectedItem);

    // ── Tile styling ─────────────────────────────────────────────────────────────

    private string ItemTileClass(ItemSetting i) =>
        "ip-tile" + (i.Id == selectedItemId ? " selected" : "") + (i.Active ? "" : " off");

    // ── Selection helpers ────────────────────────────────────────────────────────

    private void SelectFirstCategory()
    {
        // Picks by SortOrder, not by list position, so the first tile shown on screen becomes the
        // selection.
        var category = OrderedCategories.FirstOrDefault();
        if (category is null)
        {
            selectedCategoryId = null;
            selectedItemId = null;
            selectedServiceId = null;
            return;
        }

        // With no category at all, the branch above clears all three ids so every panel shows its
        // empty state.
        SelectCategory(category.Id);
    }

    /// <summary>
    /// Choosing a category moves the selection down the tree: its first item is chosen, and through
    /// SelectItem that item's first service. A category with no items clears both lower ids.
    /// </summary>
    private void SelectCategory(Guid id)
    {
        selectedCategoryId = id;
        var item = OrderedItems.FirstOrDefault();
        if (item is null)
        {
            selectedItemId = null;
            selectedServiceId = null;
        }
        else
        {
            SelectItem(item.Id);
        }
    }

    private void SelectItem(Guid id)
    {
        selectedItemId = id;
        // The service id becomes null when the item has no services, which disables the service
        // tools.
        selectedServiceId = OrderedServices.FirstOrDefault()?.Id;
    }

    /// <summary>Double-click opens the editor for the row the cashier just chose.</summary>
    private void EditItem(Guid id)
    {
        // The item is selected first so that EditSelectedItem, which reads SelectedItem, opens the
        // row that was double-clicked.
        SelectItem(id);
        EditSelectedItem();
    }

    /// <summary>
    /// Sets the service id alone because a service tile only exists under the item already chosen.
    /// </summary>
    private void EditService(Guid id)
    {
        selectedServiceId = id;
        EditSelectedService();
    }

    // ── Editor ───────────────────────────────────────────────────────────────────

    private bool showEditor;
    /// <summary>
    /// These fields are the editor's working copy. OpenEditor fills them, the dialog binds to them
    /// and SaveEditor copies them back into the catalogue only when the cashier saves. Cancel only
    /// hides the dialog, so nothing is changed.
    /// </summary>
    private bool editorIsAdd;
    private string editorType = "";
    private string editorTitle = "";
    private string editorSubtitle = "";
    /// <summary>
    /// Id of the row being edited, or Guid.Empty when adding; SaveEditor finds the existing row by
    /// this id within the current selection.
    /// </summary>
    private Guid editingId;
    private string draftName = "";
    private string draftIcon = "";
    /// <summary>
    /// True means the picture step also removes a plain white background; UploadIcon sets it back
    /// to true for each new picture.
    /// </summary>
    private bool iconRemoveBg = true;
    private bool iconBusy;
    private string iconError = "";
    /// <summary>
    /// Only the service editor shows price and billing; for categories and items OpenEditor is
    /// given 0 and "Piece", and SaveEditor does not read them.
    /// </summary>
    private decimal draftPrice;
    private string draftBillingType = "Piece";

    /// <summary>Square size, in pixels, the chosen picture is made into.</summary>
    private const int IconPixels = 128;
    /// <summary>
    /// Becomes the row's Active flag on save; inactive rows are drawn with an OFF marker but stay
    /// in every list on this page.
    /// </summary>
    private bool draftActive = true;

    /// <summary>
    /// The preview uses the same SmartIcons call as the matching tile, with the draft values, so
    /// the dialog shows exactly the icon the tile will show after saving. Any editorType other than
    /// category or service is treated as an item.
    /// </summary>
    private string PreviewIcon => editorType switch
    {
        "category" => SmartIcons.ForCategory(draftName, draftIcon),
        "service" => SmartIcons.ForService(draftName, draftBillingType, draftIcon),
        _ => SmartIcons.ForItem(draftName, draftIcon)
    };

    /// <summary>
    /// The symbol text box. It stays empty while a picture or the automatic icon is used;
    /// otherwise it shows the symbol the cashier typed.
    /// </summary>
    private string EmojiText
    {
        // Returns empty when IconView.IsPicture or SmartIcons.IsPlain accepts the draft, so
        // picture data and the automatic marker never appear in the four-character box.
        get => IconView.IsPicture(draftIcon) || SmartIcons.IsPlain(draftIcon) ? "" : draftIcon;
        // Clearing the box stores "▣", the same marker UseAutomaticIcon and the Add actions use.
        // Anything else is stored trimmed, so " ★ " becomes "★".
        set => draftIcon = string.IsNullOrWhiteSpace(value) ? "▣" : value.Trim();
    }

    /// <summary>
    /// Lets the cashier choose a picture. JavaScript decodes it, cuts away any empty space,
    /// removes a plain white background and hands back a square picture, so every icon comes
    /// out around the same size, whatever the original was.
    /// </summary>
    private async Task UploadIcon()
    {
        // iconBusy disables the upload and background buttons and shows "Working…" while the
        // JavaScript runs, so a second pick cannot start on top of the first.
        iconBusy = true;
        iconError = "";
        // The flag is reset before the call because the script is given the flag's value for the
        // new picture.
        iconRemoveBg = true; // a fresh picture starts clean; the toggle undoes it

        try
        {
            // Passes the 128-pixel target size and the background flag; the result goes through
            // ApplyIconResult, which handles empty, error and success replies.
            var result = await JS.InvokeAsync<string>("dorvinor.pickIcon", IconPixels, iconRemoveBg);
            ApplyIconResult(result);
        }
        catch (Exception ex)
        {
            // Exceptions from the JavaScript call, such as a failed interop call, are shown under
            // the icon field with the message, and the draft icon is left unchanged.
            iconError = Lang.T("Could not read that picture: ") + ex.Message;
        }

        // Cleared after the call whether or not it succeeded, so the buttons always come back.
        iconBusy = false;
    }

    /// <summary>
    /// Toggles the white-background removal and redoes the picture that is already there,
    /// so the cashier sees at once what each setting looks like — without having to pick
    /// the same file again.
    /// </summary>
    private async Task ToggleIconBackground()
    {
        // The flag is flipped before the call so the script redoes the current picture with the
        // new setting. The button label then offers the opposite choice.
        iconBusy = true;
        iconRemoveBg = !iconRemoveBg;
        try
        {
            var result = await JS.InvokeAsync<string>("dorvinor.reprocessIcon", IconPixels, iconRemoveBg);
            ApplyIconResult(result);
        }
        catch (Exception ex)
        {
            // Unlike UploadIcon, this shows the exception message with no prefix, and iconError is
            // not cleared first, so an earlier message stays until a new error replaces it.
            iconError = ex.Message;
        }
        iconBusy = false;
    }

    /// <summary>Accepts the returned picture as the icon, or reports why it could not be used.</summary>
    private void ApplyIconResult(string? result)
    {
        // An empty or null reply leaves the draft icon as it was and sets no error.
        if (string.IsNullOrEmpty(result))
            return;

        // Replies starting with "ERROR:" carry a message rather than an icon. The slice drops
        // those six characters, so "ERROR:Too big" shows "Too big".
        if (result.StartsWith("ERROR:"))
        {
            iconError = result[6..];
            return;
        }

        // Any other reply is stored as the icon text itself; IconView.IsPicture later tells it
        // apart from a typed symbol.
        draftIcon = result;
    }

    /// <summary>"Automatic" — clears a chosen icon so the smart match applies again.</summary>
    private void UseAutomaticIcon()
    {
        // The error is cleared too, so an old picture error does not stay next to the automatic
        // icon.
        draftIcon = "▣";
        iconError = "";
    }

    /// <summary>
    /// New categories start empty, with the automatic icon "▣" and switched on. The subtitle is the
    /// fixed page name, which the dialog passes through Lang.T when it draws.
    /// </summary>
    private void AddCategory() => OpenEditor("category", true, Lang.T("Add Category"), "Items & Pricing",
        Guid.Empty, "", "▣", 0m, "Piece", true);

    private void EditSelectedCategory()
    {
        var category = SelectedCategory;
        if (category is null) return;

        // The price and billing arguments are placeholders that the category editor neither shows
        // nor saves.
        OpenEditor("category", false, Lang.T("Edit Category"), "Items & Pricing", category.Id,
            category.Name, category.Icon, 0m, "Piece", category.Active);
    }

    private void AddItem()
    {
        var category = SelectedCategory;
        if (category is null) return;

        // The subtitle shows the category the new item will join, because SaveEditor adds it to
        // whichever category is selected at save time.
        OpenEditor("item", true, Lang.T("Add Item"), category.Name, Guid.Empty, "", "▣", 0m, "Piece", true);
    }

    private void EditSelectedItem()
    {
        var item = SelectedItem;
        if (item is null) return;

        // The subtitle falls back to empty if no category is selected, although SelectedItem is
        // only non-null when one is.
        OpenEditor("item", false, Lang.T("Edit Item"), SelectedCategory?.Name ?? "", item.Id,
            item.Name, item.Icon, 0m, "Piece", item.Active);
    }

    private void AddService()
    {
        var item = SelectedItem;
        if (item is null) return;

        OpenEditor("service", true, Lang.T("Add Service"), item.Name, Guid.Empty, "", "▣", 0m, "Piece", true);
    }

    private void EditSelectedService()
    {
        var service = SelectedService;
        if (service is null) return;

        // Only the service editor loads the stored price and billing type; every other Open call
        // passes 0 and "Piece".
        OpenEditor("service", false, Lang.T("Edit Service"), SelectedItem?.Name ?? "",
            service.Id, service.Name, service.Icon, service.Price, service.BillingType,
            service.Active);
    }

    /// <summary>
    /// The one place that resets the editor. Every draft field, the icon error and the busy flag
    /// are overwritten here, so nothing from a previous dialog carries over. showEditor is set
    /// last, once the drafts are filled.
    /// </summary>
    private void OpenEditor(string type, bool isAdd, string title, string subtitle, Guid id,
        string name, string icon, decimal price, string billing, bool active)
    {
        editorType = type;
        editorIsAdd = isAdd;
        editorTitle = title;
        editorSubtitle = subtitle;
        editingId = id;
        draftName = name;
        draftIcon = icon;
        iconError = "";
        iconBusy = false;
        draftPrice = price;
        // The stored billing type is passed through BillingTypes.ToUnit and back through FromUnit,
        // so the draft holds the form FromUnit produces, which the billing buttons compare
        // against.
        draftBillingType = BillingTypes.FromUnit(BillingTypes.ToUnit(billing));
        draftActive = active;
        showEditor = true;
    }

    /// <summary>
    /// Blank or null icons become the automatic marker "▣", and anything else is trimmed before it
    /// is stored.
    /// </summary>
    private static string CleanIcon(string? icon) => string.IsNullOrWhiteSpace(icon) ? "▣" : icon.Trim();

    /// <summary>
    /// Applies the draft to the catalogue according to editorType and editorIsAdd, closes the
    /// dialog and schedules a save. A new row is appended with SortOrder equal to the current
    /// count, which puts it last because Renumber keeps orders at 0 to n-1.
    /// </summary>
    private async Task SaveEditor()
    {
        var name = draftName.Trim();
        // A name that trims to nothing returns here with the dialog still open. The Save button is
        // also disabled for blank names.
        if (name.Length == 0) return;

        switch (editorType)
        {
            case "category":
                if (editorIsAdd)
                {
                    var newCategory = new CategorySetting
                    {
                        Id = Guid.NewGuid(),
                        Name = name,
                        Icon = CleanIcon(draftIcon),
                        Active = draftActive,
                        SortOrder = Categories.Count
                    };
                    Categories.Add(newCategory);
                    // The new category becomes the selection, and because it has no items the
                    // lower ids are cleared.
                    selectedCategoryId = newCategory.Id;
                    selectedItemId = null;
                    selectedServiceId = null;
                }
                else if (Categories.FirstOrDefault(x => x.Id == editingId) is { } existing)
                {
                    // Editing changes the existing object in place, so its id, SortOrder and
                    // children stay as they were.
                    existing.Name = name;
                    existing.Icon = CleanIcon(draftIcon);
                    existing.Active = draftActive;
                }
                break;

            // The when-guard means that with no selected category the item case does not match:
            // nothing is changed, but the dialog still closes and a save is still scheduled.
            case "item" when SelectedCategory is { } category:
                if (editorIsAdd)
                {
                    var newItem = new ItemSetting
                    {
                        Id = Guid.NewGuid(),
                        Name = name,
                        Icon = CleanIcon(draftIcon),
                        Active = draftActive,
                        SortOrder = category.Items.Count
                    };
                    // The new item is selected, and with no services yet the service id is
                    // cleared.
                    category.Items.Add(newItem);
                    selectedItemId = newItem.Id;
                    selectedServiceId = null;
                }
                else if (category.Items.FirstOrDefault(x => x.Id == editingId) is { } item)
                {
                    item.Name = name;
                    item.Icon = CleanIcon(draftIcon);
                    item.Active = draftActive;
                }
                break;

            // As with items, this only applies while an item is selected; the new service is added
            // to that item.
            case "service" when SelectedItem is { } item:
                // Negative prices become 0, and the value is rounded to two places with decimal's
                // default to-even rounding: 12.345 becomes 12.34 and -3 becomes 0.
                var price = Math.Round(Math.Max(0m, draftPrice), 2);
                if (editorIsAdd)
                {
                    var service = new ServiceSetting
                    {
                        Id = Guid.NewGuid(),
                        Name = name,
                        Icon = CleanIcon(draftIcon),
                        Price = price,
                        BillingType = draftBillingType,
                        Active = draftActive,
                        SortOrder = item.Services.Count
                    };
                    // The new service becomes the selection in the services list.
                    item.Services.Add(service);
                    selectedServiceId = service.Id;
                }
                else if (item.Services.FirstOrDefault(x => x.Id == editingId) is { } existing)
                {
                    existing.Name = name;
                    existing.Icon = CleanIcon(draftIcon);
                    existing.Price = price;
                    existing.BillingType = draftBillingType;
                    existing.Active = draftActive;
                }
                break;
        }

        // The dialog closes before the save wait begins, so the cashier sees the change and the
        // "Saving…" status at once.
        showEditor = false;
        await SaveAsync();
    }

    // ── Copy ─────────────────────────────────────────────────────────────────────

    private async Task CopySelectedItem()
    {
        // Needs both a category and an item; the copy is placed inside the same category.
        if (SelectedCategory is not { } category || SelectedItem is not { } item)
            return;

        // Works on a SortOrder-ordered copy so that inserting at index + 1 puts the clone right
        // after the original on screen.
        var all = OrderedItems.ToList();
        var clone = new ItemSetting
        {
            Id = Guid.NewGuid(),
            Name = item.Name + " " + Lang.T("(copy)"),
            Icon = item.Icon,
            Active = item.Active,
            // The copy carries the services and prices, placed straight after the original.
            Services = item.Services.OrderBy(x => x.SortOrder).Select(CloneService).ToList()
        };
        // For example, with items A, B and C, copying B gives A, B, B (copy), C.
        all.Insert(all.IndexOf(item) + 1, clone);

        // The category gets the reordered list, and Renumber then sets orders 0 to n-1 to match
        // it, which also gives the clone its SortOrder.
        category.Items = all;
        Renumber(category.Items);
        // The clone is selected, together with its first service.
        SelectItem(clone.Id);
        await SaveAsync();
    }

    /// <summary>
    /// Copies one service within its own item and places the copy right after the original.
    /// </summary>
    private async Task CopySelectedService()
    {
        if (SelectedItem is not { } item || SelectedService is not { } service)
            return;

        var all = OrderedServices.ToList();
        var clone = CloneService(service);
        // Only a directly copied service gets the "(copy)" suffix; services copied as part of a
        // whole item keep their names.
        clone.Name = service.Name + " " + Lang.T("(copy)");
        // Renumber afterwards replaces the SortOrder that CloneService copied from the original.
        all.Insert(all.IndexOf(service) + 1, clone);

        item.Services = all;
        Renumber(item.Services);
        selectedServiceId = clone.Id;
        await SaveAsync();
    }

    /// <summary>
    /// Each clone gets a new id, so copies never share ids with their originals. SortOrder is
    /// copied, which keeps the order of services inside a copied item.
    /// </summary>
    private static ServiceSetting CloneService(ServiceSetting s) => new()
    {
        Id = Guid.NewGuid(),
        Name = s.Name,
        Icon = s.Icon,
        Price = s.Price,
        BillingType = s.BillingType,
        Active = s.Active,
        SortOrder = s.SortOrder
    };

    // ── Merge ────────────────────────────────────────────────────────────────────

    private bool mergePrefix = true;
    /// <summary>
    /// Merge options, set back to prefix on and delete off each time the merge picker opens. Prefix
    /// adds "item – " in front of moved service names; delete removes the source item instead of
    /// switching it off.
    /// </summary>
    private bool mergeDelete;

    // ── Choosing somewhere to put an item or service ─────────────────────────────
    //
    // Moving an item to another category — or a service to another item — happens here:
    // pick the row, pick its new home, confirm.

    /// <summary>null, "merge", "moveItem" or "moveService".</summary>
    private string? picker;
    /// <summary>
    /// The category and item chosen inside the picker, kept apart from the page selection so that
    /// cancelling leaves the page exactly as it was.
    /// </summary>
    private Guid? pickCategoryId;
    private Guid? pickItemId;

    /// <summary>
    /// Merge opens on the current category, since the target is usually a neighbouring item there.
    /// No target item is chosen yet, so Merge stays disabled.
    /// </summary>
    private void OpenMergePicker()
    {
        if (SelectedItem is null) return;

        picker = "merge";
        pickCategoryId = selectedCategoryId;
        pickItemId = null;
        mergePrefix = true;
        mergeDelete = false;
    }

    /// <summary>
    /// No category is chosen at first; the picker lists only the other categories, and Move stays
    /// disabled until one is tapped.
    /// </summary>
    private void OpenMoveItemPicker()
    {
        if (SelectedItem is null) return;

        picker = "moveItem";
        pickCategoryId = null;
        pickItemId = null;
    }

    /// <summary>
    /// Opens on the current category so the cashier can pick a sibling item; PickItems hides the
    /// service's own item.
    /// </summary>
    private void OpenMoveServicePicker()
    {
        if (SelectedService is null) return;

        picker = "moveService";
        pickCategoryId = selectedCategoryId;
        pickItemId = null;
    }

    /// <summary>
    /// Clears the chosen item because it may belong to the category being left.
    /// </summary>
    private void PickCategory(Guid id)
    {
        pickCategoryId = id;
        pickItemId = null;
    }

    /// <summary>
    /// Clears only the picker mode; the picked ids stay until the next Open call resets them.
    /// </summary>
    private void ClosePicker() => picker = null;

    /// <summary>
    /// Any mode other than merge and moveItem falls through to the moveService title.
    /// </summary>
    private string PickerTitle => picker switch
    {
        "merge" => Lang.T("Merge {0} into…", SelectedItem?.Name ?? ""),
        "moveItem" => Lang.T("Move {0} to…", SelectedItem?.Name ?? ""),
        _ => Lang.T("Move {0} to…", SelectedService?.Name ?? "")
    };

    /// <summary>
    /// For a service move the subtitle is the service's own item; otherwise it is the current
    /// category.
    /// </summary>
    private string PickerSubtitle => picker == "moveService"
        ? SelectedItem?.Name ?? ""
        : SelectedCategory?.Name ?? "";

    private string PickerButton => picker == "merge" ? Lang.T("Merge") : Lang.T("Move");

    private CategorySetting? PickCategoryRow =>
        Categories.FirstOrDefault(x => x.Id == pickCategoryId);

    /// <summary>
    /// Searches every category, because the chosen item may be in a different category from the
    /// page selection.
    /// </summary>
    private ItemSetting? PickItemRow =>
        Categories.SelectMany(c => c.Items).FirstOrDefault(x => x.Id == pickItemId);

    /// <summary>
    /// The selected item is filtered out, so an item cannot be merged into itself and a service
    /// cannot be moved to the item it is already in.
    /// </summary>
    private IEnumerable<ItemSetting> PickItems =>
        PickCategoryRow?.Items.OrderBy(x => x.SortOrder).Where(x => x.Id != selectedItemId)
        ?? Enumerable.Empty<ItemSetting>();

    /// <summary>True once a destination has been chosen and the action can run.</summary>
    private bool PickerReady => picker == "moveItem" ? PickCategoryRow is not null : PickItemRow is not null;

    /// <summary>
    /// Empty until both sides are known; the dialog draws the summary only when it is not empty.
    /// </summary>
    private string PickerSummary
    {
        get
        {
            if (picker == "merge" && SelectedItem is { } from && PickItemRow is { } into)
                return Lang.T("{0} service(s) move from {1} to {2}.", from.Services.Count, from.Name, into.Name);
            if (picker == "moveItem" && SelectedItem is { } item && PickCategoryRow is { } target)
                return Lang.T("{0} moves to {1}.", item.Name, target.Name);
            if (picker == "moveService" && SelectedService is { } service && PickItemRow is { } destination)
                return Lang.T("{0} moves to {1}.", service.Name, destination.Name);
            return "";
        }
    }

    /// <summary>
    /// Used only for the example text in the merge options. "Wash" is shown when the item has no
    /// services.
    /// </summary>
    private static string FirstServiceName(ItemSetting item) =>
        item.Services.OrderBy(x => x.SortOrder).FirstOrDefault()?.Name ?? "Wash";

    /// <summary>
    /// Runs the action for the current mode and closes the picker afterwards, even if the action
    /// returned early because something was missing.
    /// </summary>
    private async Task ConfirmPicker()
    {
        switch (picker)
        {
            case "merge":
                await MergeAsync();
                break;
            case "moveItem":
                await MoveItemToCategoryAsync();
                break;
            case "moveService":
                await MoveServiceToItemAsync();
                break;
        }
        // Clearing the mode hides the dialog on the next render.
        picker = null;
    }

    /// <summary>
    /// Moves every service of the selected item into the picked target item, renaming where asked,
    /// and then switches the source off or deletes it. The service objects themselves move, so
    /// their ids and prices do not change.
    /// </summary>
    private async Task MergeAsync()
    {
        if (SelectedCategory is not { } category
            || SelectedItem is not { } source
            || PickItemRow is not { } target)
            return;

        // Finds the target's category so the selection can follow the target there; PickItemRow
        // comes from Categories, so the target is always found.
        var owner = Categories.First(c => c.Items.Contains(target));

        // Move the source's services into the target's service list.
        foreach (var service in source.Services.OrderBy(x => x.SortOrder).ToList())
        {
            // Runs over a copy of the list because the source list is cleared afterwards.
            var name = service.Name.Trim();

            // Keep the old name attached so the counter still shows what was bought,
            // and so "Wash & Iron" from two different items does not collide.
            if (mergePrefix && !name.StartsWith(source.Name, StringComparison.OrdinalIgnoreCase))
                name = $"{source.Name} – {name}";

            // Same service name already in the target: keep both.
            if (target.Services.Any(x => string.Equals(x.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)))
                name = $"{name} ({source.Name})";

            // For example, merging "Shirt" with the prefix on turns "Wash & Iron" into "Shirt –
            // Wash & Iron", and if the target already has that name it becomes "Shirt – Wash &
            // Iron (Shirt)". Names that already start with the source name are not prefixed twice.
            service.Name = name;
            // Count before Add appends each moved service after the target's own services, in the
            // source's order.
            service.SortOrder = target.Services.Count;
            target.Services.Add(service);
        }
        // Empties the source so that, when it is switched off instead of deleted, it no longer
        // carries any prices.
        source.Services.Clear();

        // Switching off is the default and can be undone by editing the item; deletion removes the
        // item from its category for good.
        if (mergeDelete)
            category.Items.Remove(source);
        else
            source.Active = false;

        // Both lists changed, so both are renumbered: the source's category lost an item or kept
        // it, and the target gained services.
        Renumber(category.Items);
        Renumber(target.Services);

        // Keep the selection on the merged item so the cashier sees what happened.
        selectedCategoryId = owner.Id;
        // Sets the category id first so SelectedItem can find the target in its own category;
        // SelectItem then also picks its first service.
        SelectItem(target.Id);
        await SaveAsync();
    }

    /// <summary>
    /// Moves the selected item to the end of the picked category and follows it there.
    /// </summary>
    private async Task MoveItemToCategoryAsync()
    {
        if (SelectedCategory is not { } from || SelectedItem is not { } item || PickCategoryRow is not { } to)
            return;

        // The item keeps its id and services, and only its SortOrder changes.
        from.Items.Remove(item);
        // Taking the count before Add places the item last, as the picker's help text says.
        item.SortOrder = to.Items.Count;
        to.Items.Add(item);

        // Both categories are renumbered to close the gap in the old one and keep orders 0 to n-1
        // in the new one.
        Renumber(from.Items);
        Renumber(to.Items);
        selectedCategoryId = to.Id;
        SelectItem(item.Id);
        await SaveAsync();
    }

    /// <summary>
    /// Moves the selected service to the end of the picked item. The page stays on the source item.
    /// </summary>
    private async Task MoveServiceToItemAsync()
    {
        if (SelectedItem is not { } from || SelectedService is not { } service || PickItemRow is not { } to)
            return;

        // The service object keeps its price and billing; only its owner and order change.
        from.Services.Remove(service);
        service.SortOrder = to.Services.Count;
        to.Services.Add(service);

        Renumber(from.Services);
        Renumber(to.Services);
        // The selection moves to the first service left in the source item, or to none if it is
        // now empty.
        selectedServiceId = OrderedServices.FirstOrDefault()?.Id;
        await SaveAsync();
    }

    // ── Delete (with a confirm step) ─────────────────────────────────────────────

    private string? pendingDelete;
    /// <summary>
    /// pendingDelete holds the kind of row awaiting confirmation ("category", "item" or "service")
    /// and makes the confirm dialog appear. The name and warning are captured when the question is
    /// asked.
    /// </summary>
    private string pendingDeleteName = "";
    private string pendingDeleteWarning = "";

    /// <summary>
    /// Only prepares the question; nothing is removed until ConfirmDelete.
    /// </summary>
    private void AskDeleteCategory()
    {
        var category = SelectedCategory;
        if (category is null) return;

        pendingDelete = "category";
        pendingDeleteName = category.Name;
        // The warning shows how many items the category contains, so the cashier sees how much
        // would go.
        pendingDeleteWarning = Lang.T("This removes the category and ALL {0} item(s) and their prices inside it. Tip: you can switch it to Inactive instead.", category.Items.Count);
    }

    private void AskDeleteItem()
    {
        var item = SelectedItem;
        if (item is null) return;

        pendingDelete = "item";
        pendingDeleteName = item.Name;
        // The service count tells the cashier how many prices go with the item.
        pendingDeleteWarning = Lang.T("This removes the item and its {0} service price(s).", item.Services.Count);
    }

    private void AskDeleteService()
    {
        var service = SelectedService;
        if (service is null) return;

        pendingDelete = "service";
        pendingDeleteName = service.Name;
        pendingDeleteWarning = Lang.T("This removes the service and its price.");
    }

    /// <summary>
    /// Removes the row the dialog named by looking at the current selection. If the selection no
    /// longer matches the kind, nothing is removed, but the dialog still closes and a save is still
    /// scheduled.
    /// </summary>
    private async Task ConfirmDelete()
    {
        switch (pendingDelete)
        {
            case "category" when SelectedCategory is { } category:
                Categories.Remove(category);
                // Selection goes back to the first remaining category, or is cleared when none are
                // left.
                SelectFirstCategory();
                break;

            case "item" when SelectedCategory is { } category && SelectedItem is { } item:
                // Land on a neighbour so the cashier is not bounced to the top of the list.
                var index = Math.Max(0, ItemPosition);
                // The index is taken before removal, so it is the slot of the item that follows
                // once the list closes up.
                category.Items.Remove(item);
                Renumber(category.Items);
                // Cleared first so that, if no neighbour is found, the lookups below show no item.
                selectedItemId = null;
                // For example, with A, B and C, deleting B lands on C, and deleting C finds
                // nothing at index 2 and falls back to the last item, B.
                if ((OrderedItems.ElementAtOrDefault(index) ?? OrderedItems.LastOrDefault()) is { } next)
                    SelectItem(next.Id);
                else
                    selectedServiceId = null;
                break;

            case "service" when SelectedItem is { } item && SelectedService is { } service:
                item.Services.Remove(service);
                Renumber(item.Services);
                // After removing a service, the item's first remaining service is chosen.
                selectedServiceId = OrderedServices.FirstOrDefault()?.Id;
                break;
        }

        // Closes the dialog whichever case ran.
        pendingDelete = null;
        await SaveAsync();
    }

    // ── Moving ───────────────────────────────────────────────────────────────────

    private bool CanMoveCategory(int step)
    {
        // Decides whether the ◀ and ▶ buttons are enabled for the selected category.
        if (SelectedCategory is not { } selected) return false;
        // Uses the on-screen position, not SortOrder, so the check agrees with what Shift will do.
        int index = OrderedCategories.ToList().IndexOf(selected);
        // For example, with four categories, the first cannot move left (0 - 1 < 0) and the last
        // cannot move right (3 + 1 = 4).
        return index + step >= 0 && index + step < Categories.Count;
    }

    /// <summary>
    /// Reorders the categories and puts the reordered list in place of the catalogue's list.
    /// </summary>
    private async Task MoveCategory(int step)
    {
        if (SelectedCategory is not { } selected || !CanMoveCategory(step))
            return;

        // Shift works on an ordered copy, and this copy becomes the catalogue's new list; the
        // Categories property then reads it.
        var all = OrderedCategories.ToList();
        Shift(all, selected, step);
        // Replacing the list here is safe for the page because Categories always reads
        // Catalogue.Current rather than a stored list.
        Catalogue.Current.Categories = all;
        Renumber(all);
        await SaveAsync();
    }

    /// <summary>
    /// Steps of ±1 move one tile; steps of ±ItemColumns move one row in the five-wide grid. The
    /// checks follow the grid: up needs a row above, and down needs a later row to exist.
    /// </summary>
    private bool CanMoveItem(int step)
    {
        if (SelectedItem is null) return false;
        // -1 when nothing is selected, but the null check above has already returned by then.
        int index = ItemPosition;
        // For example, with 12 items (rows 0 to 2) and the item at index 7, up is allowed (7 ≥ 5)
        // and down is allowed (7/5 = 1 < 11/5 = 2). At index 10, down is refused because 10/5 = 2
        // is not less than 2.
        int count = OrderedItems.Count();
        // Left/right move one tile; up/down jump one row of the tile grid.
        return step switch
        {
            -1 => index > 0,
            1 => index < count - 1,
            < 0 => index >= ItemColumns,
            _ => index / ItemColumns < (count - 1) / ItemColumns
        };
    }

    /// <summary>
    /// Moves the selected item tile and renumbers the category. A down step past the end is stopped
    /// by Shift's clamp: from index 8 of 12, +5 lands on 11, the last tile.
    /// </summary>
    private async Task MoveItem(int step)
    {
        if (SelectedCategory is not { } category || SelectedItem is not { } selected || !CanMoveItem(step))
            return;

        var all = OrderedItems.ToList();
        Shift(all, selected, step);
        category.Items = all;
        Renumber(all);
        await SaveAsync();
    }

    /// <summary>
    /// Services are in a single column, so only one step up or down is used.
    /// </summary>
    private bool CanMoveService(int step)
    {
        if (SelectedService is null) return false;
        int index = OrderedServices.ToList().IndexOf(SelectedService);
        // The upper bound uses the item's service count, which equals the length of the ordered
        // list.
        return index + step >= 0 && index + step < (SelectedItem?.Services.Count ?? 0);
    }

    /// <summary>
    /// Same pattern as MoveItem: shift an ordered copy, store it on the item, then renumber to
    /// match.
    /// </summary>
    private async Task MoveService(int step)
    {
        if (SelectedItem is not { } item || SelectedService is not { } selected || !CanMoveService(step))
            return;

        var all = OrderedServices.ToList();
        Shift(all, selected, step);
        item.Services = all;
        Renumber(all);
        await SaveAsync();
    }

    /// <summary>
    /// Moves one row by step positions inside the list, clamped to its ends. For example, index 2
    /// with step 5 in a list of 8 gives target 7, and the row becomes last.
    /// </summary>
    private static void Shift<TRow>(List<TRow> list, TRow row, int step)
    {
        int index = list.IndexOf(row);
        // A row not in the list leaves the list unchanged.
        if (index < 0) return;

        // Clamping means large steps stop at the first or last slot instead of failing.
        int target = Math.Clamp(index + step, 0, list.Count - 1);
        if (target == index) return;

        // Removing before inserting keeps the target index valid, because target is at most Count
        // - 1 and the list is one shorter once the row is out.
        list.RemoveAt(index);
        list.Insert(target, row);
    }

    /// <summary>
    /// The three overloads all number rows 0 to n-1 in list order, so SortOrder matches the order
    /// the list has just been given. Every reorder, move and delete calls one of them.
    /// </summary>
    private static void Renumber(List<CategorySetting> list)
    {
        for (int n = 0; n < list.Count; n++) list[n].SortOrder = n;
    }

    private static void Renumber(List<ItemSetting> list)
    {
        for (int n = 0; n < list.Count; n++) list[n].SortOrder = n;
    }

    private static void Renumber(List<ServiceSetting> list)
    {
        for (int n = 0; n < list.Count; n++) list[n].SortOrder = n;
    }

    // ── Saving — on every change ─────────────────────────────────────────────────

    private bool savePending;
    /// <summary>
    /// Each SaveAsync call replaces this source; cancelling the old one ends the earlier call's
    /// wait so that it gives up its write.
    /// </summary>
    private CancellationTokenSource? saveDelay;

    /// <summary>
    /// Groups quick edits into one write: each call marks a save as pending, shows "Saving…",
    /// cancels the previous wait and waits 800 ms itself. Only the call whose wait runs out writes.
    /// </summary>
    private async Task SaveAsync()
    {
        // Stays true until the write starts, which tells Dispose whether a change has not been
        // written yet.
        savePending = true;
        statusIsError = false;
        lastSavedText = Lang.T("Saving…");
        // Cancels the previous call's wait, so that call's Task.Delay throws and it returns
        // without writing.
        saveDelay?.Cancel();

        // Several edits arrive close together, so they are settled into one file write
        // instead of each waiting on the disk itself.
        var delay = saveDelay = new CancellationTokenSource();
        try
        {
            // For example, three edits 300 ms apart write once, 800 ms after the third edit.
            await Task.Delay(800, delay.Token);
        }
        catch (TaskCanceledException)
        {
            // A cancelled call returns quietly; the call that cancelled it is now responsible for
            // the write.
            return;
        }

        // Reached only by the last call in a burst of edits.
        await SaveNowAsync();
    }

    /// <summary>
    /// Writes the catalogue at once and shows the result in the header.
    /// </summary>
    private async Task SaveNowAsync()
    {
        // Cleared before the write so that Dispose during the write does not start a second one.
        savePending = false;
        // A non-null return is the error text to show; null means the write worked.
        var error = await Catalogue.SaveAsync();
        statusIsError = error is not null;
        // On success the status shows the time, formatted with the pattern from Dates.F and
        // invariant culture; on failure it shows the error text.
        lastSavedText = error ?? Lang.T("Saved {0}", DateTime.Now.ToString(Dates.F(""), System.Globalization.CultureInfo.InvariantCulture));
        // Requests a render so the header shows the final status as soon as the write finishes.
        StateHasChanged();
    }

    /// <summary>
    /// Runs when the page goes away.
    /// </summary>
    public void Dispose()
    {
        // Stops the waiting save so it does not write after the page is gone.
        saveDelay?.Cancel();

        // A change still waiting to be written must not be lost when someone leaves the
        // page between two edits.
        if (savePending)
        {
            savePending = false;
            // Starts the write directly. Dispose is synchronous, so it does not wait for the write
            // to finish.
            Catalogue.SaveAsync();
        }
    }

    // ── Badges ───────────────────────────────────────────────────────────────────

    private static string BillingDisplay(string billingType) => billingType switch
    {
        "Weight" => "⚖ " + Lang.T("PER KG"),
        "Area" => "▦ " + Lang.T("PER SQ FT"),
        "Set" => "▣ " + Lang.T("PER SET"),
        "Pair" => "▣ " + Lang.T("PER PAIR"),
        _ => "▣ " + Lang.T("PER PIECE")
    };

    /// <summary>
    /// Only Weight and Area have their own badge style; every other type, including Set and Pair,
    /// uses the piece style.
    /// </summary>
    private static string BillingBadgeClass(string billingType) => billingType switch
    {
        "Weight" => "billing-badge billing-weight",
        "Area" => "billing-badge billing-area",
        _ => "billing-badge billing-piece"
    };

    // ── Layout ───────────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Builds the page by hand in order: header, category row, items panel with toolbar,
        // services panel, then whichever dialogs are open. Each builder call has a fixed sequence
        // number, and Blazor uses these numbers to compare one render with the next.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-screen ip-screen");

        // Header with the auto-save status
        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "settings-header ip-header");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "settings-header-left");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "h1");
        builder.AddContent(8, Lang.T("Items & Pricing"));
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n");
        builder.OpenElement(10, "p");
        builder.AddContent(11, Lang.T("Tap a tile to choose it, then use the buttons below to edit, move or merge it. Drop Order shows the same order."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");
        builder.OpenElement(13, "div");
        // The status box switches to its error style whenever the last load or save reported an
        // error.
        builder.AddAttribute(14, "class", statusIsError ? "settings-save-status status-error" : "settings-save-status");
        builder.AddMarkupContent(15, "<span class=\"settings-status-dot\"></span>\n");
        builder.OpenElement(16, "div");
        builder.OpenElement(17, "strong");
        builder.AddContent(18, Lang.T("Auto Save"));
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n");
        builder.OpenElement(20, "small");
        builder.AddContent(21, lastSavedText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n");

        // Category tiles and their tools
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "ip-cat-row");
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "ip-cats");
        // Categories are drawn in SortOrder, and the ◀ and ▶ buttons reorder them.
        foreach (var c in OrderedCategories)
        {
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "type", "button");
            builder.AddAttribute(29, "class", c.Id == selectedCategoryId ? "ip-cat selected" : "ip-cat");
            // Tapping a category selects it and, through SelectCategory, its first item and
            // service.
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCategory(c.Id)));
            // Keying by id lets Blazor match tiles by category rather than by position when the
            // order changes.
            builder.SetKey(c.Id);
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "ip-cat-icon");
            builder.OpenComponent<IconView>(33);
            builder.AddComponentParameter(34, "Value", SmartIcons.ForCategory(c.Name, c.Icon));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(35, "\n");
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "ip-cat-text");
            builder.OpenElement(38, "strong");
            builder.AddContent(39, c.Name);
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n");
            builder.OpenElement(41, "small");
            builder.AddContent(42, Lang.T("{0} item(s)", c.Items.Count));
            // Inactive categories get a "• OFF" suffix after their item count.
            builder.AddContent(43, c.Active ? "" : " • " + Lang.T("OFF"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        // The add tile is drawn after the loop, so it always sits last in the row.
        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "type", "button");
        builder.AddAttribute(46, "class", "ip-cat ip-cat-add");
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCategory));
        builder.AddMarkupContent(48, "＋ ");
        builder.AddContent(49, Lang.T("Category"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n");

        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "ip-cat-tools");
        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "type", "button");
        // Edit and delete need a selected category, and the move buttons use CanMoveCategory to
        // disable at the ends.
        builder.AddAttribute(55, "disabled", SelectedCategory is null);
        builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EditSelectedCategory));
        builder.AddMarkupContent(57, "✎ ");
        builder.AddContent(58, Lang.T("Edit"));
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n");
        builder.OpenElement(60, "button");
        builder.AddAttribute(61, "type", "button");
        // Disabling through the same checks that MoveCategory repeats keeps the buttons and the
        // action in agreement.
        builder.AddAttribute(62, "disabled", !CanMoveCategory(-1));
        builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveCategory(-1)));
        builder.AddAttribute(64, "title", Lang.T("Move left"));
        builder.AddMarkupContent(65, "◀");
        builder.CloseElement();
        builder.AddMarkupContent(66, "\n");
        builder.OpenElement(67, "button");
        builder.AddAttribute(68, "type", "button");
        builder.AddAttribute(69, "disabled", !CanMoveCategory(1));
        builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveCategory(1)));
        builder.AddAttribute(71, "title", Lang.T("Move right"));
        builder.AddMarkupContent(72, "▶");
        builder.CloseElement();
        builder.AddMarkupContent(73, "\n");
        builder.OpenElement(74, "button");
        builder.AddAttribute(75, "type", "button");
        builder.AddAttribute(76, "class", "ip-danger");
        builder.AddAttribute(77, "disabled", SelectedCategory is null);
        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskDeleteCategory));
        builder.AddMarkupContent(79, "🗑");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(80, "\n");

        // Item tiles
        builder.OpenElement(81, "main");
        builder.AddAttribute(82, "class", "ip-main");
        builder.OpenElement(83, "section");
        builder.AddAttribute(84, "class", "ip-panel ip-items");
        // With no category chosen, the grid is replaced by a hint pointing at the ＋ Category tile.
        if (SelectedCategory is null)
        {
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "empty-settings-panel");
            builder.AddMarkupContent(87, "<span>☝</span>");
            builder.OpenElement(88, "strong");
            builder.AddContent(89, Lang.T("Add a category first"));
            builder.CloseElement();
            builder.OpenElement(90, "small");
            builder.AddContent(91, Lang.T("Tap ＋ Category above."));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // The item grid is passed to TouchScroller as ChildContent, together with the current
            // category id as its ResetKey.
            builder.OpenComponent<TouchScroller>(92);
            builder.AddComponentParameter(93, "BodyClass", "ip-item-grid");
            builder.AddComponentParameter(94, "ResetKey", selectedCategoryId);
            builder.AddAttribute(95, "ChildContent", (RenderFragment)(grid =>
            {
                // Tiles follow SortOrder; with five per row this gives the layout that the up and
                // down arrows step through.
                foreach (var i in OrderedItems)
                {
                    grid.OpenElement(96, "button");
                    grid.AddAttribute(97, "type", "button");
                    grid.AddAttribute(98, "class", ItemTileClass(i));
                    // A single tap only selects the tile; a double click selects it and opens the
                    // editor.
                    grid.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectItem(i.Id)));
                    grid.AddAttribute(100, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditItem(i.Id)));
                    // Keyed by item id so tiles keep their identity while they move.
                    grid.SetKey(i.Id);
                    grid.OpenElement(101, "span");
                    grid.AddAttribute(102, "class", "ip-tile-icon");
                    grid.OpenComponent<IconView>(103);
                    grid.AddComponentParameter(104, "Value", SmartIcons.ForItem(i.Name, i.Icon));
                    grid.CloseComponent();
                    grid.CloseElement();
                    grid.AddMarkupContent(105, "\n");
                    grid.OpenElement(106, "strong");
                    grid.AddContent(107, i.Name);
                    grid.CloseElement();
                    grid.AddMarkupContent(108, "\n");
                    grid.OpenElement(109, "small");
                    grid.AddContent(110, Lang.T("{0} service(s)", i.Services.Count));
                    grid.CloseElement();
                    if (!i.Active)
                    {
                        grid.OpenElement(111, "span");
                        grid.AddAttribute(112, "class", "ip-off");
                        grid.AddContent(113, Lang.T("OFF"));
                        grid.CloseElement();
                    }
                    grid.CloseElement();
                }

                grid.OpenElement(114, "button");
                grid.AddAttribute(115, "type", "button");
                grid.AddAttribute(116, "class", "ip-tile ip-tile-add");
                grid.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddItem));
                grid.AddMarkupContent(118, "<span class=\"ip-tile-icon\">＋</span>\n");
                grid.OpenElement(119, "strong");
                grid.AddContent(120, Lang.T("Add item"));
                grid.CloseElement();
                grid.AddMarkupContent(121, "\n");
                grid.OpenElement(122, "small");
                // The add tile shows the category the new item will join.
                grid.AddContent(123, SelectedCategory?.Name);
                grid.CloseElement();
                grid.CloseElement();
            }));
            builder.CloseComponent();
        }

        builder.OpenElement(124, "div");
        builder.AddAttribute(125, "class", "ip-toolbar");
        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "class", "ip-where");
        // The toolbar shows the chosen item's one-based position, counting in SortOrder.
        if (SelectedItem is { } chosen)
        {
            builder.OpenElement(128, "strong");
            builder.AddContent(129, chosen.Name);
            builder.CloseElement();
            builder.AddMarkupContent(130, "\n");
            builder.OpenElement(131, "small");
            // ItemPosition is zero-based, so the first tile is shown as "Position 1 of n".
            builder.AddContent(132, Lang.T("Position {0} of {1}", ItemPosition + 1, OrderedItems.Count()));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(133, "strong");
            builder.AddContent(134, Lang.T("No item chosen"));
            builder.CloseElement();
            builder.AddMarkupContent(135, "\n");
            builder.OpenElement(136, "small");
            builder.AddContent(137, Lang.T("Tap a tile"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(138, "\n");

        builder.OpenElement(139, "div");
        builder.AddAttribute(140, "class", "ip-arrows");
        builder.OpenElement(141, "button");
        builder.AddAttribute(142, "type", "button");
        builder.AddAttribute(143, "disabled", !CanMoveItem(-1));
        builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveItem(-1)));
        builder.AddAttribute(145, "title", Lang.T("Move left"));
        builder.AddMarkupContent(146, "◀");
        builder.CloseElement();
        builder.AddMarkupContent(147, "\n");
        builder.OpenElement(148, "button");
        builder.AddAttribute(149, "type", "button");
        // Up and down pass ±ItemColumns, which CanMoveItem and Shift read as one grid row.
        builder.AddAttribute(150, "disabled", !CanMoveItem(-ItemColumns));
        builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveItem(-ItemColumns)));
        builder.AddAttribute(152, "title", Lang.T("Move up"));
        builder.AddMarkupContent(153, "▲");
        builder.CloseElement();
        builder.AddMarkupContent(154, "\n");
        builder.OpenElement(155, "button");
        builder.AddAttribute(156, "type", "button");
        builder.AddAttribute(157, "disabled", !CanMoveItem(ItemColumns));
        builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveItem(ItemColumns)));
        builder.AddAttribute(159, "title", Lang.T("Move down"));
        builder.AddMarkupContent(160, "▼");
        builder.CloseElement();
        builder.AddMarkupContent(161, "\n");
        builder.OpenElement(162, "button");
        builder.AddAttribute(163, "type", "button");
        builder.AddAttribute(164, "disabled", !CanMoveItem(1));
        builder.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveItem(1)));
        builder.AddAttribute(166, "title", Lang.T("Move right"));
        builder.AddMarkupContent(167, "▶");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(168, "\n");

        builder.OpenElement(169, "div");
        builder.AddAttribute(170, "class", "ip-actions");
        builder.OpenElement(171, "button");
        builder.AddAttribute(172, "type", "button");
        builder.AddAttribute(173, "disabled", SelectedItem is null);
        builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EditSelectedItem));
        builder.AddMarkupContent(175, "✎ ");
        builder.AddContent(176, Lang.T("Edit"));
        builder.CloseElement();
        builder.AddMarkupContent(177, "\n");
        builder.OpenElement(178, "button");
        builder.AddAttribute(179, "type", "button");
        builder.AddAttribute(180, "class", "ip-violet");
        builder.AddAttribute(181, "disabled", SelectedItem is null);
        builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenMergePicker));
        builder.AddMarkupContent(183, "⇄ ");
        builder.AddContent(184, Lang.T("Merge"));
        builder.CloseElement();
        builder.AddMarkupContent(185, "\n");
        builder.OpenElement(186, "button");
        builder.AddAttribute(187, "type", "button");
        // Moving to another category needs at least two categories, because the picker lists only
        // the others.
        builder.AddAttribute(188, "disabled", SelectedItem is null || Categories.Count < 2);
        builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenMoveItemPicker));
        builder.AddMarkupContent(190, "📂 ");
        builder.AddContent(191, Lang.T("Move to…"));
        builder.CloseElement();
        builder.AddMarkupContent(192, "\n");
        builder.OpenElement(193, "button");
        builder.AddAttribute(194, "type", "button");
        builder.AddAttribute(195, "disabled", SelectedItem is null);
        builder.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopySelectedItem));
        builder.AddMarkupContent(197, "⧉ ");
        builder.AddContent(198, Lang.T("Copy"));
        builder.CloseElement();
        builder.AddMarkupContent(199, "\n");
        builder.OpenElement(200, "button");
        builder.AddAttribute(201, "type", "button");
        builder.AddAttribute(202, "class", "ip-danger");
        builder.AddAttribute(203, "disabled", SelectedItem is null);
        builder.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskDeleteItem));
        builder.AddMarkupContent(205, "🗑 ");
        builder.AddContent(206, Lang.T("Delete"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(207, "\n");

        // Services of the chosen item
        builder.OpenElement(208, "section");
        builder.AddAttribute(209, "class", "ip-panel ip-services");
        builder.OpenElement(210, "div");
        builder.AddAttribute(211, "class", "ip-svc-head");
        // The panel header shows the chosen item's icon and name, or a prompt when no item is
        // chosen.
        if (SelectedItem is { } headItem)
        {
            builder.OpenElement(212, "span");
            builder.AddAttribute(213, "class", "ip-svc-head-icon");
            builder.OpenComponent<IconView>(214);
            builder.AddComponentParameter(215, "Value", SmartIcons.ForItem(headItem.Name, headItem.Icon));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(216, "\n");
            builder.OpenElement(217, "div");
            builder.OpenElement(218, "small");
            builder.AddContent(219, Lang.T("Services & Prices"));
            builder.CloseElement();
            builder.AddMarkupContent(220, "\n");
            builder.OpenElement(221, "strong");
            builder.AddContent(222, headItem.Name);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(223, "div");
            builder.OpenElement(224, "small");
            builder.AddContent(225, Lang.T("Services & Prices"));
            builder.CloseElement();
            builder.AddMarkupContent(226, "\n");
            builder.OpenElement(227, "strong");
            builder.AddContent(228, Lang.T("Choose an item"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(229, "button");
        builder.AddAttribute(230, "type", "button");
        builder.AddAttribute(231, "class", "ip-add");
        builder.AddAttribute(232, "disabled", SelectedItem is null);
        builder.AddAttribute(233, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddService));
        builder.AddMarkupContent(234, "＋ ");
        builder.AddContent(235, Lang.T("Add"));
        builder.CloseElement();
        builder.CloseElement();

        // Three states: no item chosen, an item with no services, or the list of services.
        if (SelectedItem is null)
        {
            builder.OpenElement(236, "div");
            builder.AddAttribute(237, "class", "empty-settings-panel");
            builder.AddMarkupContent(238, "<span>☝</span>");
            builder.OpenElement(239, "strong");
            builder.AddContent(240, Lang.T("Select an item"));
            builder.CloseElement();
            builder.OpenElement(241, "small");
            builder.AddContent(242, Lang.T("Choose an item to configure its services and prices."));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (SelectedItem.Services.Count == 0)
        {
            // Shown when the chosen item has no services yet.
            builder.OpenElement(243, "div");
            builder.AddAttribute(244, "class", "empty-settings-panel");
            builder.AddMarkupContent(245, "<span>＋</span>");
            builder.OpenElement(246, "strong");
            builder.AddContent(247, Lang.T("No services yet"));
            builder.CloseElement();
            builder.OpenElement(248, "small");
            builder.AddContent(249, Lang.T("Tap ＋ Add to give this item a service and price."));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<TouchScroller>(250);
            builder.AddComponentParameter(251, "BodyClass", "ip-svc-list");
            builder.AddComponentParameter(252, "ResetKey", selectedItemId);
            builder.AddAttribute(253, "ChildContent", (RenderFragment)(list =>
            {
                foreach (var s in OrderedServices)
                {
                    list.OpenElement(254, "button");
                    list.AddAttribute(255, "type", "button");
                    list.AddAttribute(256, "class", s.Id == selectedServiceId ? "ip-svc selected" : "ip-svc");
                    // A tap only sets the service id; a double click opens the editor for that
                    // service.
                    list.AddAttribute(257, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { selectedServiceId = s.Id; }));
                    list.AddAttribute(258, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditService(s.Id)));
                    list.SetKey(s.Id);
                    list.OpenElement(259, "span");
                    list.AddAttribute(260, "class", "ip-svc-icon");
                    list.OpenComponent<IconView>(261);
                    list.AddComponentParameter(262, "Value", SmartIcons.ForService(s.Name, s.BillingType, s.Icon));
                    list.CloseComponent();
                    list.CloseElement();
                    list.AddMarkupContent(263, "\n");
                    list.OpenElement(264, "span");
                    list.AddAttribute(265, "class", "ip-svc-main");
                    list.OpenElement(266, "strong");
                    list.AddContent(267, s.Name);
                    list.CloseElement();
                    list.AddMarkupContent(268, "\n");
                    list.OpenElement(269, "span");
                    list.AddAttribute(270, "class", BillingBadgeClass(s.BillingType));
                    list.AddContent(271, BillingDisplay(s.BillingType));
                    list.CloseElement();
                    if (!s.Active)
                    {
                        list.OpenElement(272, "span");
                        list.AddAttribute(273, "class", "inactive-badge");
                        list.AddContent(274, Lang.T("OFF"));
                        list.CloseElement();
                    }
                    list.CloseElement();
                    list.AddMarkupContent(275, "\n");
                    list.OpenElement(276, "span");
                    list.AddAttribute(277, "class", "ip-svc-price");
                    list.AddContent(278, Money.Symbol);
                    list.AddContent(279, " ");
                    // The price is shown with two decimals after the money symbol, matching the
                    // two-place rounding in SaveEditor.
                    list.AddContent(280, s.Price.ToString("0.00"));
                    list.CloseElement();
                    list.CloseElement();
                }
            }));
            builder.CloseComponent();
        }

        builder.OpenElement(281, "div");
        builder.AddAttribute(282, "class", "ip-svc-tools");
        builder.OpenElement(283, "button");
        builder.AddAttribute(284, "type", "button");
        // Every service tool needs a selected service; the move arrows also stop at the ends of
        // the list.
        builder.AddAttribute(285, "disabled", SelectedService is null);
        builder.AddAttribute(286, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EditSelectedService));
        builder.AddMarkupContent(287, "✎ ");
        builder.AddContent(288, Lang.T("Edit"));
        builder.CloseElement();
        builder.AddMarkupContent(289, "\n");
        builder.OpenElement(290, "button");
        builder.AddAttribute(291, "type", "button");
        builder.AddAttribute(292, "disabled", !CanMoveService(-1));
        builder.AddAttribute(293, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveService(-1)));
        builder.AddAttribute(294, "title", Lang.T("Move up"));
        builder.AddMarkupContent(295, "▲");
        builder.CloseElement();
        builder.AddMarkupContent(296, "\n");
        builder.OpenElement(297, "button");
        builder.AddAttribute(298, "type", "button");
        builder.AddAttribute(299, "disabled", !CanMoveService(1));
        builder.AddAttribute(300, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveService(1)));
        builder.AddAttribute(301, "title", Lang.T("Move down"));
        builder.AddMarkupContent(302, "▼");
        builder.CloseElement();
        builder.AddMarkupContent(303, "\n");
        builder.OpenElement(304, "button");
        builder.AddAttribute(305, "type", "button");
        builder.AddAttribute(306, "disabled", SelectedService is null);
        builder.AddAttribute(307, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenMoveServicePicker));
        builder.AddMarkupContent(308, "⇄ ");
        builder.AddContent(309, Lang.T("Move to…"));
        builder.CloseElement();
        builder.AddMarkupContent(310, "\n");
        builder.OpenElement(311, "button");
        builder.AddAttribute(312, "type", "button");
        builder.AddAttribute(313, "disabled", SelectedService is null);
        builder.AddAttribute(314, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopySelectedService));
        builder.AddMarkupContent(315, "⧉ ");
        builder.AddContent(316, Lang.T("Copy"));
        builder.CloseElement();
        builder.AddMarkupContent(317, "\n");
        builder.OpenElement(318, "button");
        builder.AddAttribute(319, "type", "button");
        builder.AddAttribute(320, "class", "ip-danger");
        builder.AddAttribute(321, "disabled", SelectedService is null);
        builder.AddAttribute(322, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskDeleteService));
        builder.AddMarkupContent(323, "🗑");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Picker dialog (merge / move)
        if (picker is not null)
        {
            // The picker dialog is drawn only while a mode is set; its contents depend on the
            // mode.
            builder.OpenElement(324, "div");
            builder.AddAttribute(325, "class", "settings-overlay");
            // Tapping the dark overlay around the dialog closes the picker without running the
            // action.
            builder.AddAttribute(326, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePicker));
            builder.OpenElement(327, "div");
            builder.AddAttribute(328, "class", "settings-dialog ip-picker");
            // Stops clicks inside the dialog from reaching the overlay, which would otherwise
            // close it.
            builder.AddEventStopPropagationAttribute(329, "onclick", true);
            builder.OpenElement(330, "div");
            builder.AddAttribute(331, "class", "settings-dialog-header");
            builder.OpenElement(332, "div");
            builder.OpenElement(333, "small");
            builder.AddContent(334, PickerSubtitle);
            builder.CloseElement();
            builder.OpenElement(335, "h2");
            builder.AddContent(336, PickerTitle);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(337, "\n");
            builder.OpenElement(338, "button");
            builder.AddAttribute(339, "type", "button");
            builder.AddAttribute(340, "class", "dialog-close");
            builder.AddAttribute(341, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePicker));
            builder.AddMarkupContent(342, "×");
            builder.CloseElement();
            builder.CloseElement();

            // Moving an item needs only a category; merging and moving a service need a category
            // and then an item.
            if (picker == "moveItem")
            {
                builder.OpenElement(343, "p");
                builder.AddAttribute(344, "class", "ip-pick-help");
                builder.AddContent(345, Lang.T("Choose the category it should go to. It goes to the end; move it with the arrows afterwards."));
                builder.CloseElement();
                builder.AddMarkupContent(346, "\n");
                builder.OpenElement(347, "div");
                builder.AddAttribute(348, "class", "ip-pick-cats");
                // The item's own category is left out, since moving there would change nothing.
                foreach (var c in OrderedCategories.Where(x => x.Id != selectedCategoryId))
                {
                    builder.OpenElement(349, "button");
                    builder.AddAttribute(350, "type", "button");
                    builder.AddAttribute(351, "class", c.Id == pickCategoryId ? "ip-cat selected" : "ip-cat");
                    // Only the chosen category changes; there is no item to clear in this mode.
                    builder.AddAttribute(352, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { pickCategoryId = c.Id; }));
                    builder.OpenElement(353, "span");
                    builder.AddAttribute(354, "class", "ip-cat-icon");
                    builder.OpenComponent<IconView>(355);
                    builder.AddComponentParameter(356, "Value", SmartIcons.ForCategory(c.Name, c.Icon));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(357, "\n");
                    builder.OpenElement(358, "span");
                    builder.AddAttribute(359, "class", "ip-cat-text");
                    builder.OpenElement(360, "strong");
                    builder.AddContent(361, c.Name);
                    builder.CloseElement();
                    builder.OpenElement(362, "small");
                    builder.AddContent(363, Lang.T("{0} item(s)", c.Items.Count));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(364, "p");
                builder.AddAttribute(365, "class", "ip-pick-help");
                builder.AddContent(366, picker == "merge"
                    ? Lang.T("Choose the item to merge {0} INTO. All its services move there.", SelectedItem?.Name ?? "")
                    : Lang.T("Choose the item this service should move to."));
                builder.CloseElement();
                builder.OpenElement(367, "div");
                builder.AddAttribute(368, "class", "ip-pick-cats ip-pick-cats-small");
                // All categories are offered, including the current one, because the target item
                // may sit beside the source.
                foreach (var c in OrderedCategories)
                {
                    builder.OpenElement(369, "button");
                    builder.AddAttribute(370, "type", "button");
                    builder.AddAttribute(371, "class", c.Id == pickCategoryId ? "ip-chip selected" : "ip-chip");
                    // PickCategory also clears the chosen item, which disables the action until a
                    // new item is picked.
                    builder.AddAttribute(372, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickCategory(c.Id)));
                    builder.AddContent(373, c.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(374, "div");
                builder.AddAttribute(375, "class", "ip-pick-items");
                // Items of the picked category, leaving out the page's selected item.
                foreach (var i in PickItems)
                {
                    builder.OpenElement(376, "button");
                    builder.AddAttribute(377, "type", "button");
                    builder.AddAttribute(378, "class", i.Id == pickItemId ? "ip-tile selected" : "ip-tile");
                    builder.AddAttribute(379, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { pickItemId = i.Id; }));
                    builder.OpenElement(380, "span");
                    builder.AddAttribute(381, "class", "ip-tile-icon");
                    builder.OpenComponent<IconView>(382);
                    builder.AddComponentParameter(383, "Value", SmartIcons.ForItem(i.Name, i.Icon));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(384, "\n");
                    builder.OpenElement(385, "strong");
                    builder.AddContent(386, i.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(387, "\n");
                    builder.OpenElement(388, "small");
                    builder.AddContent(389, Lang.T("{0} service(s)", i.Services.Count));
                    builder.CloseElement();
                    if (!i.Active)
                    {
                        builder.OpenElement(390, "span");
                        builder.AddAttribute(391, "class", "ip-off");
                        builder.AddContent(392, Lang.T("OFF"));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                // Shown when the picked category has nothing left to choose, for example when it
                // only holds the selected item.
                if (!PickItems.Any())
                {
                    builder.OpenElement(393, "p");
                    builder.AddAttribute(394, "class", "ip-pick-help");
                    builder.AddContent(395, Lang.T("No other items in this category."));
                    builder.CloseElement();
                }
                builder.CloseElement();

                // The merge options appear only in merge mode and use the source item's name in
                // their labels.
                if (picker == "merge" && SelectedItem is { } mergeItem)
                {
                    builder.OpenElement(396, "div");
                    builder.AddAttribute(397, "class", "ip-merge-options");
                    builder.OpenElement(398, "button");
                    builder.AddAttribute(399, "type", "button");
                    builder.AddAttribute(400, "class", mergePrefix ? "ip-opt on" : "ip-opt");
                    // Toggles the prefix for the merge; MergeAsync reads it for each moved
                    // service.
                    builder.AddAttribute(401, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { mergePrefix = !mergePrefix; }));
                    builder.OpenElement(402, "span");
                    builder.AddAttribute(403, "class", "ip-check");
                    builder.AddContent(404, mergePrefix ? "✓" : "");
                    builder.CloseElement();
                    builder.AddMarkupContent(405, "\n");
                    builder.OpenElement(406, "span");
                    builder.OpenElement(407, "strong");
                    builder.AddContent(408, Lang.T("Put “{0} – ” in front of the service names", mergeItem.Name));
                    builder.CloseElement();
                    builder.AddMarkupContent(409, "\n");
                    builder.OpenElement(410, "small");
                    // The example uses the source's first service, so with "Shirt" and "Wash" it
                    // reads "Wash becomes Shirt – Wash".
                    builder.AddContent(411, Lang.T("e.g. {0} becomes {1}", FirstServiceName(mergeItem), mergeItem.Name + " – " + FirstServiceName(mergeItem)));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(412, "\n");
                    builder.OpenElement(413, "div");
                    builder.AddAttribute(414, "class", "ip-opt-pair");
                    builder.OpenElement(415, "button");
                    builder.AddAttribute(416, "type", "button");
                    builder.AddAttribute(417, "class", !mergeDelete ? "ip-chip selected" : "ip-chip");
                    // The two chips work as a pair of radio choices over mergeDelete, and the
                    // selected one is highlighted.
                    builder.AddAttribute(418, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { mergeDelete = false; }));
                    builder.AddContent(419, Lang.T("Then switch {0} OFF (can undo)", mergeItem.Name));
                    builder.CloseElement();
                    builder.AddMarkupContent(420, "\n");
                    builder.OpenElement(421, "button");
                    builder.AddAttribute(422, "type", "button");
                    builder.AddAttribute(423, "class", mergeDelete ? "ip-chip selected danger" : "ip-chip");
                    builder.AddAttribute(424, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { mergeDelete = true; }));
                    builder.AddContent(425, Lang.T("Then delete {0}", mergeItem.Name));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            // The summary appears once the picked destination is complete, for example "3
            // service(s) move from Shirt to Blouse.".
            if (!string.IsNullOrEmpty(PickerSummary))
            {
                builder.OpenElement(426, "div");
                builder.AddAttribute(427, "class", "ip-pick-summary");
                builder.AddContent(428, PickerSummary);
                builder.CloseElement();
            }

            builder.OpenElement(429, "div");
            builder.AddAttribute(430, "class", "dialog-actions");
            builder.OpenElement(431, "button");
            builder.AddAttribute(432, "type", "button");
            builder.AddAttribute(433, "class", "cancel-button");
            builder.AddAttribute(434, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePicker));
            builder.AddContent(435, Lang.T("Cancel"));
            builder.CloseElement();
            builder.AddMarkupContent(436, "\n");
            builder.OpenElement(437, "button");
            builder.AddAttribute(438, "type", "button");
            builder.AddAttribute(439, "class", "save-button");
            // PickerReady enables the action only once the destination exists: a category for
            // moveItem, an item for the other two modes.
            builder.AddAttribute(440, "disabled", !PickerReady);
            builder.AddAttribute(441, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmPicker));
            builder.AddMarkupContent(442, "✓ ");
            builder.AddContent(443, PickerButton);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Editor dialog
        if (showEditor)
        {
            builder.OpenElement(444, "div");
            builder.AddAttribute(445, "class", "settings-overlay");
            // Closing the editor by the overlay, the × or Cancel only hides it; the drafts are
            // dropped when the next OpenEditor overwrites them.
            builder.AddAttribute(446, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showEditor = false; }));
            builder.OpenElement(447, "div");
            builder.AddAttribute(448, "class", "settings-dialog");
            // Stops clicks inside the editor from reaching the overlay and closing it.
            builder.AddEventStopPropagationAttribute(449, "onclick", true);
            builder.OpenElement(450, "div");
            builder.AddAttribute(451, "class", "settings-dialog-header");
            builder.OpenElement(452, "div");
            builder.OpenElement(453, "small");
            // The subtitle is passed through Lang.T here, so the fixed page name is translated;
            // item and category names pass through the same call.
            builder.AddContent(454, Lang.T(editorSubtitle));
            builder.CloseElement();
            builder.OpenElement(455, "h2");
            builder.AddContent(456, editorTitle);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(457, "\n");
            builder.OpenElement(458, "button");
            builder.AddAttribute(459, "type", "button");
            builder.AddAttribute(460, "class", "dialog-close");
            builder.AddAttribute(461, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showEditor = false; }));
            builder.AddMarkupContent(462, "×");
            builder.CloseElement();
            builder.CloseElement();

            // Services get name, price and billing fields; categories and items get only a name
            // field.
            if (editorType == "service")
            {
                builder.OpenElement(463, "div");
                builder.AddAttribute(464, "class", "editor-field");
                builder.OpenElement(465, "label");
                builder.AddContent(466, Lang.T("Service Name"));
                builder.CloseElement();
                builder.AddMarkupContent(467, "\n");
                builder.OpenElement(468, "input");
                builder.AddAttribute(469, "type", "text");
                builder.AddAttribute(470, "placeholder", Lang.T("e.g. Wash & Iron"));
                builder.AddAttribute(471, "value", BindConverter.FormatValue(draftName));
                // oninput updates the draft name on every keystroke, so the preview icon and the
                // Save button's state follow the typing.
                builder.AddAttribute(472, "oninput", EventCallback.Factory.CreateBinder(this, value => draftName = value, draftName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(473, "\n");

                builder.OpenElement(474, "div");
                builder.AddAttribute(475, "class", "editor-two-column");
                builder.OpenElement(476, "div");
                builder.AddAttribute(477, "class", "editor-field");
                builder.OpenElement(478, "label");
                builder.AddContent(479, Lang.T("Price"));
                builder.AddContent(480, " (");
                builder.AddContent(481, Money.Symbol);
                builder.AddContent(482, ")");
                builder.CloseElement();
                builder.AddMarkupContent(483, "\n");
                builder.OpenElement(484, "input");
                builder.AddAttribute(485, "type", "number");
                builder.AddAttribute(486, "min", "0");
                builder.AddAttribute(487, "step", "0.01");
                builder.AddAttribute(488, "inputmode", "decimal");
                // Invariant culture keeps the number input's value using a dot for decimals, which
                // the browser's number field expects.
                builder.AddAttribute(489, "value", BindConverter.FormatValue(draftPrice, CultureInfo.InvariantCulture));
                // The price is bound on change rather than on every keystroke; negative values and
                // extra decimals are left for SaveEditor to correct.
                builder.AddAttribute(490, "onchange", EventCallback.Factory.CreateBinder(this, value => draftPrice = value, draftPrice, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(491, "\n");

                builder.OpenElement(492, "div");
                builder.AddAttribute(493, "class", "editor-field");
                builder.OpenElement(494, "label");
                builder.AddContent(495, Lang.T("Billing Method"));
                builder.CloseElement();
                builder.AddMarkupContent(496, "\n");
                builder.OpenElement(497, "div");
                builder.AddAttribute(498, "class", "bill-choice");
                builder.OpenElement(499, "button");
                builder.AddAttribute(500, "type", "button");
                // Each billing button sets the draft type to its string and is marked "on" when it
                // matches, which is why OpenEditor first puts the stored type into that form.
                builder.AddAttribute(501, "class", draftBillingType == "Piece" ? "on" : "");
                builder.AddAttribute(502, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { draftBillingType = "Piece"; }));
                builder.AddContent(503, Lang.T("Per Piece"));
                builder.CloseElement();
                builder.AddMarkupContent(504, "\n");
                builder.OpenElement(505, "button");
                builder.AddAttribute(506, "type", "button");
                builder.AddAttribute(507, "class", draftBillingType == "Set" ? "on" : "");
                builder.AddAttribute(508, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { draftBillingType = "Set"; }));
                builder.AddContent(509, Lang.T("Per Set"));
                builder.CloseElement();
                builder.AddMarkupContent(510, "\n");
                builder.OpenElement(511, "button");
                builder.AddAttribute(512, "type", "button");
                builder.AddAttribute(513, "class", draftBillingType == "Pair" ? "on" : "");
                builder.AddAttribute(514, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { draftBillingType = "Pair"; }));
                builder.AddContent(515, Lang.T("Per Pair"));
                builder.CloseElement();
                builder.AddMarkupContent(516, "\n");
                builder.OpenElement(517, "button");
                builder.AddAttribute(518, "type", "button");
                builder.AddAttribute(519, "class", draftBillingType == "Weight" ? "on" : "");
                builder.AddAttribute(520, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { draftBillingType = "Weight"; }));
                builder.AddContent(521, Lang.T("Per KG"));
                builder.CloseElement();
                builder.AddMarkupContent(522, "\n");
                builder.OpenElement(523, "button");
                builder.AddAttribute(524, "type", "button");
                builder.AddAttribute(525, "class", draftBillingType == "Area" ? "on" : "");
                builder.AddAttribute(526, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { draftBillingType = "Area"; }));
                builder.AddContent(527, Lang.T("Per Square Foot"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // The label says Category Name or Item Name; both write to the same draft name.
                builder.OpenElement(528, "div");
                builder.AddAttribute(529, "class", "editor-field");
                builder.OpenElement(530, "label");
                builder.AddContent(531, editorType == "category" ? Lang.T("Category Name") : Lang.T("Item Name"));
                builder.CloseElement();
                builder.AddMarkupContent(532, "\n");
                builder.OpenElement(533, "input");
                builder.AddAttribute(534, "type", "text");
                builder.AddAttribute(535, "value", BindConverter.FormatValue(draftName));
                builder.AddAttribute(536, "oninput", EventCallback.Factory.CreateBinder(this, value => draftName = value, draftName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(537, "div");
            builder.AddAttribute(538, "class", "editor-field");
            builder.OpenElement(539, "label");
            builder.AddContent(540, Lang.T("Icon"));
            builder.CloseElement();
            builder.AddMarkupContent(541, "\n");
            builder.OpenElement(542, "div");
            builder.AddAttribute(543, "class", "icon-editor");
            builder.OpenElement(544, "div");
            builder.AddAttribute(545, "class", "icon-preview");
            builder.OpenComponent<IconView>(546);
            builder.AddComponentParameter(547, "Value", PreviewIcon);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(548, "\n");
            builder.OpenElement(549, "div");
            builder.AddAttribute(550, "class", "icon-actions");
            builder.OpenElement(551, "button");
            builder.AddAttribute(552, "type", "button");
            builder.AddAttribute(553, "class", "icon-btn upload");
            // Both picture buttons are disabled while the JavaScript is working, so two picture
            // calls never overlap.
            builder.AddAttribute(554, "disabled", iconBusy);
            builder.AddAttribute(555, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UploadIcon));
            builder.AddContent(556, iconBusy ? Lang.T("⏳ Working…") : Lang.T("📁 Upload picture"));
            builder.CloseElement();
            // The background toggle appears only when the draft icon is a picture, since a typed
            // symbol has no background to process.
            if (IconView.IsPicture(draftIcon))
            {
                builder.OpenElement(557, "button");
                builder.AddAttribute(558, "type", "button");
                builder.AddAttribute(559, "class", "icon-btn");
                builder.AddAttribute(560, "disabled", iconBusy);
                builder.AddAttribute(561, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleIconBackground));
                // The label offers the opposite of the current setting: "Keep" while removal is
                // on, "Remove" while it is off.
                builder.AddContent(562, iconRemoveBg ? Lang.T("▣ Keep white background") : Lang.T("✂ Remove white background"));
                builder.CloseElement();
            }
            builder.OpenElement(563, "button");
            builder.AddAttribute(564, "type", "button");
            builder.AddAttribute(565, "class", "icon-btn");
            builder.AddAttribute(566, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UseAutomaticIcon));
            builder.AddMarkupContent(567, "↺ ");
            builder.AddContent(568, Lang.T("Automatic"));
            builder.CloseElement();
            builder.AddMarkupContent(569, "\n");
            builder.OpenElement(570, "input");
            builder.AddAttribute(571, "type", "text");
            builder.AddAttribute(572, "class", "icon-emoji");
            builder.AddAttribute(573, "placeholder", Lang.T("…or type an emoji / symbol"));
            // The symbol box holds at most four characters; it writes through EmojiText, so
            // clearing it returns to the automatic icon.
            builder.AddAttribute(574, "maxlength", "4");
            builder.AddAttribute(575, "value", BindConverter.FormatValue(EmojiText));
            // Binds through EmojiText rather than draftIcon, so picture data never appears in the
            // box and blank input is stored as "▣".
            builder.AddAttribute(576, "oninput", EventCallback.Factory.CreateBinder(this, value => EmojiText = value, EmojiText));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(577, "\n");
            builder.OpenElement(578, "small");
            builder.AddAttribute(579, "class", "icon-help");
            builder.AddContent(580, Lang.T("PNG, JPG, WEBP or SVG — any size. DorviNor crops empty space, removes a plain white background and resizes it automatically, so every icon looks the same size."));
            builder.CloseElement();
            if (!string.IsNullOrEmpty(iconError))
            {
                builder.OpenElement(581, "small");
                builder.AddAttribute(582, "class", "icon-error");
                builder.AddContent(583, iconError);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(584, "\n");

            builder.OpenElement(585, "button");
            builder.AddAttribute(586, "type", "button");
            // The toggle flips draftActive; the stored row changes only on Save.
            builder.AddAttribute(587, "class", "active-toggle " + (draftActive ? "enabled" : ""));
            builder.AddAttribute(588, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { draftActive = !draftActive; }));
            builder.AddMarkupContent(589, "<span class=\"toggle-switch\"><span></span></span>\n");
            builder.OpenElement(590, "div");
            builder.OpenElement(591, "strong");
            builder.AddContent(592, draftActive ? Lang.T("Active") : Lang.T("Inactive"));
            builder.CloseElement();
            builder.AddMarkupContent(593, "\n");
            builder.OpenElement(594, "small");
            builder.AddContent(595, draftActive ? Lang.T("Available on the POS") : Lang.T("Hidden from normal POS use"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(596, "\n");

            builder.OpenElement(597, "div");
            builder.AddAttribute(598, "class", "dialog-actions");
            builder.OpenElement(599, "button");
            builder.AddAttribute(600, "type", "button");
            builder.AddAttribute(601, "class", "cancel-button");
            builder.AddAttribute(602, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showEditor = false; }));
            builder.AddContent(603, Lang.T("Cancel"));
            builder.CloseElement();
            builder.AddMarkupContent(604, "\n");
            builder.OpenElement(605, "button");
            builder.AddAttribute(606, "type", "button");
            builder.AddAttribute(607, "class", "save-button");
            // Save is disabled for a blank name, matching the early return in SaveEditor.
            builder.AddAttribute(608, "disabled", string.IsNullOrWhiteSpace(draftName));
            builder.AddAttribute(609, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditor));
            builder.AddMarkupContent(610, "✓ ");
            builder.AddContent(611, Lang.T("Save"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Delete confirmation
        if (pendingDelete is not null)
        {
            builder.OpenElement(612, "div");
            builder.AddAttribute(613, "class", "settings-overlay");
            // As with the other dialogs, an overlay tap cancels; only the Delete button runs
            // ConfirmDelete.
            builder.AddAttribute(614, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { pendingDelete = null; }));
            builder.OpenElement(615, "div");
            builder.AddAttribute(616, "class", "settings-dialog");
            builder.AddEventStopPropagationAttribute(617, "onclick", true);
            builder.OpenElement(618, "div");
            builder.AddAttribute(619, "class", "settings-dialog-header");
            builder.OpenElement(620, "div");
            builder.OpenElement(621, "small");
            builder.AddContent(622, Lang.T("Please confirm"));
            builder.CloseElement();
            builder.OpenElement(623, "h2");
            builder.AddContent(624, Lang.T("Delete {0}?", pendingDeleteName));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(625, "\n");
            builder.OpenElement(626, "p");
            builder.AddAttribute(627, "class", "settings-confirm-text");
            builder.AddContent(628, pendingDeleteWarning);
            builder.CloseElement();
            builder.AddMarkupContent(629, "\n");
            builder.OpenElement(630, "div");
            builder.AddAttribute(631, "class", "dialog-actions");
            builder.OpenElement(632, "button");
            builder.AddAttribute(633, "type", "button");
            builder.AddAttribute(634, "class", "cancel-button");
            builder.AddAttribute(635, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { pendingDelete = null; }));
            builder.AddContent(636, Lang.T("Cancel"));
            builder.CloseElement();
            builder.AddMarkupContent(637, "\n");
            builder.OpenElement(638, "button");
            builder.AddAttribute(639, "type", "button");
            builder.AddAttribute(640, "class", "save-button danger-button");
            // ConfirmDelete acts on the current selection, which the open dialog covers, so it
            // matches the row named in the title.
            builder.AddAttribute(641, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
            builder.AddMarkupContent(642, "🗑 ");
            builder.AddContent(643, Lang.T("Delete"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
