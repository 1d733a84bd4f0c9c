using System;
using System.Threading;
using System.Threading.Tasks;
using Velopack;

namespace DorviNor.Desktop.Services;

/// <summary>
/// Installed-shop auto-updates, on top of Velopack (open-source), read from the release feed.
///
/// Safety rules:
/// - Downloads in the background; the update is applied when the app next exits, or straight away only
///   when the Setup Wizard asks for a restart or the banner's button is pressed.
/// - Scheduled checks only look when the internet is reachable, so a slow connection or no signal never
///   bothers a shop.
/// </summary>
public sealed class UpdateService
{
    public const string FeedUrl = "https://updates.vendor.example";

    public static readonly bool Enabled = true;     // master switch if ever needed

    private readonly ConnectivityService _net;
    private UpdateManager? _mgr;
    private UpdateInfo? _pending;
    private Timer? _timer;
    private int _busy;

    public event Action? Changed;

    // Where the updater ended up — shown on the About page for support.
    public UpdateStage Stage { get; private set; } = UpdateStage.Idle;
    public int Percent { get; private set; }
    public string? NewVersion { get; private set; }
    public string? Note { get; private set; }

    // The Setup Wizard's own "restart now" button waits on this — set true, the app begins Restarting
    // the moment the downloaded update is ready and applies it.
    private bool _restartWhenReady;
    public bool RestartWhenReady
    {
        get => Volatile.Read(ref _restartWhenReady);
        set => Volatile.Write(ref _restartWhenReady, value);
    }
    public bool Restarting { get; private set; }

    public string CurrentVersion => Services.BackupService.AppVersion; // the running build

    public UpdateService(ConnectivityService net) => _net = net;

    public void Start()
    {
        if (!Enabled)
        {
            Set(UpdateStage.NotInstalled, "Updates run only in the installed shop version (not when started from Visual Studio).");
            return;
        }
        try
        {
            _mgr = new UpdateManager(FeedUrl);
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Starting the update manager", ex);
            Set(UpdateStage.Failed, ex.Message);
            return;
        }

        if (!_mgr.IsInstalled)
        {
            _mgr = null;
            Set(UpdateStage.NotInstalled, "This copy wasn't put on by the DorviNor installer, so it can't update itself.");
            return;
        }

        // First look shortly after startup, then every 6 hours.
        _timer = new Timer(_ => _ = CheckAsync(), null, TimeSpan.FromSeconds(90), TimeSpan.FromHours(6));
    }

    /// <summary>Look for (and silently download) an update. Safe to call any time; never throws.</summary>
    public async Task CheckAsync(bool manual = false)
    {
        if (_mgr == null)
        {
            if (manual) Changed?.Invoke();   // let the About page show "not installed"
            return;
        }
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;        // one at a time
        try
        {
            if (Stage == UpdateStage.Ready) return;                          // already have it
            if (!manual && _net.State != ConnectionState.Online) return;    // don't bother the punter offline

            Set(UpdateStage.Checking);
            var info = await _mgr.CheckForUpdatesAsync().ConfigureAwait(false);
            if (info == null)
            {
                Set(UpdateStage.UpToDate);
                return;
            }

            _pending = info;
            NewVersion = info.TargetFullRelease?.Version?.ToString();
            Percent = 0;
            Set(UpdateStage.Downloading);
            await _mgr.DownloadUpdatesAsync(info, p => { Percent = p; Changed?.Invoke(); }).ConfigureAwait(false);
            Set(UpdateStage.Ready);

            // Ready now.
            //   - Wizard's "restart now" → restart immediately into the new version.
            //   - Otherwise             → the update applies once the app exits.
            if (RestartWhenReady)
            {
                Restarting = true;
                Changed?.Invoke();
                await Task.Delay(1500).ConfigureAwait(false);   // let the banner be seen
                if (RestartWhenReady)                           // still asked for (not cancelled meanwhile)
                {
                    try { _mgr.ApplyUpdatesAndRestart(info.TargetFullRelease); return; }
                    catch (Exception ex) { ErrorLog.Write("Applying the update from the Setup Wizard", ex); }
                }
                Restarting = false;
                Changed?.Invoke();
            }

            // Stage it: install-and-restart the moment the app is not running any more.
            try { _mgr.WaitExitThenApplyUpdates(info.TargetFullRelease, silent: false, restartArgs: null); }
            catch (Exception ex) { ErrorLog.Write("Staging the update for restart", ex); }
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Checking for updates", ex);
            Set(UpdateStage.Failed, ex.Message);
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    /// <summary>Restart into the downloaded version right away (the banner's button, or a maintenance restart).</summary>
    public void ApplyNowAndRestart()
    {
        if (_mgr == null || _pending == null || Stage != UpdateStage.Ready) return;
        try
        {
            Restarting = true;
            Changed?.Invoke();
            _mgr.ApplyUpdatesAndRestart(_pending);
        }
        catch (Exception ex)
        {
            Restarting = false;
            ErrorLog.Write("Applying the update", ex);
            Set(UpdateStage.Failed, ex.Message);
        }
    }

    void Set(UpdateStage stage, string? note = null)
    {
        Stage = stage;
        Note = note;
        Changed?.Invoke();
    }
}
