/*
 * Printer connection kinds; Usb, declared first, is the zero default value.
 */
namespace DorviNor.Desktop.Models;

public enum PrinterConnection
{
    Usb,
    Network,
}
