/*
 * Order states; Draft, declared first, is the zero default value.
 */
namespace DorviNor.Desktop.Models;

public enum OrderStatus
{
    Draft,
    OnHold,
    InProcess,
    Ready,
    Collected,
    Cancelled,
    WrittenOff,
}
