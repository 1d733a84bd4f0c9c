using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Models;

/// <summary>Every permission, with its group and a plain description (English only).</summary>
public sealed record PermissionInfo(Permission Permission, string Group, string Title, string Description);

public static class Permissions
{
    /// <summary>
    /// Display list for the permission screens, in the order written here, so a new permission
    /// shows nowhere until it gets an entry. Group names are free text, so "Payments" and "Orders"
    /// entries further down join their groups by matching the string exactly.
    /// </summary>
    public static readonly IReadOnlyList<PermissionInfo> All = new List<PermissionInfo>
    {
        new(Permission.OpenSettings,      "Settings",           "Open Settings",        "See and change shop settings."),
        new(Permission.EditPrices,        "Settings",           "Edit prices",          "Items & Pricing: add / change / delete items and prices."),
        new(Permission.ManageUsers,       "Settings",           "Manage users",         "Add users, change PINs and permissions."),
        new(Permission.GiveDiscount,      "Orders",             "Give discount",        "Use the Discount button."),
        new(Permission.DiscountOverLimit, "Orders",             "Discount above limit", "Ignore the maximum discount set in Discounts & Charges."),
        new(Permission.ChangeUnitPrice,   "Orders",             "Change unit price",    "Type a different price for an item on an order."),
        new(Permission.TypeInItem,        "Orders",             "Type In item",         "Add items that are not in the price list."),
        new(Permission.EditDueDate,       "Orders",             "Change due date",      "Change the ready date & time."),
        new(Permission.ClearOrder,        "Orders",             "Clear order",          "Remove all items with the Clear button."),
        new(Permission.TakePayment,       "Payments",           "Take payment",         "Receive cash, card, QR … payments."),
        new(Permission.PayLater,          "Payments",           "Pay Later",            "Let a customer pay on pickup."),
        new(Permission.OpenCashDrawer,    "Payments",           "Open cash drawer",     "Open the drawer without a sale."),
        new(Permission.Refund,            "Payments",           "Void payment",         "Cancel a payment (with a reason). A paid order must have its payments voided before it can be cancelled."),
        new(Permission.ViewReports,       "Reports & System",   "View reports",         "Sales and daily summary reports."),
        new(Permission.DailyClosing,      "Reports & System",   "Daily closing",        "Close the day and count the cash drawer."),
        new(Permission.ExitApp,           "Reports & System",   "Exit DorviNor",        "Close the POS program."),
        new(Permission.PowerOff,          "Reports & System",   "Restart / shut down PC","Restart or turn off the POS computer."),
        new(Permission.CorporateBilling,  "Corporate",          "Corporate billing",    "Approve estimates, turn them into invoices, mark invoices paid or cancel."),
        new(Permission.CashExpense,       "Payments",           "Cash expense",         "Take money out of the drawer for shop costs (detergent, parking …)."),
        new(Permission.DeleteExpense,     "Payments",           "Cancel an expense",    "Cancel a cash expense that was entered by mistake."),
        new(Permission.DeleteCustomer,    "Orders",             "Delete a customer",    "Only customers who never had an order."),
        new(Permission.EditTicket,        "Orders",             "Edit ticket",          "Edit an In Process ticket or an unpaid active ticket."),
        new(Permission.WriteOff,          "Orders",             "Write off long storage","Close orders never collected (Settings → Discounts & Charges → write off after … days).")
    };

    /// <summary>Default grants for the Manager. Settings/Users always allowed.</summary>
    public static List<Permission> DefaultManager() => new()
    {
        Permission.OpenSettings, Permission.EditPrices, Permission.GiveDiscount,
        Permission.DiscountOverLimit, Permission.ChangeUnitPrice, Permission.TypeInItem,
        Permission.EditDueDate, Permission.ClearOrder, Permission.TakePayment,
        Permission.PayLater, Permission.OpenCashDrawer, Permission.Refund,
        Permission.ViewReports, Permission.DailyClosing, Permission.ExitApp,
        Permission.PowerOff, Permission.CorporateBilling, Permission.CashExpense,
        Permission.DeleteExpense, Permission.DeleteCustomer, Permission.WriteOff, Permission.EditTicket
    };

    /// <summary>Default grants for the Cashier: day-to-day POS work only.</summary>
    public static List<Permission> DefaultCashier() => new()
    {
        Permission.GiveDiscount, Permission.TypeInItem, Permission.EditDueDate,
        Permission.ClearOrder, Permission.TakePayment, Permission.PayLater,
        Permission.DailyClosing, Permission.CashExpense
    };

    /// <summary>Top of the hierarchy — level 0 or the Developer.</summary>
    public static bool IsTop(UserRole role) => role == UserRole.TopAdmin || role == UserRole.Developer;

    /// <summary>
    /// Any role not named here, TopAdmin included, falls through to "Cashier", so a new role needs
    /// its own arm.
    /// </summary>
    public static string RoleName(UserRole role) => role switch
    {
        UserRole.Developer => Lang.T("Developer (master)"),
        UserRole.Admin     => Lang.T("Administrator"),
        UserRole.Manager   => Lang.T("Manager"),
        _                  => Lang.T("Cashier")
    };

    /// <summary>Permissions switched on by a later update, for stores that already
    /// have custom permission sets. Each entry: (level, permission, grant to Manager,
    /// grant to Cashier). Applied once when <see cref="UserStoreData.PermissionsVersion"/>
    /// is behind, so a permission the owner later switches off stays off.</summary>
    public static readonly (int Level, Permission Permission, bool Manager, bool Cashier)[] AddedLater =
    {
        (1, Permission.CashExpense,  true, true),
        (1, Permission.DeleteExpense, true, false),
        (2, Permission.DeleteCustomer, true, false),
        (3, Permission.WriteOff, true, false),
        (4, Permission.EditTicket, true, false),
    };
}

/// <summary>A user account with its PIN hash and salt.</summary>
public sealed class AppUser
{
    /// <summary>
    /// A 32-character hex id without dashes, made once when the account is created; a loaded user
    /// keeps the id from the file.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public UserRole Role { get; set; } = UserRole.Cashier;
    public bool Active { get; set; } = true;
    /// <summary>
    /// Empty hash and salt mean no PIN has been stored yet.
    /// </summary>
    public string PinHash { get; set; } = "";
    public string PinSalt { get; set; } = "";
    /// <summary>
    /// Local time, not UTC, so stored values follow the PC's clock and time zone.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    /// <summary>When true, the next login requires a PIN change.</summary>
    public bool MustChangePin { get; set; }
    /// <summary>
    /// Null until the first successful login.
    /// </summary>
    public DateTime? LastLoginAt { get; set; }
    /// <summary>Preferred app language for this user (PIN screen, menu). Blank = English.</summary>
    public string Language { get; set; } = "";
}

/// <summary>Contents of the users JSON file.</summary>
public sealed class UserStoreData
{
    /// <summary>Permission-set version the stored sets were saved with. When this is
    /// below <see cref="UserStore.PermVersion"/>, permissions added since then are
    /// switched on once for stores with customised sets.</summary>
    public int PermissionsVersion { get; set; }
    public List<AppUser> Users { get; set; } = new();
    /// <summary>
    /// Fresh defaults apply only when the JSON has no list; a saved list, even an empty one,
    /// replaces them.
    /// </summary>
    public List<Permission> ManagerPermissions { get; set; } = Permissions.DefaultManager();
    public List<Permission> CashierPermissions { get; set; } = Permissions.DefaultCashier();
    /// <summary>
    /// Minutes of idle time, ten unless the file says otherwise.
    /// </summary>
    public int AutoLockMinutes { get; set; } = 10;
    /// <summary>Whether a Manager's PIN is accepted when a Cashier triggers a
    /// permission-gated action ("Manager approval" dialog).</summary>
    public bool AllowManagerApproval { get; set; } = true;
    /// <summary>The shared (device-wide) language, used on login before a user is known.</summary>
    public string DefaultLanguage { get; set; } = "en";
    /// <summary>The Developer's own saved language — separate from the shop language, so a
    /// language change for the staff never replaces it. Empty until the Developer picks one.</summary>
    public string DeveloperLanguage { get; set; } = "";
}
