namespace DorviNor.Desktop.Services;

/// <summary>
/// What payments.method_kind holds: the PaymentMethod numbers, plus the storage-fee entries that
/// old-system history brings in, which are no sale and stay out of the money received.
/// </summary>
public enum PaymentMethodKind
{
    Cash,
    Card,
    DuitNowQr,
    TouchNGo,
    BankTransfer,
    PayLater,
    EWallet,
    Other,
    StorageFee = 100,
}
