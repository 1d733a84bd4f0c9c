using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace DorviNor.Desktop.Services;

/// <summary>
/// A copy of every new backup in the DorviNor cloud, so a shop whose PC is stolen or broken can
/// set up a new one from it. Once the device is activated, each backup made on this PC is sent
/// to the DorviNor server with the device's token; one that cannot go now (offline, not
/// activated) waits and is tried again. The newest copy of the branch can be fetched back.
/// </summary>
public sealed class CloudBackupService : IDisposable
{
    public const string FileName = "cloud-backup.dat";

    // A backup can be large and a shop's line slow.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private readonly LicenceService _licence;
    private readonly BackupService _backup;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private CloudBackupState _state;

    public CloudBackupService(LicenceService licence, BackupService backup)
    {
        _licence = licence;
        _backup = backup;
        // A missing or unreadable state file starts afresh rather than stopping the service.
        try { _state = JsonFileStore.Read<CloudBackupState>(FileName) ?? new CloudBackupState(); }
        catch { _state = new CloudBackupState(); }
        _backup.Created += OnCreated;
    }

    public event Action? Changed;

    public bool IsActivated => _licence.IsActivated;
    public bool Busy { get; private set; }
    public string? LastError => _state.LastError;
    /// <summary>UTC.</summary>
    public DateTime? LastSentAt => _state.LastSentAt;

    /// <summary>
    /// Tries a backup still waiting (from before a restart or while offline) a little after
    /// opening, then every half hour.
    /// </summary>
    public void Start()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromMinutes(2), _stop.Token);
                while (!_stop.IsCancellationRequested)
                {
                    await SendPendingAsync();
                    await Task.Delay(TimeSpan.FromMinutes(30), _stop.Token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { ErrorLog.Write("Cloud backup loop", ex); }
        });
    }

    /// <summary>The newest backup waits to be sent; an older one waiting is dropped for it.</summary>
    private void OnCreated(string path)
    {
        _state.PendingPath = path;
        _ = SendPendingAsync();
    }

    private async Task SendPendingAsync()
    {
        if (_state.PendingPath.Length == 0) return;
        // One sending at a time; one made meanwhile is sent by the loop below or the next round.
        if (!await _gate.WaitAsync(0)) return;
        try
        {
            while (_state.PendingPath.Length > 0)
            {
                var path = _state.PendingPath;
                // Pruned or moved away before it could go: nothing left to send.
                if (!File.Exists(path)) { _state.PendingPath = ""; break; }
                var token = _licence.DeviceToken();
                if (token is null)
                {
                    _state.LastError = Lang.T("Not sent: this device is not activated.");
                    break;
                }
                if (!await SendAsync(path, token)) break;
                // A newer backup made while this one went is still waiting.
                if (_state.PendingPath == path) _state.PendingPath = "";
            }
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Cloud backup", ex);
            _state.LastError = Lang.T("Sending failed: {0}", ex.Message);
        }
        finally
        {
            // Saved on every way out, so a waiting backup and its error survive a restart.
            await SaveStateAsync();
            _gate.Release();
            Changed?.Invoke();
        }
    }

    private async Task<bool> SendAsync(string path, string token)
    {
        var key = await Task.Run(() => KeyOf(path));
        // The same file twice (e.g. left waiting across a restart after it went) is not sent again.
        if (key == _state.LastSentKey) return true;
        Busy = true;
        Changed?.Invoke();
        try
        {
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var form = new MultipartFormDataContent
            {
                { new StringContent(key), "key" },
                { new StreamContent(file), "file", Path.GetFileName(path) },
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, Url("/api/device/backup")) { Content = form };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await CallAsync(request);
            _state.LastError = response is null
                ? Lang.T("Offline — the backup is kept and sent when the internet is back.")
                : ErrorOf(response) ?? "";
            if (_state.LastError.Length > 0) return false;
            _state.LastSentAt = DateTime.UtcNow;
            _state.LastSentKey = key;
            _state.LastSentName = Path.GetFileName(path);
            return true;
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// Fetches the branch's newest backup into the backup folder: its path, or why not. What was
    /// fetched becomes the state that SaveStateAsync keeps once the restore has gone well.
    /// </summary>
    public async Task<(string? Path, string? Error)> DownloadLatestAsync()
    {
        var token = _licence.DeviceToken();
        if (token is null) return (null, Lang.T("This device is not activated yet."));
        Busy = true;
        Changed?.Invoke();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Url("/api/device/backup/latest"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await CallAsync(request);
            if (response is null) return (null, Lang.T("Can't reach the DorviNor server. Check the internet, then try again."));
            if (response.StatusCode == HttpStatusCode.NotFound)
                return (null, Lang.T("There is no backup of this branch in the DorviNor cloud yet."));
            if (ErrorOf(response) is { } error) return (null, error);

            var disposition = response.Content.Headers.ContentDisposition;
            var name = Path.GetFileName((disposition?.FileNameStar ?? disposition?.FileName ?? "").Trim('"'));
            if (name.Length == 0) name = $"{BackupService.Prefix} cloud {DateTime.Now:yyyy-MM-dd HHmm}{BackupSeal.Extension}";
            var folder = _backup.Folder;
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            // Written under a temporary name, so a broken download never looks like a backup.
            var tmp = path + ".tmp";
            await using (var file = File.Create(tmp))
                await response.Content.CopyToAsync(file);
            File.Move(tmp, path, overwrite: true);

            // The copy in the cloud is this one: restored here, it is not sent back.
            _state.LastSentKey = await Task.Run(() => KeyOf(path));
            _state.LastSentName = name;
            return (path, null);
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Downloading the cloud backup", ex);
            return (null, Lang.T("Download failed: {0}", ex.Message));
        }
        finally
        {
            Busy = false;
            Changed?.Invoke();
        }
    }

    public async Task SaveStateAsync()
    {
        try { await JsonFileStore.WriteAsync(FileName, _state); }
        catch (Exception ex) { ErrorLog.Write("Saving " + FileName, ex); }
    }

    private string Url(string path) => _licence.ServerUrl.TrimEnd('/') + path;

    /// <summary>The server's reply, or null when it cannot be reached.</summary>
    private async Task<HttpResponseMessage?> CallAsync(HttpRequestMessage request)
    {
        try { return await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _stop.Token); }
        catch (Exception) when (!_stop.IsCancellationRequested) { return null; }
    }

    /// <summary>Null when the server took the call, else what to tell the shop.</summary>
    private string? ErrorOf(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return null;
        var code = (int)response.StatusCode;
        // Its key may have gone; the licence check finds out.
        if (code is 401 or 403) _ = _licence.CheckAsync();
        return Lang.T("The DorviNor server answered with an error ({0}).", code);
    }

    /// <summary>The first 16 hex of the file's SHA-256: the same backup gives the same key.</summary>
    private static string KeyOf(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream))[..16];
    }

    public void Dispose()
    {
        _backup.Created -= OnCreated;
        _stop.Cancel();
        _stop.Dispose();
    }
}
