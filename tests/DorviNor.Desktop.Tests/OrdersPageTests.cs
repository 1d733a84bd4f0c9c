/*
 * Drives the orders page against orders that each test seeds for itself. The tests cover taking
 * and refusing a payment, voiding one, moving the ready date, cancelling, writing off, listing
 * history, reprinting to a loopback printer and opening a WhatsApp reminder. Each test signs in a
 * fresh admin. Each seeded order is one line of 2 × 10.00 with a total of 20, due at 18:00, and
 * carries a random customer name. After each page action the stored order is checked through
 * OrderService.
 */
using Bunit;
using DorviNor.Desktop.Components.pages;

namespace DorviNor.Desktop.Tests;

[Collection("data folder")]
public class OrdersPageTests
{
    /// <summary>
    /// The random suffix lets a search by name match only this test's order in the shared database.
    /// </summary>
    private static string Name() => "Orders " + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task A_found_order_takes_a_payment_and_refuses_more_than_its_balance()
    {
        using var ctx = await Counter.SignedInAsync();
        var name = Name();
        var order = await ctx.SeedOrderAsync(name, DateTime.Today.AddDays(2));
        var cut = ctx.Open<Orders>("/orders");

        await cut.Type(".corp-search input", name);
        // The test waits until the first row is this order, so the click below does not land on a
        // row from before the search.
        cut.WaitForAssertion(() => Assert.Contains(order.Number, cut.Find(".corp-row").TextContent));
        await cut.ClickOn(".corp-row");
        await cut.Click("Take Payment");
        await cut.Click("DuitNow QR");
        // 25 is more than the seeded balance of 20, so the page must refuse it. The second try
        // with 20 then clears the balance exactly.
        await cut.Type(".dxpos-overlay input", "25");
        await cut.Click("Confirm Payment");
        Assert.Contains("Amount is more than the balance", cut.Markup);

        await cut.Type(".dxpos-overlay input", "20");
        await cut.Click("Confirm Payment");
        Assert.Equal(20m, (await ctx.Get<OrderService>().GetAsync(order.Number))!.Paid);
    }

    [Fact]
    public async Task A_payment_is_voided_with_a_reason()
    {
        using var ctx = await Counter.SignedInAsync();
        // The order is seeded with a cash payment of 10. Voiding it brings Paid back to 0.
        var order = await ctx.SeedOrderAsync(Name(), DateTime.Today.AddDays(2), paid: 10m);
        // The number query parameter opens this order's detail directly, with no search.
        var cut = ctx.Open<Orders>("/orders?number=" + order.Number);

        await cut.ClickOn(".ord-void");
        await cut.Type(".dxpos-overlay input", "wrong order");
        await cut.Click("Void payment");

        Assert.Equal(0m, (await ctx.Get<OrderService>().GetAsync(order.Number))!.Paid);
    }

    [Fact]
    public async Task The_ready_date_moves_to_another_day_and_half_hour()
    {
        using var ctx = await Counter.SignedInAsync();
        var order = await ctx.SeedOrderAsync(Name(), DateTime.Today.AddDays(1));
        var cut = ctx.Open<Orders>("/orders?number=" + order.Number);
        var day = DateTime.Today.AddDays(3);

        await cut.Click("Ready date");
        await cut.Click(day.ToString("ddd dd MMM", Lang.Culture));
        // The second stepper button moves the 18:00 seed time on by half an hour. The value is
        // then shown in 12- or 24-hour form, depending on Lang.Culture.
        await cut.InvokeAsync(() => cut.FindAll(".dx-stepper button")[1].ClickAsync(new()));
        Assert.Matches("^(6:30 PM|18:30)$", cut.Find(".dx-stepper-value").TextContent);
        await cut.Click("Save");

        // The saved time is the chosen day plus 18.5 hours, which is 18:30 on that day.
        Assert.Equal(day.AddHours(18.5), (await ctx.Get<OrderService>().GetAsync(order.Number))!.DueAt);
    }

    [Fact]
    public async Task An_unpaid_order_is_cancelled_with_its_reason()
    {
        using var ctx = await Counter.SignedInAsync();
        var order = await ctx.SeedOrderAsync(Name(), DateTime.Today.AddDays(2));
        var cut = ctx.Open<Orders>("/orders?number=" + order.Number);

        await cut.Click("Cancel");
        await cut.Type(".dxpos-overlay input", "customer changed mind");
        await cut.Click("Cancel It");

        var saved = (await ctx.Get<OrderService>().GetAsync(order.Number))!;
        Assert.Equal(OrderStatus.Cancelled, saved.Status);
        Assert.Equal("customer changed mind", saved.CancelReason);
    }

    [Fact]
    public async Task An_order_left_past_the_storage_limit_is_written_off()
    {
        using var ctx = await Counter.SignedInAsync();
        // The order was due 200 days ago, which this test expects to be past the storage limit, so
        // the page offers Write off.
        var order = await ctx.SeedOrderAsync(Name(), DateTime.Today.AddDays(-200));
        var cut = ctx.Open<Orders>("/orders?number=" + order.Number);

        await cut.Click("Write off");
        // Write off asks for confirmation, and the overlay's danger button gives it.
        await cut.ClickOn(".dxpos-overlay button.danger");

        Assert.Equal(OrderStatus.WrittenOff, (await ctx.Get<OrderService>().GetAsync(order.Number))!.Status);
        // A written-off balance is given up: it is no longer owed at the counter.
        Assert.Empty(await ctx.Get<OrderService>().SearchAsync(new OrderQuery { Filter = "unpaid", Text = order.Number }));
    }

    [Fact]
    public async Task The_detail_panel_lists_the_orders_history_oldest_first()
    {
        using var ctx = await Counter.SignedInAsync();
        var order = await ctx.SeedOrderAsync(Name(), DateTime.Today.AddDays(2), OrderStatus.Ready, paid: 5m);
        var cut = ctx.Open<Orders>("/orders?number=" + order.Number);

        // SeedOrderAsync saves the order together with its 5.00 payment and only then sets Ready.
        // So oldest first reads: saved, then payment, then status.
        cut.WaitForAssertion(() => Assert.Equal(["Order saved", "Payment • Cash 5.00", "Status • Ready"],
            cut.FindAll(".ord-history span").Select(e => e.TextContent)));
    }

    [Fact]
    public async Task A_reprint_goes_to_the_printer_as_one_reprint_copy()
    {
        using var ctx = await Counter.SignedInAsync();
        // Every byte sent to the receipt printer lands in this listener. Disposing it at the end
        // of the test stops the listener.
        using var printer = ctx.UseLoopbackPrinter();
        var order = await ctx.SeedOrderAsync(Name(), DateTime.Today.AddDays(2));
        var cut = ctx.Open<Orders>("/orders?number=" + order.Number);

        await cut.Click("Reprint");

        Assert.Contains("Receipt printed ✓", cut.Markup);
        // The bytes arrive on the listener's own task, so the test waits for the order number
        // instead of reading it at once.
        cut.WaitForAssertion(() => Assert.Contains(order.Number, printer.Text));
        // Text decodes the bytes as Latin-1, one character per byte, so plain markers like REPRINT
        // can be found by substring.
        Assert.Contains("REPRINT", printer.Text);
        Assert.DoesNotContain("SHOP COPY", printer.Text);
    }

    [Fact]
    public async Task The_whatsapp_button_opens_a_chat_with_the_balance_and_notes_it_in_the_history()
    {
        using var ctx = await Counter.SignedInAsync();
        // The WhatsApp settings are changed on Current in memory, without a save.
        var whatsApp = ctx.Get<PosSettingsService>().Current.WhatsApp;
        whatsApp.Mode = WhatsAppMode.ClickToChat;
        whatsApp.Get("payment_reminder")!.Enabled = true;
        var order = await ctx.SeedOrderAsync(Name(), DateTime.Today.AddDays(2));
        order.CustomerPhone = "0123456789";
        // SeedOrderAsync gives the order no phone, so one is set here and the order is saved again
        // before the page opens it.
        Assert.Null(await ctx.Get<OrderService>().SaveAsync(order));
        var cut = ctx.Open<Orders>("/orders?number=" + order.Number);
        // The desktop's link opener, here one that only notes the link it is handed.
        var bin = Directory.CreateDirectory(Path.Combine(TestData.Root, "opener-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        var opened = Path.Combine(bin, "opened.txt");
        // The script writes to a .part file and then renames it, so the test never reads a
        // half-written link.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}.part' && mv '{opened}.part' '{opened}'\n");
        // Without the execute bit, the shell could not run the script found on PATH.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting the script's folder first makes it the xdg-open found on PATH. PATH is restored
        // straight after the click, even if the click throws.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try { await cut.Click("WhatsApp"); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        Assert.Contains("WhatsApp opened", cut.Find(".corp-msg").TextContent);
        // The reminder is expected to be logged as an order event of kind "whatsapp", with the
        // template name as its detail.
        Assert.Contains(await ctx.Get<OrderService>().EventsAsync(order.Id), e => e.Kind == "whatsapp" && e.Detail == "payment_reminder");
        // This waits up to 100 × 100 ms, about ten seconds, for the script to write the file.
        for (var i = 0; i < 100 && !File.Exists(opened); i++) await Task.Delay(100);
        var link = File.ReadAllText(opened);
        // The link text is URL-encoded, so spaces appear as %20. It must carry the order number
        // and the balance of 20.00.
        Assert.Matches(order.Number + "%20at%20.*%20balance%20of%20.*%2020\\.00", link);
    }
}
