/*
 * Scale modes; Continuous is declared first, so it is the default value.
 */
namespace DorviNor.Desktop.Models;

public enum ScaleMode
{
    Continuous,
    AskForWeight,
}
