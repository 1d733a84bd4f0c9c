using System.Globalization;
using Microsoft.Data.Sqlite;

namespace DorviNor.Desktop.Services;

/// <summary>
/// The till's one SQLite file: orders, customers, payments, expenses and closings. Ids are text,
/// money is invariant decimal text, dates are local "yyyy-MM-ddTHH:mm:ss" text, so the SQL can
/// compare and cut them as strings. Rows are never removed, only marked deleted.
/// </summary>
public static class Database
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    private static readonly object Gate = new();
    private static bool _ready;
    private static string? _deviceId;

    public static string FilePath { get; } = JsonFileStore.PathFor("dorvinor.db");
    public static bool Exists => File.Exists(FilePath);

    /// <summary>
    /// The stamp for updated_at. It carries fractions of a second, because sync marks a row sent
    /// only while updated_at still equals what it read: two edits in one second must differ.
    /// </summary>
    public static string Now => DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", Invariant);

    /// <summary>Which PC wrote a row; the licence's machine id is already stable per PC.</summary>
    public static string DeviceId => _deviceId ??= LicenceService.MachineId();

    // Default Timeout is how long a command waits on another writer before it gives up, so a
    // checkout waits a moment instead of failing.
    private static string ConnectionString => new SqliteConnectionStringBuilder
    { DataSource = FilePath, Pooling = true, DefaultTimeout = 30 }.ToString();

    // Every table the program's SQL uses, with every column it reads or writes. Missing columns
    // are added to an older file (a restored DobiX-era backup), so this list is also the upgrade.
    private const string Money = "TEXT NOT NULL DEFAULT '0'", Txt = "TEXT NOT NULL DEFAULT ''",
        Flag = "INTEGER NOT NULL DEFAULT 0", When = "TEXT NULL";
    private static readonly string[] Synced = { "deleted", Flag, "updated_at", Txt, "synced_at", When, "device_id", Txt };
    private static readonly (string Table, string Key, string[] Columns)[] Schema =
    {
        ("customers", "id TEXT PRIMARY KEY", [
            "name", Txt, "phone", Txt, "phone_key", Txt, "name_key", Txt, "email", Txt, "address", Txt,
            "notes", Txt, "created_at", Txt, .. Synced]),
        ("orders", "id TEXT PRIMARY KEY", [
            "number", Txt, "branch_code", Txt, "customer_id", When, "corporate_account_id", Txt,
            "corporate_doc_number", Txt, "customer_name", Txt, "customer_phone", Txt, "status", Flag,
            "created_at", Txt, "due_at", Txt, "ready_at", When, "collected_at", When, "cancelled_at", When,
            "cancel_reason", Txt, "discount_type", Txt, "discount_percent", Money, "express_percent", Money,
            "storage_fee", Money, "subtotal", Money, "discount", Money, "total", Money, "paid", Money,
            "balance", Money, "piece_count", Flag, "notes", Txt, "created_by", Txt,
            "history_source", Txt, "imported_at", Txt, .. Synced]),
        ("order_lines", "id TEXT PRIMARY KEY", [
            "order_id", Txt, "line_no", Flag, "item_name", Txt, "service_name", Txt, "category", Txt,
            "unit", Txt, "measure", Money, "unit_price", Money, "total", Money, "is_express", Flag,
            "colour", Txt, "brand", Txt, "notes", Txt, .. Synced]),
        ("payments", "id TEXT PRIMARY KEY", [
            "order_id", Txt, "method_id", Txt, "method_name", Txt, "method_kind", Flag, "amount", Money,
            "tendered", Money, "change_given", Money, "rounding", Money, "surcharge", Money, "reference", Txt,
            "taken_by", Txt, "paid_at", Txt, "voided_at", When, "voided_by", Txt, "void_reason", Txt, .. Synced]),
        ("order_events", "id INTEGER PRIMARY KEY AUTOINCREMENT", [
            "order_id", Txt, "at", Txt, "kind", Txt, "detail", Txt, "by_user", Txt]),
        ("expenses", "id TEXT PRIMARY KEY", [
            "branch_code", Txt, "spent_at", Txt, "category", Txt, "description", Txt, "amount", Money,
            "from_drawer", Flag, "reference", Txt, "recorded_by", Txt, "voided_at", When, "voided_by", Txt,
            "void_reason", Txt, "history_source", Txt, .. Synced]),
        ("closings", "id TEXT PRIMARY KEY", [
            "branch_code", Txt, "business_date", Txt, "closed_at", Txt, "closed_by", Txt,
            "opening_float", Money, "cash_sales", Money, "cash_expenses", Money, "expected_cash", Money,
            "counted_cash", Money, "difference", Money, "float_kept", Money, "cash_to_bank", Money,
            "sales_total", Money, "received_total", Money, "orders_count", Flag, "notes", Txt,
            "details_json", Txt, .. Synced]),
    };

    private static readonly string[] Indexes =
    {
        "orders(number)", "orders(created_at)", "orders(customer_id)", "orders(history_source)",
        "order_lines(order_id)", "payments(order_id)", "payments(paid_at)", "order_events(order_id)",
        "customers(phone_key)", "customers(name_key)", "expenses(spent_at)", "closings(business_date)",
    };

    /// <summary>An open connection; the file and its tables are made, or brought up to date, on the first call.</summary>
    public static SqliteConnection Open()
    {
        lock (Gate)
        {
            if (!_ready) Prepare();
            _ready = true;
        }
        var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        return conn;
    }

    private static void Prepare()
    {
        Directory.CreateDirectory(JsonFileStore.DataFolder);
        // A DobiX folder moved across still holds its database under the old name.
        var legacy = JsonFileStore.PathFor("dobix.db");
        if (!File.Exists(FilePath) && File.Exists(legacy))
            foreach (var side in new[] { "", "-wal", "-shm" })
                if (File.Exists(legacy + side)) File.Move(legacy + side, FilePath + side);

        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        Exec(conn, "PRAGMA journal_mode = WAL");
        using var tx = conn.BeginTransaction();
        foreach (var (table, key, columns) in Schema)
        {
            Exec(conn, $"CREATE TABLE IF NOT EXISTS {table} ({key})", tx);
            var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = Command(conn, $"PRAGMA table_info({table})", tx))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) have.Add(Str(r, "name"));
            for (var i = 0; i < columns.Length; i += 2)
                if (!have.Contains(columns[i]))
                    Exec(conn, $"ALTER TABLE {table} ADD COLUMN {columns[i]} {columns[i + 1]}", tx);
        }
        foreach (var index in Indexes)
            Exec(conn, $"CREATE INDEX IF NOT EXISTS ix_{index.Replace('(', '_').TrimEnd(')')} ON {index}", tx);
        tx.Commit();
    }

    /// <summary>
    /// Lets go of every pooled handle on the file, before a restore or reset replaces it. The next
    /// Open checks the schema again, since the file it finds may be an older one.
    /// </summary>
    public static void CloseAll()
    {
        lock (Gate)
        {
            SqliteConnection.ClearAllPools();
            _ready = false;
        }
    }

    /// <summary>
    /// A whole, consistent copy of the database in one file, taken through SQLite's backup API,
    /// so it is safe while the till is writing (a bare copy of a WAL file is not).
    /// </summary>
    public static void SnapshotTo(string path)
    {
        using var source = Open();
        // Unpooled, so the copy's file is let go as soon as it is written.
        using var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        target.Open();
        source.BackupDatabase(target);
    }

    public static int Exec(SqliteConnection conn, string sql, SqliteTransaction? tx = null, params (string Name, object? Value)[] args)
    {
        using var cmd = Command(conn, sql, tx, args);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>The first column of the first row; null for no row or a NULL value.</summary>
    public static object? Scalar(SqliteConnection conn, string sql, SqliteTransaction? tx = null, params (string Name, object? Value)[] args)
    {
        using var cmd = Command(conn, sql, tx, args);
        var value = cmd.ExecuteScalar();
        return value is DBNull ? null : value;
    }

    public static SqliteCommand Command(SqliteConnection conn, string sql, SqliteTransaction? tx = null, params (string Name, object? Value)[] args)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tx;
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    public static string Text(DateTime value) => value.ToString("yyyy-MM-dd'T'HH:mm:ss", Invariant);
    public static string Text(decimal value) => value.ToString(Invariant);

    public static string Str(SqliteDataReader r, string column)
    {
        var value = r[column];
        return value is DBNull ? "" : Convert.ToString(value, Invariant) ?? "";
    }

    public static int Int(SqliteDataReader r, string column) => (int)Dec(r, column);

    /// <summary>Decimal text, or a REAL or INTEGER that an aggregate gives back; 0 for NULL.</summary>
    public static decimal Dec(SqliteDataReader r, string column) => r[column] switch
    {
        DBNull => 0m,
        string s => decimal.TryParse(s, NumberStyles.Float, Invariant, out var d) ? d : 0m,
        var v => Convert.ToDecimal(v, Invariant),
    };

    public static DateTime Date(SqliteDataReader r, string column) => DateOrNull(r, column) ?? DateTime.MinValue;

    public static DateTime? DateOrNull(SqliteDataReader r, string column) =>
        DateTime.TryParse(Str(r, column), Invariant, DateTimeStyles.None, out var d) ? d : null;
}
