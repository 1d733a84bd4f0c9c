/*
 * Drives OrderService, CashService and ReportService without rendering any page. Most tests make
 * orders with random numbers and phones on fixed days of their own, so their rows and daily totals
 * do not mix with other tests' rows in the shared database. The tests cover saving and re-saving a
 * ticket, payments and voids, version checks, collection with a storage fee, rules for deleting
 * and duplicating customers, and the daily cash closing. Two tests work on the database file
 * itself. One moves it aside to open an older schema, and the other snapshots it while another
 * task writes. The last test imports a sealed history pack twice.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace DorviNor.Desktop.Tests;

/// <summary>The orders database through OrderService, CashService and ReportService, as the screens call them.</summary>
[Collection("data folder")]
public class OrdersTests
{
    /// <summary>
    /// Each call builds a new context through TestHost.Context() and resolves the service from it.
    /// </summary>
    private static T Get<T>() where T : notnull => TestHost.Context().Services.GetRequiredService<T>();

    /// <summary>A ticket of its own: two shirts at 10 and 2 kg at 5, total 30, with a phone of its own.</summary>
    private static SavedOrder NewOrder(DateTime at, params OrderPayment[] payments) => new()
    {
        Number = "T-" + Guid.NewGuid().ToString("N")[..10],
        CustomerName = "Test " + Guid.NewGuid().ToString("N")[..6],
        CustomerPhone = "01" + Random.Shared.NextInt64(10_000_000, 99_999_999),
        CreatedAt = at, DueAt = at.AddDays(2), Subtotal = 30, Total = 30, CreatedBy = "tester",
        Lines =
        [
            new() { Id = Guid.NewGuid(), ItemName = "Shirt", ServiceName = "Wash", Unit = "pcs", Measure = 2, UnitPrice = 10 },
            new() { Id = Guid.NewGuid(), ItemName = "Laundry", ServiceName = "Wash", Unit = "kg", Measure = 2, UnitPrice = 5 },
        ],
        Payments = payments.ToList(),
    };

    /// <summary>
    /// A cash payment whose tendered amount equals the amount, so no change is due.
    /// </summary>
    private static OrderPayment Pay(decimal amount, DateTime at) =>
        new() { MethodId = "cash", MethodName = "Cash", Method = PaymentMethod.Cash, Amount = amount, Tendered = amount, PaidAt = at, TakenBy = "tester" };

    [Fact]
    public async Task A_saved_order_reads_back_with_its_lines_and_balance_and_saving_it_again_adds_nothing()
    {
        var orders = Get<OrderService>();
        // A fixed day gives these rows a date of their own.
        var at = new DateTime(2031, 1, 6, 10, 0, 0);
        var first = Pay(10, at);
        var order = NewOrder(at, first);
        Assert.Null(await orders.SaveAsync(order));

        // The counter saves the ticket again after the next payment, as a new object with a new id.
        var again = NewOrder(at, first, Pay(5, at));
        // The same number and lines, yet the new object has a new Id. The check below expects the
        // stored order to keep the first save's Id, so the second save updates the order and does
        // not add one.
        again.Number = order.Number;
        again.CustomerPhone = order.CustomerPhone;
        again.Lines = order.Lines;
        Assert.Null(await orders.SaveAsync(again));

        // The number is looked up in lower case, so GetAsync is expected to match numbers
        // regardless of case.
        var saved = await orders.GetAsync(order.Number.ToLowerInvariant());
        Assert.NotNull(saved);
        Assert.Equal(order.Id, saved.Id);
        Assert.Equal(["Shirt", "Laundry"], saved.Lines.Select(l => l.ItemName));
        // There are two payments, not three, because the first payment object saved again is not
        // counted twice. The balance is 30 − 10 − 5 = 15.
        Assert.Equal(2, saved.Payments.Count);
        Assert.Equal(15m, saved.Balance);
        // NewOrder sets no PieceCount, so the saved value of 2 comes from the two pcs shirts. The
        // kg line adds nothing.
        Assert.Equal(2, saved.PieceCount);
        // Saving an order with a phone is expected to link it to a customer record.
        Assert.NotNull(saved.CustomerId);
    }

    [Fact]
    public async Task Payments_and_a_void_change_the_balance()
    {
        var orders = Get<OrderService>();
        var at = new DateTime(2031, 2, 3, 10, 0, 0);
        var order = NewOrder(at);
        Assert.Null(await orders.SaveAsync(order));
        var cash = Pay(20, at.AddHours(1));
        // Paying 20 of the 30 total leaves a balance of 10.
        Assert.Null(await orders.AddPaymentAsync(order, cash));
        Assert.Equal(10m, (await orders.GetAsync(order.Number))!.Balance);

        // A reason that is only a space is refused with a message. Only the second call, with a
        // real reason, voids the payment.
        Assert.NotNull(await orders.VoidPaymentAsync(order, cash, " ", "manager"));
        Assert.Null(await orders.VoidPaymentAsync(order, cash, "Wrong order", "manager"));
        var saved = (await orders.GetAsync(order.Number))!;
        // With the payment voided, the balance is the whole 30 again and no payment is left on the
        // order.
        Assert.Equal(30m, saved.Balance);
        Assert.Empty(saved.Payments);
        // The void is found in today's range even though the payment was made on another day, so
        // voids are listed by the time they were made.
        Assert.Contains(await orders.VoidedPaymentsAsync(DateTime.Today, DateTime.Today.AddDays(1)),
            v => v.OrderNumber == order.Number && v.Amount == 20m && v.Reason == "Wrong order");
        // The voided payment also disappears from the payments listed for its own day.
        Assert.DoesNotContain(await orders.PaymentsAsync(at, at.AddDays(1)), p => p.OrderNumber == order.Number);
    }

    [Fact]
    public async Task A_ticket_changed_since_it_was_opened_is_not_overwritten()
    {
        var orders = Get<OrderService>();
        var order = NewOrder(new DateTime(2031, 3, 3, 10, 0, 0));
        Assert.Null(await orders.SaveAsync(order));
        // The version is taken as a screen would take it when opening the ticket.
        var version = await orders.TicketVersionAsync(order.Number);
        Assert.NotNull(version);

        // Another screen changes the ready date in between.
        Assert.Null(await orders.SetDueAsync(order, order.DueAt.AddDays(1), "other"));
        var edit = (await orders.GetAsync(order.Number))!;
        edit.Lines.RemoveAt(1);
        // Another change came after the version was taken, so saving with that version is refused
        // and both lines stay. With the current version the same edit goes through, and one line
        // remains.
        Assert.NotNull(await orders.SaveAsync(edit, version));
        Assert.Equal(2, (await orders.GetAsync(order.Number))!.Lines.Count);

        Assert.Null(await orders.SaveAsync(edit, await orders.TicketVersionAsync(order.Number)));
        Assert.Single((await orders.GetAsync(order.Number))!.Lines);
    }

    [Fact]
    public async Task Collection_takes_the_storage_fee_with_the_payment_and_only_once()
    {
        var orders = Get<OrderService>();
        var order = NewOrder(new DateTime(2031, 4, 7, 10, 0, 0));
        Assert.Null(await orders.SaveAsync(order));
        Assert.Null(await orders.SetStatusAsync(order, OrderStatus.Ready, "tester"));
        // Setting Ready stamps ReadyAt, which the storage fee at collection depends on.
        Assert.NotNull((await orders.GetAsync(order.Number))!.ReadyAt);

        // CollectAsync adds a storage fee of 5, and the payment of 35 covers the 30 total plus
        // that fee, leaving a balance of 0.
        Assert.Null(await orders.CollectAsync(order, 5m, "", Pay(35, DateTime.Now), "tester"));
        var collected = (await orders.GetAsync(order.Number))!;
        Assert.Equal(OrderStatus.Collected, collected.Status);
        Assert.Equal(5m, collected.StorageFee);
        Assert.Equal(0m, collected.Balance);
        // A second collection of the same order is refused, and its payment is not stored, so the
        // order keeps one payment.
        Assert.NotNull(await orders.CollectAsync(order, 5m, "", Pay(35, DateTime.Now), "tester"));
        Assert.Single((await orders.GetAsync(order.Number))!.Payments);
    }

    [Fact]
    public async Task A_customer_who_has_ordered_is_kept_and_one_who_never_did_can_be_deleted()
    {
        var orders = Get<OrderService>();
        var order = NewOrder(new DateTime(2031, 5, 5, 10, 0, 0));
        Assert.Null(await orders.SaveAsync(order));
        var customer = await orders.FindCustomerByPhoneAsync(order.CustomerPhone);
        // Saving the order created or updated the customer with an order count of 1, and a
        // customer with orders cannot be deleted.
        Assert.Equal(1, customer!.OrderCount);
        Assert.NotNull(await orders.DeleteCustomerAsync(customer.Id));

        // This customer has never ordered, so the delete goes through and the record is gone
        // afterwards.
        var never = new CustomerRecord { Name = "Never " + Guid.NewGuid().ToString("N")[..6], Phone = "0" + Random.Shared.NextInt64(100_000_000, 999_999_999) };
        Assert.Null(await orders.SaveCustomerAsync(never));
        Assert.Null(await orders.DeleteCustomerAsync(never.Id));
        Assert.Null(await orders.GetCustomerAsync(never.Id));
    }

    [Fact]
    public async Task A_phone_or_a_name_already_registered_is_caught()
    {
        var orders = Get<OrderService>();
        var digits = Random.Shared.NextInt64(10_000_000, 99_999_999).ToString();
        var name = "Ali " + Guid.NewGuid().ToString("N")[..6];
        Assert.Null(await orders.SaveCustomerAsync(new CustomerRecord { Name = name, Phone = "012" + digits }));

        // The same number typed with the country code and spaces, then the same name in other case.
        var phone = "+60 12 " + digits;
        // PhoneKey must reduce "+60 12 …" and "012 …" to the same key, so the message names the
        // customer already registered.
        Assert.Contains(name, OrderService.CheckNewCustomer("Someone Else", phone, orders.PhoneKey(phone)));
        // Leading spaces and a different case still count as the same name, even with a different
        // phone.
        Assert.NotNull(OrderService.CheckNewCustomer("  " + name.ToUpperInvariant(), "0199999999", orders.PhoneKey("0199999999")));
        // SaveCustomerAsync refuses the duplicate phone as well, not only CheckNewCustomer.
        Assert.NotNull(await orders.SaveCustomerAsync(new CustomerRecord { Name = "Someone Else", Phone = phone }));
    }

    [Fact]
    public async Task An_expense_and_a_cash_payment_make_the_closing_and_the_next_day_opens_with_its_float()
    {
        var orders = Get<OrderService>();
        var cash = Get<CashService>();
        var reports = Get<ReportService>();
        var day = new DateTime(2031, 6, 9);
        Assert.Null(await orders.SaveAsync(NewOrder(day.AddHours(9), Pay(30, day.AddHours(9)))));
        Assert.Null(await cash.AddExpenseAsync(new ExpenseRecord { SpentAt = day.AddHours(12), Category = "Soap", Amount = 4.5m }));
        var voided = new ExpenseRecord { SpentAt = day.AddHours(13), Category = "Soap", Amount = 100m };
        Assert.Null(await cash.AddExpenseAsync(voided));
        Assert.Null(await cash.VoidExpenseAsync(voided, "Typed twice", "manager"));

        // Cash sales are 30 from the one payment. Cash expenses are 4.5 because the voided expense
        // of 100 is left out.
        var (draft, _) = await reports.DraftClosingAsync(day);
        Assert.Equal(30m, draft.CashSales);
        Assert.Equal(4.5m, draft.CashExpenses);
        // Counting exactly the expected cash means no shortage. 50 is kept in the drawer as the
        // float.
        draft.CountedCash = draft.ExpectedCash;
        draft.FloatKept = 50m;
        Assert.Null(await cash.SaveClosingAsync(draft));

        Assert.Equal(4.5m, (await cash.ClosingForAsync(day))!.CashExpenses);
        // The closing saved for this day is read back, and the next day's draft opens with the 50
        // kept.
        Assert.Equal(50m, (await reports.DraftClosingAsync(day.AddDays(1))).draft.OpeningFloat);
    }

    [Fact]
    public async Task A_database_without_the_newer_columns_is_brought_up_to_date_on_open()
    {
        var orders = Get<OrderService>();
        // A first call opens the database so that there is a file to close and move aside.
        await orders.GetAsync("none");
        Database.CloseAll();
        // The main file and its -wal and -shm side files are moved aside, so the path is empty for
        // the older file built below.
        var sides = new[] { "", "-wal", "-shm" }.Where(s => File.Exists(Database.FilePath + s)).ToList();
        foreach (var side in sides) File.Move(Database.FilePath + side, Database.FilePath + side + ".aside");
        try
        {
            // An older file: orders with only a few of today's columns.
            using (var old = new SqliteConnection($"Data Source={Database.FilePath};Pooling=False"))
            {
                old.Open();
                using var cmd = old.CreateCommand();
                cmd.CommandText = "CREATE TABLE orders (id TEXT PRIMARY KEY, number TEXT, total TEXT);"
                    + "INSERT INTO orders VALUES ($id, 'OLD-1', '12.50')";
                cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
                cmd.ExecuteNonQuery();
            }
            // Opening through the service is expected to add the missing columns. New amounts read
            // as zero, and with no payments the balance equals the 12.50 total.
            var order = await orders.GetAsync("OLD-1");
            Assert.NotNull(order);
            Assert.Equal(12.5m, order.Balance);
            Assert.Equal(0m, order.StorageFee);
        }
        finally
        {
            // The old-schema file is closed, then the moved files return over it, and overwrite
            // lets the main file replace it.
            Database.CloseAll();
            foreach (var side in sides) File.Move(Database.FilePath + side + ".aside", Database.FilePath + side, overwrite: true);
        }
    }

    [Fact]
    public async Task A_snapshot_taken_while_the_till_writes_opens_whole()
    {
        var cash = Get<CashService>();
        var day = new DateTime(2031, 7, 7);
        // Forty expenses are written on another task while the snapshot is taken.
        var writing = Task.Run(async () =>
        {
            for (var i = 0; i < 40; i++)
                await cash.AddExpenseAsync(new ExpenseRecord { SpentAt = day.AddMinutes(i), Category = "Soap", Amount = 1m });
        });
        var copy = Path.Combine(TestData.Root, "snapshot.db");
        Database.SnapshotTo(copy);
        await writing;
        // The snapshot must be one self-contained file, with no WAL file beside it.
        Assert.False(File.Exists(copy + "-wal"));

        using var conn = new SqliteConnection($"Data Source={copy};Pooling=False");
        conn.Open();
        // SQLite's integrity_check returns "ok" only when the copied file is consistent.
        Assert.Equal("ok", Database.Scalar(conn, "PRAGMA integrity_check"));
    }

    [Fact]
    public async Task Old_history_comes_in_on_its_own_dates_and_a_second_import_replaces_it()
    {
        var orders = Get<OrderService>();
        // A random source name lets HistoryOrderCountAsync count only this import's orders.
        var source = "OldPos-" + Guid.NewGuid().ToString("N")[..6];
        var number = "H-" + Guid.NewGuid().ToString("N")[..8];
        var zip = Path.Combine(TestData.Root, source + ".zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // Each entry gets one serialized row on one line, so every .jsonl file here holds a
            // single record.
            void Entry(string name, object row)
            {
                using var w = new StreamWriter(archive.CreateEntry(name).Open());
                w.WriteLine(JsonSerializer.Serialize(row));
            }
            // The manifest's totals agree with the rows: 25.00 in sales, 25.00 received and 3.00
            // in expenses. So the import is expected to report AllMatch.
            Entry("manifest.json", new HistoryManifest
            {
                Format = "dorvinor-history", Version = 1, Source = source,
                Years = [new HistoryYear { Year = 2019, Orders = 1, Sales = "25.00", Received = "25.00", Expenses = "3.00" }],
            });
            Entry("orders.jsonl", new HistoryOrder { Number = number, CustomerName = "Old Customer", Status = "Collected", CreatedAt = "2019-03-04T10:00:00", Total = "25.00" });
            Entry("lines.jsonl", new HistoryLine { Order = number, ItemName = "Shirt", Unit = "pcs", Measure = "5", UnitPrice = "5" });
            Entry("payments.jsonl", new HistoryPayment { Order = number, Kind = "Cash", MethodName = "Cash", Amount = "25.00", PaidAt = "2019-03-05T10:00:00" });
            Entry("expenses.jsonl", new HistoryExpense { SpentAt = "2019-03-04T12:00:00", Category = "Soap", Amount = "3.00" });
        }
        var file = Path.Combine(TestData.Root, source + HistoryPack.Extension);
        // The zip is sealed into a history pack file before HistoryPack.Open reads it.
        BackupSeal.Seal(zip, file, new { Kind = "history" });
        using var pack = HistoryPack.Open(file);

        var (done, failed) = await orders.ImportHistoryAsync(pack, new Progress<int>());
        Assert.Null(failed);
        Assert.True(done!.AllMatch);
        Assert.Equal(1, done.OrdersAdded);
        // The second import of the same pack replaces the order instead of adding one, so the
        // source still counts one order.
        var (again, _) = await orders.ImportHistoryAsync(pack, new Progress<int>());
        Assert.Equal(1, again!.OrdersReplaced);
        Assert.True(again.AllMatch);

        Assert.Equal(1, await orders.HistoryOrderCountAsync(source));
        var order = (await orders.GetAsync(number))!;
        // CreatedAt keeps the date from the pack, not the time of the import.
        Assert.Equal(new DateTime(2019, 3, 4, 10, 0, 0), order.CreatedAt);
        // The 25.00 paid covers the 25.00 total, leaving 0. PieceCount is 5, from the single pcs
        // line of measure 5.
        Assert.Equal(0m, order.Balance);
        Assert.Equal(5, order.PieceCount);
    }
}
