/*
 * Writes a note twice, then overwrites the file with text that is not JSON. Read is expected to
 * fall back to the earlier "first" copy, the one kept by the second write.
 */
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

        // The damaged text replaces only the main file, so the copy kept beside it stays intact.
        File.WriteAllText(JsonFileStore.PathFor("note-test.json"), "{ not json");
        Assert.Equal("first", JsonFileStore.Read<Note>("note-test.json")!.Text);
    }
}
