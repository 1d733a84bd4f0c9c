namespace DorviNor.Desktop.Models;

/// <summary>Cloud API settings. Per-message content lives on <see cref="WhatsAppMessage"/>.</summary>
public sealed class WhatsAppSettings
{
    public WhatsAppMode Mode { get; set; } = WhatsAppMode.ClickToChat;
    /// <summary>Open wa.me links in the WhatsApp desktop app instead of the browser (click-to-chat only).</summary>
    public bool OpenInDesktopApp { get; set; } = true;

    /// <summary>
    /// Dialling prefix with no plus sign, e.g. 60, so "60" joined with a local number gives the
    /// full number.
    /// </summary>
    public string CountryCode { get; set; } = ""; // e.g. 60
    public string PhoneNumberId { get; set; } = "";
    public string AccessToken { get; set; } = "";
    /// <summary>
    /// Version segment of the Cloud API path; it stays as saved until changed here.
    /// </summary>
    public string ApiVersion { get; set; } = "v21.0";

    /// <summary>
    /// A file without a Messages list gets the five built-ins; a saved list is used as is, so
    /// built-ins missing from it stay missing.
    /// </summary>
    public List<WhatsAppMessage> Messages { get; set; } = WhatsAppMessage.Defaults();

    /// <summary>
    /// First match only, so a duplicated key hides the later template; null when the key is absent.
    /// </summary>
    public WhatsAppMessage? Get(string key) => Messages.FirstOrDefault(m => m.Key == key);
}

/// <summary>One stored WhatsApp template. Built-in templates (key is a constant) cannot be
/// removed; custom ones (key starting with "custom:") can be added and deleted.</summary>
public sealed class WhatsAppMessage
{
    /// <summary>
    /// Either one of the built-in constants below or a key starting with "custom:".
    /// </summary>
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// Wording shown to the user only; it does not decide when the message is sent.
    /// </summary>
    public string When { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string Text { get; set; } = "";
    /// <summary>
    /// Name of the approved Cloud API template; Text is the body for click-to-chat.
    /// </summary>
    public string TemplateName { get; set; } = "";
    /// <summary>Language code of the approved Cloud API template (e.g. en, ms, zh_CN) — this
    /// app's own code, mapped to the Meta locale when sent.</summary>
    public string TemplateLanguage { get; set; } = "en";
    /// <summary>Which values fill the template's {{1}},{{2}},... placeholders, in order, comma
    /// separated. Keys: customer, order, pieces, total, paid, balance, ready_date, store.</summary>
    public string TemplateParams { get; set; } = "customer,order";
    /// <summary>Auto-send based on WhatsApp Mode (Cloud = auto, click-to-chat = off).</summary>
    public bool AutoSend { get; set; }

    // Built-in templates (cannot be deleted).
    public const string OrderReceived  = "order_received";
    /// <summary>
    /// Stored key values; changing one orphans templates already saved under the old key.
    /// </summary>
    public const string Ready          = "ready";
    public const string PaymentReminder = "payment_reminder";
    public const string Uncollected    = "uncollected";
    public const string Collected      = "collected";

    /// <summary>
    /// A new list on every call, so editing a user's templates never changes these defaults.
    /// </summary>
    public static List<WhatsAppMessage> Defaults() => new()
    {
        new() { Key = OrderReceived, Title = "Order received", When = "After Print / Payment on New Drop Order",
                Text = "Hi {customer}, thank you for choosing {store}! 🧺\nOrder: {order} ({pieces} pcs)\nTotal: {currency} {total} | Paid: {currency} {paid} | Balance: {currency} {balance}\nReady: {ready_date}\nQuestions? WhatsApp us at {whatsapp}.",
                TemplateParams = "customer,order,total,balance,ready_date" },
        new() { Key = Ready, Title = "Ready for collection", When = "When the order is marked Ready",
                Text = "Hi {customer}, good news! 👕 Your laundry {order} is READY for collection at {store}.\nBalance to pay: {currency} {balance}\n{address}\nThank you!",
                TemplateParams = "customer,order,balance" },
        new() { Key = PaymentReminder, Title = "Payment reminder", When = "From Payments / Orders (balance due)",
                Text = "Hi {customer}, a friendly reminder that order {order} at {store} has a balance of {currency} {balance}. Thank you!",
                TemplateParams = "customer,order,balance" },
        new() { Key = Uncollected, Title = "Uncollected reminder", When = "Orders ready but not collected",
                Text = "Hi {customer}, your order {order} has been ready since {ready_date}. Please collect it soon — items not collected within {storage_days} days are charged a storage fee. — {store}",
                TemplateParams = "customer,order,ready_date" },
        new() { Key = Collected, Title = "Thank you (collected)", When = "When the customer collects",
                Text = "Hi {customer}, thank you for collecting order {order}. See you again at {store}! 😊",
                TemplateParams = "customer,order" },
    };

    /// <summary>
    /// Tokens offered to the user for Text. Cloud API templates fill their slots from the
    /// TemplateParams keys, which have no currency, whatsapp, phone, address or storage_days
    /// entries.
    /// </summary>
    public static readonly (string Token, string Meaning)[] Placeholders =
    {
        ("{customer}", "Customer name"), ("{order}", "Order number"), ("{pieces}", "Number of pieces"),
        ("{currency}", "Currency (e.g. RM)"), ("{total}", "Order total"), ("{paid}", "Amount paid"),
        ("{balance}", "Balance to pay"), ("{ready_date}", "Ready date & time"), ("{store}", "Store name"),
        ("{whatsapp}", "Store WhatsApp no."), ("{phone}", "Store phone"), ("{address}", "Store address"),
        ("{storage_days}", "Storage-charge days"),
    };
}
