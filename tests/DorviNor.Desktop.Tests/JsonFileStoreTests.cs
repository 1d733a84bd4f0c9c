namespace DorviNor.Desktop.Tests;

[Collection("data folder")]
public class JsonFileStoreTests
{
    private sealed class Note { public string Text { get; set; } = ""; }

    [Fact]
    public async Task A_save_keeps_the_last_copy_and_a_damaged_file_falls_back_to_it()
    {
        await JsonFileStore.WriteAsync("note-test.json", new Note { Text = "first" });
        await JsonFileStore.WriteAsync("note-test.json", new Note { Text = "second" });
        Assert.Equal("second", JsonFileStore.Read<Note>("note-test.json")!.Text);

        File.WriteAllText(JsonFileStore.PathFor("note-test.json"), "{ not json");
        Assert.Equal("first", JsonFileStore.Read<Note>("note-test.json")!.Text);
        Assert.StartsWith(TestData.Root, JsonFileStore.DataFolder);
    }

    [Fact]
    public void The_error_log_never_throws_and_names_the_fault()
    {
        ErrorLog.Write("Test context", new InvalidOperationException("boom"));
        ErrorLog.Write("No exception");
        var log = File.ReadAllText(ErrorLog.FilePath);
        Assert.Contains("Test context", log);
        Assert.Contains("InvalidOperationException: boom", log);
    }
}
