using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

// ============================================================================
// PrinterService - sends the receipt to the thermal receipt printer.
// ----------------------------------------------------------------------------
// A thermal receipt printer is fed "ESC/POS raw printing": the app itself
// opens the printer (through the Windows spooler, or a direct TCP feed for a
// network printer), sends it text and a few commands (bold, centre, cut...),
// and the printer prints them. No PDF, no driver.
//
//   - The GRAPHIC path (Settings › Receipts tick box): the receipt is drawn
//     by ReceiptRaster into a picture and sent as raster data. If drawing
//     fails, the receipt goes out in the printer's own letters instead.
//   - The TEXT path: the same receipt in the printer's own letters (EscPos).
//   - ReceiptBuilder.Build produces the ReceiptLine list both paths print.
// ============================================================================

/// <summary>
/// Puts a receipt onto a receipt printer, and runs the cash drawer.
/// </summary>
public sealed class PrinterService
{
    private readonly PosSettingsService _pos;
    private readonly StoreSettingsService _store;

    // ONE TURN AT THE HEADS for the whole app, not one per call: every print
    // goes through SendAsync, so one gate there covers all callers - a
    // second job simply waits for the first to leave. Shared across every
    // PrinterService instance.
    private static readonly SemaphoreSlim PrintGate = new(1, 1);

    public PrinterService(PosSettingsService pos, StoreSettingsService store)
    {
        _pos = pos;
        _store = store;
    }

    /// <summary>The user's chosen receipt printer, or "" if none is set.</summary>
    public string PrinterName => Describe(_pos.Current.Receipts);

    public bool HasPrinter => IsSet(_pos.Current.Receipts);

    /// <summary>Is a receipt printer chosen - by that printer's kind?</summary>
    public static bool IsSet(ReceiptSettings r) =>
        r.Connection == PrinterConnection.Network
            ? !string.IsNullOrWhiteSpace(r.NetworkAddress)
            : !string.IsNullOrWhiteSpace(r.PrinterName);

    /// <summary>What the shop has on its counter, whichever kind of printer it is.</summary>
    public static string Describe(ReceiptSettings r) =>
        !IsSet(r) ? ""
        : r.Connection == PrinterConnection.Network ? $"{r.NetworkAddress}:{r.NetworkPort}"
        : r.PrinterName;

    /// <summary>
    /// Print an order's copy(ies) and run the drawer if the cash sale wants it.
    /// </summary>
    /// <remarks>
    /// Returns null if it printed, or a message to show the person. An
    /// offline printer is a normal event, not a crash.
    /// </remarks>
    public Task<string?> PrintOrderAsync(ReceiptData data, bool openDrawer = false,
        // Forces the customer copy on, whatever the tick box says.
        bool forceCustomerCopy = false,
        // When set, exactly one customer copy goes out, bearing this label.
        string? copyLabel = null)
    {
        var s = _pos.Current;
        var r = s.Receipts;

        // Kick the drawer FIRST in the same job stream as the receipt.
        var bytes = new List<byte>();
        // The drawer kick goes ahead of every receipt, so the drawer opens before the paper starts
        // to feed and the kick and copies leave as one job.
        if (openDrawer && DrawerConnected)
            bytes.AddRange(EscPos.DrawerKick(DrawerPin));

        // ONE copy of the receipt, carrying the given label; the tick boxes
        // do not apply here - one copy prints either way.
        if (!string.IsNullOrWhiteSpace(copyLabel))
        {
            bytes.AddRange(ReceiptBytes(ReceiptBuilder.Build(data, _store.Current, s, copyLabel,
                ReceiptCopy.Customer), r));
            // This returns early: the labelled copy replaces the tick-box copies and is never
            // added to them.
            return SendAsync(r, [.. bytes], "Order " + data.OrderNumber);
        }

        // The printer's own default path: whichever copies the settings ask
        // for. If BOTH tick boxes are off, the customer copy still comes out -
        // a printer that refuses to print is the worse accident.
        bool customer = r.PrintCustomerCopy || forceCustomerCopy || !r.PrintShopCopy;
        // The shop copy follows only its own tick box; forceCustomerCopy never adds a shop copy.
        bool shop = r.PrintShopCopy;

        // With the customer and shop boxes both ticked, the customer copy is first in the stream,
        // so it prints and cuts before the shop copy.
        if (customer)
            bytes.AddRange(ReceiptBytes(ReceiptBuilder.Build(data, _store.Current, s, "CUSTOMER COPY",
                ReceiptCopy.Customer), r));
        if (shop)
            bytes.AddRange(ReceiptBytes(
                ReceiptBuilder.Build(data, _store.Current, s, "SHOP COPY", ReceiptCopy.Shop), r));

        return SendAsync(r, [.. bytes], "Order " + data.OrderNumber);
    }

    /// <summary>
    /// Turn ONE receipt into printer bytes: as a raster picture when
    /// GraphicPrint is on, otherwise (or if drawing fails) in the printer's
    /// own text fonts.
    /// </summary>
    private static byte[] ReceiptBytes(List<ReceiptLine> lines, ReceiptSettings r)
    {
        if (r.GraphicPrint)
        {
            try
            {
                // A null page, like a thrown error, drops through to the text path below; only the
                // exception is logged.
                var page = ReceiptRaster.ToEscPos(lines, r);
                if (page is not null) return page;
            }
            catch (Exception x)
            {
                // One bad receipt must not stop the till printing: the
                // text path still works, and this gets logged.
                ErrorLog.Write("Drawing the receipt (printed in the printer's own letters instead)", x);
            }
        }

        // The text path is also the fallback, so it must never depend on the graphic settings.
        return EscPos.ToBytes(lines, r);
    }

    /// <summary>How many characters fit a line at THIS printer's paper width.</summary>
    public int CharsPerLine => _pos.Current.Receipts.CharsPerLine;

    /// <summary>
    /// Print a receipt-printer job that is NOT an order's receipt, such as
    /// a report.
    /// </summary>
    /// <remarks>
    /// Same wire, same paper: the formatting is the printer's to do.
    /// Returns null if it printed, or a message to show the person.
    /// </remarks>
    public Task<string?> PrintLinesAsync(IEnumerable<ReceiptLine> lines, string jobName,
        // The drawer kick, when wanted, goes in front of the words.
        bool openDrawer = false)
    {
        var r = _pos.Current.Receipts;

        var bytes = new List<byte>();
        // Lines here always print as text, even when GraphicPrint is on; only order receipts and
        // the test page use the raster path.
        if (openDrawer && DrawerConnected) bytes.AddRange(EscPos.DrawerKick(DrawerPin));
        bytes.AddRange(EscPos.ToBytes(lines, r));
        return SendAsync(r, [.. bytes], jobName);
    }

    /// <summary>
    /// A one-glance test print: the graphic test page first when GraphicPrint
    /// is on, then the text test page naming THIS printer.
    /// </summary>
    public Task<string?> PrintTestAsync(ReceiptSettings r)
    {
        var bytes = new List<byte>();
        if (r.GraphicPrint)
            bytes.AddRange(ReceiptBytes(ReceiptBuilder.GraphicTestPage(_store.Current, r), r));
        bytes.AddRange(EscPos.ToBytes(ReceiptBuilder.TestPage(_store.Current, r, Describe(r)), r));
        return SendAsync(r, [.. bytes], "DorviNor test");
    }

    public Task<string?> OpenDrawerAsync(ReceiptSettings? printer = null, int? pin = null)
    {
        // A pin given by the caller skips the Drawer.Connection check, so the Devices screen can
        // test a drawer before it is saved.
        if (pin is null && !DrawerConnected)
            return Task.FromResult<string?>("No cash drawer set up. Go to Settings → Devices.");

        printer ??= _pos.Current.Receipts;
        // An explicit pin wins over the saved one; pin 5 and any other value map to the two drawer
        // connectors in EscPos.DrawerKick.
        return SendAsync(printer, EscPos.DrawerKick(pin ?? DrawerPin), "DorviNor drawer");
    }

    // The drawer is wired to the printer and kicked through it; the Devices
    // screen keeps which connector pin it answers on as a setting.
    /// <summary>Does the drawer currently power through the receipt printer?</summary>
    private bool DrawerConnected => _pos.Current.Devices.Drawer.Connection == DrawerConnection.ReceiptPrinter;

    private int DrawerPin => _pos.Current.Devices.Drawer.Pin;

    // ---------------------------------------------------------------- printers

    /// <summary>Printers installed on this computer (locals and shared ones).</summary>
    public static List<string> InstalledPrinters()
    {
        // An empty list stands for both "no printers" and "listing failed"; only the log tells
        // them apart.
        try { return Native.ListPrinters(); }
        catch (Exception x) { ErrorLog.Write("Listing printers", x); return []; }
    }

    /// <remarks>
    /// Network printers: port 9100 is the usual raw feed.
    ///
    /// Scans the computer's own local /24 subnets. Not perfect, but it runs in seconds and does not need any multicast/mdns magic to succeed.
    /// </remarks>
    public static Task<List<string>> FindNetworkPrintersAsync(int port = 9100) => Task.Run(async () =>
    {
        var hits = new System.Collections.Concurrent.ConcurrentBag<string>();
        var addresses = new List<IPAddress>();

        foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces that are down would give addresses that cannot answer, and loopback would
            // only find this computer.
            if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            foreach (UnicastIPAddressInformation a in n.GetIPProperties().UnicastAddresses)
            {
                if (a.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                byte[] b = a.Address.GetAddressBytes();
                // A 169.254.x.x address means the interface has no real network, so its neighbours
                // are not worth probing.
                if (b[0] == 169 && b[1] == 254) continue;             // skip APIPA/link-local
                // Every interface is treated as a /24 whatever its real mask: hosts 1 to 254 of
                // the first three bytes, skipping .0 and .255.
                for (int host = 1; host < 255; host++)
                {
                    if (host == b[3]) continue;                       // the computer's own address
                    // Two interfaces on the same /24 add the same guesses twice; Distinct below
                    // probes each address once.
                    addresses.Add(new IPAddress(new byte[] { b[0], b[1], b[2], (byte)host }));
                }
            }
        }

        // At most 64 connects run at once, so one /24 (253 guesses) takes about four rounds of the
        // 400 ms timeout.
        var gate = new SemaphoreSlim(64);
        try
        {
            await Task.WhenAll(addresses.Distinct().Select(async ip =>
            {
                await gate.WaitAsync();
                try
                {
                    using var client = new TcpClient();
                    using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(400));
                    // A connect that is refused or runs past 400 ms throws and is swallowed below;
                    // only an accepted connection counts as a printer.
                    await client.ConnectAsync(ip, port, cts.Token);
                    hits.Add(ip.ToString());
                }
                catch { /* nothing there - the normal case for most of 254 guesses */ }
                finally { gate.Release(); }
            }));

            return hits.OrderBy(a => Version.TryParse(a, out var v) ? v : new Version())
                       .ToList();
        }
        finally
        {
            gate.Dispose();
        }
    });

    // ------------------------------------------------------------------ wire

    /// <summary>
    /// Network printers get a direct TCP feed.
    /// </summary>
    private static async Task SendNetworkAsync(string address, int port, byte[] bytes)
    {
        // SendTimeout is in milliseconds. The 4 s token covers connect, write and flush together,
        // while the 200 ms pause afterwards is outside it.
        using var client = new TcpClient { SendTimeout = 5000, NoDelay = true };
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
        await client.ConnectAsync(address, port, cts.Token);
        using var stream = client.GetStream();
        await stream.WriteAsync(bytes, cts.Token);
        await stream.FlushAsync(cts.Token);
        // Disposing the client right after the flush could close the socket before the printer has
        // read everything; the pause gives it time.
        await Task.Delay(200); // let the NIC finish pushing the bytes
    }

    /// <summary>
    /// Hand ONE complete job - a receipt's copies plus the drawer kick - to
    /// whichever transport the printer uses, and see whether it took it.
    ///
    /// "The spooler accepted it" is not "the printer printed it".
    /// </summary>
    /// <returns>null when the job was accepted; a ready-to-show message when it was not.</returns>
    private static Task<string?> SendAsync(ReceiptSettings r, byte[] bytes, string jobName)
    {
        if (!IsSet(r))
            return Task.FromResult<string?>("No receipt printer chosen. Go to Settings → Receipts & Printing.");

        // Every setting is copied out before Task.Run, so the job uses the printer chosen at call
        // time even if settings change while it waits.
        string target = Describe(r);
        bool network = r.Connection == PrinterConnection.Network;
        string address = r.NetworkAddress;
        int port = r.NetworkPort;
        string name = r.PrinterName;

        return Task.Run<string?>(async () =>
        {
            bool gotTurn = false;
            try
            {
                // 20 s is far longer than any honest job takes; the wait only
                // runs out when another job is stuck against a dead printer,
                // and past the bound this job goes ahead rather than queue
                // behind it forever.
                gotTurn = await PrintGate.WaitAsync(TimeSpan.FromSeconds(20));
                if (network)
                    await SendNetworkAsync(address, port, bytes);
                else
                    Native.SendRaw(name, bytes, jobName);
                return null;
            }
            catch (Exception x)
            {
                ErrorLog.Write("Printing to " + target, x);
                // A failure never throws to the caller: it is logged, then turned into text the
                // caller can show as it is.
                return network
                    ? $"Network printer {target} did not answer: {x.Message}. " +
                      "Check it is ON, on the same Wi-Fi/LAN, and the IP address is right."
                    : $"Printer \"{target}\" did not respond: {x.Message}. " +
                      "Check it is ON, has paper and the cable is plugged in.";
            }
            finally
            {
                // Release only when this job holds the gate, which keeps the count of 1 correct.
                if (gotTurn) PrintGate.Release();
            }
        });
    }

    // ---------------------------------------------------------------- spooler

    /// <summary>The Windows print spooler: list the printers, and hand one a raw job.</summary>
    private static class Native
    {
        private const uint PRINTER_ENUM_LOCAL = 2;
        private const uint PRINTER_ENUM_CONNECTIONS = 4;

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out nint phPrinter, nint pDefault);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(nint hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(nint hPrinter, int level, ref DOC_INFO_1 pDocInfo);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        private static extern bool EndDocPrinter(nint hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        private static extern bool StartPagePrinter(nint hPrinter);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        private static extern bool EndPagePrinter(nint hPrinter);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
        private static extern bool WritePrinter(nint hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumPrinters(uint flags, string? name, uint level, nint pPrinterEnum, uint cbBuf,
            out uint pcbNeeded, out uint pcReturned);

        /// <summary>Send the bytes to the printer as one RAW job.</summary>
        public static void SendRaw(string printerName, byte[] bytes, string jobName)
        {
            if (!OpenPrinter(printerName, out nint handle, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "printer not found");
            try
            {
                // The RAW datatype makes the spooler pass the ESC/POS bytes to the printer
                // unchanged instead of rendering them through the driver.
                var doc = new DOC_INFO_1 { pDocName = jobName, pOutputFile = null, pDatatype = "RAW" };
                if (StartDocPrinter(handle, 1, ref doc) == 0)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                try
                {
                    if (!StartPagePrinter(handle))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    // A short write counts as a failure as well, since a half-sent receipt could
                    // leave the printer in the middle of a command.
                    if (!WritePrinter(handle, bytes, bytes.Length, out int written) || written != bytes.Length)
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "not all data was sent");
                    // EndDocPrinter and ClosePrinter sit in finally blocks so that a failed write
                    // still ends the job and frees the handle.
                    EndPagePrinter(handle);
                }
                finally
                {
                    EndDocPrinter(handle);
                }
            }
            finally
            {
                ClosePrinter(handle);
            }
        }

        /// <summary>Local and connected printers, sorted, each name once.</summary>
        public static List<string> ListPrinters()
        {
            const uint flags = PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS;
            // The first call, with no buffer, only asks for the size needed; it is expected to
            // return false, so its result is not checked.
            EnumPrinters(flags, null, 4, IntPtr.Zero, 0, out uint needed, out _);
            var names = new List<string>();
            if (needed == 0) return names;

            nint buffer = Marshal.AllocHGlobal((int)needed);
            try
            {
                // Printers may be added between the two calls, and then this call fails for want
                // of room and throws; the caller logs it and shows an empty list.
                if (!EnumPrinters(flags, null, 4, buffer, needed, out _, out uint count))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                int size = Marshal.SizeOf<PRINTER_INFO_4>();
                for (int i = 0; i < count; i++)
                {
                    string? name = Marshal.PtrToStringUni(
                        Marshal.PtrToStructure<PRINTER_INFO_4>(buffer + i * size).pPrinterName);
                    if (!string.IsNullOrWhiteSpace(name))
                        names.Add(name);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            // The list is ordered by the string's default culture comparison and each name appears
            // once, even if local and connected listings report it twice.
            return names.Distinct().OrderBy(n => n).ToList();
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DOC_INFO_1
        {
            public string pDocName;
            public string? pOutputFile;
            public string pDatatype;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRINTER_INFO_4
        {
            public nint pPrinterName;
            public nint pServerName;
            public uint Attributes;
        }
    }
}
