/*
 * Receipt text sizes; Normal, declared first, is the zero default value.
 */
namespace DorviNor.Desktop.Services;

public enum ReceiptSize
{
    Normal,
    Tall,
    Wide,
    Big,
    Small,
    Large,
    Huge,
}
