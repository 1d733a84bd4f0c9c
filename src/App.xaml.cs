using System;
using System.Threading;
using System.Windows;
using DorviNor.Desktop.Services;
using Velopack;

namespace DorviNor.Desktop
{
    // Internal, as is MainWindow: Blazor finds the screens by listing the assembly's public types,
    // and a public WPF type there would make that listing load WPF.
    internal partial class App : Application
    {
        // One copy only — so two never run at once against the same till
        // data. A second copy waits a short while for the first to end,
        // then quits if it is still running.
        private static Mutex? _single;

        static App()
        {
            // Turn off WPF stylus and touch handling for the whole process; it has to be set here,
            // before any window exists, or it has no effect.
            AppContext.SetSwitch("Switch.System.Windows.Input.Stylus.DisableStylusAndTouchSupport", true);
            // Keep the screen engine drawing and its timers running even
            // when the window is covered, hidden or in the background.
            Environment.SetEnvironmentVariable(
                "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
                "--disable-features=CalculateNativeWinOcclusion"
                + " --disable-backgrounding-occluded-windows"
                + " --disable-background-timer-throttling"
                + " --disable-renderer-backgrounding");
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Velopack must run first, before the mutex or any window, so install and update hooks
            // can act and exit early; a failure is logged and startup goes on.
            try { VelopackApp.Build().Run(); }
            catch (Exception ex) { ErrorLog.Write("Velopack start", ex); }
            _single = new Mutex(false, @"Local\DorviNor.POS");
            bool owns;
            // Up to fifteen seconds lets a copy that is closing for an update or restart release
            // the mutex first.
            try { owns = _single.WaitOne(TimeSpan.FromSeconds(15)); }
            catch (AbandonedMutexException) { owns = true; }
            if (!owns)
            {
                // Leave, hand back a clean code.
                Environment.Exit(0);
                return;
            }
            // Only the owner reaches this, so only one MainWindow is ever created.
            base.OnStartup(e);
        }
    }
}
