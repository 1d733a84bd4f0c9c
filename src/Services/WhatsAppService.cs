using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

/// <summary>Everything a message can be filled with.</summary>
public sealed record WhatsAppContext(string Customer, string Phone, string OrderNumber, int Pieces, decimal Total,
    decimal Paid, decimal Balance, DateTime? ReadyAt);

public sealed record WhatsAppResult(bool Ok, string Message);

/// <summary>
/// Sends the immediate ready / ready-to-collect messages — by opening the customer's WhatsApp, or through the
/// official Cloud API when a template is on and the plan allows it.
/// </summary>
public sealed class WhatsAppService
{
    // One HttpClient for the whole app — never created per request.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly PosSettingsService _pos;
    private readonly StoreSettingsService _store;
    private readonly LicenceService _licence;

    public WhatsAppService(PosSettingsService pos, StoreSettingsService store, LicenceService licence)
    {
        _pos = pos;
        _store = store;
        _licence = licence;
    }

    private WhatsAppSettings S => _pos.Current.WhatsApp;

    /// <summary>True when the plan allows automated sending (Professional and above).</summary>
    public bool PlanAllowsApi => _licence.HasFeature("whatsapp-api");

    private bool UseApi => S.Mode == WhatsAppMode.CloudApi && PlanAllowsApi;

    /// <summary>WhatsApp is on at all — and this particular message is switched on.</summary>
    public bool IsOn => S.Mode != WhatsAppMode.Off;
    public bool CanSend(string key)
    {
        var m = S.Get(key);
        return IsOn && m != null && m.Enabled;
    }

    /// <summary>
    /// Will this one go out by itself? Needs team mode with the API, the message switched on, a saved template,
    /// and the checkbox on. Anything missing falls back to the manual Send button — a message is never lost.
    /// </summary>
    public bool IsAutomatic(string key)
    {
        if (!UseApi) return false;
        var m = S.Get(key);
        return m != null && m.Enabled && m.AutoSend && m.TemplateName.Length > 0;
    }

    // ---------- phone numbers ----------

    /// <summary>
    /// Turn whatever the counter typed — 0123456789, 012-345 6789, +60 12-345 6789 — into the full E.164
    /// digits WhatsApp needs (60123456789). Returns "" if it can't be used.
    /// </summary>
    public string NormalizePhone(string? raw) => NormalizePhone(raw, string.IsNullOrWhiteSpace(S.CountryCode) ? _store.Current.PhoneCountryCode : S.CountryCode);

    public static string NormalizePhone(string? raw, string countryCode)
    {
        var digits = new string((raw ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length == 0) return "";

        if (digits.StartsWith("00")) digits = digits[2..];                    // 00 is an international prefix, not a leading zero
        else if (digits.StartsWith("0")) digits = countryCode + digits[1..];  // 012... → 6012...
        else if (!digits.StartsWith(countryCode) && digits.Length <= 10) digits = countryCode + digits; // 123456789 → 6123456789

        // 10–15 digits is the real E.164 range; below that it isn't a real number.
        return digits.Length is >= 10 and <= 15 ? digits : "";
    }

    // ---------- message text ----------

    /// <summary>The exact words used for the {variables} in a template.</summary>
    public Dictionary<string, string> Values(WhatsAppContext c)
    {
        var store = _store.Current;
        return new Dictionary<string, string>
        {
            ["customer"]  = string.IsNullOrWhiteSpace(c.Customer) ? "Customer" : c.Customer.Trim(),
            ["order"]     = c.OrderNumber,
            ["pieces"]    = c.Pieces.ToString(CultureInfo.InvariantCulture),
            ["currency"]  = Money.Symbol,
            ["total"]     = c.Total.ToString("0.00", CultureInfo.InvariantCulture),
            ["paid"]      = c.Paid.ToString("0.00", CultureInfo.InvariantCulture),
            ["balance"]   = c.Balance.ToString("0.00", CultureInfo.InvariantCulture),
            ["ready_date"]= c.ReadyAt.HasValue ? Dates.Date(c.ReadyAt.Value) : "",
            ["store"]     = store.DisplayName,
            ["whatsapp"]  = string.IsNullOrWhiteSpace(store.WhatsApp) ? store.Phone : store.WhatsApp,
            ["phone"]     = store.Phone,
            ["address"]   = store.Address,
            ["storage_days"] = _pos.Current.Storage.ChargeAfterDays.ToString(CultureInfo.InvariantCulture),
        };
    }

    /// <summary>Replace any {field} the template knows about.</summary>
    public string Fill(string template, WhatsAppContext context)
    {
        var text = template ?? "";
        foreach (var (k, v) in Values(context))
            text = text.Replace("{" + k + "}", v, StringComparison.OrdinalIgnoreCase);
        return text.Trim();
    }

    /// <summary>A sample order, used only by the test button — never a real customer's.</summary>
    public static WhatsAppContext Sample => new(
        Customer:    "Tan Mei Ling",
        Phone:       "0123456789",
        OrderNumber: "PU-100001",
        Pieces:      5,
        Total:       119.00m,
        Paid:        50.00m,
        Balance:     69.00m,
        ReadyAt:     DateTime.Today.AddDays(3).AddHours(18));

    // ---------- sending ----------

    /// <summary>
    /// Send the message registered under <paramref name="key"/> (ready_now / ready_to_collect / welcome /
    /// feedback) — either approved-template API call or a prefilled WhatsApp chat.
    /// </summary>
    public async Task<WhatsAppResult> SendAsync(string key, WhatsAppContext context)
    {
        var m = S.Get(key);
        if (!IsOn) return new WhatsAppResult(false, "WhatsApp is switched off in Settings → WhatsApp.");
        if (m == null || !m.Enabled) return new WhatsAppResult(false, "This message is switched off in Settings → WhatsApp.");
        var phone = NormalizePhone(context.Phone);
        if (phone.Length == 0) return new WhatsAppResult(false, "Enter the customer's mobile number first.");

        if (UseApi && m.TemplateName.Length > 0)
        {
            var values = Values(context);
            var fill = m.TemplateParams
                        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(p => values.TryGetValue(p.Trim('{', '}'), out var v) ? v : "")
                        .ToList();
            return await SendTemplateAsync(phone, m.TemplateName, m.TemplateLanguage, fill);
        }
        return OpenChat(phone, Fill(m.Text, context));
    }

    /// <summary>Open WhatsApp with the text ready — the counter taps Send. Nothing is sent without them.</summary>
    public WhatsAppResult OpenChat(string phone, string text)
    {
        var encoded = Uri.EscapeDataString(text ?? "");
        // Try the preferred way first, then the click-to-chat page.
        // startInfo.UseShellExecute lets Windows pick the browser / WhatsApp app that's set as default.
        string[] links = S.OpenInDesktopApp
            ? [$"whatsapp://send?phone={phone}&text={encoded}", $"https://wa.me/{phone}?text={encoded}"]
            : [$"https://web.whatsapp.com/send?phone={phone}&text={encoded}", $"https://wa.me/{phone}?text={encoded}"];
        foreach (var link in links)
        {
            try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); return new WhatsAppResult(true, "WhatsApp opened — check the message and press Send."); }
            catch { /* try the next one */ }
        }
        return new WhatsAppResult(false, "Could not open WhatsApp. Install WhatsApp Desktop or switch to WhatsApp Web in Settings.");
    }

    /// <summary>Send through the official Cloud API using an APPROVED template — works with the app closed.</summary>
    public async Task<WhatsAppResult> SendTemplateAsync(string phone, string templateName, string language, IList<string> parameters)
    {
        var s = S;
        if (s.PhoneNumberId.Length == 0 || s.AccessToken.Length == 0)
            return new WhatsAppResult(false, "Enter the Phone Number ID and Access Token in Settings → WhatsApp.");

        // The placeholders are body parameters, in order — the template in Meta must match this order.
        var template = new Dictionary<string, object>
        {
            ["name"] = templateName,
            ["language"] = new { code = language },
        };
        if (parameters.Count > 0)
            template["components"] = new[]
            {
                new { type = "body", parameters = parameters.Select(p => new { type = "text", text = p }).ToArray() },
            };

        var payload = JsonSerializer.Serialize(new
        {
            messaging_product = "whatsapp",
            to = phone,
            type = "template",
            template,
        });

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post,
                $"https://graph.facebook.com/{s.ApiVersion}/{s.PhoneNumberId}/messages");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.AccessToken);
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");

            using var response = await Http.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode) return new WhatsAppResult(true, "WhatsApp message sent ✓");

            // Tell the counter the reason in words they can act on (bad number, unapproved template…).
            var error = body;
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var err) && err.TryGetProperty("message", out var msg))
                    error = msg.GetString() ?? body;
            }
            catch { /* keep raw body */ }
            return new WhatsAppResult(false, "WhatsApp refused the message: " + error);
        }
        catch (Exception ex)
        {
            return new WhatsAppResult(false, "Could not reach WhatsApp (internet?): " + ex.Message);
        }
    }

    /// <summary>
    /// Test button on the WhatsApp page. Team mode pings the API (hello_world — always approved by Meta, so
    /// it proves the Phone Number ID + Token work). Personal mode opens a chat with a short test message.
    /// </summary>
    public async Task<WhatsAppResult> SendTestAsync(string phoneRaw)
    {
        var phone = NormalizePhone(phoneRaw);
        if (phone.Length == 0) return new WhatsAppResult(false, "Enter a valid mobile number for the test.");

        if (UseApi) return await SendTemplateAsync(phone, "hello_world", "en_US", []);
        return OpenChat(phone, "Test message from DorviNor — " + _store.Current.DisplayName + " ✅");
    }
}
