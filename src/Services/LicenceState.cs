/*
 * Licence states; NotActivated is declared first, so it is the default.
 */
namespace DorviNor.Desktop.Services;

public enum LicenceState
{
    NotActivated,
    Ok,
    Expired,
    Suspended,
    Cancelled,
    Removed,
    CheckOverdue,
    Invalid,
}
