/*
 * Screen theme choices; Light, declared first, is the zero default value.
 */
namespace DorviNor.Desktop.Models;

public enum ScreenTheme
{
    Light,
    Dark,
}
