/*
 * Immutable records describing one stored backup and one backup folder offered as a choice.
 */
using System.IO;

namespace DorviNor.Desktop.Services;

public sealed record BackupInfo(
    string Path,
    string Name,
    DateTime CreatedAt,
    long Bytes,
    string Branch,
    string Kind);

/// <summary>
/// Compared by value, so choices with equal fields count as the same.
/// </summary>
public sealed record BackupFolderChoice(string Icon, string Label, string Path, string Hint);
