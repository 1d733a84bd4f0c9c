using System.Globalization;
using System.Text.Json;
using DorviNor.Desktop.Models;
using Microsoft.Data.Sqlite;

namespace DorviNor.Desktop.Services;

// ============================================================================
//  Orders with their lines, payments and audit trail, and the customers, in
//  the SQLite database. Writes return null or a message for the counter.
// ============================================================================

public sealed partial class OrderService
{
    private const int InProcess = (int)OrderStatus.InProcess, Ready = (int)OrderStatus.Ready,
        Collected = (int)OrderStatus.Collected, Cancelled = (int)OrderStatus.Cancelled,
        WrittenOff = (int)OrderStatus.WrittenOff;

    /// <summary>
    /// The order tabs: one SQL condition per filter, used by the searches and by the counts on the
    /// chips, so a tab always lists as many orders as its chip says.
    /// </summary>
    private static readonly Dictionary<string, string> Filters = new()
    {
        ["active"] = $"status IN ({InProcess}, {Ready})",
        ["inprocess"] = $"status = {InProcess}",
        ["ready"] = $"status = {Ready}",
        ["overdue"] = $"status = {InProcess} AND due_at < $now",
        // Corporate orders are billed by invoice, and a written-off balance is given up, so neither is owed at the counter.
        ["unpaid"] = $"status NOT IN ({Cancelled}, {WrittenOff}) AND corporate_account_id = '' AND CAST(balance AS REAL) > 0",
        ["collected"] = $"status = {Collected}",
        ["collectedtoday"] = $"status = {Collected} AND collected_at >= $today",
        ["cancelled"] = $"status = {Cancelled}",
        ["writtenoff"] = $"status = {WrittenOff}",
        ["all"] = "1 = 1",
    };

    private readonly StoreSettingsService _store;
    private readonly PosSettingsService _pos;
    private readonly SemaphoreSlim _write = new(1, 1);

    public OrderService(StoreSettingsService store, PosSettingsService pos)
    {
        _store = store;
        _pos = pos;
    }

    public event Action? Changed;

    /// <summary>The last read that failed, cleared by the next one that works.</summary>
    public string? LastError { get; private set; }

    // ------------------------------------------------ order reads

    /// <summary>The whole order, lines and live payments, by its number; cancelled and written-off ones too.</summary>
    public Task<SavedOrder?> GetAsync(string number) => ReadAsync("Reading an order", null, conn =>
    {
        var order = Head(conn, null, "number = $k COLLATE NOCASE", (number ?? "").Trim());
        if (order is null) return null;
        var id = order.Id.ToString();
        using (var cmd = Database.Command(conn, "SELECT * FROM order_lines WHERE order_id = $id AND deleted = 0 ORDER BY line_no", null, ("$id", id)))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                order.Lines.Add(new OrderLine
                {
                    Id = Guid.Parse(Database.Str(r, "id")),
                    ItemName = Database.Str(r, "item_name"),
                    ServiceName = Database.Str(r, "service_name"),
                    Category = Database.Str(r, "category"),
                    Unit = Database.Str(r, "unit"),
                    Measure = Database.Dec(r, "measure"),
                    UnitPrice = Database.Dec(r, "unit_price"),
                    IsExpress = Database.Int(r, "is_express") == 1,
                    Colour = Database.Str(r, "colour"),
                    Brand = Database.Str(r, "brand"),
                    Notes = JsonSerializer.Deserialize<List<string>>(Database.Str(r, "notes") is { Length: > 0 } n ? n : "[]") ?? new(),
                });
        using (var cmd = Database.Command(conn, "SELECT * FROM payments WHERE order_id = $id AND deleted = 0 ORDER BY paid_at", null, ("$id", id)))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                order.Payments.Add(new OrderPayment
                {
                    Id = Guid.Parse(Database.Str(r, "id")),
                    MethodId = Database.Str(r, "method_id"),
                    MethodName = Database.Str(r, "method_name"),
                    Method = (PaymentMethod)Database.Int(r, "method_kind"),
                    Amount = Database.Dec(r, "amount"),
                    Tendered = Database.Dec(r, "tendered"),
                    Change = Database.Dec(r, "change_given"),
                    RoundingAdjustment = Database.Dec(r, "rounding"),
                    Surcharge = Database.Dec(r, "surcharge"),
                    Reference = Database.Str(r, "reference"),
                    TakenBy = Database.Str(r, "taken_by"),
                    PaidAt = Database.Date(r, "paid_at"),
                });
        return order;
    });

    /// <summary>An order's history: every save, payment, void, date change, reprint, message and status change, oldest first.</summary>
    public Task<List<OrderEvent>> EventsAsync(Guid orderId) => ReadAsync("Reading an order's history", new List<OrderEvent>(), conn =>
    {
        using var cmd = Database.Command(conn, "SELECT * FROM order_events WHERE order_id = $id ORDER BY id", null, ("$id", orderId.ToString()));
        using var r = cmd.ExecuteReader();
        var events = new List<OrderEvent>();
        while (r.Read())
            events.Add(new OrderEvent(Database.Date(r, "at"), Database.Str(r, "kind"), Database.Str(r, "detail"), Database.Str(r, "by_user")));
        return events;
    });

    /// <summary>Order headers (no lines or payments; PaidSaved filled), newest first.</summary>
    public Task<List<SavedOrder>> SearchAsync(OrderQuery query) => ReadAsync("Searching orders", new List<SavedOrder>(), conn =>
    {
        var where = new List<string> { "deleted = 0", Filters.GetValueOrDefault(query.Filter ?? "", Filters["all"]) };
        var args = new List<(string Name, object? Value)> { ("$now", Database.Text(DateTime.Now)), ("$today", Database.Text(DateTime.Today)) };
        var text = (query.Text ?? "").Trim();
        if (text.Length > 0)
        {
            // The phone matches on its digits too, so 0123456789 finds "012-345 6789".
            var digits = new string(text.Where(char.IsDigit).ToArray());
            where.Add("(number LIKE $text OR customer_name LIKE $text OR customer_phone LIKE $text"
                + (digits.Length > 0 ? " OR replace(replace(replace(customer_phone, '-', ''), ' ', ''), '+', '') LIKE $digits)" : ")"));
            args.Add(("$text", "%" + text + "%"));
            args.Add(("$digits", "%" + digits + "%"));
        }
        if (query.CustomerId is { } customer) { where.Add("customer_id = $customer"); args.Add(("$customer", customer.ToString())); }
        if (query.CorporateAccountId is { } account) { where.Add("corporate_account_id = $account"); args.Add(("$account", account)); }
        // "Collected today" is a range on the collection, every other tab a range on the drop-off.
        var dateColumn = query.Filter == "collected" ? "collected_at" : "created_at";
        if (query.From is { } from) { where.Add($"{dateColumn} >= $from"); args.Add(("$from", Database.Text(from))); }
        if (query.To is { } to) { where.Add($"{dateColumn} < $to"); args.Add(("$to", Database.Text(to))); }

        using var cmd = Database.Command(conn,
            $"SELECT * FROM orders WHERE {string.Join(" AND ", where)} ORDER BY created_at DESC LIMIT $limit",
            null, [.. args, ("$limit", Math.Max(0, query.Limit))]);
        using var r = cmd.ExecuteReader();
        var list = new List<SavedOrder>();
        while (r.Read()) list.Add(ReadOrder(r));
        return list;
    });

    /// <summary>How many orders each tab holds, keyed by the filter names.</summary>
    public Task<Dictionary<string, int>> CountsAsync() => ReadAsync("Counting orders", new Dictionary<string, int>(), conn =>
    {
        using var cmd = Database.Command(conn,
            $"SELECT {string.Join(", ", Filters.Select(f => $"IFNULL(SUM({f.Value}), 0) AS [{f.Key}]"))} FROM orders WHERE deleted = 0",
            null, ("$now", Database.Text(DateTime.Now)), ("$today", Database.Text(DateTime.Today)));
        using var r = cmd.ExecuteReader();
        r.Read();
        return Filters.Keys.ToDictionary(k => k, k => Database.Int(r, k));
    });

    /// <summary>
    /// The ticket's version: its updated_at, which every change to the order, its lines or its
    /// payments moves on. Null when there is no such order.
    /// </summary>
    public Task<string?> TicketVersionAsync(string number) => ReadAsync("Reading a ticket version", null, conn => Version(conn, null, number));

    private static string? Version(SqliteConnection conn, SqliteTransaction? tx, string? number) =>
        Database.Scalar(conn, "SELECT updated_at FROM orders WHERE number = $n COLLATE NOCASE AND deleted = 0", tx, ("$n", (number ?? "").Trim())) as string;

    /// <summary>An In Process ticket, or an active one nothing has been paid on yet.</summary>
    public static bool CanEditTicket(SavedOrder order) =>
        order.Status == OrderStatus.InProcess || (order.Status == OrderStatus.Ready && order.Paid == 0);

    /// <summary>Payments taken in [from, to), oldest first; voided ones and storage-fee entries left out.</summary>
    public Task<List<PaymentRow>> PaymentsAsync(DateTime from, DateTime to) => ReadAsync("Reading payments", new List<PaymentRow>(), conn =>
    {
        using var cmd = Database.Command(conn,
            "SELECT p.*, o.number, o.customer_name, o.customer_phone FROM payments p JOIN orders o ON o.id = p.order_id"
            + $"\nWHERE p.deleted = 0 AND o.deleted = 0 AND p.method_kind <> {(int)PaymentMethodKind.StorageFee} AND p.paid_at >= $f AND p.paid_at < $t ORDER BY p.paid_at",
            null, ("$f", Database.Text(from)), ("$t", Database.Text(to)));
        using var r = cmd.ExecuteReader();
        var list = new List<PaymentRow>();
        while (r.Read())
            list.Add(new PaymentRow(Database.Date(r, "paid_at"), Database.Str(r, "number"), Database.Str(r, "customer_name"),
                Database.Str(r, "customer_phone"), Database.Str(r, "method_name"), (PaymentMethod)Database.Int(r, "method_kind"),
                Database.Dec(r, "amount"), Database.Dec(r, "surcharge"), Database.Str(r, "reference"), Database.Str(r, "taken_by")));
        return list;
    });

    /// <summary>Payments voided in [from, to), oldest first.</summary>
    public Task<List<VoidedPaymentRow>> VoidedPaymentsAsync(DateTime from, DateTime to) => ReadAsync("Reading voided payments", new List<VoidedPaymentRow>(), conn =>
    {
        using var cmd = Database.Command(conn,
            "SELECT p.*, o.number, o.customer_name FROM payments p JOIN orders o ON o.id = p.order_id"
            + "\nWHERE o.deleted = 0 AND p.voided_at >= $f AND p.voided_at < $t ORDER BY p.voided_at",
            null, ("$f", Database.Text(from)), ("$t", Database.Text(to)));
        using var r = cmd.ExecuteReader();
        var list = new List<VoidedPaymentRow>();
        while (r.Read())
            list.Add(new VoidedPaymentRow(Database.Date(r, "voided_at"), Database.Date(r, "paid_at"), Database.Str(r, "number"),
                Database.Str(r, "customer_name"), Database.Str(r, "method_name"), Database.Dec(r, "amount"),
                Database.Str(r, "void_reason"), Database.Str(r, "voided_by"), Database.Str(r, "taken_by")));
        return list;
    });

    /// <summary>
    /// The lines that count as items: live, not the express charge, and not in a category the
    /// express upcharge leaves out (added services), as the order screen counts them. Its own
    /// values go into args.
    /// </summary>
    public string ItemSql(string alias, List<(string, object?)> args)
    {
        var sql = $"{alias}.deleted = 0 AND {alias}.is_express = 0";
        var names = new List<string>();
        foreach (var category in _pos.Current.Express.ExcludedCategories)
        {
            var name = "$item" + args.Count;
            args.Add((name, category.ToLowerInvariant()));
            names.Add(name);
        }
        return names.Count == 0 ? sql : sql + $" AND lower({alias}.category) NOT IN ({string.Join(", ", names)})";
    }

    // ------------------------------------------------ order writes

    /// <summary>
    /// Writes the whole order: header, lines and payments. The counter saves the same ticket again
    /// after each payment, each time as a new object, so an order already under this number is
    /// updated (its id written back), lines follow the new list and only new payments are added.
    /// With a version (a ticket edit), a ticket changed elsewhere since it was opened is refused.
    /// </summary>
    public Task<string?> SaveAsync(SavedOrder order, string? expectedVersion = null) => WriteAsync("Saving an order", (conn, tx) =>
    {
        var by = order.CreatedBy;
        var current = Head(conn, tx, "number = $k COLLATE NOCASE", order.Number.Trim());
        if (expectedVersion is not null)
        {
            if (current is null || Version(conn, tx, order.Number) != expectedVersion || !CanEditTicket(current))
                return Lang.T("Ticket {0} was changed on another screen. Open it again to see the latest.", order.Number);
        }
        if (current is not null)
        {
            // What only the other actions change stays as the database has it.
            order.Id = current.Id;
            order.Status = current.Status;
            order.CreatedAt = current.CreatedAt;
            order.CreatedBy = current.CreatedBy;
            order.ReadyAt = current.ReadyAt;
            order.CollectedAt = current.CollectedAt;
            order.CancelledAt = current.CancelledAt;
            order.CancelReason = current.CancelReason;
            order.StorageFee = current.StorageFee;
        }
        // Customers are added from orders with a full phone number; corporate orders bill the account.
        var key = PhoneKey(order.CustomerPhone);
        if (order.CustomerId is null && !order.IsCorporate && key.Length >= 9)
        {
            order.CustomerId = FindCustomerId(conn, tx, key);
            if (order.CustomerId is null)
            {
                var customer = new CustomerRecord { Name = TidyName(order.CustomerName), Phone = order.CustomerPhone.Trim() };
                Put(conn, tx, "customers", true, CustomerValues(customer, key));
                order.CustomerId = customer.Id;
            }
        }

        var id = order.Id.ToString();
        Put(conn, tx, "orders", true, OrderValues(order));
        var kept = order.Lines.Select(l => l.Id.ToString()).ToHashSet();
        foreach (var old in Ids(conn, tx, "SELECT id FROM order_lines WHERE order_id = $id AND deleted = 0", id).Where(l => !kept.Contains(l)))
            Database.Exec(conn, "UPDATE order_lines SET deleted = 1, updated_at = $now, synced_at = NULL WHERE id = $id", tx,
                ("$now", Database.Now), ("$id", old));
        for (var i = 0; i < order.Lines.Count; i++)
            Put(conn, tx, "order_lines", true, LineValues(order.Lines[i], id, i));
        Event(conn, tx, id, current is null ? "created" : "updated", "", by);
        foreach (var payment in order.Payments)
            if (Put(conn, tx, "payments", false, PaymentValues(payment, id)) == 1)
                Event(conn, tx, id, "payment", PaymentText(payment), payment.TakenBy);
        Settle(conn, tx, id);
        return null;
    });

    /// <summary>Ready, back to In Process, cancelled or written off, with the reason for the last two.</summary>
    public Task<string?> SetStatusAsync(SavedOrder order, OrderStatus status, string by, string reason = "") => WriteAsync("Changing an order's status", (conn, tx) =>
    {
        var current = Head(conn, tx, "id = $k", order.Id.ToString());
        if (current is null || current.Status is OrderStatus.Collected or OrderStatus.Cancelled or OrderStatus.WrittenOff)
            return Lang.T("Order {0} was changed on another screen. Open it again to see the latest.", order.Number);
        if (status == OrderStatus.Cancelled && current.PaidSaved > 0)
            return Lang.T("This order has payments ({0}). Void the payment(s) first (manager / admin), then cancel the order.", Money.Show(current.PaidSaved));

        var id = order.Id.ToString();
        // The storage grace period runs from Ready, so marking it Ready again does not restart it;
        // a cancel or write-off keeps its date and reason.
        var set = status switch
        {
            OrderStatus.Ready => "ready_at = COALESCE(ready_at, $now)",
            OrderStatus.InProcess => "ready_at = NULL",
            _ => "cancelled_at = $now, cancel_reason = $reason",
        };
        Database.Exec(conn, $"UPDATE orders SET status = $status, {set} WHERE id = $id", tx,
            ("$status", (int)status), ("$now", Database.Text(DateTime.Now)), ("$reason", reason ?? ""), ("$id", id));
        Event(conn, tx, id, "status", string.IsNullOrWhiteSpace(reason) ? status.ToString() : status + " — " + reason.Trim(), by);
        Settle(conn, tx, id);
        return null;
    });

    /// <summary>A new ready date, while the order is still in process.</summary>
    public Task<string?> SetDueAsync(SavedOrder order, DateTime due, string by) => WriteAsync("Changing a ready date", (conn, tx) =>
    {
        var id = order.Id.ToString();
        if (Head(conn, tx, "id = $k", id)?.Status != OrderStatus.InProcess)
            return Lang.T("Order {0} was changed on another screen. Open it again to see the latest.", order.Number);
        Database.Exec(conn, "UPDATE orders SET due_at = $due WHERE id = $id", tx, ("$due", Database.Text(due)), ("$id", id));
        Event(conn, tx, id, "due", due.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), by);
        Settle(conn, tx, id);
        return null;
    });

    /// <summary>Only a line in the order's audit trail (a reprint, a WhatsApp message).</summary>
    public Task NoteAsync(SavedOrder order, string kind, string detail, string by) => WriteAsync("Noting an order event", (conn, tx) =>
    {
        Event(conn, tx, order.Id.ToString(), kind, detail, by);
        return null;
    });

    public Task<string?> AddPaymentAsync(SavedOrder order, OrderPayment payment) => WriteAsync("Adding a payment", (conn, tx) =>
    {
        var id = order.Id.ToString();
        if (Head(conn, tx, "id = $k", id) is not { Status: not OrderStatus.Cancelled })
            return Lang.T("Order {0} was changed on another screen. Open it again to see the latest.", order.Number);
        Put(conn, tx, "payments", false, PaymentValues(payment, id));
        Event(conn, tx, id, "payment", PaymentText(payment), payment.TakenBy);
        Settle(conn, tx, id);
        return null;
    });

    /// <summary>
    /// Takes a payment back out of every total. The row stays, marked voided with who and why, for
    /// the voided-payments report.
    /// </summary>
    public Task<string?> VoidPaymentAsync(SavedOrder order, OrderPayment payment, string reason, string by) => WriteAsync("Voiding a payment", (conn, tx) =>
    {
        if (string.IsNullOrWhiteSpace(reason)) return Lang.T("Type the reason.");
        var id = order.Id.ToString();
        if (Head(conn, tx, "id = $k", id)?.Status != OrderStatus.InProcess)
            return Lang.T("Ready and collected orders are locked — payments can't be voided.");
        if (Database.Exec(conn, @"UPDATE payments SET deleted = 1, voided_at = $at, voided_by = $by, void_reason = $reason, updated_at = $now, synced_at = NULL
WHERE id = $id AND order_id = $order AND deleted = 0", tx,
                ("$at", Database.Text(DateTime.Now)), ("$by", by ?? ""), ("$reason", reason.Trim()), ("$now", Database.Now),
                ("$id", payment.Id.ToString()), ("$order", id)) == 0)
            return Lang.T("Order {0} was changed on another screen. Open it again to see the latest.", order.Number);
        Event(conn, tx, id, "void", PaymentText(payment) + " — " + reason.Trim(), by);
        Settle(conn, tx, id);
        return null;
    });

    /// <summary>
    /// Hands the order over: the storage fee (0 when waived), Collected, and the payment that
    /// settles it; no payment is Pay Later, with the balance left owing.
    /// </summary>
    public Task<string?> CollectAsync(SavedOrder order, decimal storageFee, string feeRemark, OrderPayment? payment, string by) => WriteAsync("Collecting an order", (conn, tx) =>
    {
        var id = order.Id.ToString();
        var current = Head(conn, tx, "id = $k", id);
        if (current is null || current.Status is not (OrderStatus.InProcess or OrderStatus.Ready))
            return Lang.T("Order {0} was changed on another screen. Open it again to see the latest.", order.Number);
        Database.Exec(conn, "UPDATE orders SET status = $status, collected_at = $now, storage_fee = $fee WHERE id = $id", tx,
            ("$status", Collected), ("$now", Database.Text(DateTime.Now)), ("$fee", Database.Text(storageFee)), ("$id", id));
        Event(conn, tx, id, "status", string.IsNullOrWhiteSpace(feeRemark) ? "Collected" : "Collected — " + feeRemark.Trim(), by);
        if (payment is not null)
        {
            Put(conn, tx, "payments", false, PaymentValues(payment, id));
            Event(conn, tx, id, "payment", PaymentText(payment), payment.TakenBy);
        }
        Settle(conn, tx, id);
        return null;
    });

    // ------------------------------------------------ customers

    public Task<List<CustomerRecord>> SearchCustomersAsync(string text, int limit)
    {
        text = (text ?? "").Trim();
        var key = PhoneKey(text);
        // A blank search lists everyone; the phone also matches on its key, however it was typed.
        var where = text.Length == 0 ? "1 = 1"
            : "(c.name LIKE $text OR c.phone LIKE $text" + (key.Length > 0 ? " OR c.phone_key LIKE $key)" : ")");
        return ReadAsync("Searching customers", new List<CustomerRecord>(), conn =>
            Customers(conn, where, limit, ("$text", "%" + text + "%"), ("$key", "%" + key + "%")));
    }

    public async Task<CustomerRecord?> GetCustomerAsync(Guid id) =>
        (await ReadAsync("Reading a customer", new List<CustomerRecord>(), conn => Customers(conn, "c.id = $id", 1, ("$id", id.ToString())))).FirstOrDefault();

    public async Task<CustomerRecord?> FindCustomerByPhoneAsync(string phone)
    {
        var key = PhoneKey(phone);
        if (key.Length == 0) return null;
        return (await ReadAsync("Finding a customer", new List<CustomerRecord>(), conn => Customers(conn, "c.phone_key = $key", 1, ("$key", key)))).FirstOrDefault();
    }

    public async Task<CustomerRecord?> FindCustomerByNameAsync(string name)
    {
        var key = NameKey(name);
        if (key.Length == 0) return null;
        return (await ReadAsync("Finding a customer", new List<CustomerRecord>(), conn => Customers(conn, "c.name_key = $key", 1, ("$key", key)))).FirstOrDefault();
    }

    /// <summary>Adds or updates a customer; a phone or a name another customer holds is refused.</summary>
    public Task<string?> SaveCustomerAsync(CustomerRecord customer)
    {
        customer.Name = TidyName(customer.Name);
        if (customer.Name.Length == 0) return Task.FromResult<string?>(Lang.T("Type the customer's name."));
        var key = PhoneKey(customer.Phone);
        return WriteAsync("Saving a customer", (conn, tx) =>
        {
            var clash = Clash(conn, tx, customer.Name, key, customer.Id.ToString());
            if (clash is not null) return clash;
            Put(conn, tx, "customers", true, CustomerValues(customer, key));
            return null;
        });
    }

    /// <summary>Only a customer who never ordered; one with orders is kept for the history and reports.</summary>
    public Task<string?> DeleteCustomerAsync(Guid id) => WriteAsync("Deleting a customer", (conn, tx) =>
    {
        var orders = Convert.ToInt32(Database.Scalar(conn, "SELECT COUNT(*) FROM orders WHERE customer_id = $id AND deleted = 0", tx,
            ("$id", id.ToString())) ?? 0L, CultureInfo.InvariantCulture);
        if (orders > 0) return Lang.T("This customer has {0} order(s), so they are kept for the history and reports.", orders);
        Database.Exec(conn, "UPDATE customers SET deleted = 1, updated_at = $now, synced_at = NULL WHERE id = $id", tx,
            ("$now", Database.Now), ("$id", id.ToString()));
        return null;
    });

    /// <summary>Every live customer's phone key and name, for the import preview.</summary>
    public Task<Dictionary<string, string>> CustomerPhoneKeysAsync() => ReadAsync("Reading customer phones", new Dictionary<string, string>(), conn =>
    {
        var keys = new Dictionary<string, string>();
        using var cmd = Database.Command(conn, "SELECT phone_key, name FROM customers WHERE deleted = 0 AND phone_key <> ''");
        using var r = cmd.ExecuteReader();
        while (r.Read()) keys.TryAdd(Database.Str(r, "phone_key"), Database.Str(r, "name"));
        return keys;
    });

    /// <summary>
    /// The import preview's rows in one step: new ones are added, ones DorviNor knows get their
    /// blank fields filled, merged and skipped ones are left out.
    /// </summary>
    public async Task<(CustomerImportResult? Result, string? Error)> ImportCustomersAsync(List<ImportRow> rows)
    {
        int added = 0, updated = 0, skipped = 0;
        var error = await WriteAsync("Importing customers", (conn, tx) =>
        {
            foreach (var row in rows)
            {
                if (row.State == ImportRowState.New)
                {
                    Put(conn, tx, "customers", true, CustomerValues(new CustomerRecord
                    { Name = row.Name, Phone = row.Phone, Email = row.Email, Address = row.Address, Notes = row.Notes }, row.PhoneKey));
                    added++;
                }
                else if (row.State == ImportRowState.AlreadyInDorviNor)
                {
                    Database.Exec(conn, @"UPDATE customers SET email = CASE WHEN email = '' THEN $email ELSE email END,
    address = CASE WHEN address = '' THEN $address ELSE address END, notes = CASE WHEN notes = '' THEN $notes ELSE notes END,
    updated_at = $now, synced_at = NULL
WHERE phone_key = $key AND deleted = 0", tx,
                        ("$email", row.Email), ("$address", row.Address), ("$notes", row.Notes), ("$now", Database.Now), ("$key", row.PhoneKey));
                    updated++;
                }
                else skipped++;
            }
            return null;
        });
        return error is null ? (new CustomerImportResult(added, updated, skipped), null) : (null, error);
    }

    /// <summary>
    /// Refuses a customer already in the list: the phone first, then the same name, saying who
    /// holds it. Called on the counter before registering, so it reads the database directly.
    /// </summary>
    public static string? CheckNewCustomer(string name, string phone, string phoneKey)
    {
        if (TidyName(name).Length == 0) return Lang.T("Type the customer's name.");
        try
        {
            using var conn = Database.Open();
            return Clash(conn, null, name, phoneKey, null);
        }
        catch (Exception ex)
        {
            // The save that follows checks again, and says what went wrong.
            ErrorLog.Write("Checking a new customer", ex);
            return null;
        }
    }

    /// <summary>
    /// Digits only, with the store's country code turned back into the local leading 0, so every
    /// way of typing one number gives the same key: +60 12-345 6789 and 0123456789 both 0123456789.
    /// </summary>
    public string PhoneKey(string? phone)
    {
        var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        if (digits.StartsWith("00")) digits = digits[2..];
        var country = _store.Current.PhoneCountryCode ?? "";
        return country.Length > 0 && digits.StartsWith(country) && !digits.StartsWith('0')
            ? "0" + digits[country.Length..] : digits;
    }

    /// <summary>Trimmed, with runs of spaces and control characters made one space.</summary>
    public static string TidyName(string? name) =>
        string.Join(' ', (name ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => new string(w.Where(c => !char.IsControl(c)).ToArray())).Where(w => w.Length > 0));

    /// <summary>The name as compared for duplicates: "Ali" and " ali " are the same customer name.</summary>
    public static string NameKey(string name) => TidyName(name).ToLowerInvariant();

    // ------------------------------------------------ history import

    /// <summary>Live orders that came in from this old system's history.</summary>
    public Task<int> HistoryOrderCountAsync(string source) => ReadAsync("Counting history orders", 0, conn =>
        Convert.ToInt32(Database.Scalar(conn, "SELECT COUNT(*) FROM orders WHERE deleted = 0 AND history_source = $s", null,
            ("$s", source ?? "")) ?? 0L, CultureInfo.InvariantCulture));

    /// <summary>
    /// Brings the old system's customers, tickets, payments and petty cash in on their own dates,
    /// in one transaction. A ticket imported before and not changed since is replaced; one changed
    /// in DorviNor (or entered here by hand) is kept. The per-year totals are read back and
    /// compared with the file; if they differ with no kept ticket to explain it, nothing is saved.
    /// </summary>
    public async Task<(HistoryResult? Done, string? Failed)> ImportHistoryAsync(HistoryPack pack, IProgress<int> progress)
    {
        HistoryResult? done = null;
        var source = pack.Manifest.Source ?? "";
        var error = await WriteAsync("Importing history", (conn, tx) =>
        {
            int customersAdded = 0, customersMatched = 0, added = 0, replaced = 0, kept = 0, open = 0, expenses = 0;
            var customers = new Dictionary<string, Guid>();
            using (var cmd = Database.Command(conn, "SELECT phone_key, id FROM customers WHERE deleted = 0 AND phone_key <> ''", tx))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) customers.TryAdd(Database.Str(r, "phone_key"), Guid.Parse(Database.Str(r, "id")));
            foreach (var c in pack.Read<HistoryCustomer>("customers.jsonl"))
            {
                var key = PhoneKey(c.Phone);
                if (key.Length > 0 && customers.ContainsKey(key)) { customersMatched++; continue; }
                var customer = new CustomerRecord
                {
                    Name = TidyName(c.Name), Phone = c.Phone.Trim(), Email = c.Email, Address = c.Address, Notes = c.Notes,
                    CreatedAt = When(c.CreatedAt) ?? DateTime.Now,
                };
                Put(conn, tx, "customers", true, CustomerValues(customer, key));
                if (key.Length > 0) customers[key] = customer.Id;
                customersAdded++;
            }

            // Ticket number to the id it was written under; kept tickets get no lines or payments from the file.
            var imported = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in pack.Read<HistoryOrder>("orders.jsonl"))
            {
                var number = h.Number.Trim();
                using (var cmd = Database.Command(conn, "SELECT id, history_source, imported_at, updated_at FROM orders WHERE number = $n COLLATE NOCASE AND deleted = 0", tx, ("$n", number)))
                using (var r = cmd.ExecuteReader())
                    if (r.Read())
                    {
                        if (Database.Str(r, "history_source") != source || Database.Str(r, "imported_at") != Database.Str(r, "updated_at"))
                        { kept++; continue; }
                        var old = Database.Str(r, "id");
                        foreach (var (table, column) in new[] { ("orders", "id"), ("order_lines", "order_id"), ("payments", "order_id") })
                            Database.Exec(conn, $"UPDATE {table} SET deleted = 1, updated_at = $now, synced_at = NULL WHERE {column} = $id", tx,
                                ("$now", Database.Now), ("$id", old));
                        replaced++;
                    }
                    else added++;
                var order = new SavedOrder
                {
                    Number = number, BranchCode = _store.Current.BranchCode,
                    CustomerName = TidyName(h.CustomerName), CustomerPhone = h.CustomerPhone.Trim(),
                    Status = Enum.TryParse<OrderStatus>(h.Status, true, out var s) ? s : OrderStatus.Collected,
                    CreatedAt = When(h.CreatedAt) ?? DateTime.MinValue, DueAt = When(h.DueAt) ?? When(h.CreatedAt) ?? DateTime.MinValue,
                    ReadyAt = When(h.ReadyAt), CollectedAt = When(h.CollectedAt), CancelledAt = When(h.CancelledAt),
                    CancelReason = h.CancelReason, Subtotal = HistoryPack.Dec(h.Subtotal), Discount = HistoryPack.Dec(h.Discount),
                    Total = HistoryPack.Dec(h.Total), StorageFee = HistoryPack.Dec(h.StorageFee), Notes = h.Notes, CreatedBy = h.CreatedBy,
                };
                order.CustomerId = customers.TryGetValue(PhoneKey(order.CustomerPhone), out var cid) ? cid : null;
                if (order.Status is OrderStatus.InProcess or OrderStatus.Ready) open++;
                Put(conn, tx, "orders", true, [.. OrderValues(order), ("history_source", source)]);
                Event(conn, tx, order.Id.ToString(), "created", "Imported from old system", order.CreatedBy);
                imported[number] = order.Id.ToString();
                if ((added + replaced + kept) % 200 == 0) progress?.Report(added + replaced + kept);
            }

            var lineNo = 0;
            foreach (var l in pack.Read<HistoryLine>("lines.jsonl"))
                if (imported.TryGetValue(l.Order.Trim(), out var id))
                    Put(conn, tx, "order_lines", true, LineValues(new OrderLine
                    {
                        Id = Guid.NewGuid(), ItemName = l.ItemName, ServiceName = l.ServiceName, Category = l.Category, Unit = l.Unit,
                        Measure = HistoryPack.Dec(l.Measure), UnitPrice = HistoryPack.Dec(l.UnitPrice), IsExpress = l.IsExpress,
                    }, id, lineNo++));
            foreach (var p in pack.Read<HistoryPayment>("payments.jsonl"))
                if (imported.TryGetValue(p.Order.Trim(), out var id))
                    Put(conn, tx, "payments", false, PaymentValues(new OrderPayment
                    {
                        Method = (PaymentMethod)(Enum.TryParse<PaymentMethodKind>(p.Kind, true, out var k) ? k : PaymentMethodKind.Other),
                        MethodName = p.MethodName, Amount = HistoryPack.Dec(p.Amount), PaidAt = When(p.PaidAt) ?? DateTime.MinValue,
                        TakenBy = p.TakenBy, Reference = p.Reference,
                    }, id));

            // Petty cash from an earlier import of this file is replaced, never doubled.
            Database.Exec(conn, "UPDATE expenses SET deleted = 1, updated_at = $now, synced_at = NULL WHERE history_source = $s AND deleted = 0", tx,
                ("$now", Database.Now), ("$s", source));
            foreach (var e in pack.Read<HistoryExpense>("expenses.jsonl"))
            {
                Put(conn, tx, "expenses", true, ("id", Guid.NewGuid().ToString()), ("branch_code", _store.Current.BranchCode),
                    ("spent_at", HistoryPack.Date(e.SpentAt) ?? ""), ("category", e.Category), ("description", e.Description),
                    ("amount", Database.Text(HistoryPack.Dec(e.Amount))), ("from_drawer", e.FromDrawer ? 1 : 0),
                    ("recorded_by", e.RecordedBy), ("history_source", source));
                expenses++;
            }

            foreach (var id in imported.Values) Settle(conn, tx, id);
            // The version the ticket had when it came in: while it is unchanged, a later import may replace it.
            Database.Exec(conn, "UPDATE orders SET imported_at = updated_at WHERE history_source = $s AND deleted = 0 AND imported_at = ''", tx, ("$s", source));
            progress?.Report(added + replaced + kept);

            var check = YearCheck(conn, tx, source, pack.Manifest.Years);
            if (kept == 0 && !check.All(c => c.Matches))
                return Lang.T("The totals read back do not match the file, so nothing was imported.");
            done = new HistoryResult
            {
                OrdersAdded = added, OrdersReplaced = replaced, OrdersKept = kept, CustomersAdded = customersAdded,
                CustomersMatched = customersMatched, Expenses = expenses, OpenOrders = open, Check = check,
            };
            return null;
        });
        return error is null ? (done, null) : (null, error);
    }

    /// <summary>Per year, this source's tickets and sales by drop-off, money by payment date and petty cash, beside the file's.</summary>
    private static List<HistoryYearCheck> YearCheck(SqliteConnection conn, SqliteTransaction tx, string source, List<HistoryYear> file)
    {
        Dictionary<int, (int Count, decimal Sum)> Sums(string sql)
        {
            var sums = new Dictionary<int, (int, decimal)>();
            using var cmd = Database.Command(conn, sql, tx, ("$s", source));
            using var r = cmd.ExecuteReader();
            while (r.Read()) sums[Database.Int(r, "y")] = (Database.Int(r, "n"), Math.Round(Database.Dec(r, "v"), 2));
            return sums;
        }
        var sales = Sums($"SELECT substr(created_at, 1, 4) AS y, COUNT(*) AS n, SUM(CASE WHEN status <> {Cancelled} THEN CAST(total AS REAL) + CAST(storage_fee AS REAL) ELSE 0 END) AS v FROM orders WHERE deleted = 0 AND history_source = $s GROUP BY y");
        var received = Sums("SELECT substr(p.paid_at, 1, 4) AS y, COUNT(*) AS n, SUM(CAST(p.amount AS REAL)) AS v FROM payments p JOIN orders o ON o.id = p.order_id WHERE p.deleted = 0 AND o.deleted = 0 AND o.history_source = $s GROUP BY y");
        var spent = Sums("SELECT substr(spent_at, 1, 4) AS y, COUNT(*) AS n, SUM(CAST(amount AS REAL)) AS v FROM expenses WHERE deleted = 0 AND history_source = $s GROUP BY y");
        return file.Select(y => y.Year).Concat(sales.Keys).Concat(received.Keys).Concat(spent.Keys).Distinct().Order()
            .Select(year =>
            {
                var f = file.FirstOrDefault(y => y.Year == year) ?? new HistoryYear { Year = year };
                return new HistoryYearCheck(year, sales.GetValueOrDefault(year).Count, sales.GetValueOrDefault(year).Sum,
                    received.GetValueOrDefault(year).Sum, spent.GetValueOrDefault(year).Sum,
                    f.Orders, HistoryPack.Dec(f.Sales), HistoryPack.Dec(f.Received), HistoryPack.Dec(f.Expenses));
            }).ToList();
    }

    private static DateTime? When(string? text) =>
        DateTime.TryParseExact(text, HistoryPack.DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    // ------------------------------------------------ helpers

    /// <summary>
    /// One write in one transaction, one at a time from this service. The work returns null to
    /// commit, or the message that refuses it (nothing is saved); Changed fires after a commit.
    /// </summary>
    private async Task<string?> WriteAsync(string what, Func<SqliteConnection, SqliteTransaction, string?> work)
    {
        string? refused;
        await _write.WaitAsync();
        try
        {
            refused = await Task.Run(() =>
            {
                using var conn = Database.Open();
                using var tx = conn.BeginTransaction();
                var result = work(conn, tx);
                if (result is null) tx.Commit();
                return result;
            });
        }
        catch (Exception ex)
        {
            ErrorLog.Write(what, ex);
            return Lang.T("Not saved: {0}", ex.Message);
        }
        finally { _write.Release(); }

        if (refused is null) Changed?.Invoke();
        return refused;
    }

    /// <summary>A read off the UI thread; a failure is logged, kept in LastError, and gives the fallback.</summary>
    private async Task<T> ReadAsync<T>(string what, T fallback, Func<SqliteConnection, T> read)
    {
        try
        {
            var result = await Task.Run(() =>
            {
                using var conn = Database.Open();
                return read(conn);
            });
            LastError = null;
            return result;
        }
        catch (Exception ex)
        {
            ErrorLog.Write(what, ex);
            LastError = ex.Message;
            return fallback;
        }
    }

    /// <summary>
    /// Inserts a row with fresh sync stamps. On an id already there, replace updates the columns
    /// given (the others stay); otherwise the row is left alone and 0 comes back.
    /// </summary>
    private static int Put(SqliteConnection conn, SqliteTransaction tx, string table, bool replace, params (string Name, object? Value)[] values)
    {
        (string Name, object? Value)[] row = [.. values, ("deleted", 0), ("updated_at", Database.Now), ("synced_at", null), ("device_id", Database.DeviceId)];
        var names = row.Select(c => c.Name).ToList();
        var sql = $"INSERT INTO {table} ({string.Join(", ", names)}) VALUES ({string.Join(", ", names.Select(n => "$" + n))}) ON CONFLICT(id) DO "
            + (replace ? "UPDATE SET " + string.Join(", ", names.Where(n => n != "id").Select(n => $"{n} = excluded.{n}")) : "NOTHING");
        return Database.Exec(conn, sql, tx, row.Select(c => ("$" + c.Name, c.Value)).ToArray());
    }

    /// <summary>
    /// Works out paid, balance and pieces again from the live payments and lines, and moves the
    /// order's version on.
    /// </summary>
    private static void Settle(SqliteConnection conn, SqliteTransaction tx, string id)
    {
        decimal paid = 0, due = 0;
        using (var cmd = Database.Command(conn, "SELECT amount FROM payments WHERE order_id = $id AND deleted = 0", tx, ("$id", id)))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) paid += Database.Dec(r, "amount");
        using (var cmd = Database.Command(conn, "SELECT total, storage_fee FROM orders WHERE id = $id", tx, ("$id", id)))
        using (var r = cmd.ExecuteReader())
            if (r.Read()) due = Database.Dec(r, "total") + Database.Dec(r, "storage_fee");
        Database.Exec(conn, $@"UPDATE orders SET paid = $paid, balance = $balance,
    piece_count = (SELECT CAST(IFNULL(SUM(CAST(l.measure AS REAL)), 0) AS INTEGER) FROM order_lines l
        WHERE l.order_id = orders.id AND l.deleted = 0 AND l.is_express = 0 AND l.unit IN ({Units.CountSql})),
    updated_at = $now, synced_at = NULL
WHERE id = $id", tx,
            ("$paid", Database.Text(paid)), ("$balance", Database.Text(Math.Max(0, due - paid))), ("$now", Database.Now), ("$id", id));
    }

    private static void Event(SqliteConnection conn, SqliteTransaction tx, string orderId, string kind, string detail, string? by) =>
        Database.Exec(conn, "INSERT INTO order_events (order_id, at, kind, detail, by_user) VALUES ($order, $at, $kind, $detail, $by)", tx,
            ("$order", orderId), ("$at", Database.Text(DateTime.Now)), ("$kind", kind), ("$detail", detail ?? ""), ("$by", by ?? ""));

    private static string PaymentText(OrderPayment p) => p.MethodName + " " + p.Amount.ToString("0.00", CultureInfo.InvariantCulture);

    private static SavedOrder? Head(SqliteConnection conn, SqliteTransaction? tx, string where, string key)
    {
        using var cmd = Database.Command(conn, $"SELECT * FROM orders WHERE deleted = 0 AND {where} LIMIT 1", tx, ("$k", key));
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadOrder(r) : null;
    }

    private static List<string> Ids(SqliteConnection conn, SqliteTransaction tx, string sql, string id)
    {
        var ids = new List<string>();
        using var cmd = Database.Command(conn, sql, tx, ("$id", id));
        using var r = cmd.ExecuteReader();
        while (r.Read()) ids.Add(Database.Str(r, "id"));
        return ids;
    }

    private static SavedOrder ReadOrder(SqliteDataReader r) => new()
    {
        Id = Guid.Parse(Database.Str(r, "id")),
        Number = Database.Str(r, "number"),
        BranchCode = Database.Str(r, "branch_code"),
        CustomerId = Guid.TryParse(Database.Str(r, "customer_id"), out var customer) ? customer : null,
        CorporateAccountId = Database.Str(r, "corporate_account_id"),
        CorporateDocNumber = Database.Str(r, "corporate_doc_number"),
        CustomerName = Database.Str(r, "customer_name"),
        CustomerPhone = Database.Str(r, "customer_phone"),
        Status = (OrderStatus)Database.Int(r, "status"),
        CreatedAt = Database.Date(r, "created_at"),
        DueAt = Database.Date(r, "due_at"),
        ReadyAt = Database.DateOrNull(r, "ready_at"),
        CollectedAt = Database.DateOrNull(r, "collected_at"),
        CancelledAt = Database.DateOrNull(r, "cancelled_at"),
        CancelReason = Database.Str(r, "cancel_reason"),
        DiscountType = Database.Str(r, "discount_type"),
        DiscountPercent = Database.Dec(r, "discount_percent"),
        ExpressPercent = Database.Dec(r, "express_percent"),
        StorageFee = Database.Dec(r, "storage_fee"),
        Total = Database.Dec(r, "total"),
        PaidSaved = Database.Dec(r, "paid"),
        Discount = Database.Dec(r, "discount"),
        Subtotal = Database.Dec(r, "subtotal"),
        PieceCount = Database.Int(r, "piece_count"),
        Notes = Database.Str(r, "notes"),
        CreatedBy = Database.Str(r, "created_by"),
    };

    private static (string, object?)[] OrderValues(SavedOrder o) =>
    [
        ("id", o.Id.ToString()), ("number", o.Number.Trim()), ("branch_code", o.BranchCode), ("customer_id", o.CustomerId?.ToString()),
        ("corporate_account_id", o.CorporateAccountId ?? ""), ("corporate_doc_number", o.CorporateDocNumber ?? ""),
        ("customer_name", o.CustomerName ?? ""), ("customer_phone", o.CustomerPhone ?? ""), ("status", (int)o.Status),
        ("created_at", Database.Text(o.CreatedAt)), ("due_at", Database.Text(o.DueAt)), ("ready_at", TextOrNull(o.ReadyAt)),
        ("collected_at", TextOrNull(o.CollectedAt)), ("cancelled_at", TextOrNull(o.CancelledAt)), ("cancel_reason", o.CancelReason ?? ""),
        ("discount_type", o.DiscountType ?? ""), ("discount_percent", Database.Text(o.DiscountPercent)),
        ("express_percent", Database.Text(o.ExpressPercent)), ("storage_fee", Database.Text(o.StorageFee)),
        ("subtotal", Database.Text(o.Subtotal)), ("discount", Database.Text(o.Discount)), ("total", Database.Text(o.Total)),
        ("notes", o.Notes ?? ""), ("created_by", o.CreatedBy ?? ""),
    ];

    private static string? TextOrNull(DateTime? value) => value is { } d ? Database.Text(d) : null;

    private static (string, object?)[] LineValues(OrderLine l, string orderId, int lineNo) =>
    [
        ("id", l.Id.ToString()), ("order_id", orderId), ("line_no", lineNo), ("item_name", l.ItemName ?? ""),
        ("service_name", l.ServiceName ?? ""), ("category", l.Category ?? ""), ("unit", l.Unit ?? ""),
        ("measure", Database.Text(l.Measure)), ("unit_price", Database.Text(l.UnitPrice)), ("total", Database.Text(l.Total)),
        ("is_express", l.IsExpress ? 1 : 0), ("colour", l.Colour ?? ""), ("brand", l.Brand ?? ""),
        ("notes", JsonSerializer.Serialize(l.Notes ?? new())),
    ];

    private static (string, object?)[] PaymentValues(OrderPayment p, string orderId) =>
    [
        ("id", p.Id.ToString()), ("order_id", orderId), ("method_id", p.MethodId ?? ""), ("method_name", p.MethodName ?? ""),
        ("method_kind", (int)p.Method), ("amount", Database.Text(p.Amount)), ("tendered", Database.Text(p.Tendered)),
        ("change_given", Database.Text(p.Change)), ("rounding", Database.Text(p.RoundingAdjustment)),
        ("surcharge", Database.Text(p.Surcharge)), ("reference", p.Reference ?? ""), ("taken_by", p.TakenBy ?? ""),
        ("paid_at", Database.Text(p.PaidAt)),
    ];

    private static (string, object?)[] CustomerValues(CustomerRecord c, string phoneKey) =>
    [
        ("id", c.Id.ToString()), ("name", c.Name ?? ""), ("phone", c.Phone ?? ""), ("phone_key", phoneKey),
        ("name_key", NameKey(c.Name ?? "")), ("email", c.Email ?? ""), ("address", c.Address ?? ""), ("notes", c.Notes ?? ""),
        ("created_at", Database.Text(c.CreatedAt)),
    ];

    /// <summary>Customers with their figures off the orders that stand (not cancelled).</summary>
    private static List<CustomerRecord> Customers(SqliteConnection conn, string where, int limit, params (string Name, object? Value)[] args)
    {
        using var cmd = Database.Command(conn,
            "SELECT c.*, COUNT(o.id) AS order_count,"
            + "\n       IFNULL(SUM(CAST(o.total AS REAL) + CAST(o.storage_fee AS REAL)), 0) AS spent,"
            + $"\n       IFNULL(SUM(CASE WHEN o.corporate_account_id = '' AND o.status <> {WrittenOff} THEN CAST(o.balance AS REAL) ELSE 0 END), 0) AS owed,"
            + "\n       MAX(o.created_at) AS last_order"
            + $"\nFROM customers c LEFT JOIN orders o ON o.customer_id = c.id AND o.deleted = 0 AND o.status <> {Cancelled}"
            + $"\nWHERE c.deleted = 0 AND {where} GROUP BY c.id ORDER BY c.name COLLATE NOCASE LIMIT $limit",
            null, [.. args, ("$limit", Math.Max(0, limit))]);
        using var r = cmd.ExecuteReader();
        var list = new List<CustomerRecord>();
        while (r.Read())
            list.Add(new CustomerRecord
            {
                Id = Guid.Parse(Database.Str(r, "id")),
                Name = Database.Str(r, "name"),
                Phone = Database.Str(r, "phone"),
                Email = Database.Str(r, "email"),
                Address = Database.Str(r, "address"),
                Notes = Database.Str(r, "notes"),
                CreatedAt = Database.Date(r, "created_at"),
                OrderCount = Database.Int(r, "order_count"),
                TotalSpent = Math.Round(Database.Dec(r, "spent"), 2),
                Balance = Math.Round(Database.Dec(r, "owed"), 2),
                LastOrderAt = Database.DateOrNull(r, "last_order"),
            });
        return list;
    }

    private static Guid? FindCustomerId(SqliteConnection conn, SqliteTransaction tx, string phoneKey) =>
        Guid.TryParse(Database.Scalar(conn, "SELECT id FROM customers WHERE deleted = 0 AND phone_key = $k LIMIT 1", tx, ("$k", phoneKey)) as string,
            out var id) ? id : null;

    /// <summary>Who else already holds this phone (first) or this name, as a message; null when no one.</summary>
    private static string? Clash(SqliteConnection conn, SqliteTransaction? tx, string name, string phoneKey, string? exceptId)
    {
        if (phoneKey.Length > 0)
        {
            using var cmd = Database.Command(conn, "SELECT name FROM customers WHERE deleted = 0 AND phone_key = $k AND id <> $id LIMIT 1", tx,
                ("$k", phoneKey), ("$id", exceptId ?? ""));
            if (cmd.ExecuteScalar() is string holder) return Lang.T("This number is already registered to {0}.", holder);
        }
        using (var cmd = Database.Command(conn, "SELECT phone FROM customers WHERE deleted = 0 AND name_key = $k AND id <> $id LIMIT 1", tx,
            ("$k", NameKey(name)), ("$id", exceptId ?? "")))
            if (cmd.ExecuteScalar() is string phone)
                return Lang.T("A customer named {0} is already registered ({1}).", TidyName(name), phone);
        return null;
    }
}
