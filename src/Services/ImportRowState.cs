/*
 * Import row states; New, declared first, is the zero default value.
 */
namespace DorviNor.Desktop.Services;

public enum ImportRowState
{
    New,
    MergedInFile,
    AlreadyInDorviNor,
    Skipped,
}
