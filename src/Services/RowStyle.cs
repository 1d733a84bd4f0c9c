/*
 * Row display styles; Normal, declared first, is the zero default value.
 */
namespace DorviNor.Desktop.Services;

public enum RowStyle
{
    Normal,
    Total,
    Muted,
    Struck,
    Highlight,
    Warning,
}
