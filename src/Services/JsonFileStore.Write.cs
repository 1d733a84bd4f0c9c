using System.Text.Json;

namespace DorviNor.Desktop.Services;

public static partial class JsonFileStore
{
    /// <summary>
    /// Saves through a .tmp file that then replaces the real one, keeping the previous copy as
    /// .bak for Read to fall back on: a crash mid-write leaves either the old or the new file
    /// whole, never half of one.
    /// </summary>
    public static async Task WriteAsync<T>(string fileName, T value)
    {
        var path = PathFor(fileName);
        var gate = LockFor(path);
        await gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(DataFolder);
            var tmp = path + ".tmp";
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(value, Options));
            if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
            else File.Move(tmp, path);
        }
        finally { gate.Release(); }
    }
}
