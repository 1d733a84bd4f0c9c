/*
 * Receipt line kinds; Text, declared first, is the zero default value.
 */
namespace DorviNor.Desktop.Services;

public enum ReceiptLineKind
{
    Text,
    Separator,
    Barcode,
    Feed,
    Space,
}
