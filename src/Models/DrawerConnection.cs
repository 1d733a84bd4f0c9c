/*
 * Cash drawer connection choices; ReceiptPrinter, not None, is the zero default value.
 */
namespace DorviNor.Desktop.Models;

public enum DrawerConnection
{
    ReceiptPrinter,
    None,
}
