using System.Net.Http;
using System.Net.NetworkInformation;

namespace DorviNor.Desktop.Services;

/// <summary>
/// Whether the till is online, for the badge in the top bar and the update check. A network that
/// is up is not enough: online means the DorviNor server answers. Nothing else is contacted. It
/// re-checks by itself every minute and whenever the network comes or goes.
/// </summary>
public sealed class ConnectivityService : IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(1);

    private readonly LicenceService _licence;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Timer _timer;

    public ConnectivityService(LicenceService licence)
    {
        _licence = licence;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
        _timer = new Timer(_ => _ = CheckAsync(showChecking: false), null, TimeSpan.Zero, Every);
    }

    public ConnectionState State { get; private set; } = ConnectionState.Checking;

    public event Action? Changed;

    /// <summary>A check asked for on the badge: it shows "Checking…" until the answer.</summary>
    public Task CheckNowAsync() => CheckAsync(showChecking: true);

    private void OnNetworkChanged(object? sender, NetworkAvailabilityEventArgs e) => _ = CheckAsync(showChecking: false);

    private async Task CheckAsync(bool showChecking)
    {
        // One check at a time; a second one waits and then looks again for itself.
        await _gate.WaitAsync();
        try
        {
            if (!NetworkInterface.GetIsNetworkAvailable()) { Set(ConnectionState.Offline); return; }
            if (showChecking) Set(ConnectionState.Checking);
            try
            {
                // Any answer at all, even an error page, means the server can be reached.
                using var response = await Http.GetAsync(_licence.ServerUrl.TrimEnd('/') + "/",
                    HttpCompletionOption.ResponseHeadersRead);
                Set(ConnectionState.Online);
            }
            catch (Exception) { Set(ConnectionState.NoInternet); }
        }
        finally { _gate.Release(); }
    }

    private void Set(ConnectionState state)
    {
        if (State == state) return;
        State = state;
        Changed?.Invoke();
    }

    public void Dispose()
    {
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
        _timer.Dispose();
    }
}
