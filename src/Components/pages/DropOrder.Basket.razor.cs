/*
 * Works out the money side of the drop-order ticket and runs its edit dialogs: the line editor
 * keypads, the brand, colour, discount, due-date, express and type-in pickers. Totals, balance,
 * change, surcharge and deposit are recomputed from OrderLines, Payments and the settings on every
 * read, never stored. Every line edit is written straight back through SaveEditingLine, which
 * calls EnsureDiscountValid. That method reprices the express line first and then bounds the
 * discount, so the upcharge and the discount always follow the current subtotal. Dialogs keep
 * draft values in temp or buffer fields until their confirm or apply method copies them onto the
 * order.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.Pages;

public partial class DropOrder : ComponentBase
{
    /// <summary>
    /// RemoveExpress resets expressPercent to this configured value.
    /// </summary>
    decimal DefaultExpressPercent => Pos.Current.Express.UpchargePercent;

    /// <summary>
    /// Only the first express line counts; OnExpressButton opens the dialog instead of adding a
    /// second one once a line exists.
    /// </summary>
    OrderLine? ExpressLine => OrderLines.FirstOrDefault(l => l.IsExpress);

    /// <summary>
    /// The category match ignores case, and a null category is compared as an empty string.
    /// </summary>
    bool IsExcludedFromExpress(string category) =>
        Pos.Current.Express.ExcludedCategories.Any(x => string.Equals(x, category ?? "", StringComparison.OrdinalIgnoreCase));

    /// The value express is worked out from — the ticket's own lines, express
    /// line excluded so that the charge never feeds into its own percentage.
    decimal ExpressBase => OrderLines.Where(l => !l.IsExpress && !IsExcludedFromExpress(l.Category)).Sum(l => l.Total);

    PaymentSettings PaySettings => Pos.Current.Payments;

    /// <summary>
    /// A new list is built on each read and holds only the enabled methods.
    /// </summary>
    List<PaymentMethodSetting> PayMethods =>
        PaySettings.Methods.Where(m => m.Enabled).ToList();

    bool IsCash => payMethod?.Kind == PaymentMethod.Cash;
    bool IsPayLater => payMethod?.Kind == PaymentMethod.PayLater;

    IEnumerable<decimal> CashNotes => PaySettings.CashQuickNotes;

    decimal PaidTotal => Payments.Sum(p => p.Amount);

    /// <summary>
    /// Floored at zero, so an overpayment shows a balance of 0 rather than a negative figure.
    /// </summary>
    decimal BalanceDue => Math.Max(0m, GrandTotal - PaidTotal);

    /// What the highlighted method is actually asking for.
    decimal AmountDueForMethod =>
        IsCash && PaySettings.CashRounding ? Money.CashRound(BalanceDue) : BalanceDue;

    /// <summary>
    /// With cash rounding off, a balance of 12.00 and 20.00 handed over gives 8.00 change; every
    /// non-cash method gives 0.
    /// </summary>
    decimal ChangeDue => IsCash ? Math.Max(0m, payAmount - AmountDueForMethod) : 0m;

    /// The surcharge for a card or wallet payment, worked out off what the
    /// customer hands over. None for cash or Pay later.
    decimal SurchargeAmount
    {
        get
        {
            if (payMethod is not { SurchargePercent: > 0 } || IsCash || IsPayLater) return 0m;
            // The surcharge is taken on the amount handed over, not on the balance: 100.00 at 2.5%
            // gives 2.50, rounded to cents with halves away from zero.
            return Math.Round(payAmount * payMethod.SurchargePercent / 100m, 2, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// Rounded to whole currency units: a 57.40 balance at 50% is 28.70, which becomes 29.
    /// </summary>
    decimal DepositAmount => Math.Round(BalanceDue * PaySettings.DepositPercent / 100m, 0, MidpointRounding.AwayFromZero);

    /// Subtotal of every line on the order, express line included.
    decimal Subtotal => OrderLines.Sum(x => x.Total);

    /// <summary>
    /// The discount is clamped to the subtotal, but the floor still keeps the total at zero or
    /// above.
    /// </summary>
    decimal GrandTotal => Math.Max(0m, Subtotal - DiscountAmount);

    /// <summary>
    /// While kg is being keyed, the raw buffer is shown so a half-typed "3." stays on screen;
    /// otherwise the parsed weight is shown with one decimal.
    /// </summary>
    string KgShown => activeEditField == "measure" && editUnit == "kg" && !kgFresh
        ? (editMeasureBuffer.Length > 0 ? editMeasureBuffer : "0")
        : editMeasure.ToString("0.0", CultureInfo.InvariantCulture);

    void UpdateWeightMeasure()
    {
        // The whole and tenth parts are recombined and rounded to 0.1 kg, so 3 and 0.4 give 3.4
        // and the buffer reads "3.4".
        editMeasure = Math.Round(weightWholeKg + weightDecimalKg, 1, MidpointRounding.AwayFromZero);
        editMeasureBuffer = editMeasure.ToString("0.0", CultureInfo.InvariantCulture);
        SaveEditingLine();
    }

    /// <summary>
    /// Only brands whose Group equals the selected group are listed.
    /// </summary>
    IEnumerable<BrandOption> CurrentBrandOptions =>
        Presets.Current.Brands.Where(b => b.Group == selectedBrandGroup);

    void SetColour(string colour)
    {
        editColour = colour;
        showColourPicker = false;
        SaveEditingLine();
    }

    void OpenBrandPicker()
    {
        // Pre-select the group the current brand lives in.
        selectedBrandGroup = Presets.Current.Brands.FirstOrDefault(b => b.Name == editBrand)?.Group
                             ?? Presets.Current.BrandGroups.FirstOrDefault() ?? "";
        showBrandPicker = true;
    }

    void SetBrand(string brand)
    {
        editBrand = brand;
        showBrandPicker = false;
        SaveEditingLine();
    }

    /// <summary>
    /// "Blue Star" gives "BS", a single word gives its first two letters ("Linen" gives "LI"), and
    /// a blank name gives "?". Only the space character splits words.
    /// </summary>
    static string BrandInitials(string brand)
    {
        var parts = brand.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "?";
        if (parts.Length == 1) return parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant();
        return $"{parts[0][0]}{parts[1][0]}".ToUpperInvariant();
    }

    async Task OpenDiscountPicker()
    {
        // If the permission check fails, the picker stays closed and the custom entry is not
        // reset.
        if (!await Auth.EnsureAsync(Permission.GiveDiscount, "Give a discount")) return;
        customDiscountAmount = 0m;
        customDiscountBuffer = "0";
        showDiscountPicker = true;
    }

    /// <summary>
    /// Users with the over-limit permission may give the whole subtotal; everyone else gets
    /// MaxPercent of it, so a subtotal of 80.00 at 10% caps the discount at 8.00.
    /// </summary>
    decimal MaxDiscountAmount => Auth.Can(Permission.DiscountOverLimit)
        ? Subtotal
        : Math.Round(Subtotal * Pos.Current.Discounts.MaxPercent / 100m, 2, MidpointRounding.AwayFromZero);

    void ApplyPercentageDiscount(decimal percent)
    {
        // Only the percent is stored here; EnsureDiscountValid turns it into an amount and clamps
        // it.
        DiscountType = "percent";
        DiscountPercent = percent;
        EnsureDiscountValid();
        showDiscountPicker = false;
    }

    void DiscountKeypad(string key)
    {
        // The typed figure stays a draft in customDiscountAmount until ApplyCustomDiscount stores
        // it.
        customDiscountBuffer = AppendKey(customDiscountBuffer, key);
        customDiscountAmount = ParseOrZero(customDiscountBuffer);
    }

    void DiscountBackspace()
    {
        customDiscountBuffer = Backspace(customDiscountBuffer);
        customDiscountAmount = ParseOrZero(customDiscountBuffer);
    }

    void ApplyCustomDiscount()
    {
        DiscountType = "amount";
        // Clearing the percent and switching the type to "amount" means later calls to
        // EnsureDiscountValid only clamp the typed figure and never recompute it from the
        // subtotal.
        DiscountPercent = 0m;
        DiscountAmount = customDiscountAmount;
        EnsureDiscountValid();
        showDiscountPicker = false;
    }

    void RemoveDiscount()
    {
        // With the type cleared, EnsureDiscountValid has nothing left to recompute, so the
        // discount stays at zero.
        DiscountAmount = 0m;
        DiscountPercent = 0m;
        DiscountType = "";
        showDiscountPicker = false;
    }

    /// Bounds what is stored: no discount on an empty ticket, a percentage worked
    /// out off the current subtotal, and never more than the user is allowed to give.
    void EnsureDiscountValid()
    {
        // An upcharge is a share of the order's value, so the line that
        // carries it has to track the subtotal whenever it moves.
        RecalcExpress();

        // On an empty ticket only the amount is zeroed. A percent discount keeps its type and
        // percent, so it comes back as soon as lines are added; a fixed amount does not.
        if (Subtotal <= 0m) { DiscountAmount = 0m; return; }

        if (DiscountType == "percent")
            DiscountAmount = Math.Round(Subtotal * DiscountPercent / 100m, 2, MidpointRounding.AwayFromZero);

        // Example: 20.00 typed on a 50.00 subtotal with a 20% limit is cut to 10.00. The Min also
        // caps the amount at the subtotal itself.
        DiscountAmount = Math.Clamp(DiscountAmount, 0m, Math.Min(Subtotal, MaxDiscountAmount));
    }

    TimeOnly TempReadyTime => BuildTime(tempHour, tempMinute, tempIsPm);

    string TempDueDisplay => tempDueDate.ToString("ddd, dd MMM yyyy", CultureInfo.InvariantCulture)
        + " • " + FormatTime(TempReadyTime);

    /// <summary>
    /// Any pending continuation is cleared here, so code that wants one run on confirm has to set
    /// afterDueConfirmed after this call.
    /// </summary>
    async Task OpenDuePicker()
    {
        if (!await Auth.EnsureAsync(Permission.EditDueDate, "Change the due date")) return;
        afterDueConfirmed = null;
        tempDueDate = DueDate;
        tempHour = To12Hour(DueTime.Hour);
        // The minute is rounded down to a multiple of five, so 18:47 opens the picker as 6:45 PM.
        tempMinute = DueTime.Minute - DueTime.Minute % 5;
        tempIsPm = DueTime.Hour >= 12;
        calendarMonth = new DateTime(tempDueDate.Year, tempDueDate.Month, 1);
        showDuePicker = true;
    }

    List<CalendarDay> CalendarDays
    {
        get
        {
            var first = new DateTime(calendarMonth.Year, calendarMonth.Month, 1);
            // The grid starts on Monday: Sunday (0) gives 6 leading days and Monday (1) gives
            // none. Six weeks of 42 cells cover any month whatever its first weekday.
            int lead = ((int)first.DayOfWeek + 6) % 7;
            var start = first.AddDays(-lead);
            var days = new List<CalendarDay>(42);
            for (int i = 0; i < 42; i++)
            {
                var date = start.AddDays(i);
                // Cells from the neighbouring months are kept but flagged, and CalendarDayClass
                // styles them as outside.
                days.Add(new CalendarDay(date, date.Month == calendarMonth.Month && date.Year == calendarMonth.Year));
            }
            return days;
        }
    }

    string CalendarDayClass(CalendarDay day)
    {
        var css = "dxpos-cal-day";
        if (!day.IsCurrentMonth) css += " outside";
        if (day.Date.Date == tempDueDate.Date) css += " selected";
        if (day.Date.Date == DateTime.Today) css += " today";
        // The closed class only marks the day; SelectCalendarDay still accepts it.
        if (TurnaroundRules.IsClosed(Pos.Current.Turnaround, day.Date)) css += " closed";
        return css;
    }

    void SelectCalendarDay(DateTime date)
    {
        // Only days before today are refused.
        if (date.Date < DateTime.Today) return;
        tempDueDate = date.Date;
    }

    void StepHour(int step)
    {
        tempHour += step;
        // The hour wraps on the 1..12 dial: 12 + 1 gives 1 and 1 - 1 gives 12, and AM/PM is not
        // flipped.
        if (tempHour > 12) tempHour = 1;
        if (tempHour < 1) tempHour = 12;
    }

    void StepMinute(int step)
    {
        tempMinute += step;
        // The minute wraps without carrying into the hour: 55 + 5 gives 0 and 0 - 5 gives 55.
        if (tempMinute >= 60) tempMinute = 0;
        if (tempMinute < 0) tempMinute = 55;
    }

    void UseDefaultInDuePicker()
    {
        // Only the draft fields change; nothing is stored until ConfirmDuePicker runs.
        var fallback = DefaultDue;
        tempDueDate = fallback.Date;
        tempHour = To12Hour(fallback.Hour);
        tempMinute = fallback.Minute - fallback.Minute % 5;
        tempIsPm = fallback.Hour >= 12;
        calendarMonth = new DateTime(tempDueDate.Year, tempDueDate.Month, 1);
    }

    async Task ConfirmDuePicker()
    {
        DueDate = tempDueDate.Date;
        DueTime = TempReadyTime;
        var fallback = DefaultDue;
        // The due time counts as a manual override only when it differs from DefaultDue.
        // OnExpressButton reapplies the default due date only when there is no override.
        dueIsManualOverride = DueDate != fallback.Date || DueTime != TimeOnly.FromDateTime(fallback);
        dueConfirmed = true;
        showDuePicker = false;

        // The continuation is taken and cleared before it is awaited, so it runs once and any new
        // one it sets is not wiped afterwards.
        var after = afterDueConfirmed;
        afterDueConfirmed = null;
        if (after != null) await after();
    }

    void CloseDuePicker()
    {
        afterDueConfirmed = null;
        showDuePicker = false;
    }

    static TimeOnly BuildTime(int hour12, int minute, bool isPm)
    {
        // 12 AM gives 0, 12 PM gives 12 and 6 PM gives 18.
        int hour = hour12 % 12;
        if (isPm) hour += 12;
        return new TimeOnly(hour, minute);
    }

    static int To12Hour(int hour24)
    {
        // 0 gives 12, 12 gives 12 and 13 gives 1.
        int hour = hour24 % 12;
        return hour == 0 ? 12 : hour;
    }

    static string FormatTime(TimeOnly time) => time.ToString(Dates.F(""), CultureInfo.InvariantCulture);

    string ExpressButtonText => ExpressLine != null
        ? $"+{expressPercent:0.#}% • {Money.Symbol} {ExpressLine.Total:0.00}"
        : Lang.T("Tap to add");

    void OnExpressButton()
    {
        if (ExpressLine != null)
        {
            OpenExpressDialog();
            return;
        }
        // The upcharge is a share of ExpressBase, so it cannot be added before there are lines
        // that count toward it.
        if (ExpressBase <= 0m)
        {
            ShowNotice("Add items first", Lang.T("Express Service is charged on the items in the order (Added Services are not included)."));
            return;
        }

        // UnitPrice is left unset here; EnsureDiscountValid, through RecalcExpress, prices the
        // line after it is added.
        var line = new OrderLine
        {
            Id = Guid.NewGuid(),
            ItemName = ExpressItemName,
            Unit = "pcs",
            Measure = 1m,
            IsExpress = true,
            Category = "Express",
        };
        OrderLines.Add(line);
        selectedOrderLineId = line.Id;
        // Moves the ticket view to its last page, where the new line appears.
        orderViewStart = LastOrderPageStart;
        EnsureDiscountValid();
        if (!dueIsManualOverride) ApplyDefaultDueDate();
    }

    void RecalcExpress()
    {
        var line = ExpressLine;
        if (line == null) return;

        decimal basis = ExpressBase;
        // The measure is pinned to 1 so the whole upcharge sits in UnitPrice: a 40.00 base at 50%
        // gives 20.00.
        line.Measure = 1m;
        line.UnitPrice = Math.Round(basis * expressPercent / 100m, 2, MidpointRounding.AwayFromZero);
        line.ServiceName = $"Upcharge {expressPercent:0.#}% on {Money.Symbol} {basis:0.00}";
    }

    void LoadWeightParts()
    {
        // Measures other than kg have no weight parts, so both parts are zeroed.
        if (editUnit != "kg") { weightWholeKg = 0; weightDecimalKg = 0; return; }
        weightWholeKg = (int)Math.Floor(editMeasure);
        weightDecimalKg = Math.Round(editMeasure - weightWholeKg, 1, MidpointRounding.AwayFromZero);
        // The tenth can round up to a whole kilogram, so it is carried: 2.96 gives 2 and 1.0,
        // which becomes 3 and 0.
        if (weightDecimalKg >= 1m) { weightWholeKg++; weightDecimalKg = 0m; }
    }

    void SetPieceQuantity(int quantity)
    {
        // Garments, unlike kilograms, have whole quantities.
        activeEditField = "measure";
        // The buffer is replaced rather than appended to, so a quick-pick quantity overrides
        // whatever was typed.
        editMeasure = quantity;
        editMeasureBuffer = quantity.ToString(CultureInfo.InvariantCulture);
        SaveEditingLine();
    }

    void StepPieceQuantity(int step)
    {
        activeEditField = "measure";
        // Any fraction is dropped before stepping, and the result never goes below zero: 2.5 plus
        // 1 gives 3.
        editMeasure = Math.Max(0m, Math.Floor(editMeasure) + step);
        editMeasureBuffer = editMeasure.ToString("0", CultureInfo.InvariantCulture);
        SaveEditingLine();
    }

    void KgKey(string key)
    {
        activeEditField = "measure";
        // The first key after opening the editor or reading the scale starts a new weight instead
        // of extending the old one.
        string buffer = kgFresh ? "0" : editMeasureBuffer;
        kgFresh = false;

        if (key == ".") { if (!buffer.Contains('.')) buffer += "."; }
        else
        {
            int dot = buffer.IndexOf('.');
            // A digit after the point is only accepted while nothing follows the point, so keys 1,
            // 2, ., 5 give "12.5" and a further digit is ignored.
            if (dot >= 0) { if (buffer.Length - dot <= 1) buffer += key; }   // a tenth of a kg is the finest kept
            else if (buffer == "0") buffer = key;
            // Three whole digits cover the heavier washing loads.
            else if (buffer.Length < 3) buffer += key;
        }

        SetKgFromBuffer(buffer);
    }

    void KgBackspace()
    {
        activeEditField = "measure";
        // On a fresh weight the backspace works on the shown value, so 3.4 becomes "3.".
        string buffer = kgFresh ? editMeasure.ToString("0.0", CultureInfo.InvariantCulture) : editMeasureBuffer;
        kgFresh = false;
        // Deleting the last character leaves "0" rather than an empty buffer.
        buffer = buffer.Length > 1 ? buffer[..^1] : "0";
        SetKgFromBuffer(buffer);
    }

    void KgReset()
    {
        activeEditField = "measure";
        kgFresh = false;
        SetKgFromBuffer("0");
    }

    void SetKgFromBuffer(string text)
    {
        editMeasureBuffer = text;
        // The weight is kept to 0.1 kg; the tenth part is taken straight from the already-rounded
        // value.
        editMeasure = Math.Round(ParseOrZero(text), 1, MidpointRounding.AwayFromZero);
        weightWholeKg = (int)Math.Floor(editMeasure);
        weightDecimalKg = editMeasure - weightWholeKg;
        SaveEditingLine();
    }

    async Task ReadScaleAsync()
    {
        // A second tap during a read is ignored until the first read returns.
        if (scaleReading) return;
        scaleReading = true;
        scaleNote = "";
        var reading = await Scale.ReadAsync();
        scaleReading = false;

        scaleNoteBad = !reading.Ok;
        if (!reading.Ok) { scaleNote = reading.Message; return; }
        // A reading of zero or below is turned down as an error and leaves the line unchanged.
        if (reading.Kg <= 0m)
        {
            scaleNoteBad = true;
            scaleNote = Lang.T("The scale shows 0 kg. Put the laundry on the scale and try again.");
            return;
        }

        activeEditField = "measure";
        weightWholeKg = (int)Math.Floor(reading.Kg);
        weightDecimalKg = Math.Round(reading.Kg - weightWholeKg, 1, MidpointRounding.AwayFromZero);
        // Unlike the keypad path, the scale weight is stored as read, without rounding to 0.1 kg.
        editMeasure = reading.Kg;
        editMeasureBuffer = editMeasure.ToString("0.0", CultureInfo.InvariantCulture);
        // Marks the reading as fresh, so the next kg key starts a new figure rather than extending
        // it.
        kgFresh = true;
        SaveEditingLine();
        scaleNote = reading.Stable
            ? Lang.T("From scale: {0} kg → {1} kg", reading.RawKg.ToString("0.000"), reading.Kg.ToString("0.0#"))
            : reading.Message;
    }

    void Keypad(string key)
    {
        if (activeEditField == "measure")
        {
            // In the measure field only square feet are typed here; kilograms go through KgKey and
            // pieces through the quantity buttons.
            if (editUnit != "sqft") return;
            editMeasureBuffer = AppendKey(editMeasureBuffer, key);
            editMeasure = ParseOrZero(editMeasureBuffer);
        }
        else if (activeEditField == "price")
        {
            editPriceBuffer = AppendKey(editPriceBuffer, key);
            editUnitPrice = ParseOrZero(editPriceBuffer);
        }
        else return;
        SaveEditingLine();
    }

    void KeypadBackspace()
    {
        if (activeEditField == "measure")
        {
            editMeasureBuffer = Backspace(editMeasureBuffer);
            editMeasure = ParseOrZero(editMeasureBuffer);
        }
        else if (activeEditField == "price")
        {
            editPriceBuffer = Backspace(editPriceBuffer);
            editUnitPrice = ParseOrZero(editPriceBuffer);
        }
        else return;
        SaveEditingLine();
    }

    /// <summary>
    /// 2.5 × 3.99 = 9.975, which rounds to 9.98.
    /// </summary>
    decimal EditLineTotal => Math.Round(editMeasure * editUnitPrice, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// These strings use the current culture, unlike the edit buffers, which use the invariant
    /// culture.
    /// </summary>
    string EditMeasurementDisplay => editUnit switch
    {
        "kg" => editMeasure.ToString("0.0"),
        "sqft" => editMeasure.ToString("0.##"),
        _ => editMeasure.ToString("0"),
    };

    string EditMeasurementUnitText => editUnit switch
    {
        "kg" => "kg",
        "sqft" => "sq ft",
        "set" => Lang.T(editMeasure == 1 ? "set" : "sets"),
        "pair" => Lang.T(editMeasure == 1 ? "pair" : "pairs"),
        _ => Lang.T("pieces"),
    };
    string EditTabClass(string field) => activeEditField == field ? "dxpos-edit-tab active" : "dxpos-edit-tab";

    async Task SelectPriceField()
    {
        if (!await Auth.EnsureAsync(Permission.ChangeUnitPrice, "Change the unit price"))
        {
            return;
        }
        // The price field only opens after the unit-price permission check passes.
        SelectEditField("price");
    }

    // Picking the measurement or price field clears it back to zero, so a
    // keypad stroke afterwards starts a fresh figure.
    void SelectEditField(string field)
    {
        activeEditField = field;

        if (field == "measure")
        {
            editMeasure = default;
            editMeasureBuffer = "0";
            weightWholeKg = 0;
            // Any field other than "measure" is treated as the price field in the else branch
            // below.
            weightDecimalKg = default;
        }
        else
        {
            editUnitPrice = default;
            editPriceBuffer = "0";
        }

        // The cleared value is saved straight away, so the line total drops to zero as soon as a
        // field is picked.
        SaveEditingLine();
    }

    void SaveEditingLine()
    {
        var item = OrderLines.FirstOrDefault(x => x.Id == editingLineId);
        // Does nothing once the edited line has been removed from the ticket.
        if (item is null) return;

        item.Measure = editMeasure;
        item.UnitPrice = editUnitPrice;
        item.Colour = editColour;
        item.Brand = editBrand;
        // The notes are copied, so the line never shares the editor's list.
        item.Notes = new List<string>(editNotes);
        EnsureDiscountValid(); // the discount tracks the subtotal as the line changes
    }

    void OpenLineEditor(OrderLine line)
    {
        editingLineId = line.Id;
        editItemName = line.ItemName;
        editServiceName = line.ServiceName;
        editUnit = line.Unit;
        editMeasure = line.Measure;
        editUnitPrice = line.UnitPrice;
        editColour = line.Colour;
        editBrand = line.Brand;
        editNotes = new List<string>(line.Notes);
        editMeasureBuffer = line.Measure.ToString("0.##", CultureInfo.InvariantCulture);
        editPriceBuffer = line.UnitPrice.ToString("0.00", CultureInfo.InvariantCulture);
        LoadWeightParts();
        // Makes the first kg key replace the loaded weight; with no active field, the general
        // keypad ignores keys until a field is picked.
        kgFresh = true;
        activeEditField = "";
        showLineEditor = true;
    }

    void CloseLineEditor()
    {
        // Closing discards nothing, because each change was already written to the line as it was
        // made.
        showColourPicker = false;
        showBrandPicker = false;
        showLineEditor = false;
        activeEditField = "";
    }

    /// <summary>
    /// The preset percentages are listed in ascending order.
    /// </summary>
    IEnumerable<decimal> DiscountPercentages => Pos.Current.Discounts.PresetPercents.OrderBy(x => x);

    bool AllowCustomDiscount => Pos.Current.Discounts.AllowCustomAmount;

    string TopDiscountDisplay => DiscountAmount <= 0m ? Lang.T("None")
        : DiscountType == "percent"
            ? $"{DiscountPercent:0.#}% ({Money.Symbol} {DiscountAmount:0.00})"
            : $"{Money.Symbol} {DiscountAmount:0.00}";

    /// An express line is edited through its own dialog rather than the line editor.
    void OpenSelectedLineEditor()
    {
        if (SelectedOrderLine is { IsExpress: true })
        {
            OpenExpressDialog();
            return;
        }
        // A line that is not express goes to the line editor; when nothing is selected, nothing
        // opens.
        if (SelectedOrderLine is { } t) OpenLineEditor(t);
    }

    /// How the line reads in the ticket row: an upcharge as a percentage,
    /// everything else in its unit.
    string FormatMeasure(OrderLine line)
    {
        if (line.IsExpress)
            return $"+{expressPercent:0.#}%";
        return line.Unit switch
        {
            "kg" => $"{line.Measure:0.0} kg",
            "sqft" => $"{line.Measure:0.##} sq ft",
            _ => $"{line.Measure:0} " + Lang.T(Units.Short(line.Unit, line.Measure)),
        };
    }

    void ApplyExpress()
    {
        // A draft of zero or less removes the express line instead of keeping a 0% upcharge.
        if (expressDraft <= 0m) { RemoveExpress(); return; }

        expressPercent = expressDraft;
        showExpress = false;
        // This also reprices the express line at the new percent, because EnsureDiscountValid
        // calls RecalcExpress first.
        EnsureDiscountValid(); // the discount tracks the subtotal too
    }

    void RemoveExpress()
    {
        var line = ExpressLine;
        showExpress = false;
        // The percent goes back to the configured default before the line, if any, is removed.
        expressPercent = DefaultExpressPercent;
        if (line != null) RemoveLine(line.Id);
    }

    void OpenExpressDialog()
    {
        // The dialog starts from the applied percent and marks the buffer fresh, so the first key
        // replaces it.
        expressDraft = expressPercent;
        expressBuffer = expressPercent.ToString("0.##", CultureInfo.InvariantCulture);
        expressBufferFresh = true;
        showExpress = true;
    }

    /// <summary>
    /// Preview of the charge before it is applied: a 5.00 base at 45% gives 2.25.
    /// </summary>
    decimal ExpressDraftCharge => Math.Round(ExpressBase * expressDraft / 100m, 2, MidpointRounding.AwayFromZero);

    void SetExpressPreset(decimal percent)
    {
        expressDraft = percent;
        expressBuffer = percent.ToString("0.##", CultureInfo.InvariantCulture);
        expressBufferFresh = true;
    }

    void ExpressKeypad(string key)
    {
        // The first stroke after a preset starts a fresh figure rather than extending it.
        if (expressBufferFresh)
        {
            expressBuffer = "0";
            expressBufferFresh = false;
        }
        expressBuffer = AppendKey(expressBuffer, key);
        // Typed figures are capped at 500%; presets are not capped.
        expressDraft = Math.Min(500m, ParseOrZero(expressBuffer));
    }

    void ExpressBackspace()
    {
        // Backspacing edits the shown figure in place instead of starting a fresh one.
        expressBufferFresh = false;
        expressBuffer = Backspace(expressBuffer);
        expressDraft = ParseOrZero(expressBuffer);
    }

    async Task OpenTypeIn()
    {
        if (!await Auth.EnsureAsync(Permission.TypeInItem, "Type In an item")) return;

        typeInName = "";
        typeInService = "Dry Clean";
        typeInUnit = "pcs";
        typeInPrice = 0m;
        typeInPriceBuffer = "0";
        typeInError = "";
        showTypeIn = true;
        // OnAfterRenderAsync consumes this flag once the dialog's input exists.
        focusTypeIn = true;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Each flag is cleared before its JavaScript call, so focus is asked for only once. A
        // failing call is ignored, so the render still completes.
        if (focusTypeIn && showTypeIn)
        {
            focusTypeIn = false;
            try { await JS.InvokeVoidAsync("dorvinor.focus", typeInNameBox); }
            catch { }
        }

        // Register focus takes precedence; the customer search box is focused only while the
        // register flow is closed.
        if (focusRegisterName && showRegister && registerStep == "name")
        {
            focusRegisterName = false;
            try { await JS.InvokeVoidAsync("dorvinor.focusEnd", registerNameBox); }
            catch { }
        }
        else if (focusCustomerSearch && showCustomerPicker && !showRegister)
        {
            focusCustomerSearch = false;
            try { await JS.InvokeVoidAsync("dorvinor.focus", customerSearchBox); }
            catch { }
        }
    }

    void TypeInKeypad(string key)
    {
        typeInPriceBuffer = AppendKey(typeInPriceBuffer, key);
        typeInPrice = ParseOrZero(typeInPriceBuffer);
        // Any keypad change clears the last error message.
        typeInError = "";
    }

    void TypeInBackspace()
    {
        typeInPriceBuffer = Backspace(typeInPriceBuffer);
        typeInPrice = ParseOrZero(typeInPriceBuffer);
        typeInError = "";
    }

    void ConfirmTypeIn()
    {
        // The name is trimmed, so a name of spaces only counts as missing.
        var itemName = (typeInName ?? "").Trim();
        if (itemName.Length == 0)
        {
            typeInError = Lang.T("Type a short description of the item first.");
            return;
        }
        if (typeInPrice <= 0m)
        {
            typeInError = Lang.T("Enter the price using the keypad.");
            return;
        }

        showTypeIn = false;
        // The dialog closes before the line is added, and "Type In" is passed as the last
        // argument.
        AddLine(itemName, typeInService, typeInUnit, typeInPrice, "Type In");
    }
}
