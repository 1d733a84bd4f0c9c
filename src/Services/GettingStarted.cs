namespace DorviNor.Desktop.Services;

/// <summary>
/// The Dashboard's "Getting started" checklist: whether it is shown, and the steps that cannot
/// check themselves from the shop's data (seeing the prices). Kept in the data folder, so it
/// survives a restart. Only a new shop starts with it showing.
/// </summary>
public static class GettingStarted
{
    private const string FileName = "getting-started.json";

    private sealed class State
    {
        public bool Visible { get; set; }
        public List<string> Done { get; set; } = [];
    }

    private static readonly object Gate = new();
    private static readonly SemaphoreSlim WriteGate = new(1, 1);
    private static State? _state;

    public static event Action? Changed;

    public static bool Visible
    {
        get { lock (Gate) return Current.Visible; }
    }

    public static bool IsDone(string key)
    {
        lock (Gate) return Current.Done.Contains(key);
    }

    public static void Mark(string key)
    {
        lock (Gate)
        {
            // Pages mark their step every time they open; only the first time is news.
            if (Current.Done.Contains(key)) return;
            Current.Done.Add(key);
        }
        Save();
    }

    public static void Hide()
    {
        lock (Gate) Current.Visible = false;
        Save();
    }

    /// <summary>A new shop starts with every step open.</summary>
    public static void StartForNewShop()
    {
        lock (Gate) _state = new State { Visible = true };
        Save();
    }

    /// <summary>Read on first use; every caller holds Gate.</summary>
    private static State Current
    {
        get
        {
            if (_state is not null) return _state;
            // A damaged file only costs the checklist, never the start.
            try { _state = JsonFileStore.Read<State>(FileName) ?? new State(); }
            catch (Exception ex) { ErrorLog.Write("Reading " + FileName, ex); _state = new State(); }
            return _state;
        }
    }

    /// <summary>
    /// The card redraws at once; the file is written behind it. Writes go one at a time and each
    /// takes the state as it is then, so the last one written is the newest.
    /// </summary>
    private static void Save()
    {
        Changed?.Invoke();
        _ = Task.Run(async () =>
        {
            await WriteGate.WaitAsync();
            try
            {
                State copy;
                lock (Gate) copy = new State { Visible = Current.Visible, Done = [.. Current.Done] };
                await JsonFileStore.WriteAsync(FileName, copy);
            }
            catch (Exception ex) { ErrorLog.Write("Saving " + FileName, ex); }
            finally { WriteGate.Release(); }
        });
    }
}
