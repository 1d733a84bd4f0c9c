using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;

namespace DorviNor.Desktop.Services;

/// <summary>
/// Tells us, on its own, that the freeze is happening — before anyone notices.
///
/// Without this, a hang leaves no trace: the process is still there, the crash log is untouched, and the
/// first we hear of it is "the counter froze again". The local diagnostic log is what we read back at the
/// shop, and it only knows about crashes (ErrorLog records an exception; a hang has none to record).
///
/// A small thread asks the dispatcher a question about once a second. Normally the answer comes back almost
/// at once. While the screen is frozen the question still goes in — the message queue keeps filling up — but
/// no answer comes back, so the last-answered clock keeps climbing. Crossing a few seconds writes one entry;
/// it writes a second one when the screen wakes up. That is enough to tell us the freeze IS the screen
/// thread and not, say, a stuck background call — and how long it lasted.
/// </summary>
public static class UiWatchdog
{
    static Thread? _thread;

    public static void Start(Dispatcher dispatcher)
    {
        if (_thread != null) return;                        // only needs to be started once
        _thread = new Thread(() => Loop(dispatcher))
        {
            IsBackground = true,                            // never keeps the app open on exit
            Name = "DorviNor freeze detector",
            Priority = ThreadPriority.BelowNormal,
        };
        _thread.Start();
    }

    static void Loop(Dispatcher dispatcher)
    {
        var lastAnswer = Stopwatch.StartNew();
        bool frozen    = false;

        while (!dispatcher.HasShutdownStarted)
        {
            // The message itself just records that the screen thread got to it.
            dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => lastAnswer.Restart()));

            Thread.Sleep(1000);

            var late = lastAnswer.Elapsed.TotalSeconds;

            // No answer for over 3 s gets logged — long enough that an ordinary slow moment never trips it.
            if (late > 3 && !frozen)
            {
                frozen = true;
                // Written the moment it is noticed, not when it clears — if the machine is switched off
                // while frozen, the entry is still the last thing in the file.
                ErrorLog.Write($"Screen thread not answering for {late:0.0} s (still waiting)");
            }
            else if (late < 2 && frozen)
            {
                frozen = false;
                ErrorLog.Write("Screen thread answering again");
            }
        }
    }
}
