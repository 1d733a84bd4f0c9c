using System.Runtime.CompilerServices;

namespace DorviNor.Desktop.Tests;

/// <summary>
/// JsonFileStore.DataFolder is fixed on first use, so before anything touches it the run is
/// pointed at a fresh folder of its own, never the user's own till data. Backups, reports and PDFs
/// go to the Documents folder, so that is one of the run's own too, made first: .NET leaves out a
/// Documents folder that does not exist, and the path would come out relative.
/// </summary>
public static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "dorvinor-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    public static void UseFreshDataFolder()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Directory.CreateDirectory(Path.Combine(Root, "Documents")).FullName);
        // The screens load from the database between renders; a slower machine than this one still
        // gets time for them to settle before a wait gives up.
        Bunit.BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(10);
    }
}

/// <summary>Tests that read or write the data folder's files run one at a time.</summary>
[CollectionDefinition("data folder", DisableParallelization = true)]
public sealed class DataFolderCollection;
