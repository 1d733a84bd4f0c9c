/*
 * Holds sync status: the last error, the last sync time and the total sent.
 */
namespace DorviNor.Desktop.Services;

public sealed class SyncState
{
    public string LastError { get; set; } = "";
    public DateTime? LastSyncAt { get; set; }
    public long TotalSent { get; set; }
}
