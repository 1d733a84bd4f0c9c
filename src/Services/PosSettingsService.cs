using System.Text.Json;
using System.Windows;
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

/// <summary>
/// All tenant-wide POS settings in pos-settings.json: opening hours, receipts, payments, devices,
/// discounts and storage charges. Kept live in memory, written to disk only on SaveAsync.
///
/// On first start (no file yet) the two turnaround fields are seeded from the store settings
/// defaults, so a workshop that already tuned those keeps its own values.
/// </summary>
public sealed class PosSettingsService
{
    private const string FileName = "pos-settings.json";

    public PosSettings Current { get; private set; }
    /// <summary>Set when pos-settings.json could not be read at startup (the app kept defaults so it could start).</summary>
    public string? LoadError { get; private set; }
    /// <summary>True once pos-settings.json exists on disk (false = still on first-time defaults).</summary>
    public bool FileExists => JsonFileStore.Exists(FileName);
    public event Action? Changed;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public PosSettingsService(StoreSettingsService store)
    {
        try
        {
            // Read first, THEN repair: an older file can miss newer sections, which read as null
            // and are filled in by the repair.
            Current = Repair(JsonFileStore.Read<PosSettings>(FileName) ?? FirstTime(store));
        }
        catch (Exception ex)
        {
            // A corrupt POS settings file must not stop the app starting — keep a from-scratch repair
            // so the operator at least sees the software instead of a hard startup crash.
            Current = Repair(new PosSettings());
            LoadError = "Could not read pos-settings.json: " + ex.Message;
        }
    }

    /// <summary>Replace the whole settings object and persist. Returns null on success.</summary>
    public async Task<string?> SaveAsync(PosSettings updated)
    {
        // Repair works on a copy so the caller's object is never changed and Current never shares
        // references with an object the UI is still editing.
        var clean = Repair(Clone(updated));
        await _lock.WaitAsync();
        // Current and LoadError change only after the write succeeds, so a failed save leaves the
        // in-memory settings matching the file on disk.
        try { await JsonFileStore.WriteAsync(FileName, clean); Current = clean; LoadError = null; }
        catch (Exception ex) { return "Save failed: " + ex.Message; }
        finally { _lock.Release(); }
        // Raised outside the lock and only on success, so a handler that saves again cannot
        // deadlock on the non-reentrant semaphore.
        Changed?.Invoke();
        return null;
    }

    public PosSettings CloneCurrent() => Clone(Current);

    /// <summary>
    /// A JSON round trip gives a deep copy, so lists and nested sections are not shared between the
    /// copy and the original.
    /// </summary>
    private static PosSettings Clone(PosSettings s) => JsonSerializer.Deserialize<PosSettings>(JsonSerializer.Serialize(s, JsonFileStore.Options), JsonFileStore.Options) ?? new();

    /// <summary>
    /// First start only. The two turnaround values come from the store settings defaults so an
    /// existing setup is not silently overridden; everything else keeps its defaults.
    /// </summary>
    private static PosSettings FirstTime(StoreSettingsService store) => new()
    {
        Turnaround = { ReadyDays = store.Current.DefaultReadyDays,
                       ReadyMinutes = store.Current.DefaultReadyHour * 60 + store.Current.DefaultReadyMinute },
    };

    /// <summary>Clamp every field into a sane range so a hand-edited file can never crash or half-break the UI.</summary>
    private static PosSettings Repair(PosSettings s)
    {
        // Normalise collections first: a settings file saved before these sections existed still loads cleanly.
        s.Turnaround ??= new TurnaroundSettings();
        s.Express ??= new ExpressSettings();
        s.Discounts ??= new DiscountSettings();
        s.Storage ??= new StorageChargeSettings();
        s.Payments ??= new PaymentSettings();
        s.WhatsApp ??= new WhatsAppSettings();
        s.Receipts ??= new ReceiptSettings();
        s.Devices ??= new DeviceSettings();
        s.SystemSetup ??= new SystemSettings();
        s.SystemSetup.BackupFolder = (s.SystemSetup.BackupFolder ?? "").Trim();
        s.SystemSetup.KeepBackups = Math.Clamp(s.SystemSetup.KeepBackups, 3, 365);
        if (s.SystemSetup.DeviceMode is not (DeviceMode.Automatic or DeviceMode.Desktop or DeviceMode.Tablet))
            s.SystemSetup.DeviceMode = DeviceMode.Automatic;
        if (s.SystemSetup.ScreenTheme is not (ScreenTheme.Light or ScreenTheme.Dark))
            s.SystemSetup.ScreenTheme = ScreenTheme.Light;
        s.Devices.Scanner ??= new ScannerSettings();
        s.Devices.Scale ??= new ScaleSettings();
        s.Devices.Drawer ??= new DrawerSettings();

        var t = s.Turnaround;
        t.ReadyDays = Math.Clamp(t.ReadyDays, 0, 60);
        t.ReadyMinutes = Math.Clamp(t.ReadyMinutes, 0, 1439);
        t.CutOffMinutes = Math.Clamp(t.CutOffMinutes, 0, 1439);
        // An upgraded file can have these lists missing (deserialised as null) — treat that as empty, not a crash.
        t.ClosedWeekdays ??= [];
        t.Holidays ??= [];
        // Every weekday closed would leave no day an order can be ready on, so such a list is cleared.
        if (t.ClosedWeekdays.Count >= 7) t.ClosedWeekdays.Clear();

        var x = s.Express;
        x.UpchargePercent = Math.Clamp(x.UpchargePercent, 0, 500);
        x.ReadyDays = Math.Clamp(x.ReadyDays, 0, 30);
        x.ReadyMinutes = Math.Clamp(x.ReadyMinutes, 0, 1439);
        x.ExcludedCategories ??= [];

        s.Discounts.PresetPercents ??= [];
        // Zero, negative and over-100 presets are dropped rather than clamped, so 0 or 150 never
        // appear as buttons.
        s.Discounts.PresetPercents = s.Discounts.PresetPercents.FindAll(p => p is > 0 and <= 100);
        s.Discounts.PresetPercents.Sort();
        s.Discounts.MaxPercent = Math.Clamp(s.Discounts.MaxPercent, 0, 100);

        var g = s.Storage;
        g.ChargeAfterDays = Math.Clamp(g.ChargeAfterDays, 1, 3650);
        g.RepeatEveryDays = Math.Clamp(g.RepeatEveryDays, 1, 3650);
        g.Amount = Math.Max(0, g.Amount);
        g.RepeatAmount = Math.Max(0, g.RepeatAmount);
        g.MinimumCharge = Math.Max(0, g.MinimumCharge);
        g.NoticeText ??= "";

        var p = s.Payments;
        // A settings file without methods gets the standard list instead of a blank counter.
        if (p.Methods == null || p.Methods.Count == 0) p.Methods = PaymentMethodSetting.Defaults();
        // Drop blank entries left over from a hand-edited file or a half-finished edit.
        p.Methods = p.Methods.Where(m => m != null).ToList();
        var seen = new HashSet<string>();
        foreach (var m in p.Methods)
        {
            // Blank or duplicate ids get a fresh GUID, so two methods never share an id; the first
            // of a duplicate pair keeps its original id.
            if (string.IsNullOrWhiteSpace(m.Id) || !seen.Add(m.Id))
            {
                m.Id = Guid.NewGuid().ToString("N");
                seen.Add(m.Id);
            }
            m.Name = string.IsNullOrWhiteSpace(m.Name) ? PaymentMethodSetting.KindName(m.Kind) : m.Name.Trim();
            m.Icon = string.IsNullOrWhiteSpace(m.Icon) ? "💳" : m.Icon.Trim();
            m.Hint ??= "";
            m.ReferenceLabel = string.IsNullOrWhiteSpace(m.ReferenceLabel) ? "Reference no." : m.ReferenceLabel.Trim();
            m.SurchargePercent = Math.Clamp(m.SurchargePercent, 0, 20);
            m.QrImage ??= "";
        }
        // The counter must always have at least one way to take payment.
        if (!p.Methods.Any(m => m.Enabled)) (p.Methods.FirstOrDefault(m => m.Kind == PaymentMethod.Cash) ?? p.Methods[0]).Enabled = true;
        p.CashQuickNotes ??= [];
        // Notes are filtered to 1..10000, de-duplicated and sorted, for example [500, 0, 100, 500]
        // becomes [100, 500].
        p.CashQuickNotes = p.CashQuickNotes.Where(n => n is > 0 and <= 10000).Distinct().OrderBy(n => n).ToList();
        p.DepositPercent = Math.Clamp(p.DepositPercent, 1, 100);

        // WhatsApp. The token and phone-number id are typed by the operator, so strip blanks;
        // the country code is kept as digits only.
        var w = s.WhatsApp;
        w.Messages ??= [];
        // Restore any of the built-in messages missing from a hand-edited file.
        foreach (var missing in WhatsAppMessage.Defaults())
            if (w.Messages.All(m => m.Key != missing.Key)) w.Messages.Add(missing);
        // Only digits are kept, so "+44 " becomes "44".
        w.CountryCode = new string((w.CountryCode ?? "").Where(char.IsDigit).ToArray());
        w.PhoneNumberId = (w.PhoneNumberId ?? "").Trim();
        w.AccessToken = (w.AccessToken ?? "").Trim();
        w.ApiVersion = string.IsNullOrWhiteSpace(w.ApiVersion) ? "v21.0" : w.ApiVersion.Trim();
        foreach (var m in w.Messages)
        {
            m.Text ??= "";
            m.TemplateName = (m.TemplateName ?? "").Trim();
            m.TemplateLanguage = string.IsNullOrWhiteSpace(m.TemplateLanguage) ? "en" : m.TemplateLanguage.Trim();
            m.TemplateParams ??= "";
        }

        var r = s.Receipts;
        r.PrinterName = (r.PrinterName ?? "").Trim();
        r.NetworkAddress = (r.NetworkAddress ?? "").Trim();
        // Out-of-range ports, including zero from a missing field, fall back to 9100.
        if (r.NetworkPort is <= 0 or > 65535) r.NetworkPort = 9100;
        // Any width other than 58 becomes 80, so only these two paper sizes exist.
        r.PaperWidthMm = r.PaperWidthMm == 58 ? 58 : 80;
        r.CharsPerLine = Math.Clamp(r.CharsPerLine, 24, 64);
        r.TagText = (r.TagText ?? "").Trim();
        r.FooterLines ??= "";
        r.FeedLinesBeforeCut = Math.Clamp(r.FeedLinesBeforeCut, 0, 10);

        // Label scanner: keep the timing window inside a sane range so a hand-edited file can't
        // make the readings impossible.
        var sc = s.Devices.Scanner;
        sc.MinLength = Math.Clamp(sc.MinLength, 2, 30);
        sc.MaxGapMs = Math.Clamp(sc.MaxGapMs, 15, 200);

        // Scale: keep the serial port settings and the read timeout inside accepted values.
        var sl = s.Devices.Scale;
        sl.PortName = (sl.PortName ?? "").Trim();
        if (sl.BaudRate <= 0) sl.BaudRate = 9600;
        sl.DataBits = sl.DataBits == 7 ? 7 : 8;
        sl.Parity = sl.Parity is "Even" or "Odd" ? sl.Parity : "None";
        sl.StopBits = sl.StopBits == 2 ? 2 : 1;
        sl.AskCommand = string.IsNullOrWhiteSpace(sl.AskCommand) ? "W" : sl.AskCommand.Trim();
        sl.DefaultUnit = sl.DefaultUnit == "g" ? "g" : "kg";
        // A zero or negative rounding step is replaced with 0.1.
        if (sl.RoundTo <= 0) sl.RoundTo = 0.1m;
        sl.TimeoutMs = Math.Clamp(sl.TimeoutMs, 500, 10000);

        // Cash drawer: pin 5 or pin 2.
        var d = s.Devices.Drawer;
        // Any value other than 5 becomes pin 2.
        d.Pin = d.Pin == 5 ? 5 : 2;
        return s;
    }
}
