/*
 * Device mode choices; Automatic is declared first, so it is the default.
 */
namespace DorviNor.Desktop.Models;

public enum DeviceMode
{
    Automatic,
    Desktop,
    Tablet,
}
