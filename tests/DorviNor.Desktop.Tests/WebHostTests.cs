using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DorviNor.Desktop.Tests;

public class WebHostTests
{
    [Fact]
    public async Task The_web_host_starts_and_serves_the_program_with_its_scripts()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var data = Directory.CreateDirectory(Path.Combine(TestData.Root, "webhost")).FullName;
        var host = Path.Combine(AppContext.BaseDirectory, "WebHost.dll");
        var start = new ProcessStartInfo("dotnet", [host, "--urls", url])
        {
            WorkingDirectory = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/WebHost")),
            RedirectStandardOutput = true,
            Environment = { ["XDG_DATA_HOME"] = data },
        };
        using var process = Process.Start(start)!;
        try
        {
            using var http = new HttpClient();
            string? page = null;
            for (var i = 0; i < 100 && page is null; i++)
            {
                try { page = await http.GetStringAsync(url + "/"); }
                catch (HttpRequestException) { await Task.Delay(200); }
            }
            Assert.Contains("<div id=\"app\"><!--Blazor:", page);
            Assert.Contains("function", await http.GetStringAsync(url + "/js/dorvinor.js"));
            Assert.NotEmpty(await http.GetStringAsync(url + "/_framework/blazor.web.js"));
        }
        finally { process.Kill(entireProcessTree: true); }
    }
}
