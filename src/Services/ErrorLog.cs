using System.Text;

namespace DorviNor.Desktop.Services;

/// <summary>
/// The till's own error log in the data folder. It is called from catch blocks and background
/// threads, so it takes a lock and never throws: a failed log write must not become a second fault.
/// </summary>
public static class ErrorLog
{
    /// <summary>Past this size the log is rolled over to error.old.log, so it cannot fill the disk.</summary>
    private const long MaxBytes = 2 * 1024 * 1024;

    private static readonly object Gate = new();

    public static string FilePath { get; } = JsonFileStore.PathFor("error.log");

    public static void Write(string context, Exception? ex = null)
    {
        try
        {
            var line = new StringBuilder()
                .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("  ").Append(context);
            if (ex is not null) line.AppendLine().Append("  ").Append(ex.GetType().Name).Append(": ").Append(ex.Message)
                .AppendLine().Append(ex.StackTrace);
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > MaxBytes)
                    File.Move(FilePath, JsonFileStore.PathFor("error.old.log"), overwrite: true);
                File.AppendAllText(FilePath, line.AppendLine().ToString());
            }
        }
        catch { }
    }
}
