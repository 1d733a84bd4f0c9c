using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.Pages;

/// <summary>
/// The drop-order POS screen - drop-off intake: customer, catalog (clothing items → services),
/// order lines and payment.
/// </summary>
public partial class DropOrder : ComponentBase
{
    /// <summary>
    /// Text fields for entering an order carried over from another system, kept apart from the live
    /// order fields below.
    /// </summary>
    private string migrationNumber = "";
    private DateTime migrationDropDay = DateTime.Today;
    private TimeOnly migrationDropTime = new(10, 0);
    /// <summary>
    /// Raw keypad text is held separately from the parsed values, so half-typed input can stay on
    /// screen until it parses.
    /// </summary>
    private string migrationNumberText = "";   // raw number text / date text / time text
    private string migrationDateText = "";
    private string migrationTimeText = "";
    private string migrationError = "";

    // ---------------- header: customer + bill date ----------------
    private string CustomerName = "";
    private string CustomerPhone = "";
    /// <summary>
    /// DueDate and DueTime are held apart; the due moment is the date plus this time of day.
    /// </summary>
    private DateTime DueDate = DateTime.Today;
    private TimeOnly DueTime = new(18, 0);

    // ---------------- catalog ----------------
    // `Items` is the loaded dictionary of items per category, `Categories` the loaded tabs.
    private sealed record CategoryOption(string Name, string Icon);            // shown in the Category row
    /// <summary>
    /// Each clothing item carries its own service list, so prices are per item and service, not per
    /// service alone.
    /// </summary>
    private sealed record PosItem(string Name, string Icon, List<ServiceOption> Services);
    private sealed record ServiceOption(string Name, string Icon, decimal Price, string Unit);

    private readonly List<CategoryOption> Categories = [];
    /// <summary>
    /// Category keys ignore case, so "Shirts" and "shirts" select the same item list.
    /// </summary>
    private readonly Dictionary<string, List<PosItem>> Items = new(StringComparer.OrdinalIgnoreCase);
    private string selectedCategory = "";               // nav selection ("" = none)

    // ---------------- order ----------------
    private readonly List<OrderLine> OrderLines = [];

    // Edit state for the NumPop dialog.
    private string editItemName = "";
    private string editServiceName = "";
    /// <summary>
    /// The unit decides whether the measure buffer holds a piece count or a weight.
    /// </summary>
    private string editUnit = "pcs";
    /// <summary>
    /// Measure and price are held as text so the keypad can build values key by key, including a
    /// trailing decimal point.
    /// </summary>
    private string editMeasureBuffer = "0";
    private string editPriceBuffer = "0";
    private string activeEditField = "";
    // Garment details captured in the edit dialog. Per line.
    private string editColour = "";
    private string editBrand = "";
    private List<string> editNotes = [];
    // Scale session state (memory only).
    private bool kgFresh = true;                        // next kg key replaces a fresh value
    private string scaleNote = "";                      // brief on-screen note
    // Brand-picker state for the NumPop: "" = full brand list, otherwise the selected group.
    private string selectedBrandGroup = "";
    // Discount state.
    private string DiscountType = "";
    /// <summary>
    /// Percentage typed for a Custom discount, kept as raw text until applied.
    /// </summary>
    private string customDiscountBuffer = "0";   // raw text for the Custom % entry
    // Due-date picker overlay state.
    private sealed record CalendarDay(DateTime Date, bool IsCurrentMonth);   // one cell of the month grid
    /// <summary>
    /// Always the first day of a month, so moving to the next or previous month never overflows a
    /// short month.
    /// </summary>
    private DateTime calendarMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);  // displayed month
    private DateTime tempDueDate = DateTime.Today;
    /// <summary>
    /// With tempIsPm, 6 and true give 18:00; 12 AM is midnight and 12 PM is noon.
    /// </summary>
    private int tempHour = 6;       // 12-hour display, 1..12
    private bool tempIsPm = true;
    // Express charge (a % premium on the whole bill). 100% = no express. ExpressPresets are
    // one-tap presets; expressBuffer holds the custom keypad entry.
    private decimal expressPercent = 100m;
    private string expressBuffer = "0";
    private bool expressBufferFresh = true;              // true = the next key replaces expressBuffer
    /// <summary>
    /// 100 stands for no express charge, so the presets run from 25 to 200.
    /// </summary>
    private static readonly decimal[] ExpressPresets = [25m, 50m, 100m, 150m, 200m];

    // ---------------- Type In Item (free-form line) ----------------
    private string typeInName = "";
    private string typeInService = "Dry Clean";
    private string typeInUnit = "pcs";
    private string typeInPriceBuffer = "0";
    private string typeInError = "";
    private static readonly string[] TypeInServices = ["Dry Clean", "Hand Wash", "Normal Wash", "Press Only", "Special Clean", "Other"];

    // ---------------- payment ----------------
    private readonly List<OrderPayment> Payments = [];   // payment legs
    private string payBuffer = "0";                      // the keypad's amount-to-add (RM)
    /// <summary>
    /// After a quick-pick, the next key starts a new amount instead of appending to it.
    /// </summary>
    private bool payBufferFresh = true;                  // true = the next digit/quick-pick replaces payBuffer
    private string payReference = "";                    // optional - e.g. card auth / reference no
    private string payError = "";
    /// <summary>
    /// Taken when the screen state is created, not when the order is saved.
    /// </summary>
    private DateTime orderCreatedAt = DateTime.Now;

    // ---------------- customer picker overlay ----------------
    private string customerHint = "";                // shows the linked existing customer
    private string customerSearch = "";
    private string newCustomerName = "";             // register flow only
    private string newCustomerPhone = "";
    private List<CustomerRecord> customerMatches = [];
    private string newCustomerError = "";
    /// <summary>
    /// The register flow asks for the name first, then the phone number.
    /// </summary>
    private string registerStep = "name";            // "name" → enter name → "phone" → enter phone

    // ---------------- OK dialog ----------------
    private string dialogTitle = "";
    private string dialogMessage = "";
    private string dialogPrimaryText = "OK";
    private string dialogExtraClass = "whatsapp";   // icon tint

    // ---------------- reusable number-keypad constants ----------------
    private static readonly decimal[] WeightDecimals = [0m, 0.1m, 0.2m, 0.3m, 0.4m, 0.5m, 0.6m, 0.7m, 0.8m, 0.9m];
    // Number-pad key layout (phone-keypad order). "." is the decimal-point key.
    private static readonly string[] NumberKeys = ["7", "8", "9", "4", "5", "6", "1", "2", "3", ".", "0"];

}
