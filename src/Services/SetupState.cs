namespace DorviNor.Desktop.Services;

/// <summary>
/// The welcome screen appears whenever the store has no settings file, and always when a technician
/// opens it to test it.
/// </summary>
public static class SetupState
{
    /// <summary>
    /// Not stored anywhere, so a test run only lasts until the app closes.
    /// </summary>
    public static bool TestRun { get; private set; }
    public static event Action? Changed;

    /// <summary>
    /// A test run forces the welcome screen even when a settings file already exists.
    /// </summary>
    public static bool Needed(StoreSettingsService store) => TestRun || !store.FileExists;

    public static void OpenTest()
    {
        TestRun = true;
        Changed?.Invoke();
    }

    public static void Finished()
    {
        TestRun = false;
        Changed?.Invoke();
    }
}
