/*
 * Payment method choices; Cash is declared first, so it is the default.
 */
namespace DorviNor.Desktop.Models;

public enum PaymentMethod
{
    Cash,
    Card,
    DuitNowQr,
    TouchNGo,
    BankTransfer,
    PayLater,
    EWallet,
    Other,
}
