/*
 * Runs the drop-off screen where a cashier builds an order from catalogue categories, items and
 * services, then sets the customer, ready date, discount and payments. OnInitializedAsync reads
 * the page query string to choose one path: start a blank order, load an existing ticket for
 * editing, open a catalogue item, enter old-ticket migration, resume a held order, or prefill a
 * customer. The order number is reserved only once, and lazily: by EnsureOrderNumberAsync, by a
 * loaded ticket, or by a confirmed migration number. The ready date comes from TurnaroundRules
 * unless it was set by hand, and DueDateConfirmedOr holds back later actions until the cashier
 * confirms it. In migration mode the drop-off time replaces "now" for the creation time, the
 * default ready date and payment times.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.Pages;

public partial class DropOrder : ComponentBase
{
    /// <summary>
    /// Stays set while the screen records old paper tickets. StartNewOrder does not clear it, so a
    /// migration session carries on through later orders.
    /// </summary>
    private bool migrationMode;
    /// <summary>
    /// Once set, LeaveMigration refuses to run and ConfirmMigrationAsync accepts only the number
    /// already in use. StartNewOrder clears it.
    /// </summary>
    private bool migrationSaved;
    // Old-ticket migration dialog (developer sessions only): the old paper ticket's number and drop-off date.
    private bool showMigration;
    /// <summary>
    /// True only while the duplicate-number lookups run. The finally block resets it even when
    /// validation returns early.
    /// </summary>
    private bool migrationBusy;

    // --- Edit an existing ticket ---
    // When these are set the screen works on lines LOADED from the ticket rather than an empty drop, and saving writes
    // them back against the ticket's version.
    private DorviNor.Desktop.Models.SavedOrder? editingTicket;
    /// <summary>
    /// Version token read when the ticket was loaded. SaveEditedTicketAsync passes it to
    /// Orders.SaveAsync, so the save is checked against the ticket as it was loaded.
    /// </summary>
    private string? editingVersion;
    /// <summary>
    /// Blocks a second save while one is still in flight.
    /// </summary>
    private bool savingEdit;

    // --- Order number and ready date ---
    //  • reservedOrderNumber — the number is grabbed once and kept for this order; left null until then.
    //  • dueConfirmed / afterDueConfirmed — once the cashier has confirmed the ready date, later actions on the same
    //    draft don't ask again. A different default ready date resets the confirmation.
    private string? reservedOrderNumber;
    /// <summary>
    /// When true, ConfirmMigrationAsync and RemoveLine keep the current ready date instead of
    /// recomputing it. LoadTicketAsync sets it, and ApplyDefaultDueDate clears it.
    /// </summary>
    private bool dueIsManualOverride;
    private bool dueConfirmed;
    /// <summary>
    /// Continuation stored by DueDateConfirmedOr while the due picker is open. StartNewOrder drops
    /// it.
    /// </summary>
    private Func<Task>? afterDueConfirmed;

    // --- Catalogue menu (all from the Catalogue settings page) ---
    private PosItem? selectedItem;
    private bool showServicePicker;

    // Customer picker.
    private bool showCustomerPicker;
    private bool focusCustomerSearch;
    private ElementReference customerSearchBox;
    private int customerSearchVersion;

    // Register panel.
    private bool registering;
    private bool showNotFound;
    private bool showRegister;
    private bool focusRegisterName;
    private ElementReference registerNameBox;
    private CustomerRecord? registerExisting;

    // --- Touch UI state ---
    // Confirmation popup shown before running an action.
    private bool showDialog;
    private string? dialogSecondaryText;
    private Func<Task>? dialogPrimaryAction;
    private bool dialogDanger;
    private string? dialogExtraText;
    private Func<Task>? dialogExtraAction;
    private bool dialogExtraBusy;

    // --- Order form state ---
    private Guid? selectedOrderLineId;
    /// <summary>
    /// Index of the first line shown in the order list. The paging and removal code keep it between
    /// 0 and LastOrderPageStart.
    /// </summary>
    private int orderViewStart;
    private bool showLineEditor;

    // Line editor state
    private Guid editingLineId;
    private decimal editMeasure;
    private decimal editUnitPrice;
    private int weightWholeKg;
    private decimal weightDecimalKg;

    // Colour / brand pickers.
    private bool showColourPicker;
    private bool showBrandPicker;

    // Discount state. DiscountAmount is the money in currency; DiscountPercent is the
    // same thing expressed as %.
    private bool showDiscountPicker;
    private decimal DiscountAmount;
    private decimal DiscountPercent;
    private decimal customDiscountAmount;

    private bool scaleReading;
    private bool scaleNoteBad;

    // --- Due-date picker ---
    // Calendar + clock picker. It edits temp* values, seeded from DueDate/DueTime.
    private bool showDuePicker;
    private int tempMinute; // snapped down to 5 minutes

    // --- Express service ---
    private const string ExpressItemName = "Express Service";
    private bool showExpress;
    private decimal expressDraft;

    // --- Type a custom service ---
    private bool showTypeIn;
    private ElementReference typeInNameBox;
    private bool focusTypeIn;
    private decimal typeInPrice;

    // --- Payments ---
    private PaymentMethodSetting? payMethod;
    private decimal payAmount;

    // --- Hold an unpaid order (HoldService) ---
    private bool showHeldPicker;

    // --- Corporate account (CorporateService) ---
    private bool orderFinished;
    private bool showPayment;
    private CorporateAccount? corporateAccount;
    private bool showCorporatePicker;
    private Guid? knownCustomerId;

    /// <summary>
    /// Migration times apply only after ConfirmMigrationAsync has stored a number. The query string
    /// can set migrationMode before the dialog is confirmed, and that alone does not count.
    /// </summary>
    private bool IsMigration => migrationMode && migrationNumber.Length > 0;

    /// <summary>
    /// Does nothing outside developer sessions. It seeds the dialog from the last confirmed values,
    /// in the same invariant formats that ConfirmMigrationAsync parses back.
    /// </summary>
    private void OpenMigration()
    {
        if (!Auth.IsDeveloperSession)
            return;
        migrationNumberText = migrationNumber;
        migrationDateText = migrationDropDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        migrationTimeText = migrationDropTime.ToString("HH:mm", CultureInfo.InvariantCulture);
        migrationError = "";
        showMigration = true;
    }

    private async Task ConfirmMigrationAsync()
    {
        if (!Auth.IsDeveloperSession)
            return;
        migrationError = "";
        // The number is trimmed and uppercased, so " ab-12 " becomes "AB-12". It may have 1 to 30
        // characters, each a letter, digit, '-', '/' or '_'.
        var number = (migrationNumberText ?? "").Trim().ToUpperInvariant();
        if (number.Length == 0 || number.Length > 30
            || number.Any(ch => !char.IsLetterOrDigit(ch) && ch != '-' && ch != '/' && ch != '_'))
        {
            migrationError = Lang.T("Type the old ticket number (letters, numbers and - / only).");
            return;
        }
        // The date must match yyyy-MM-dd exactly, or the dialog stays open with an error.
        if (!DateTime.TryParseExact(migrationDateText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
        {
            migrationError = Lang.T("Choose the drop-off date.");
            return;
        }
        // A blank or unreadable time is not an error; it falls back to 10:00.
        if (!TimeOnly.TryParse(migrationTimeText, CultureInfo.InvariantCulture, out var time))
            time = new TimeOnly(10, 0);
        // A picked day plus a time of 14:30 gives that day at 14:30. This moment is checked
        // against the allowed range below.
        var dropped = day.Date + time.ToTimeSpan();
        if (dropped > DateTime.Now)
        {
            migrationError = Lang.T("The drop-off date can't be in the future.");
            return;
        }
        // The lower bound counts back from today's midnight, not from the current time.
        if (dropped < DateTime.Today.AddYears(-5))
        {
            migrationError = Lang.T("The drop-off date is more than 5 years ago — check it.");
            return;
        }

        migrationBusy = true;
        try
        {
            // After a migrated ticket is saved, only its own number can be confirmed again, for
            // example to correct the drop-off date.
            if (migrationSaved && number != migrationNumber)
            {
                migrationError = Lang.T("This old ticket has been saved already. Start the next one instead.");
                return;
            }
            // The lookup is skipped for the number already reserved here, so re-confirming it does
            // not clash with this order's own saved ticket.
            if (number != reservedOrderNumber && await Orders.GetAsync(number) is not null)
            {
                migrationError = Lang.T("Ticket {0} is already in DorviNor. Find it in Orders.", number);
                return;
            }
        }
        finally
        {
            migrationBusy = false;
        }

        // Committing the number as reservedOrderNumber stops EnsureOrderNumberAsync from drawing
        // one from the store sequence. The creation time is backdated to the drop-off moment.
        migrationMode = true;
        migrationNumber = number;
        migrationDropDay = day.Date;
        migrationDropTime = time;
        reservedOrderNumber = number;
        orderCreatedAt = dropped;
        if (!dueIsManualOverride)
        {
            // The default ready date is worked out from the drop-off moment rather than from now.
            // This happens only if nobody set the date by hand.
            var due = TurnaroundRules.DefaultDue(Pos.Current, dropped, ExpressLine is not null);
            DueDate = due.Date;
            DueTime = TimeOnly.FromDateTime(due);
        }
        // Payments already taken are re-stamped at the drop-off moment, which is also what
        // PaymentTime returns in migration.
        foreach (var payment in Payments)
            payment.PaidAt = dropped;
        showMigration = false;
    }

    /// <summary>
    /// Returns the screen to live numbering. With the reserved number cleared, the next
    /// EnsureOrderNumberAsync reserves a fresh one, and the ready date is recomputed from now,
    /// which also drops any manual override.
    /// </summary>
    private void LeaveMigration()
    {
        if (migrationSaved)
        {
            migrationError = Lang.T("This old ticket has been saved already. Start the next one instead.");
            return;
        }
        migrationMode = false;
        migrationNumber = "";
        reservedOrderNumber = null;
        orderCreatedAt = DateTime.Now;
        ApplyDefaultDueDate();
        showMigration = false;
    }

    /// <summary>
    /// In migration, payments are dated at the drop-off moment; otherwise they are dated now.
    /// </summary>
    private DateTime PaymentTime => IsMigration ? orderCreatedAt : DateTime.Now;

    private Task NextOldTicketAsync()
    {
        // Starts a blank order without the customer picker, then reopens the migration dialog
        // straight away for the next paper ticket.
        StartNewOrder(true);
        OpenMigration();
        return Task.CompletedTask;
    }

    [Inject] private StoreSettingsService Store { get; set; } = default!;
    [Inject] private CatalogueService Catalogue { get; set; } = default!;
    [Inject] private PosSettingsService Pos { get; set; } = default!;
    [Inject] private PresetService Presets { get; set; } = default!;
    [Inject] private WhatsAppService WhatsApp { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private PrinterService Printer { get; set; } = default!;
    [Inject] private ScaleService Scale { get; set; } = default!;
    [Inject] private CorporateService Corporate { get; set; } = default!;
    [Inject] private HoldService Holds { get; set; } = default!;
    [Inject] private LicenceService Licence { get; set; } = default!;
    [Inject] private DisplayService Display { get; set; } = default!;

    private bool CorporateAllowed => Licence.HasFeature("corporate");

    [Inject] private OrderService Orders { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// The catalogue loads first because StartNewOrder picks the first category and
    /// OpenItemFromSearch looks items up in it. The customer picker opens only when the URL has no
    /// query at all. An edit request returns early, so every other parameter is then ignored.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        LoadCatalogue();
        var query = new Uri(Nav.Uri).Query.TrimStart('?');
        StartNewOrder(query.Length == 0);
        if (QueryValue("edit").Length > 0)
        {
            await LoadTicketAsync(QueryValue("edit"));
            return;
        }
        OpenItemFromSearch();
        if (QueryValue("migrate") == "1" && Auth.IsDeveloperSession)
        {
            migrationMode = true;
            OpenMigration();
        }
        var resume = QueryValue("resume");
        if (resume.Length > 0)
            await ResumeHeldAsync(resume);
        var phone = QueryValue("phone");
        // A phone prefill is skipped when a held order is resumed, so it cannot overwrite the
        // resumed customer.
        if (phone.Length > 0 && resume.Length == 0)
        {
            CustomerPhone = phone;
            CustomerName = QueryValue("name");
            await PhoneChangedAsync();
        }
    }

    /// <summary>
    /// Returns the value of the first pair whose key matches and which has an '='. '+' becomes a
    /// space before unescaping, so "a=b+c" gives "b c" for key "a". A missing key or a key with no
    /// value gives "".
    /// </summary>
    private string QueryValue(string key)
    {
        foreach (var pair in new Uri(Nav.Uri).Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts[0] == key && parts.Length > 1)
                return Uri.UnescapeDataString(parts[1].Replace('+', ' '));
        }
        return "";
    }

    /// <summary>
    /// Opens the service picker for the item named by the cat and item parameters. Unlike
    /// QueryValue, a repeated key here keeps its last value. Item names match ignoring case.
    /// selectedCategory takes the catalogue's own spelling when a category name matches ignoring
    /// case, and the raw value otherwise.
    /// </summary>
    private void OpenItemFromSearch()
    {
        var query = new Uri(Nav.Uri).Query.TrimStart('?');
        if (query.Length == 0)
            return;
        var cat = "";
        var item = "";
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            var value = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "";
            if (parts[0] == "cat")
                cat = value;
            if (parts[0] == "item")
                item = value;
        }
        if (!Items.TryGetValue(cat, out var items))
            return;
        var match = items.FirstOrDefault(i => string.Equals(i.Name, item, StringComparison.OrdinalIgnoreCase));
        if (match is null)
            return;
        selectedCategory = Categories.FirstOrDefault(c => string.Equals(c.Name, cat, StringComparison.OrdinalIgnoreCase))?.Name ?? cat;
        OpenServicePicker(match);
    }

    private async Task LoadTicketAsync(string number)
    {
        // Without the EditTicket permission the user is sent back to the order list.
        if (!await Auth.EnsureAsync(Permission.EditTicket, "Edit ticket"))
        {
            Nav.NavigateTo("/orders");
            return;
        }
        // The version is read before and after fetching the ticket. If the two differ, the ticket
        // changed in between and is refused rather than edited from a stale copy.
        var version = await Orders.TicketVersionAsync(number);
        var ticket = await Orders.GetAsync(number);
        if (ticket is null || !OrderService.CanEditTicket(ticket) || version != await Orders.TicketVersionAsync(number))
        {
            // On refusal the screen stays as a blank new order.
            ShowNotice("Cannot edit ticket", "Reopen an In Process ticket or an unpaid active ticket.");
            return;
        }
        editingTicket = ticket;
        editingVersion = version;
        // The ticket's own number becomes the reserved number, so EnsureOrderNumberAsync will not
        // draw a new one while editing.
        reservedOrderNumber = ticket.Number;
        orderCreatedAt = ticket.CreatedAt;
        CustomerName = ticket.CustomerName;
        CustomerPhone = ticket.CustomerPhone;
        knownCustomerId = ticket.CustomerId;
        DueDate = ticket.DueAt.Date;
        DueTime = TimeOnly.FromDateTime(ticket.DueAt);
        // Marks the stored ready date as manual so that default recomputation leaves it alone.
        dueIsManualOverride = true;
        OrderLines.AddRange(ticket.Lines.Select(CopyLine));
        Payments.AddRange(ticket.Payments);
        DiscountAmount = ticket.Discount;
        DiscountPercent = ticket.DiscountPercent;
        DiscountType = ticket.DiscountType;
        // A ticket with no express surcharge falls back to the default percentage.
        expressPercent = ticket.ExpressPercent > 0 ? ticket.ExpressPercent : DefaultExpressPercent;
    }

    private async Task SaveEditedTicketAsync()
    {
        // Nothing happens if a save is already running, no ticket is loaded, or the lines or
        // customer fail their checks.
        if (savingEdit || editingTicket is null || editingVersion is null || !CheckLinesReady() || !CheckCustomer())
            return;
        if (!await Auth.EnsureAsync(Permission.EditTicket, "Save ticket changes"))
            return;
        savingEdit = true;
        try
        {
            var original = editingTicket;
            // Identity, branch, status, creation time, storage fee, notes and payments are kept
            // from the loaded ticket. Customer, ready date, totals, discount and lines come from
            // the screen.
            var updated = new SavedOrder
            {
                Id = original.Id,
                Number = original.Number,
                BranchCode = original.BranchCode,
                CustomerId = knownCustomerId,
                CustomerName = CustomerName.Trim(),
                CustomerPhone = CustomerPhone.Trim(),
                Status = original.Status,
                CreatedAt = original.CreatedAt,
                DueAt = DueDate.Date + DueTime.ToTimeSpan(),
                Subtotal = Subtotal,
                Discount = DiscountAmount,
                DiscountType = DiscountType,
                DiscountPercent = DiscountPercent,
                ExpressPercent = ExpressLine is null ? 0 : expressPercent,
                Total = GrandTotal,
                StorageFee = original.StorageFee,
                Notes = original.Notes,
                CreatedBy = Auth.Current?.Name ?? "",
                Lines = OrderLines.Select(CopyLine).ToList(),
                Payments = original.Payments,
            };
            // A non-null result is an error message, and the user stays on the screen to retry.
            var error = await Orders.SaveAsync(updated, editingVersion);
            if (error is not null)
            {
                ShowNotice("Changes not saved", error);
                return;
            }
            // Marked finished before navigating to the saved ticket in the order list.
            orderFinished = true;
            Nav.NavigateTo("/orders?number=" + Uri.EscapeDataString(original.Number));
        }
        finally
        {
            savingEdit = false;
        }
    }

    private bool IsOrderNumberReserved => reservedOrderNumber is not null;

    /// <summary>
    /// Until a number is reserved, the screen shows the store's preview of the next number without
    /// reserving it.
    /// </summary>
    private string OrderNumberDisplay => reservedOrderNumber ?? Store.PreviewNextOrderNumber();

    private string CustomerDisplay => string.IsNullOrWhiteSpace(CustomerName) ? "Walk-In Customer" : CustomerName.Trim();

    /// <summary>A customer is chosen once a name, a phone or a corporate account is set.</summary>
    private bool HasCustomer => !string.IsNullOrWhiteSpace(CustomerName) || !string.IsNullOrWhiteSpace(CustomerPhone) || corporateAccount != null;

    private string DueDisplay => DueDate.ToString("ddd, dd MMM yyyy", CultureInfo.InvariantCulture) + " • " + FormatTime(DueTime);

    private int DefaultReadyDays => Pos.Current.Turnaround.ReadyDays;

    /// <summary>
    /// The express flag changes the default turnaround. Migration measures the turnaround from the
    /// drop-off moment.
    /// </summary>
    private DateTime DefaultDue => TurnaroundRules.DefaultDue(Pos.Current, IsMigration ? orderCreatedAt : DateTime.Now, ExpressLine is not null);

    /// <summary>
    /// Resets every piece of order and dialog state to a blank drop. It does not reset
    /// migrationMode.
    /// </summary>
    private void StartNewOrder(bool askCustomer = true)
    {
        if (askCustomer)
            OpenCustomerPicker();
        else
            showCustomerPicker = false;
        editingTicket = null;
        editingVersion = null;
        reservedOrderNumber = null;
        orderFinished = false;
        dueConfirmed = false;
        afterDueConfirmed = null;
        orderCreatedAt = DateTime.Now;
        migrationNumber = "";
        migrationSaved = false;
        CustomerName = "";
        CustomerPhone = "";
        knownCustomerId = null;
        customerHint = "";
        corporateAccount = null;
        ApplyDefaultDueDate();
        OrderLines.Clear();
        selectedOrderLineId = null;
        orderViewStart = 0;
        DiscountAmount = 0;
        DiscountPercent = 0;
        DiscountType = "";
        Payments.Clear();
        expressPercent = DefaultExpressPercent;
        showExpress = false;
        ApplyDefaultDueDate();
        selectedCategory = Categories.FirstOrDefault()?.Name ?? "";
        selectedItem = null;
        showServicePicker = false;
        showLineEditor = false;
        showColourPicker = false;
        showBrandPicker = false;
        showDiscountPicker = false;
        showDuePicker = false;
        showPayment = false;
        showDialog = false;
    }

    /// <summary>
    /// Confirmation is cleared only when the computed date or time actually differs, so the cashier
    /// is not asked again when the default is unchanged. The manual flag is always cleared.
    /// </summary>
    private void ApplyDefaultDueDate()
    {
        var due = DefaultDue;
        if (DueDate != due.Date || DueTime != TimeOnly.FromDateTime(due))
            dueConfirmed = false;
        DueDate = due.Date;
        DueTime = TimeOnly.FromDateTime(due);
        dueIsManualOverride = false;
    }

    /// <summary>
    /// Returns true when the caller may go ahead now. Otherwise it opens a prompt, keeps next to
    /// run after confirmation, and returns false, so the caller must stop. Users without the
    /// EditDueDate permission get a read-only confirmation; others get the due picker.
    /// </summary>
    private bool DueDateConfirmedOr(Func<Task> next)
    {
        if (dueConfirmed || dueIsManualOverride || editingTicket is not null)
            return true;
        if (!Auth.Can(Permission.EditDueDate))
        {
            ShowDialog("Ready date",
                Lang.T("This order will be ready on {0}. Tell the customer, then confirm.", DueDisplay),
                "Confirm", "Back",
                async () =>
                {
                    dueConfirmed = true;
                    await next();
                },
                false);
            return false;
        }
        tempDueDate = DueDate;
        tempHour = To12Hour(DueTime.Hour);
        // A due time of 13:47 seeds the picker at 45 minutes, with tempIsPm set.
        tempMinute = DueTime.Minute - DueTime.Minute % 5;
        tempIsPm = DueTime.Hour >= 12;
        // The calendar opens on the month of the current ready date.
        calendarMonth = new DateTime(tempDueDate.Year, tempDueDate.Month, 1);
        afterDueConfirmed = next;
        showDuePicker = true;
        return false;
    }

    /// <summary>
    /// Returns true once a number is held. Migration without a confirmed number reopens the dialog
    /// instead of reserving one.
    /// </summary>
    private async Task<bool> EnsureOrderNumberAsync()
    {
        if (reservedOrderNumber is not null)
            return true;
        if (migrationMode)
        {
            OpenMigration();
            return false;
        }
        try
        {
            var tries = 0;
            while (true)
            {
                var number = await Store.ReserveOrderNumberAsync();
                // Each pass asks the store for another number until one is unused. After 500 taken
                // numbers the next one is accepted without a lookup, so at most 501 reservations
                // are made.
                if (tries >= 500 || await Orders.GetAsync(number) is null)
                {
                    reservedOrderNumber = number;
                    break;
                }
                tries++;
            }
            return true;
        }
        catch (Exception error)
        {
            // Any failure leaves the number null, so a later call tries again.
            ShowNotice("Could not save the order number", error.Message);
            return false;
        }
    }

    /// <summary>
    /// An unknown or empty category gives an empty list rather than failing.
    /// </summary>
    private List<PosItem> CurrentItems => Items.TryGetValue(selectedCategory, out var items) ? items : new List<PosItem>();

    /// <summary>
    /// Only active categories, items and services are kept, each ordered by SortOrder and with
    /// names trimmed. Categories with blank names, or a name already seen, are skipped whole. Items
    /// with blank names are skipped. A category with no items is still listed.
    /// </summary>
    private void LoadCatalogue()
    {
        Categories.Clear();
        Items.Clear();
        foreach (var category in Catalogue.Current.Categories.Where(c => c.Active).OrderBy(c => c.SortOrder))
        {
            var categoryName = (category.Name ?? "").Trim();
            if (categoryName.Length == 0 || Items.ContainsKey(categoryName))
                continue;
            var items = new List<PosItem>();
            foreach (var item in category.Items.Where(i => i.Active).OrderBy(i => i.SortOrder))
            {
                var itemName = (item.Name ?? "").Trim();
                if (itemName.Length == 0)
                    continue;
                var services = item.Services
                    .Where(s => s.Active && !string.IsNullOrWhiteSpace(s.Name))
                    .OrderBy(s => s.SortOrder)
                    .Select(s => new ServiceOption(s.Name.Trim(), SmartIcons.ForService(s.Name, s.BillingType, s.Icon), s.Price, BillingTypes.ToUnit(s.BillingType)))
                    .ToList();
                items.Add(new PosItem(itemName, SmartIcons.ForItem(itemName, item.Icon), services));
            }
            Categories.Add(new CategoryOption(categoryName, SmartIcons.ForCategory(categoryName, category.Icon)));
            Items[categoryName] = items;
        }
        selectedCategory = Categories.FirstOrDefault()?.Name ?? "";
    }

    private void SelectCategory(string category)
    {
        selectedCategory = category;
        selectedItem = null;
    }

    private void OpenServicePicker(PosItem item)
    {
        selectedItem = item;
        showServicePicker = true;
    }

    private void CloseServicePicker()
    {
        selectedItem = null;
        showServicePicker = false;
    }

    private void ChooseService(ServiceOption service)
    {
        if (selectedItem is null)
            return;
        // The item and category are captured before CloseServicePicker clears selectedItem.
        var itemName = selectedItem.Name;
        var category = selectedCategory;
        CloseServicePicker();
        AddLine(itemName, service.Name, service.Unit, service.Price, category);
    }

    /// <summary>
    /// Lines billed by count start at a measure of 1. Other lines start at 0 and open the line
    /// editor on the measure field so the amount can be entered.
    /// </summary>
    private void AddLine(string itemName, string serviceName, string unit, decimal price, string category = "")
    {
        var line = new OrderLine
        {
            Id = Guid.NewGuid(),
            ItemName = itemName,
            ServiceName = serviceName,
            Unit = unit,
            UnitPrice = price,
            Measure = Units.IsCount(unit) ? 1 : 0,
            Category = category,
        };
        // New lines go in before the express line, keeping express after them.
        var expressIndex = OrderLines.FindIndex(l => l.IsExpress);
        if (expressIndex >= 0)
            OrderLines.Insert(expressIndex, line);
        else
            OrderLines.Add(line);
        selectedOrderLineId = line.Id;
        orderViewStart = LastOrderPageStart;
        EnsureDiscountValid();
        if (!Units.IsCount(line.Unit))
        {
            OpenLineEditor(line);
            SelectEditField("measure");
        }
    }

    /// <summary>
    /// Tablet mode shows 3 lines per page; other modes show 5.
    /// </summary>
    private int OrderPageSize => Display.Mode == "tablet" ? 3 : 5;

    private OrderLine? SelectedOrderLine => OrderLines.FirstOrDefault(x => x.Id == selectedOrderLineId);

    private IEnumerable<OrderLine> VisibleOrderLines => OrderLines.Skip(orderViewStart).Take(OrderPageSize);

    private bool CanOrderUp => orderViewStart > 0;

    private bool CanOrderDown => orderViewStart + OrderPageSize < OrderLines.Count;

    private int OrderStartDisplay => OrderLines.Count == 0 ? 0 : orderViewStart + 1;

    private int OrderEndDisplay => Math.Min(orderViewStart + OrderPageSize, OrderLines.Count);

    /// <summary>
    /// With 7 lines and 5 per page this is (7 - 1) / 5 * 5 = 5; with exactly 5 lines it is 0.
    /// </summary>
    private int LastOrderPageStart => OrderLines.Count == 0 ? 0 : (OrderLines.Count - 1) / OrderPageSize * OrderPageSize;

    /// <summary>
    /// Adds up the measures of count-billed lines, excluding express, and truncates the sum to an
    /// int.
    /// </summary>
    private int PieceCount => (int)OrderLines.Where(l => Units.IsCount(l.Unit) && !l.IsExpress).Sum(l => l.Measure);

    private void OrderUp()
    {
        if (!CanOrderUp)
            return;
        orderViewStart = Math.Max(0, orderViewStart - OrderPageSize);
        // After a page move, the first visible line becomes the selected one.
        selectedOrderLineId = VisibleOrderLines.FirstOrDefault()?.Id;
    }

    private void OrderDown()
    {
        if (!CanOrderDown)
            return;
        orderViewStart = Math.Min(LastOrderPageStart, orderViewStart + OrderPageSize);
        selectedOrderLineId = VisibleOrderLines.FirstOrDefault()?.Id;
    }

    /// <summary>
    /// An unknown id removes nothing, but the view is still clamped and the discount checked again.
    /// </summary>
    private void RemoveLine(Guid id)
    {
        var line = OrderLines.FirstOrDefault(x => x.Id == id);
        if (line is not null)
            OrderLines.Remove(line);
        if (line is not null && line.IsExpress)
        {
            // Removing the express line restores the default surcharge and, unless the date was
            // set by hand, the default ready date.
            expressPercent = DefaultExpressPercent;
            if (!dueIsManualOverride)
                ApplyDefaultDueDate();
        }
        // An express line on its own is no order — drop it with the last real line.
        if (OrderLines.Count > 0 && OrderLines.All(l => l.IsExpress))
        {
            OrderLines.Clear();
            expressPercent = DefaultExpressPercent;
            if (!dueIsManualOverride)
                ApplyDefaultDueDate();
        }
        // Pulls the view back if the last page has shrunk. Selection moves to the first visible
        // line when the removed line was selected or the selection no longer exists.
        orderViewStart = Math.Clamp(orderViewStart, 0, LastOrderPageStart);
        if (selectedOrderLineId == id || SelectedOrderLine is null)
            selectedOrderLineId = VisibleOrderLines.FirstOrDefault()?.Id;
        EnsureDiscountValid();
    }
}
