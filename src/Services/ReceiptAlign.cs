/*
 * Receipt text alignments; Left, declared first, is the zero default value.
 */
namespace DorviNor.Desktop.Services;

public enum ReceiptAlign
{
    Left,
    Center,
    Right,
}
