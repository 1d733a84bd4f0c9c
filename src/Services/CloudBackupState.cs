/*
 * Holds the last cloud backup send time, key, name and error, plus a pending path, as plain
 * settable properties.
 */
namespace DorviNor.Desktop.Services;

/// <summary>Status of the cloud backup.</summary>
public sealed class CloudBackupState
{
    public DateTime? LastSentAt { get; set; }
    public string LastSentKey { get; set; } = "";
    public string LastSentName { get; set; } = "";
    public string LastError { get; set; } = "";
    public string PendingPath { get; set; } = "";
}
