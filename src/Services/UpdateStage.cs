/*
 * Update stages; Idle is declared first, so it is the default value.
 */
namespace DorviNor.Desktop.Services;

public enum UpdateStage
{
    Idle,
    Checking,
    UpToDate,
    Downloading,
    Ready,
    NotInstalled,
    Failed,
}
