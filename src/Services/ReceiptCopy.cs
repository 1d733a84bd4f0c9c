/*
 * Receipt copy kinds; Customer, declared first, is the zero default value.
 */
namespace DorviNor.Desktop.Services;

public enum ReceiptCopy
{
    Customer,
    Shop,
}
