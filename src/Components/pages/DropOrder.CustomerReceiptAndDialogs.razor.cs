/*
 * Handles the customer, receipt and dialog side of the drop-off order page: registering and
 * recognising customers, building receipt and WhatsApp data from the current order, printing and
 * opening the cash drawer, and running the message dialog and keypad text edits. The methods share
 * the page's fields. ShowDialog replaces dialogMessage, while PrintReceiptAsync,
 * OpenDrawerQuietAsync and OfferWhatsAppAsync append their outcomes to it, so the dialog must be
 * shown first or those notes are lost. The static helpers at the end only transform strings and
 * units and touch no state.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;
namespace DorviNor.Desktop.Components.Pages
{
    public partial class DropOrder : Microsoft.AspNetCore.Components.ComponentBase
    {
        private async Task RegisterCustomerAsync()
        {
            // Cleared up front so an error from an earlier attempt does not remain on screen after
            // this one succeeds.
            newCustomerError = "";
            var customer = new DorviNor.Desktop.Models.CustomerRecord
            {
                Name = DorviNor.Desktop.Services.OrderService.TidyName(newCustomerName),
                Phone = newCustomerPhone.Trim()
            };
            // Refuse people already in the customer list — phone first, then a same-name match —
            // and say who holds the number, so the counter never adds a duplicate by mistake.
            var clash = DorviNor.Desktop.Services.OrderService.CheckNewCustomer(customer.Name, customer.Phone, Orders.PhoneKey(customer.Phone));
            if (clash != null)
            {
                newCustomerError = clash;
                return;
            }

            // The registering flag covers only the awaited save, so the form can show it is busy.
            registering = true;
            var error = await Orders.SaveCustomerAsync(customer);
            registering = false;
            // When the save fails, the error is shown and the existing holder is looked up and put
            // in registerExisting, which replaces the usual success path below.
            if (error != null)
            {
                newCustomerError = error;
                // Offer the owner of that number right away, instead of making them re-scan to find out who.
                var holder = await Orders.FindCustomerByPhoneAsync(customer.Phone);
                // The name lookup runs only when no customer holds the phone number.
                holder ??= await Orders.FindCustomerByNameAsync(customer.Name);
                registerExisting = holder;
                return;
            }

            showRegister = false;
            // The new record becomes the order's customer directly, with no second lookup.
            PickCustomer(customer);
            customerHint = Lang.T("New customer registered");
        }
        private void CloseCustomerPicker()
        {
            // Both branches hide the picker; only a page with no customer and no order lines also
            // navigates to the root path.
            if (HasCustomer || OrderLines.Count > 0)
            {
                showCustomerPicker = false;
            }
            else
            {
                showCustomerPicker = false;
                Nav.NavigateTo("/");
            }
        }
        /// <summary>True when a customer is ready to add an item to.</summary>
        private bool CheckCustomer()
        {
            if (HasCustomer)
            {
                return true;
            }
            OpenCustomerPicker();
            return false;
        }
        private void CustomerIsCorporate()
        {
            showCustomerPicker = false;
            OpenCorporatePicker();
        }
        private async Task PhoneChangedAsync()
        {
            // Reset before any check, so a match for an earlier number never stays attached to the
            // one now typed.
            knownCustomerId = null;
            customerHint = "";
            // Lookups start only once PhoneKey gives at least 9 characters; shorter input just
            // leaves the hint blank.
            if (Orders.PhoneKey(CustomerPhone).Length < 9)
            {
                return;
            }
            var typed = CustomerPhone;
            var known = await Orders.FindCustomerByPhoneAsync(typed);
            // Comparing against the value captured before the await drops results that arrive
            // after the user has kept typing.
            if (known == null || typed != CustomerPhone)
            {
                return; // not found, or the phone changed while we looked
            }
            knownCustomerId = known.Id;
            // The stored name is filled in only when the name box is blank and no corporate
            // account is chosen, so a typed name is never overwritten.
            if (string.IsNullOrWhiteSpace(CustomerName) && corporateAccount == null)
            {
                CustomerName = known.Name;
            }
            // The balance appears in the hint only when it is positive; a zero or credit balance
            // shows the order count alone.
            customerHint = known.Balance > 0
                ? Lang.T("Returning customer • {0} orders • balance {1}", known.OrderCount, Money.Show(known.Balance))
                : Lang.T("Returning customer • {0} orders", known.OrderCount);
        }
        private ReceiptData OrderReceiptData()
        {
            // ToList makes a new list, so later edits to the order's lines do not change the list
            // handed to the receipt.
            var items = OrderLines.ToList();
            // Uses the reserved number when one exists. The due moment drops any time part of
            // DueDate and adds DueTime, e.g. a date with 17:30 gives that day at 17:30.
            return new ReceiptData(reservedOrderNumber ?? OrderNumberDisplay, CustomerDisplay, CustomerPhone, System.DateTime.Now,
                DueDate.Date + DueTime.ToTimeSpan(), items, Subtotal, DiscountAmount, GrandTotal, PaidTotal, BalanceDue, Payments.ToList(),
                Auth.Current?.Name ?? "");
        }
        /// <summary>True only for a payment that is classed as cash.</summary>
        private static bool IsCashPayment(OrderPayment p) => p.Method == DorviNor.Desktop.Models.PaymentMethod.Cash;
        /// <summary>
        ///     Prints the receipt for the order just saved; when
        ///     <paramref name="openDrawer" /> is set, also pops the cash drawer with it.
        ///     The outcome is appended to the dialog message.
        /// </summary>
        private async Task PrintReceiptAsync(bool openDrawer)
        {
            if (IsMigration)
            {
                dialogMessage += " " + Lang.T("(Old ticket — no receipt printed.)");
                return;
            }
            if (!Printer.HasPrinter)
            {
                dialogMessage += " " + Lang.T("(No receipt printer set — Settings → Receipts & Printing.)");
                return;
            }
            // A null result means the print worked; otherwise the returned text is shown after a
            // warning sign.
            var error = await Printer.PrintOrderAsync(OrderReceiptData(), openDrawer);
            dialogMessage += error == null ? " " + Lang.T("Receipt printed ✓") : " ⚠ " + error;
        }
        /// <summary>Opens the cash drawer without printing anything.</summary>
        private async Task OpenDrawerQuietAsync()
        {
            // Returns without a note when printing is not possible; only a drawer failure is
            // reported.
            if (IsMigration || !Printer.HasPrinter)
            {
                return;
            }
            var error = await Printer.OpenDrawerAsync();
            if (error != null)
            {
                dialogMessage += " ⚠ " + Lang.T("Cash drawer: {0}", error);
            }
        }
        /// <summary>
        /// Carries the same order number and due moment as the receipt, so both messages agree.
        /// </summary>
        private WhatsAppContext OrderWhatsAppContext() => new WhatsAppContext(CustomerDisplay, CustomerPhone,
            reservedOrderNumber ?? OrderNumberDisplay, PieceCount, GrandTotal, PaidTotal, BalanceDue, DueDate.Date + DueTime.ToTimeSpan());
        /// <summary>
        ///     Sends the customer their order receipt over WhatsApp, per the configured
        ///     send mode, and appends the outcome to the dialog message.
        /// </summary>
        private async Task OfferWhatsAppAsync()
        {
            if (IsMigration || !WhatsApp.CanSend("order_received"))
            {
                return;
            }
            // A number that normalises to nothing ends the send with a prompt to add one.
            if (WhatsApp.NormalizePhone(CustomerPhone).Length == 0)
            {
                dialogMessage += " " + Lang.T("(Add the customer's mobile number to send a WhatsApp receipt.)");
                return;
            }
            var ctx = OrderWhatsAppContext();
            // Both branches send the same way. The automatic one appends the message as returned,
            // while the other marks a failed send with a warning sign.
            if (WhatsApp.IsAutomatic("order_received"))
            {
                var silent = await WhatsApp.SendAsync("order_received", ctx);
                dialogMessage += " " + silent.Message;
                return;
            }
            var result = await WhatsApp.SendAsync("order_received", ctx);
            dialogMessage += " " + (result.Ok ? result.Message : "⚠ " + result.Message);
        }
        // ---- Message dialogs (one button by default) ----
        private void ShowNotice(string title, string message) => ShowDialog(title, message, "OK", null, null);
        /// <summary>
        /// Title and button texts pass through Lang.T here, but message is used as given.
        /// </summary>
        private void ShowDialog(string title, string message, string primaryText, string secondaryText,
            System.Func<Task> primaryAction, bool danger = false)
        {
            dialogTitle = Lang.T(title);
            dialogMessage = message;
            dialogPrimaryText = Lang.T(primaryText);
            dialogSecondaryText = secondaryText == null ? null : Lang.T(secondaryText);
            dialogPrimaryAction = primaryAction;
            dialogDanger = danger;
            dialogExtraText = null;
            dialogExtraAction = null; // no third button on a plain dialog
            // The extra-button style is reset to this default on every plain dialog, even though
            // the button itself is cleared.
            dialogExtraClass = "whatsapp";
            showDialog = true;
        }
        private async Task DialogExtra()
        {
            // The busy flag stops a second press from starting the action again while the first is
            // still awaited; the dialog stays open.
            if (dialogExtraAction == null || dialogExtraBusy)
            {
                return;
            }
            dialogExtraBusy = true;
            await dialogExtraAction();
            dialogExtraBusy = false;
        }
        private async Task DialogPrimary()
        {
            // The action is taken and cleared before it runs, so if it opens a new dialog, that
            // dialog's own action is not wiped afterwards.
            showDialog = false;
            var action = dialogPrimaryAction;
            dialogPrimaryAction = null;
            if (action != null)
            {
                await action();
            }
        }
        private static string AppendKey(string current, string key)
        {
            if (key == ".")
            {
                if (current.Contains('.'))
                {
                    return current;
                }
                return current.Length == 0 ? "0." : current + ".";
            }

            // Limit decimals to 2.
            var dot = current.IndexOf('.');
            // Length minus the dot index counts the dot and its decimals. For "12.34" that is 5 −
            // 2 = 3, so a third decimal is refused.
            if (dot >= 0 && current.Length - dot > 2)
            {
                return current;
            }
            if (current == "0")
            {
                return key;
            }
            return current.Length >= 8 ? current : current + key;
        }
        /// <summary>
        /// Never returns an empty string: removing the last character of "5" gives "0".
        /// </summary>
        private static string Backspace(string value) =>
            string.IsNullOrEmpty(value) || value.Length <= 1 ? "0" : value[..^1];
        /// <summary>
        /// Invariant culture keeps "." as the decimal separator whatever the machine's locale, and
        /// unparsable text counts as 0.
        /// </summary>
        private static decimal ParseOrZero(string text) =>
            decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
        /// <summary>
        /// Units other than kg and sqft, set and pair included, are labelled as a quantity.
        /// </summary>
        private static string MeasurementLabel(string unit) => unit switch
        { "kg" => Lang.T("Weight"), "sqft" => Lang.T("Area"), _ => Lang.T("Quantity") };
        private static string UnitDisplay(string unit) => unit switch
        { "kg" => "kg", "sqft" => "sq ft", "set" => Lang.T("set"), "pair" => Lang.T("pair"), _ => Lang.T("piece") };
        private static string BillingDescription(string unit) => unit switch
        { "kg" => Lang.T("Charged by weight"), "sqft" => Lang.T("Charged by area"),
          "set" => Lang.T("Charged by set"), "pair" => Lang.T("Charged by pair"), _ => Lang.T("Charged by piece") };
    }
}
