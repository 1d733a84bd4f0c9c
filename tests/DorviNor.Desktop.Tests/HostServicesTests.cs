/*
 * Tests four desktop host services, each on its own: the getting-started checklist, the display
 * preview and its window zoom, connectivity checks, and cloud backup. The connectivity and cloud
 * backup tests point LicenceService at a loopback listener on this PC. Those tests set the server
 * address back to null in finally blocks, so later tests do not inherit it. The class sits in the
 * "data folder" xUnit collection, which keeps it from running in parallel with the other classes
 * in that collection.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DorviNor.Desktop.Tests;

[Collection("data folder")]
public class HostServicesTests : KeepsSettingsFiles
{
    [Fact]
    public void Getting_started_steps_mark_themselves_once_and_the_card_hides()
    {
        // The handler counts every Changed event raised during this test.
        var changes = 0;
        GettingStarted.Changed += () => changes++;
        GettingStarted.StartForNewShop();
        Assert.True(GettingStarted.Visible);
        Assert.False(GettingStarted.IsDone("prices"));

        GettingStarted.Mark("prices");
        GettingStarted.Mark("prices");
        Assert.True(GettingStarted.IsDone("prices"));
        GettingStarted.Hide();
        Assert.False(GettingStarted.Visible);
        // The test expects three events: one for StartForNewShop, one for the first Mark and one
        // for Hide. Marking a step that is already done must raise no event.
        Assert.Equal(3, changes);
    }

    /// <summary>
    /// A fixed-size IDisplayHost that records the last zoom it is given and ignores resize
    /// requests, so DisplayService runs without a real window.
    /// </summary>
    private sealed class Window(double width, double height) : IDisplayHost
    {
        public double Zoom;
        public (double Width, double Height) WindowSize => (width, height);
        public event Action WindowSizeChanged { add { } remove { } }
        public void SetZoom(double factor) => Zoom = factor;
        public bool CanTrySizes => false;
        public void TrySize(int? width, int? height) { }
    }

    [Fact]
    public async Task Display_preview_and_its_end_tell_the_page_the_values_to_show()
    {
        // The saved settings are Automatic mode with the light theme. EndPreview is expected to
        // return to these.
        var pos = new PosSettingsService(new StoreSettingsService());
        var saved = pos.CloneCurrent();
        saved.SystemSetup.DeviceMode = DeviceMode.Automatic;
        saved.SystemSetup.ScreenTheme = ScreenTheme.Light;
        await pos.SaveAsync(saved);
        var display = new DisplayService(pos);
        var window = new Window(1920, 1080);
        display.AttachHost(window);
        var seen = new List<string>();
        display.Changed += () => seen.Add(display.Mode + " " + display.Theme);

        display.Preview(DeviceMode.Tablet);
        display.PreviewTheme(ScreenTheme.Dark);
        // On this 1920 × 1080 window, the tablet preview is expected to set a zoom of 1.35,
        // compared to three decimal places.
        Assert.Equal(1.35, window.Zoom, 3);
        display.EndPreview();

        // Each preview call raises Changed once. After EndPreview, Automatic mode is expected to
        // resolve to desktop on this window, and the theme goes back to light.
        Assert.Equal(["tablet light", "tablet dark", "desktop light"], seen);
        Assert.Equal(1.0, window.Zoom);
    }

    /// <summary>The DorviNor server address is set to the listener's port on this PC.</summary>
    private static async Task<LicenceService> LicencePointedAtAsync(TcpListener listener)
    {
        // The listener was made with port 0, so Start binds it to a free loopback port. That port
        // is then read back to build the server address.
        listener.Start();
        var licence = new LicenceService();
        await licence.SetServerUrlAsync("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        return licence;
    }

    [Fact]
    public async Task With_no_server_answering_the_connection_is_not_online()
    {
        // This listener is started only to take a free port and is then stopped, so the address
        // points at a port where nobody answers.
        var nobody = new TcpListener(IPAddress.Loopback, 0);
        var licence = await LicencePointedAtAsync(nobody);
        nobody.Stop();
        try
        {
            using var net = new ConnectivityService(licence);
            await net.CheckNowAsync();
            // The expected state depends on this machine: NoInternet when the OS reports a network
            // as available, Offline when it does not.
            Assert.Equal(NetworkInterface.GetIsNetworkAvailable() ? ConnectionState.NoInternet : ConnectionState.Offline, net.State);
        }
        finally { await licence.SetServerUrlAsync(null); }
    }

    [Fact]
    public async Task A_new_backup_on_a_device_not_activated_is_not_sent_and_says_so()
    {
        // This listener stays started but nothing ever accepts from it. Pending() at the end shows
        // whether any client tried to connect.
        var server = new TcpListener(IPAddress.Loopback, 0);
        var licence = await LicencePointedAtAsync(server);
        try
        {
            var pos = new PosSettingsService(new StoreSettingsService());
            await pos.SaveAsync(pos.CloneCurrent());
            var backup = new BackupService(pos, new StoreSettingsService());
            using var cloud = new CloudBackupService(licence, backup);
            var told = new TaskCompletionSource();
            // The backup is sent to the cloud service after CreateAsync returns, not during it. So
            // the test waits for Changed to bring a LastError instead of checking at once.
            cloud.Changed += () => { if (!string.IsNullOrEmpty(cloud.LastError)) told.TrySetResult(); };

            var made = await backup.CreateAsync("cloud test", Path.Combine(TestData.Root, "cloud-test"));
            Assert.True(made.ok, made.message);
            // A ten-second bound makes the test fail with a timeout instead of hanging if no error
            // is ever reported.
            await told.Task.WaitAsync(TimeSpan.FromSeconds(10));

            Assert.False(cloud.IsActivated);
            Assert.Contains("not activated", cloud.LastError);
            Assert.Null(cloud.LastSentAt);
            // No connection reached the server, so nothing was sent from the device that is not
            // activated.
            Assert.False(server.Pending());
        }
        finally { server.Stop(); await licence.SetServerUrlAsync(null); }
    }
}
