/*
 * Runs the checkout side of the drop-off order screen: taking payments, holding and resuming
 * orders, printing, saving corporate estimates, leaving the screen, and finding or registering the
 * customer. Each checkout path saves through SaveToDatabaseAsync and then hands the result dialog
 * to FinishOrderAsync. The result dialog is opened before saving and printing, so those steps can
 * append their outcome to its message, and a ⚠ in that message decides whether FinishOrderAsync
 * keeps the dialog up. Customer search shares one version counter across debounced typing, Enter
 * and picker opening, so only the newest lookup writes its matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.Pages
{
    public partial class DropOrder : ComponentBase
    {
        // ---------------------------------------------------------- payment
        private async Task OpenPayment()
        {
            // Guards run in a fixed order: customer first, then the corporate redirect, then the
            // payment permission, then line and due-date checks, then the balance. A corporate
            // order never reaches the payment panel.
            if (!CheckCustomer()) { return; }

            if (corporateAccount != null)
            {
                ShowNotice("Corporate order", Lang.T("Corporate orders are billed by invoice. Tap Estimate to save it."));
                return;
            }

            if (!await Auth.EnsureAsync(Permission.TakePayment, "Take a payment")) { return; }

            if (!CheckLinesReady()) { return; }

            // The due-date check is handed this method itself and returns false when it stops the
            // flow here.
            if (!DueDateConfirmedOr(OpenPayment)) { return; }

            if (BalanceDue <= 0m)
            {
                ShowNotice("Already paid", Lang.T("This order has no balance left to pay."));
                return;
            }

            // The default method is the first Cash entry, or else the first one listed. Its amount
            // is prefilled through SelectPayMethod.
            var first = PayMethods.FirstOrDefault(m => m.Kind == PaymentMethod.Cash) ?? PayMethods.FirstOrDefault();
            if (first == null)
            {
                ShowNotice("No payment methods", Lang.T("Switch on at least one method in Settings → Payment Methods."));
                return;
            }
            SelectPayMethod(first);
            showPayment = true;
        }

        private async Task ChoosePayMethod(PaymentMethodSetting method)
        {
            // Only Pay Later asks for an extra permission. Any other method is selected straight
            // away.
            if (method.Kind == PaymentMethod.PayLater &&
                !await Auth.EnsureAsync(Permission.PayLater, "Pay Later"))
            {
                return;
            }

            SelectPayMethod(method);
        }

        private void SelectPayMethod(PaymentMethodSetting method)
        {
            // Switching method drops the previous error and reference and re-prefills the amount.
            // Pay Later starts at 0 because nothing is taken now.
            payMethod = method;
            payError = "";
            payReference = "";
            SetPayAmount(method.Kind == PaymentMethod.PayLater ? 0m : AmountDueForMethod);
        }

        private void SetPayAmount(decimal amount)
        {
            payAmount = amount;
            // The invariant "0.##" format keeps the keypad buffer free of trailing zeros and
            // culture separators. For example, 12.50 becomes "12.5" and 0 becomes "0".
            payBuffer = amount.ToString("0.##", CultureInfo.InvariantCulture);
            payBufferFresh = true;
            payError = "";
        }

        private void PayKeypad(string key)
        {
            // A fresh buffer holds the prefilled amount. The first key replaces it, starting from
            // "0", instead of appending to it.
            if (payBufferFresh)
            {
                payBuffer = "0";
                payBufferFresh = false;
            }
            payBuffer = AppendKey(payBuffer, key);
            payAmount = ParseOrZero(payBuffer);
            payError = "";
        }

        private void PayBackspace()
        {
            // Backspace edits the prefilled value rather than replacing it, so it ends freshness
            // without resetting the buffer.
            payBufferFresh = false;
            payBuffer = Backspace(payBuffer);
            payAmount = ParseOrZero(payBuffer);
            payError = "";
        }

        private async Task ConfirmPayment()
        {
            if (payMethod == null) { return; }

            // "Pay later": the whole amount stays in the customer balance.
            if (IsPayLater)
            {
                // Pay Later still needs a reserved order number, because the dialog, the save and
                // the receipt all refer to it.
                if (!await EnsureOrderNumberAsync()) { return; }

                showPayment = false;
                orderFinished = true;
                // The dialog is opened before saving, so a save failure is appended to its message
                // with ⚠. FinishOrderAsync then keeps the dialog open instead of navigating away.
                ShowDialog("Saved as Pay Later",
                    Lang.T("Order {0} • Balance {1} to collect on pickup.",
                        reservedOrderNumber, Money.Symbol + " " + BalanceDue.ToString("0.00")),
                    "Start New Order", "Stay on this order",
                    StartNewOrderAsync);
                await SaveToDatabaseAsync();
                await OfferWhatsAppAsync();

                if (Pos.Current.Receipts.PrintAfterPayment)
                {
                    await PrintReceiptAsync(false);
                }
                await FinishOrderAsync();
                return;
            }

            if (payAmount <= 0m)
            {
                payError = Lang.T("Enter the amount received.");
                return;
            }

            // A null reference is treated as empty, and surrounding spaces are ignored when
            // deciding whether a required reference was entered.
            var reference = (payReference ?? "").Trim();
            if (payMethod.RequireReference && reference.Length == 0)
            {
                payError = Lang.T("Enter the {0}.", Lang.T(payMethod.ReferenceLabel));
                return;
            }

            var applied = payAmount;
            decimal change = 0m;
            decimal rounding = 0m;
            // Cash only runs the rounding when what's handed over
            // actually covers the balance (what you saw is what you pay).
            // Anything short of that is taken at face value — never padded
            // up with an adjustment.
            if (IsCash)
            {
                // Worked example: BalanceDue is 10.03, AmountDueForMethod is 10.05, and the
                // customer tenders 20. Then applied is 10.03, change is 20 − 10.05 = 9.95, and
                // rounding is 10.05 − 10.03 = 0.02. If 8 were tendered instead, applied would be 8
                // with no change and no rounding.
                var due = AmountDueForMethod;
                if (payAmount >= due)
                {
                    applied = BalanceDue;
                    change = payAmount - due;
                    rounding = due - BalanceDue;
                }
                else { applied = payAmount; }
            }
            else if (payAmount > BalanceDue)
            {
                // Non-cash methods can't take more than the balance, because no change is given
                // back. Cash overpayment is handled above as change.
                payError = Lang.T("Amount is more than the balance ({0}).", Money.Symbol + " " + BalanceDue.ToString("0.00"));
                return;
            }

            // The part-payment rule looks at the applied amount, not the tendered one. A cash
            // overpayment therefore always passes, because applied equals BalanceDue.
            if (!PaySettings.AllowPartPayment && applied < BalanceDue)
            {
                payError = Lang.T("Full payment is required (part payment is switched off in Settings).");
                return;
            }

            if (!await EnsureOrderNumberAsync()) { return; }

            var surcharge = SurchargeAmount;
            // Amount is what reduces the balance, and Tendered is what was handed over. Both are
            // kept, with the change and the rounding that link them.
            Payments.Add(new OrderPayment
            {
                MethodId = payMethod.Id,
                MethodName = payMethod.Name,
                Method = payMethod.Kind,
                Amount = applied,
                Tendered = payAmount,
                Change = change,
                RoundingAdjustment = rounding,
                Surcharge = surcharge,
                Reference = reference,
                PaidAt = PaymentTime,
                TakenBy = Auth.Current?.Name ?? ""
            });

            showPayment = false;

            var paidMessage = Lang.T("Order {0} • Received {1} by {2}.",
                reservedOrderNumber,
                Money.Symbol + " " + payAmount.ToString("0.00"),
                Lang.T(payMethod.Name));

            if (surcharge > 0m)
            {
                paidMessage += " " + Lang.T("Plus {0}% fee {1} (charge {2}).",
                    payMethod.SurchargePercent.ToString("0.##"),
                    Money.Symbol + " " + surcharge.ToString("0.00"),
                    Money.Symbol + " " + (payAmount + surcharge).ToString("0.00"));
            }

            if (change > 0m)
            {
                paidMessage += " " + Lang.T("Give change {0}.", Money.Symbol + " " + change.ToString("0.00"));
            }

            paidMessage += " " + (BalanceDue > 0m
                ? Lang.T("Balance {0} on pickup.", Money.Symbol + " " + BalanceDue.ToString("0.00"))
                : Lang.T("Fully paid."));

            // The order counts as finished only once nothing is left to pay. A part payment keeps
            // it open for the leave-screen check.
            if (BalanceDue <= 0m) { orderFinished = true; }

            ShowDialog("Payment received", paidMessage,
                "Start New Order", "Stay on this order",
                StartNewOrderAsync);
            await SaveToDatabaseAsync();
            await OfferWhatsAppAsync();

            var receipts = Pos.Current.Receipts;
            // The payment just added is the last one in the list, so the drawer opens only when
            // this payment is cash and the receipt settings allow it.
            var drawerAfterSave = IsCashPayment(Payments[Payments.Count - 1]) && receipts.OpenDrawerOnCash;

            if (receipts.PrintAfterPayment)
            {
                // When a receipt is printed, the drawer opening travels with the print job.
                // Otherwise the drawer is opened on its own without printing.
                await PrintReceiptAsync(drawerAfterSave);
            }
            else if (drawerAfterSave)
            {
                await OpenDrawerQuietAsync();
            }

            if (BalanceDue <= 0m)
            {
                await FinishOrderAsync();
            }
            else
            {
                // With a balance still open, the dialog is rewired. The first button goes to the
                // dashboard, and the second lets the clerk stay and take another payment.
                dialogPrimaryText = Lang.T("Done");
                dialogPrimaryAction = LeaveToDashboardAsync;
                dialogSecondaryText = Lang.T("Take another payment");
            }
        }

        // ------------------------------------------------ hold / print / clear
        private bool CheckLinesReady()
        {
            // Used by payment and printing before anything is numbered or saved. An empty order is
            // refused outright.
            if (OrderLines.Count == 0)
            {
                ShowNotice("No items", Lang.T("Add at least one item first."));
                return false;
            }

            // Only the first line with a zero or negative measure is reported. It becomes the
            // selected line so the clerk lands on it.
            var missing = OrderLines.FirstOrDefault(l => l.Measure <= 0m);
            if (missing != null)
            {
                ShowNotice("Check the order", Lang.T("{0} ({1}) has no {2} entered yet.",
                    missing.ItemName, missing.ServiceName, MeasurementLabel(missing.Unit).ToLowerInvariant()));
                selectedOrderLineId = missing.Id;
                return false;
            }
            return true;
        }

        // ------------------------------------------------ hold / resume
        /// <summary>Put the current order aside (order number is kept) — lines, customer, pickup date and payment stay with it.</summary>
        private async Task HoldOrder()
        {
            // Old tickets have to be finished, not held.
            if (migrationMode)
            {
                // In old-ticket mode an order must be completed through payment or Pay Later, so
                // holding is refused before any other check.
                ShowNotice("Old tickets can't be held",
                    Lang.T("Finish this old ticket (Pay or Pay Later), or leave old-ticket mode first."));
                return;
            }

            if (OrderLines.Count == 0)
            {
                // Hold on an empty order doubles as the way into the held-order list. The list
                // opens only when there is at least one held order.
                if (Holds.Count == 0)
                {
                    ShowNotice("Nothing to hold", Lang.T("Add items first. Held orders will also be listed here."));
                    return;
                }
                showHeldPicker = true;
                return;
            }

            if (!CheckCustomer()) { return; }

            // Leaving for the dashboard happens only when the hold succeeded. On failure the clerk
            // stays here with the notice.
            if (await HoldCurrentAsync() != null)
            {
                Nav.NavigateTo("/");
            }
        }

        /// <summary>
        /// Keep the current order aside: numbered, rung up, and all. Returns
        /// the number it was held under, or null if it couldn't be held.
        /// </summary>
        private async Task<string?> HoldCurrentAsync()
        {
            // Holding reserves the order number first, so the number shown later on resume is the
            // same one.
            if (!await EnsureOrderNumberAsync()) { return null; }

            // Lines go through CopyLine, and payments go into a new list, so later edits to this
            // screen's lists don't reach the held record.
            var held = new HeldOrder
            {
                Number = reservedOrderNumber!,
                CustomerName = CustomerName,
                CustomerPhone = CustomerPhone,
                CorporateAccountId = corporateAccount?.Id ?? "",
                DueAt = DueDate.Date + DueTime.ToTimeSpan(),
                DueManual = dueIsManualOverride,
                Lines = OrderLines.Select(CopyLine).ToList(),
                DiscountAmount = DiscountAmount,
                DiscountPercent = DiscountPercent,
                DiscountType = DiscountType,
                ExpressPercent = expressPercent,
                Payments = Payments.ToList(),
                HeldAt = DateTime.Now,
                HeldBy = Auth.Current?.Name ?? ""
            };

            // A non-null string from HoldAsync is an error message. It is shown as-is, and null is
            // returned so callers don't navigate.
            var holdError = await Holds.HoldAsync(held);
            if (holdError != null)
            {
                ShowNotice("Could not hold the order", holdError);
                return null;
            }

            return held.Number;
        }

        private async Task ResumeHeldAsync(string number)
        {
            showHeldPicker = false;

            // A number that is no longer on hold yields null. The clerk gets a notice and the
            // current screen is left as it is.
            var held = await Holds.TakeAsync(number);
            if (held == null)
            {
                ShowNotice("Not found", Lang.T("Order {0} is no longer on hold.", number));
                return;
            }

            // The screen is started fresh before the held values are written back, so the restored
            // lines and payments are added to the freshly started order.
            StartNewOrder(false);

            reservedOrderNumber = held.Number;
            // Holds without a recorded time fall back to now for the order's creation time.
            orderCreatedAt = held.HeldAt == default ? DateTime.Now : held.HeldAt;
            CustomerName = held.CustomerName;
            CustomerPhone = held.CustomerPhone;
            corporateAccount = Corporate.FindAccount(held.CorporateAccountId);
            DueDate = held.DueAt.Date;
            DueTime = TimeOnly.FromDateTime(held.DueAt);
            dueIsManualOverride = held.DueManual;
            OrderLines.AddRange(held.Lines);
            DiscountAmount = held.DiscountAmount;
            DiscountPercent = held.DiscountPercent;
            DiscountType = held.DiscountType;
            // A stored express percent of zero or less is replaced by the default, so resuming
            // never restores a zero express rate.
            expressPercent = held.ExpressPercent > 0m ? held.ExpressPercent : DefaultExpressPercent;
            Payments.AddRange(held.Payments);
            orderViewStart = 0;

            // Re-runs the phone handling for the restored phone number, as a phone change would.
            await PhoneChangedAsync();
        }

        // ------------------------------------------------------ exit handling
        private async Task HoldAndLeaveAsync()
        {
            // Used as the leave dialog's Hold button. It goes to the dashboard only when the hold
            // succeeded.
            if (await HoldCurrentAsync() != null)
            {
                Nav.NavigateTo("/");
            }
        }

        private async Task PrintOrder()
        {
            if (!CheckLinesReady()) { return; }
            if (!CheckCustomer()) { return; }

            if (!DueDateConfirmedOr(PrintOrder)) { return; }

            // A corporate order prints as an estimate instead, so it never gets an ordinary order
            // receipt here.
            if (corporateAccount != null)
            {
                await SaveCorporateEstimateAsync();
                return;
            }

            if (!await EnsureOrderNumberAsync()) { return; }

            // Saving and printing mark the order finished whether or not anything is paid. The
            // dialog reports total, paid and balance.
            orderFinished = true;

            ShowDialog("Order saved",
                Lang.T("Order {0} • Total {1} • Paid {2} • Balance {3}.",
                    reservedOrderNumber,
                    Money.Symbol + " " + GrandTotal.ToString("0.00"),
                    Money.Symbol + " " + PaidTotal.ToString("0.00"),
                    Money.Symbol + " " + BalanceDue.ToString("0.00")),
                "Start New Order", "Stay on this order",
                StartNewOrderAsync);
            await SaveToDatabaseAsync();
            await OfferWhatsAppAsync();
            // A plain order print never opens the drawer, because no cash is taken here.
            await PrintReceiptAsync(false);

            await FinishOrderAsync();
        }

        private async Task AskClearOrder()
        {
            // The permission is checked before the emptiness and payment checks, so an unpermitted
            // clerk is always stopped at the permission prompt.
            if (!await Auth.EnsureAsync(Permission.ClearOrder, "Clear the order")) { return; }
            if (OrderLines.Count == 0) { return; }

            if (Payments.Count > 0)
            {
                ShowNotice("Can't clear", Lang.T("This order already has a payment recorded."));
                return;
            }

            // The clear action also resets the selection, the list scroll position and any
            // discount, so none of them outlives the removed items.
            ShowDialog("Clear all items?", Lang.T("Every item in this order will be removed."),
                "Clear Items", "Cancel",
                () => { OrderLines.Clear(); selectedOrderLineId = null; orderViewStart = 0; RemoveDiscount(); return Task.CompletedTask; },
                danger: true);
        }

        private void LeaveScreen()
        {
            // When an existing ticket is being edited, leaving offers only a discard. Its confirm
            // button returns to the orders screen, filtered by that ticket's number.
            if (editingTicket != null)
            {
                // Leaving an old ticket discards the changes and goes back to
                // the ticket, untouched.
                ShowDialog("Discard changes?", "Leave without saving your ticket changes?",
                    "Discard", "Stay",
                    () =>
                    {
                        // The ticket number is URL-escaped so any character in it survives as a
                        // query value.
                        Nav.NavigateTo("/orders?number=" + Uri.EscapeDataString(editingTicket.Number));
                        return Task.CompletedTask;
                    },
                    danger: true);
                return;
            }

            if (OrderLines.Count > 0 && !orderFinished)
            {
                // This sets up a three-way choice. Hold is the first button, Stay is the second,
                // and the extra Discard button navigates away without saving.
                ShowDialog("Leave this order?",
                    Lang.T("This order isn't finished. Hold it to finish later, or discard the items."),
                    "⏸ Hold", "Stay",
                    HoldAndLeaveAsync);
                dialogExtraText = Lang.T("Discard");
                dialogExtraClass = "discard";
                dialogExtraAction = () => { Nav.NavigateTo("/"); return Task.CompletedTask; };
            }
            else
            {
                Nav.NavigateTo("/");
            }
        }

        /// <summary>First-button action: start the next order on the spot.</summary>
        private Task StartNewOrderAsync()
        {
            StartNewOrder(true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Wrap up a finished order: back to the dashboard, unless the dialog
        /// still has something to show.
        /// </summary>
        private Task FinishOrderAsync()
        {
            // In old-ticket mode the dialog stays up with a button for the next old ticket, and
            // any extra button set earlier is removed.
            if (IsMigration)
            {
                // Old-ticket backlog: capture the next ticket rather than
                // bouncing back and forth between the two screens.
                dialogTitle = Lang.T("Old ticket saved");
                dialogPrimaryText = Lang.T("Next old ticket");
                dialogPrimaryAction = NextOldTicketAsync;
                dialogSecondaryText = Lang.T("Stay on this order");
                dialogExtraText = null;
                dialogExtraAction = null;
                return Task.CompletedTask;
            }

            // A ⚠ appended by a failed save or print keeps the dialog on screen. Its only button
            // leads to the dashboard, so the warning can be read.
            if (dialogMessage.Contains('⚠'))
            {
                // Something failed — one plain OK, warning left on screen.
                dialogPrimaryText = Lang.T("OK");
                dialogPrimaryAction = LeaveToDashboardAsync;
                dialogSecondaryText = null;
                dialogExtraText = null;
                dialogExtraAction = null;
                return Task.CompletedTask;
            }

            // With nothing to report, the dialog is closed and the screen returns straight to the
            // dashboard.
            showDialog = false;
            Nav.NavigateTo("/");
            return Task.CompletedTask;
        }

        /// <summary>The button that always just leaves — never starts anything.</summary>
        private Task LeaveToDashboardAsync()
        {
            Nav.NavigateTo("/");
            return Task.CompletedTask;
        }

        // ------------------------------------------------------ corporate
        /// <summary>Active corporate accounts this branch can take orders for.</summary>
        private List<CorporateAccount> CorporateAccounts => Corporate.ActiveAccounts;

        private void OpenCorporatePicker()
        {
            // Once a payment exists the order can't become a corporate estimate, because corporate
            // orders are billed by invoice instead of paid at the counter.
            if (Payments.Count > 0)
            {
                ShowNotice("Payment already taken",
                    Lang.T("This order already has a payment, so it can't become a corporate estimate."));
                return;
            }
            showCorporatePicker = true;
        }

        private void ChooseCorporate(CorporateAccount account)
        {
            // Choosing an account puts the account's name and phone into the customer fields,
            // replacing what was typed.
            corporateAccount = account;
            CustomerName = account.Name;
            CustomerPhone = account.Phone;
            showCorporatePicker = false;
        }

        private void ClearCorporate()
        {
            // Clearing the account also blanks the customer fields it had filled in.
            corporateAccount = null;
            CustomerName = "";
            CustomerPhone = "";
            showCorporatePicker = false;
        }

        /// <summary>
        /// Corporate customer: no payment yet — save the order as an
        /// estimate to be converted to an invoice later.
        /// </summary>
        private async Task SaveCorporateEstimateAsync()
        {
            // Does nothing when no account is set. Otherwise the number is reserved before
            // building the document, because the estimate is stored under the order number.
            if (corporateAccount == null) { return; }
            if (!await EnsureOrderNumberAsync()) { return; }

            var account = corporateAccount;
            var doc = new CorporateDocument
            {
                Number = reservedOrderNumber!,
                AccountId = account.Id,
                AccountName = account.Name,
                AccountRegNo = account.RegistrationNo,
                AccountAddress = account.Address,
                ContactPerson = account.ContactPerson,
                Phone = string.IsNullOrWhiteSpace(CustomerPhone) ? account.Phone : CustomerPhone.Trim(),
                Email = account.Email,
                CreditDays = account.CreditDays,
                BranchName = Store.Current.DisplayName,
                CreatedAt = DateTime.Now,
                CreatedBy = Auth.Current?.Name ?? "",
                ReadyAt = DueDate.Date + DueTime.ToTimeSpan(),
                Lines = OrderLines.Select(CopyLine).ToList(),
                Subtotal = Subtotal,
                Discount = DiscountAmount
            };

            var saveError = await Corporate.SaveEstimateAsync(doc);
            if (saveError != null)
            {
                ShowNotice("Estimate not saved", saveError);
                return;
            }

            // Totals are read from the stored estimate when Find returns it, falling back to the
            // local document.
            var saved = Corporate.Find(doc.Number) ?? doc;

            orderFinished = true;

            ShowDialog("Estimate saved",
                Lang.T("Estimate {0} for {1} • Total {2}.", saved.Number, saved.AccountName, Money.Symbol + " " + saved.Total.ToString("0.00")) + " " +
                Lang.T("Convert it to an invoice in Corporate when the job is approved or done."),
                "Start New Order", "Stay on this order",
                StartNewOrderAsync);
            await SaveToDatabaseAsync();
            // The number is copied into a local variable so the View Estimate button keeps
            // pointing at this estimate.
            var extraNumber = saved.Number;
            dialogExtraText = "📄 " + Lang.T("View Estimate");
            dialogExtraAction = () =>
            {
                Nav.NavigateTo("/corporate?doc=" + Uri.EscapeDataString(extraNumber));
                return Task.CompletedTask;
            };

            // Thermal copy of the estimate slip when the printer is on.
            if (Corporate.Settings.PrintThermalCopy && Printer.HasPrinter)
            {
                // Nothing is paid on an estimate, so the printed slip shows the full total as its
                // balance.
                var data = OrderReceiptData() with
                {
                    Total = saved.Total,
                    Balance = saved.Total
                };
                var printError = await Printer.PrintOrderAsync(data, false, false, "CORPORATE ESTIMATE");
                // The print result is appended to the dialog. A ⚠ on failure makes
                // FinishOrderAsync keep the dialog up.
                dialogMessage += printError == null ? " " + Lang.T("Slip printed ✓") : " ⚠ " + printError;
            }

            await FinishOrderAsync();
        }

        // ------------------------------------------------------ database
        /// <summary>An independent copy of a line, so held orders can't be changed behind us.</summary>
        private static OrderLine CopyLine(OrderLine l) => new()
        {
            Id = l.Id,
            ItemName = l.ItemName,
            ServiceName = l.ServiceName,
            Measure = l.Measure,
            Unit = l.Unit,
            UnitPrice = l.UnitPrice,
            Colour = l.Colour,
            Brand = l.Brand,
            Notes = l.Notes.ToList(),
            Category = l.Category,
            IsExpress = l.IsExpress
        };

        /// <summary>
        /// Write the whole order — header, items and payments — in one go,
        /// with status In Process.
        /// </summary>
        private async Task SaveToDatabaseAsync()
        {
            // Nothing is written before an order number has been reserved.
            if (reservedOrderNumber == null) { return; }

            var order = new SavedOrder
            {
                Number = reservedOrderNumber,
                BranchCode = Store.Current.BranchCode,
                CustomerId = knownCustomerId,
                // Corporate order: bill the account, not the individual contact.
                CustomerName = corporateAccount?.Name ?? CustomerName.Trim(),
                CustomerPhone = CustomerPhone.Trim(),
                CorporateAccountId = corporateAccount?.Id ?? "",
                CorporateDocNumber = corporateAccount == null ? "" : reservedOrderNumber,
                Status = OrderStatus.InProcess,
                CreatedAt = orderCreatedAt,
                DueAt = DueDate.Date + DueTime.ToTimeSpan(),
                Subtotal = Subtotal,
                Discount = DiscountAmount,
                DiscountType = DiscountType,
                DiscountPercent = DiscountPercent,
                ExpressPercent = ExpressLine == null ? 0m : expressPercent,
                Total = GrandTotal,
                CreatedBy = IsMigration ? (Auth.Current?.Name + " (old ticket)").Trim() : Auth.Current?.Name ?? "",
                Lines = OrderLines.Select(CopyLine).ToList(),
                Payments = Payments.ToList()
            };

            var saveError = await Orders.SaveAsync(order);
            if (saveError == null)
            {
                // Old-ticket mode: a ticket that's actually in the database can
                // never be discarded by leaving.
                if (IsMigration) { migrationSaved = true; }
                // Keep the customer the saved order is linked to.
                knownCustomerId = order.CustomerId;
                return;
            }

            // Order is still captured in memory — flag it on screen.
            if (showDialog)
            {
                dialogMessage += " ⚠ " + saveError;
            }
            else
            {
                ShowNotice("Order not saved", saveError);
            }
        }

        private void OpenCustomerPicker()
        {
            customerSearch = "";
            newCustomerName = "";
            newCustomerPhone = "";
            newCustomerError = "";
            customerMatches = new List<CustomerRecord>();
            showRegister = false;
            showNotFound = false;
            showCustomerPicker = true;
            focusCustomerSearch = true;
            // Bumping the version discards any lookup still running from a previous search. The
            // initial list is then loaded for an empty search.
            var version = ++customerSearchVersion;
            LoadCustomerMatchesAsync(version);
        }

        // What the typed text means, the moment it changes: all-or-mostly
        // digits are a phone number, anything else is a name. The search list
        // refines it a beat after typing stops; the phone/name fields are
        // already final here, so the next keypad touch never has to wait.
        private async Task CustomerSearchTypedAsync()
        {
            newCustomerError = "";

            var typed = customerSearch.Trim();
            var digits = typed.Count(char.IsDigit);

            // The text counts as a phone number when it has at least 3 digits and at most 3 other
            // characters. For example, "0412 345" has 7 digits out of 8 characters, so it is a
            // phone number. "Bob 123" has 3 digits but 4 other characters, so it is a name.
            if (digits >= 3 && digits >= typed.Length - 3)
            {
                newCustomerPhone = typed;
                newCustomerName = "";
            }
            else
            {
                newCustomerName = typed;
                newCustomerPhone = "";
            }

            var version = ++customerSearchVersion;
            // This is a 200 ms debounce. A newer keystroke bumps the version during the wait, and
            // this call then stops without searching.
            await Task.Delay(200);
            if (version != customerSearchVersion) { return; }
            await LoadCustomerMatchesAsync(version);
        }

        /// <summary>Search/Enter: commit the lookup now instead of waiting out the debounce.</summary>
        private async Task CustomerSearchDoneAsync()
        {
            // Ignored on empty text or while the register form is open. Bumping the version also
            // cancels any pending debounced search.
            if (customerSearch.Trim().Length == 0 || showRegister) { return; }

            var version = ++customerSearchVersion;
            await LoadCustomerMatchesAsync(version);

            if (version != customerSearchVersion) { return; }

            // No one matches — ask straight away rather than making them find
            // the register button after reading an empty list.
            if (customerMatches.Count == 0)
            {
                AskAddCustomer();
                return;
            }

            // Exactly one contact holds exactly this phone number → that's
            // them, no need to make the clerk tap. A partial number (or one
            // shared by several contacts) still needs a deliberate pick.
            var typedKey = Orders.PhoneKey(customerSearch);
            // Automatic picking needs at least 9 characters in the typed phone key, so a short
            // partial number never selects anyone.
            if (typedKey.Length < 9) { return; }
            var exact = customerMatches.Where(m => Orders.PhoneKey(m.Phone) == typedKey).ToList();
            // The customer is picked only when exactly one match has the same phone key. Zero or
            // several matches leave the list for a manual choice.
            if (exact.Count == 1) { PickCustomer(exact[0]); }
        }

        private async Task CustomerSearchKeyAsync(KeyboardEventArgs e)
        {
            if (e.Key == "Enter") { await CustomerSearchDoneAsync(); }
        }

        private void AskAddCustomer()
        {
            // The not-found prompt is only raised while the picker is open and registration hasn't
            // started. The keyboard is hidden so the prompt is visible.
            if (showRegister || !showCustomerPicker) { return; }
            showNotFound = true;
            HideKeyboardAsync();
        }

        private void AddCustomerYes()
        {
            showNotFound = false;
            OpenRegister();
        }

        private void AddCustomerNo()
        {
            showNotFound = false;
            focusCustomerSearch = true;
        }

        private void OpenRegister()
        {
            newCustomerError = "";
            registerExisting = null;
            // Registration runs in two steps, "name" then "phone". RegisterNext and RegisterBack
            // move between them.
            registerStep = "name";
            showRegister = true;
            focusRegisterName = true;
        }

        private void RegisterNext()
        {
            if (string.IsNullOrWhiteSpace(newCustomerName))
            {
                newCustomerError = Lang.T("Enter the customer's name.");
                focusRegisterName = true;
                return;
            }

            newCustomerError = "";
            registerStep = "phone";
            // The name is required before the phone step. Moving on hides the on-screen keyboard
            // because the phone step uses its own keypad.
            HideKeyboardAsync();
        }

        private void RegisterBack()
        {
            newCustomerError = "";
            // Back from the phone step returns to the name step. Back from the name step closes
            // registration and refocuses the search box.
            if (registerStep == "phone")
            {
                registerStep = "name";
                focusRegisterName = true;
            }
            else
            {
                showRegister = false;
                focusCustomerSearch = true;
            }
        }

        private void RegisterPhoneKey(string key)
        {
            newCustomerError = "";
            // Only say a number is registered once it's been recognised —
            // until then the notice shouldn't sit there through every edit.
            registerExisting = null;

            if (key == "⌫")
            {
                // "⌫" removes the last character and "C" clears the number. Any other key is
                // appended while the number is under 15 characters.
                newCustomerPhone = newCustomerPhone.Length > 0 ? newCustomerPhone[..^1] : "";
            }
            else if (key == "C")
            {
                newCustomerPhone = "";
            }
            else if (newCustomerPhone.Length < 15)
            {
                newCustomerPhone += key;
            }
        }

        private async Task HideKeyboardAsync()
        {
            // Failures of the script call are swallowed, so a missing keyboard helper never breaks
            // the flow.
            try { await JS.InvokeVoidAsync("dorvinorKeyboard.hide"); }
            catch { /* keyboard helper optional */ }
        }

        private async Task LoadCustomerMatchesAsync(int version)
        {
            // At most 30 matches are fetched. A result that arrives after a newer search has
            // started is dropped.
            var matches = await Orders.SearchCustomersAsync(customerSearch, 30);
            if (version != customerSearchVersion) { return; }
            customerMatches = matches;
            // The repaint is requested through InvokeAsync because this can finish outside a
            // normal UI event, such as after the debounce delay.
            await InvokeAsync(StateHasChanged);
        }

        private void PickCustomer(CustomerRecord c)
        {
            // A walk-in isn't a corporate account — don't carry an old link
            // to the order (saving would later bill the account instead).
            corporateAccount = null;
            CustomerName = c.Name;
            CustomerPhone = c.Phone;
            knownCustomerId = c.Id;
            // The hint mentions the outstanding balance only when it is above zero.
            customerHint = c.Balance > 0m
                ? Lang.T("Returning customer • {0} orders • balance {1}", c.OrderCount, Money.Show(c.Balance, "0.00"))
                : Lang.T("Returning customer • {0} orders", c.OrderCount);
            showCustomerPicker = false;
            showRegister = false;
            showNotFound = false;
        }
    }
}
