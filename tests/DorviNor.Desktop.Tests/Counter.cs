using System.Net;
using System.Net.Sockets;
using System.Text;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace DorviNor.Desktop.Tests;

/// <summary>What the counter-screen tests share: a signed-in admin and clicks by a button's words.</summary>
internal static class Counter
{
    /// <summary>A test context whose AuthService has a fresh admin of its own signed in.</summary>
    public static async Task<BunitContext> SignedInAsync()
    {
        var ctx = TestHost.Context();
        var auth = ctx.Services.GetRequiredService<AuthService>();
        var data = auth.CloneData();
        var me = new AppUser { Name = "Counter " + Guid.NewGuid().ToString("N")[..8], Role = UserRole.Admin };
        AuthService.SetPin(me, "2580");
        data.Users.Add(me);
        Assert.Null(await auth.SaveAsync(data));
        Assert.Null(auth.Login(me.Id, "2580"));
        return ctx;
    }

    /// <summary>Renders a routed page as if the counter had followed this address.</summary>
    public static IRenderedComponent<T> Open<T>(this BunitContext ctx, string url) where T : IComponent
    {
        ctx.Get<NavigationManager>().NavigateTo(url);
        return ctx.Render<T>();
    }

    public static T Get<T>(this BunitContext ctx) where T : notnull => ctx.Services.GetRequiredService<T>();

    /// <summary>Clicks the first button showing these words, once the page shows it, and waits for
    /// its handler. Finding and clicking run on the renderer together, so a render in between
    /// cannot swap the button.</summary>
    public static Task Click<T>(this IRenderedComponent<T> cut, string words) where T : IComponent
    {
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("button"), b => b.TextContent.Contains(words)));
        return cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Contains(words)).ClickAsync(new MouseEventArgs()));
    }

    /// <summary>Presses the keypad key with exactly this text inside the given element.</summary>
    public static Task Key<T>(this IRenderedComponent<T> cut, string keypad, char key) where T : IComponent
    {
        cut.WaitForElement(keypad);
        return cut.InvokeAsync(() => cut.FindAll(keypad + " button").First(b => b.TextContent.Trim() == key.ToString()).ClickAsync(new MouseEventArgs()));
    }

    public static Task ClickOn<T>(this IRenderedComponent<T> cut, string selector) where T : IComponent
    {
        cut.WaitForElement(selector);
        return cut.InvokeAsync(() => cut.Find(selector).ClickAsync(new MouseEventArgs()));
    }

    public static Task Type<T>(this IRenderedComponent<T> cut, string selector, string text) where T : IComponent
    {
        cut.WaitForElement(selector);
        return cut.InvokeAsync(() => cut.Find(selector).InputAsync(new ChangeEventArgs { Value = text }));
    }

    /// <summary>An order of its own in the database: one line of 2 × 10.00, due at 18:00 on the given day.</summary>
    public static async Task<SavedOrder> SeedOrderAsync(this BunitContext ctx, string customer, DateTime due,
        OrderStatus status = OrderStatus.InProcess, decimal paid = 0m)
    {
        var orders = ctx.Get<OrderService>();
        var order = new SavedOrder
        {
            Number = "T" + Random.Shared.Next(10_000_000, 99_999_999),
            CustomerName = customer,
            DueAt = due.Date.AddHours(18),
            Subtotal = 20m, Total = 20m, PieceCount = 2,
            Lines = [new OrderLine { Id = Guid.NewGuid(), ItemName = "Shirt", ServiceName = "Wash", Measure = 2, UnitPrice = 10m }],
        };
        if (paid > 0)
            order.Payments.Add(new OrderPayment { MethodId = "cash", MethodName = "Cash", Method = PaymentMethod.Cash, Amount = paid, Tendered = paid, PaidAt = DateTime.Now });
        Assert.Null(await orders.SaveAsync(order));
        if (status != OrderStatus.InProcess)
            Assert.Null(await orders.SetStatusAsync(order, status, "test"));
        return (await orders.GetAsync(order.Number))!;
    }

    /// <summary>Points this context's receipt printer (and its drawer) at a loopback listener, in memory only.</summary>
    public static LoopbackPrinter UseLoopbackPrinter(this BunitContext ctx)
    {
        var printer = new LoopbackPrinter();
        var pos = ctx.Get<PosSettingsService>().Current;
        pos.Receipts.Connection = PrinterConnection.Network;
        pos.Receipts.NetworkAddress = "127.0.0.1";
        pos.Receipts.NetworkPort = printer.Port;
        pos.Devices.Drawer.Connection = DrawerConnection.ReceiptPrinter;
        return printer;
    }
}

/// <summary>A network receipt printer on 127.0.0.1 that keeps every byte it is sent.</summary>
internal sealed class LoopbackPrinter : IDisposable
{
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly MemoryStream received = new();

    public LoopbackPrinter()
    {
        listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public byte[] Bytes { get { lock (received) return received.ToArray(); } }

    public string Text => Encoding.Latin1.GetString(Bytes);

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var buffer = new byte[4096];
                var stream = client.GetStream();
                int n;
                while ((n = await stream.ReadAsync(buffer)) > 0)
                    lock (received) received.Write(buffer, 0, n);
            }
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    public void Dispose() => listener.Stop();
}
