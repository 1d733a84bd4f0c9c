/*
 * Permission names, written to and read from JSON as strings by the attribute below, so renaming a
 * member changes the stored text while reordering members does not.
 */
using System.Text.Json.Serialization;

namespace DorviNor.Desktop.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum Permission
{
    OpenSettings,
    EditPrices,
    ManageUsers,
    GiveDiscount,
    DiscountOverLimit,
    ChangeUnitPrice,
    TypeInItem,
    EditDueDate,
    ClearOrder,
    TakePayment,
    PayLater,
    OpenCashDrawer,
    Refund,
    ViewReports,
    DailyClosing,
    ExitApp,
    PowerOff,
    CorporateBilling,
    CashExpense,
    DeleteExpense,
    DeleteCustomer,
    WriteOff,
    EditTicket,
}
