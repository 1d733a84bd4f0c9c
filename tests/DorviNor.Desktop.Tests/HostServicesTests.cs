namespace DorviNor.Desktop.Tests;

public class HostServicesTests
{
    [Fact]
    public async Task A_pdf_asked_for_before_the_screen_is_attached_gets_a_message_not_a_throw()
    {
        var error = await new PdfService().SaveScreenAsPdfAsync(Path.Combine(TestData.Root, "early.pdf"), 0.4, wide: true);
        Assert.Contains("not ready", error);
        Assert.False(File.Exists(Path.Combine(TestData.Root, "early.pdf")));
    }
}
