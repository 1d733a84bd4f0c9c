using System.Diagnostics;
using System.Windows;

namespace DorviNor.Desktop.Services;

/// <summary>
/// Power control for the counter: exit the app, restart or shut down the computer.
/// Both computer commands address the LOCAL machine - shutdown.exe is run without a /m switch.
/// </summary>
public sealed class PowerService
{
    /// <summary>
    /// Shuts the WPF application down on its UI thread, whichever thread the request arrives on.
    /// </summary>
    public void ExitApp()
    {
        var app = Application.Current;
        // Invoke runs Shutdown on the dispatcher thread even when the call comes from another
        // thread; with no Application it does nothing.
        app?.Dispatcher.Invoke(() => app.Shutdown());
    }

    /// <summary>
    /// /r restarts and /t 0 skips the countdown, so the machine restarts at once without a warning
    /// period.
    /// </summary>
    public void RestartComputer() => RunShutdownCommand("/r /t 0");

    /// <summary>
    /// /s shuts down with no countdown.
    /// </summary>
    public void ShutDownComputer() => RunShutdownCommand("/s /t 0");

    private static void RunShutdownCommand(string arguments)
    {
        // UseShellExecute = false + CreateNoWindow = true so no console window flashes on a kiosk.
        Process.Start(new ProcessStartInfo
        {
            FileName = "shutdown.exe",
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }
}
