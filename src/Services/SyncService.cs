using System.Data;
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.Data.Sqlite;

namespace DorviNor.Desktop.Services;

// Keeps the shop PC's records in step with the DorviNor server: rows not
// yet sent go up in batches, and are only marked sent once the server says
// it has kept them.
//
// It always sends every table, in the same order.
public sealed class SyncService : IDisposable
{
    public const string FileName = "sync.dat";
    /// <summary>
    /// BatchSize is per table, so one request can carry up to 6 × 300 = 1800 rows.
    /// </summary>
    private const int BatchSize = 300;
    private const int MaxRounds = 20;

    private static readonly string[] Tables =
        { "customers", "orders", "order_lines", "payments", "expenses", "closings" };

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly LicenceService _licence;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private SyncState _state;

    public SyncService(LicenceService licence)
    {
        _licence = licence;
        // A missing or unreadable state file starts from a fresh SyncState rather than stopping
        // the service.
        try { _state = JsonFileStore.Read<SyncState>(FileName) ?? new SyncState(); }
        catch { _state = new SyncState(); }
    }

    // The panel listens; there is no background chatter to subscribe to
    // elsewhere.
    public event Action? Changed;

    // Records not yet sent (-1 = not yet counted).
    public int Pending { get; private set; } = -1;
    public DateTime? LastSyncAt => _state.LastSyncAt;
    public string LastError => _state.LastError;
    public long TotalSent => _state.TotalSent;
    public bool Busy { get; private set; }

    // A pass shortly after opening, then every two minutes while the app
    // is open.
    public void Start()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // The first pass waits a minute; cancelling _stop during either delay ends the
                // loop quietly through the OperationCanceledException catch.
                await Task.Delay(TimeSpan.FromMinutes(1), _stop.Token);
                while (!_stop.IsCancellationRequested)
                {
                    await SyncNowAsync();
                    await Task.Delay(TimeSpan.FromMinutes(2), _stop.Token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { ErrorLog.Write("Cloud sync loop", ex); }
        });
    }

    // One pass; returns what went wrong, or null when it went well.
    public async Task<string?> SyncNowAsync()
    {
        // The device check comes before the gate, so an unactivated device still refreshes Pending
        // and returns without ever taking or releasing the gate.
        var token = _licence.DeviceToken();
        if (token is null)
        {
            await CountPendingAsync();
            return Lang.T("This device is not activated yet.");
        }
        // WaitAsync(0) does not queue: a second caller while a pass runs gets null straight away,
        // which reads the same as success, and the running pass goes on alone.
        if (!await _gate.WaitAsync(0)) return null;   // a pass is already running

        Busy = true;
        Changed?.Invoke();
        try
        {
            var rounds = 0;
            // MaxRounds bounds one pass at 20 full rounds; whatever is left waits for the next
            // timed pass.
            while (rounds < MaxRounds)
            {
                // customers, orders, lines, payments, expenses, closings.
                var batch = await Task.Run(ReadBatch);
                if (batch.Count == 0) break;

                var body = new { rows = batch.Rows };
                using var request = new HttpRequestMessage(HttpMethod.Post,
                    _licence.ServerUrl.TrimEnd('/') + "/api/device/sync");
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                request.Content = JsonContent.Create(body);

                HttpResponseMessage response;
                try { response = await Http.SendAsync(request, _stop.Token); }
                catch (Exception)
                {
                    _state.LastError = Lang.T("Offline — the data is kept and sent when the internet is back.");
                    return _state.LastError;
                }
                using (response)
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var code = (int)response.StatusCode;
                        _state.LastError = Lang.T("The DorviNor server answered with an error ({0}).", code);
                        // The licence check is started and not awaited, so this pass returns the
                        // error without waiting for it.
                        if (code is 401 or 403) _ = _licence.CheckAsync();   // its key may have gone
                        return _state.LastError;
                    }
                    // Only once the server has said "kept" is the batch marked sent.
                    var marked = await Task.Run(() => MarkSent(batch));
                    // TotalSent grows by the batch size even when fewer rows were marked, so it
                    // counts rows sent, not rows stamped.
                    _state.TotalSent += batch.Count;
                    _state.LastSyncAt = DateTime.UtcNow;
                    _state.LastError = "";

                    // The limit applies per table, so a full batch is only a hint; with 300 orders
                    // and 10 payments unsent the count is 310, which is not below 300, and another
                    // round follows.
                    if (batch.Count < BatchSize) break;        // that was the last of it
                    // When no row matched its sent updated_at, every row was edited or stamped in
                    // the meantime; stopping here avoids reading and resending the same batch
                    // again and again.
                    if (marked == 0) break;                    // nothing left to matter (taken elsewhere)
                    rounds++;
                }
            }
            return null;
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Cloud sync", ex);
            _state.LastError = Lang.T("Sending failed: {0}", ex.Message);
            return _state.LastError;
        }
        finally
        {
            // State is saved on every exit path, including the early returns for offline and
            // server errors, so LastError survives a restart; a failed save is ignored.
            try { await JsonFileStore.WriteAsync(FileName, _state); } catch { }
            await CountPendingAsync();
            Busy = false;
            // Release happens only after the gate was taken, since every return that skips the
            // gate comes before the try.
            _gate.Release();
            Changed?.Invoke();
        }
    }

    public async Task CountPendingAsync()
    {
        try
        {
            Pending = await Task.Run(() =>
            {
                using var connection = Database.Open();
                var total = 0;
                foreach (var table in Tables)
                    total += Convert.ToInt32(
                        Database.Scalar(connection, $"SELECT count(*) FROM {table} WHERE synced_at IS NULL")
                        ?? 0, System.Globalization.CultureInfo.InvariantCulture);
                return total;
            });
        }
        catch (Exception ex) { ErrorLog.Write("Counting records to send", ex); }
        Changed?.Invoke();
    }

    // --- batching ---------------------------------------------------------

    private sealed class Batch
    {
        // What the server will receive, grouped by table; and what to stamp
        // as sent once it has said it has kept every one of them. Id and
        // updated_at are remembered per row.
        public List<(string Table, string Id, string UpdatedAt)> Sent { get; } = new();
        public Dictionary<string, List<Dictionary<string, object?>>> Rows { get; } = new();
        public int Count => Sent.Count;
    }

    // Gathers up to BatchSize unsent records from each table, in the order
    // they were stored.
    private static Batch ReadBatch()
    {
        var batch = new Batch();
        using var connection = Database.Open();
        foreach (var table in Tables)
        {
            // Ordering by rowid sends each table's oldest unsent rows first, so a table with more
            // than BatchSize spreads over later rounds in store order.
            using var command = Database.Command(connection, $"SELECT * FROM {table} WHERE synced_at IS NULL ORDER BY rowid LIMIT {BatchSize}");
            using var reader = command.ExecuteReader();
            var rows = new List<Dictionary<string, object?>>();
            while (reader.Read())
            {
                var row = new Dictionary<string, object?>(reader.FieldCount);
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    var name = reader.GetName(i);
                    // synced_at is always null here, because only unsent rows are read.
                    if (name == "synced_at") continue;            // not something the server needs
                    row[name] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }
                rows.Add(row);
                // Id and updated_at are kept as invariant strings so MarkSent can match exactly
                // the version that was read; a table without updated_at gives an empty string.
                batch.Sent.Add((table, Convert.ToString(row["id"], System.Globalization.CultureInfo.InvariantCulture) ?? "", Convert.ToString(row.GetValueOrDefault("updated_at"), System.Globalization.CultureInfo.InvariantCulture) ?? ""));
            }
            if (rows.Count > 0) batch.Rows[table] = rows;
        }
        return batch;
    }

    // Stamps the sent records — but only the exact, still-unchanged version of
    // each that was sent. A record edited while the request was in flight keeps
    // its new updated_at, so the edit it holds is sent too and not replaced
    // out of sight.
    private static int MarkSent(Batch batch)
    {
        var count = 0;
        using var connection = Database.Open();
        // All stamps go in one transaction, so a failure part way leaves none of the batch marked
        // and the whole batch is sent again.
        using var transaction = connection.BeginTransaction();
        var now = Database.Now;
        foreach (var (table, id, updatedAt) in batch.Sent)
        {
            count += Database.Exec(connection,
                $"UPDATE {table} SET synced_at = $now WHERE id = $id AND updated_at = $u",
                transaction, ("$now", now), ("$id", id), ("$u", updatedAt));
        }
        transaction.Commit();
        return count;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
    }
}
