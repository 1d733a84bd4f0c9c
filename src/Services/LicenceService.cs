/*
 * Keeps this device's subscription licence. It activates or starts a trial against a licence
 * server, stores the signed licence and an encrypted device token in a local JSON file, and, once
 * Start is called, re-checks the server every six hours. Each licence from the server or the file
 * goes through Verify, an ECDSA signature check against a public key embedded in the assembly,
 * before it becomes Info. State is worked out from the file, Info and a clock floor
 * (LatestSeenUtc); the read-only flag, warnings and buy options all read State. A payment flow
 * fetches offers, creates an invoice, polls it until it is paid and then re-checks the licence;
 * further calls handle shop-identity unlocks, price-list templates and trial codes.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

public sealed class LicenceService : IDisposable
{
    /// <summary>
    /// Name of the JSON file that JsonFileStore reads in the constructor and SaveAsync writes.
    /// </summary>
    public const string FileName = "licence.dat";
    /// <summary>
    /// Used whenever the stored server URL is blank; SetServerUrlAsync stores a blank value rather
    /// than this one.
    /// </summary>
    public const string DefaultServerUrl = "https://api.dorvinor.example";

    public const string FeatureCorporate = "corporate";
    public const string FeatureWhatsAppApi = "whatsapp-api";
    /// <summary>
    /// NeedsRenewal starts asking for renewal once DaysLeft is at or below this many days.
    /// </summary>
    public const int RenewNoticeDays = 7;

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching; only billing replies use
    /// these options, and every other reply uses JsonFileStore.Options.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
    private record SignedLicenceDto(string Payload, string Signature);
    private record ActivateReply(string DeviceToken, SignedLicenceDto Licence);
    private record CheckReply(SignedLicenceDto Licence, DateTime ServerTime);
    private record ErrorReply(string Error, string Message);

    /// <summary>
    /// One shared client for every call. A request slower than 20 seconds throws, and the catch
    /// blocks treat that the same as an unreachable server.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Loaded once when the type initialises. It is null when the resource is missing or has no PEM
    /// marker, and then Verify rejects every licence.
    /// </summary>
    private static readonly string? PublicKeyPem = LoadPublicKey();
    /// <summary>
    /// Extra entropy mixed into Windows data protection. Protect and Unprotect must use the same
    /// bytes, or stored tokens can no longer be read and CheckAsync asks for a new activation.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DorviNor.Device.v1");

    /// <summary>
    /// Lets only one of ActivateAsync, CheckAsync or StartTrialAsync change the file at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancels the Start loop and, through linked sources, any payment watcher; Dispose triggers
    /// it.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// All persisted state. It is changed in place and then written by SaveAsync, except in
    /// RemoveActivationAsync, which replaces it.
    /// </summary>
    private LicenceFile _file;
    /// <summary>
    /// Raised after most state changes. It can fire on pool threads from the check loop and the
    /// payment watcher, so handlers must not assume the UI thread.
    /// </summary>
    public event Action? Changed;

    public LicenceInfo? Info { get; private set; }  // verified payload, if the file has one
    public bool HasPublicKey => PublicKeyPem is not null;
    /// <summary>
    /// Needs both a stored token and a stored payload; a file with only one of them counts as not
    /// activated.
    /// </summary>
    public bool IsActivated => !string.IsNullOrEmpty(_file.ProtectedToken) && !string.IsNullOrEmpty(_file.Payload);
    public DateTime? LastCheckAt => _file.LastCheckAt;
    public DateTime? ActivatedAt => _file.ActivatedAt;
    public string? LastError => _file.LastError;
    /// <summary>
    /// A blank or whitespace stored value falls back to the default address.
    /// </summary>
    public string ServerUrl => !string.IsNullOrWhiteSpace(_file.ServerUrl) ? _file.ServerUrl! : DefaultServerUrl;
    public bool Busy { get; private set; }

    public LicenceService()
    {
        // A file that can't be read is logged and replaced by an empty one, so startup continues
        // in the NotActivated state instead of failing.
        try { _file = JsonFileStore.Read<LicenceFile>(FileName) ?? new(); }
        catch (Exception ex) { ErrorLog.Write("Reading licence.dat", ex); _file = new(); }
        // The stored payload is verified again at every start, so a payload edited on disk leaves
        // Info null and State becomes Invalid.
        Info = Verify(_file.Payload, _file.Signature);
    }

    // ---- computed state ---------------------------------------------------

    /// <summary>Best guess at "now" that the buyer cannot reset by moving the clock back.</summary>
    private DateTime NowUtc
    {
        // Returns the later of the system clock and LatestSeenUtc, which Touch only moves forward.
        // If the clock is set three days behind the latest stored time, this still returns the
        // stored time, so expiry and CheckBy comparisons cannot go backwards.
        get
        {
            var now = DateTime.UtcNow;
            return now < _file.LatestSeenUtc ? _file.LatestSeenUtc : now;
        }
    }

    public LicenceState State
    {
        get
        {
            // The order of checks matters. A revoked device reports Removed even with a valid
            // payload, status strings win over dates, and LocksAt is tested before CheckBy, so an
            // expired licence reports Expired rather than CheckOverdue. Any other status, such as
            // trial, falls through to the date checks.
            if (!IsActivated) return LicenceState.NotActivated;
            if (_file.Revoked) return LicenceState.Removed;
            if (Info is null) return LicenceState.Invalid;

            var now = NowUtc;
            if (Info.Status == "suspended") return LicenceState.Suspended;
            if (Info.Status == "cancelled") return LicenceState.Cancelled;
            if (Info.Status == "expired" || LocksAt <= now) return LicenceState.Expired;
            if (Info.CheckBy <= now) return LicenceState.CheckOverdue;
            return LicenceState.Ok;
        }
    }

    /// <summary>
    /// Same value as IsReadOnly under another name.
    /// </summary>
    public bool IsLocked => IsReadOnly;

    /// <summary>
    /// Only Ok is writable among activated states. NotActivated becomes read-only only when
    /// RequireActivation is true and developer mode is unavailable; RequireActivation is declared
    /// false below, so an unactivated device stays writable. Every other state locks.
    /// </summary>
    public bool IsReadOnly => State switch
    {
        LicenceState.Ok => false,              // buyer can keep selling for a grace period
        LicenceState.NotActivated => RequireActivation && !AuthService.DeveloperModeAvailable,
        _ => true,
    };
    /// <summary>
    /// Rounds partial days up: 2.1 days left gives 3. Past the end date it reaches 0 and then goes
    /// negative (-1.5 days gives -1), which is why callers clamp it with Math.Max(DaysLeft, 0).
    /// </summary>
    public int DaysLeft => Info is null ? 0 : (int)Math.Ceiling((Info.ExpiresAt - NowUtc).TotalDays);

    /// <summary>When work stops being allowed: the grace date if it is later than the end date.</summary>
    private DateTime LocksAt => Info is null
        ? DateTime.MinValue
        : Info.GraceUntil is { } g && g > Info.ExpiresAt ? g : Info.ExpiresAt;

    /// <summary>True in the days between the end date and the lock date.</summary>
    public bool InGrace => State == LicenceState.Ok && Info is not null && Info.ExpiresAt <= NowUtc;
    /// <summary>
    /// LocksAt uses GraceUntil only when it is later than ExpiresAt; with a grace date five days
    /// past the end date, the lock comes five days later, and an earlier grace date is ignored.
    /// InGrace covers the span between those two while State is still Ok, and this count is clamped
    /// at zero.
    /// </summary>
    public int GraceDaysLeft => Info is null ? 0 : Math.Max(0, (int)Math.Ceiling((LocksAt - NowUtc).TotalDays));
    /// <summary>
    /// Counts days to the next required server check and can go negative. Warning and ShortWarning
    /// test InGrace before DaysLeft &lt;= 7, because in grace DaysLeft is zero or less and would
    /// otherwise read as ending in 0 days. The go-online reminder shows only when neither case
    /// applies and CheckBy is at most 3 days away.
    /// </summary>
    public int OfflineDaysLeft => Info is null ? 0 : (int)Math.Ceiling((Info.CheckBy - NowUtc).TotalDays);

    /// <summary>Long text for the Settings page and the full-screen notice.</summary>
    public string? Warning => State switch
    {
        LicenceState.Ok when InGrace => Lang.T("Payment overdue — locks in {0} day(s)", GraceDaysLeft),
        LicenceState.Ok when DaysLeft <= 7 => Lang.T("Subscription ends in {0} day(s)", Math.Max(DaysLeft, 0)),
        LicenceState.Ok when OfflineDaysLeft <= 3 => Lang.T("Go online within {0} day(s)", Math.Max(OfflineDaysLeft, 0)),
        LicenceState.Expired => Lang.T("Subscription ended — locked"),
        LicenceState.Suspended => Lang.T("Subscription suspended — locked"),
        LicenceState.Cancelled => Lang.T("Subscription cancelled — locked"),
        LicenceState.Removed => Lang.T("Device removed — locked"),
        LicenceState.CheckOverdue => Lang.T("Go online to check the subscription"),
        LicenceState.Invalid => Lang.T("Licence not valid — activate again"),
        LicenceState.NotActivated when IsReadOnly => Lang.T("Not activated — locked"),
        _ => null,
    };

    /// <summary>Short chip text for the header; null when there is nothing to show.</summary>
    public string? ShortWarning => State switch
    {
        LicenceState.Ok when InGrace => Lang.T("Overdue — pay now"),
        LicenceState.Ok when DaysLeft <= 7 => Lang.T("Ends in {0} day(s)", Math.Max(DaysLeft, 0)),
        LicenceState.Ok when OfflineDaysLeft <= 3 => Lang.T("Go online in {0} day(s)", Math.Max(OfflineDaysLeft, 0)),
        LicenceState.Expired => Lang.T("Subscription ended"),
        LicenceState.Suspended => Lang.T("Subscription suspended"),
        LicenceState.Cancelled => Lang.T("Subscription cancelled"),
        LicenceState.Removed => Lang.T("Device removed"),
        LicenceState.CheckOverdue => Lang.T("Go online to check"),
        LicenceState.Invalid => Lang.T("Licence not valid"),
        LicenceState.NotActivated when IsReadOnly => Lang.T("Not activated"),
        _ => null,
    };

    /// <summary>Optional features the plan includes (Corporate add-on, WhatsApp API).</summary>
    public bool HasFeature(string feature) =>
        !IsActivated || Info is null || (Info.Features ?? Array.Empty<string>())
            .Any(f => string.Equals(f, feature, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// HasFeature above returns true for any feature while the device is not activated or has no
    /// verified Info; otherwise it looks for the name in Features, ignoring case. This label
    /// appears only in the Ok state, grace included, with negative days shown as 0.
    /// </summary>
    public string? DaysLeftLabel => State == LicenceState.Ok && Info is not null
        ? Lang.T("{0} day(s) left", Math.Max(DaysLeft, 0))
        : null;

    /// <summary>
    /// The "is ... or ..." pattern applies to State, so buying is offered for a fine, expired or
    /// check-overdue licence but not for a suspended, cancelled, removed or invalid one.
    /// </summary>
    public bool CanBuyHere => IsActivated && Info is not null
        && State is LicenceState.Ok or LicenceState.Expired or LicenceState.CheckOverdue;

    /// <summary>
    /// In the Ok state, grace included because DaysLeft is then zero or less, renewal is due within
    /// RenewNoticeDays of the end date. The three locked subscription states always need it;
    /// Removed, Invalid, CheckOverdue and NotActivated never do.
    /// </summary>
    public bool NeedsRenewal => State switch
    {
        LicenceState.Ok => Info is not null && DaysLeft <= RenewNoticeDays,
        LicenceState.Expired or LicenceState.Suspended or LicenceState.Cancelled => true,
        _ => false,
    };

    /// <summary>One full-screen notice at a time, until the buyer switches it off.</summary>
    public bool NoticeVisible { get; private set; }

    public void ShowNotice()
    {
        // Without a verified licence there are no dates to show, so the call does nothing.
        if (Info is null) return;
        NoticeVisible = true;
        Changed?.Invoke();
    }

    public void CloseNotice()
    {
        NoticeVisible = false;
        Changed?.Invoke();
    }

    /// <summary>
    /// Only ShowBuy and CloseBuy change it.
    /// </summary>
    public bool BuyVisible { get; private set; }

    /// <summary>Invoice the buyer has been shown and whose page is open — waiting for payment.</summary>
    public BuyInvoice? PendingInvoice { get; private set; }

    /// <summary>Set when the last pending invoice turned out to be paid (the whole-screen notice uses it).</summary>
    public BuyStatus? PaidInvoice { get; private set; }
    /// <summary>
    /// Makes ShowStartupNoticeIfDue show its notice at most once for this service instance.
    /// </summary>
    private bool _startupNoticeDone;

    public void ShowBuy()
    {
        // Calls that CanBuyHere rejects are ignored; the notice is hidden so only one full-screen
        // panel is open at a time.
        if (!CanBuyHere) return;
        NoticeVisible = false;
        BuyVisible = true;
        Changed?.Invoke();
    }

    public void CloseBuy()
    {
        BuyVisible = false;
        // Clears the paid result so the next opening starts fresh. PendingInvoice and its watcher
        // are left running.
        PaidInvoice = null;
        Changed?.Invoke();
    }

    /// <summary>Forget the unpaid invoice (the buyer closed its page or said it does not want it).</summary>
    public void ForgetPendingInvoice()
    {
        // After this cancel, the watcher returns at its next cancellation check and does not act
        // on the cleared invoice.
        _watch?.Cancel();
        PendingInvoice = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// GET with no body; failures arrive as text in the Error part of the tuple.
    /// </summary>
    public Task<(BuyOffer? Offer, string? Error)> GetOfferAsync() =>
        BillingCallAsync<BuyOffer>(HttpMethod.Get, "/api/device/billing", null);

    public async Task<string?> StartBuyAsync(string planCode, int months)
    {
        // The anonymous object becomes the JSON body with the chosen plan code and number of
        // months.
        var (invoice, error) =
            await BillingCallAsync<BuyInvoice>(HttpMethod.Post, "/api/device/billing/buy", new { planCode, months });
        if (invoice is null) return error;
        // An invoice without a payment link counts as a malformed answer and is neither stored nor
        // watched.
        if (string.IsNullOrWhiteSpace(invoice.PayUrl))
            return Lang.T("The server's answer was not understood. Try again.");

        // Any earlier paid result is cleared before the new invoice is stored; Watch then cancels
        // any older watcher.
        PaidInvoice = null;
        PendingInvoice = invoice;
        Watch(invoice.Id);
        Changed?.Invoke();
        return null;
    }

    /// <summary>The buyer pressed "I have paid now" — ask the server once, without waiting for the watcher.</summary>
    public async Task<string?> CheckPendingNowAsync()
    {
        // Copying the invoice first means the awaited call keeps its Id even if PendingInvoice is
        // cleared meanwhile.
        var invoice = PendingInvoice;
        if (invoice is null) return null;

        // Each manual press asks for the deep check, which the watcher requests only on every
        // sixth poll.
        var (status, error) = await BillingCallAsync<BuyStatus>(
            HttpMethod.Get, $"/api/device/billing/invoice/{invoice.Id}?deep=true");
        if (status is null) return error;
        // Any other status, cancelled included, gives the waiting message and leaves
        // PendingInvoice as it is.
        if (status.Status == "paid") { await PaidAsync(status); return null; }
        return Lang.T("The payment has not arrived yet. If you just paid, wait a moment — this screen updates by itself.");
    }

    // The watcher runs while the buyer is paying. Every few seconds the device asks the
    // server whether the invoice is paid, and picks up the new licence as soon as it is.
    private CancellationTokenSource? _watch;

    /// <summary>
    /// Polls every 5 seconds for up to 360 attempts, so 30 minutes; after that it stops and
    /// PendingInvoice stays set. The loop holds its own token source in a local, so it keeps
    /// checking the right token even after _watch points to a newer watcher.
    /// </summary>
    private void Watch(Guid invoiceId)
    {
        // Cancelling the previous source keeps a single watcher running at a time.
        _watch?.Cancel();
        // Linked to _stop so that Dispose also ends the watcher.
        var watch = _watch = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        _ = Task.Run(async () =>
        {
            try
            {
                // Attempts 6, 12, 18 and so on add the deep flag, so a deep check happens once
                // every 30 seconds.
                for (var attempt = 1; attempt <= 360 && !watch.IsCancellationRequested; attempt++)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), watch.Token);
                    // Every sixth attempt asks the server for a deep check.
                    var path = $"/api/device/billing/invoice/{invoiceId}" + (attempt % 6 == 0 ? "?deep=true" : "");
                    // The error text is dropped: a failed poll just waits for the next attempt.
                    var (status, _) = await BillingCallAsync<BuyStatus>(HttpMethod.Get, path);
                    // Checked again after the await, because ForgetPendingInvoice or a newer
                    // invoice may have cancelled this watcher in the meantime; the stale answer is
                    // then ignored.
                    if (watch.IsCancellationRequested) return;
                    if (status?.Status == "paid") { await PaidAsync(status); return; }
                    // A cancelled invoice is forgotten; here Changed fires on a pool thread.
                    if (status?.Status == "cancelled") { PendingInvoice = null; Changed?.Invoke(); return; }
                }
            }
            catch (OperationCanceledException) { /* page closed or a newer invoice replaced it */ }
            catch (Exception ex) { ErrorLog.Write("Waiting for the subscription payment", ex); }
        });
    }

    private async Task PaidAsync(BuyStatus status)
    {
        // The watcher loop and the buyer's own check can both land here at the same moment;
        // only the first one may respond, so the notice and the screen do not react twice.
        if (PendingInvoice is null && PaidInvoice?.Id == status.Id) return;
        // When the buyer's own check gets here first, this stops the watcher; when the watcher
        // itself calls, it cancels its own token and returns right after.
        _watch?.Cancel();
        PendingInvoice = null;
        PaidInvoice = status;
        Changed?.Invoke();
        await CheckAsync();   // pick up the new expiry dates the server just wrote
    }

    /// <summary>Calls the server on this device's behalf; the answer says what went wrong, in the shop's language.</summary>
    private async Task<(T? Result, string? Error)> BillingCallAsync<T>(HttpMethod method, string path, object? body = null) where T : class
    {
        // DeviceToken is null when the device isn't activated, is revoked, or the token can't be
        // decrypted, and then no request is sent.
        var token = DeviceToken();
        if (token is null) return (null, Lang.T("This device is not activated yet."));
        try
        {
            using var request = new HttpRequestMessage(method, Url(path));
            // GET calls pass null and send no content.
            if (body is not null) request.Content = JsonContent.Create(body);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await Http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            // A failing status becomes the server's own message, or a generic text with the status
            // code.
            if (!response.IsSuccessStatusCode)
                return (null, ServerMessage(text, (int)response.StatusCode));
            // A literal JSON null deserialises to null and is reported as not understood.
            // JsonException is caught before Exception, so bad JSON is not reported as a
            // connection failure.
            var result = JsonSerializer.Deserialize<T>(text, WebJson);
            return result is null
                ? (null, Lang.T("The server's answer was not understood. Try again."))
                : (result, null);
        }
        catch (JsonException) { return (null, Lang.T("The server's answer was not understood. Try again.")); }
        catch (Exception) { return (null, Lang.T("Can't reach the DorviNor server. Check the internet, then try again.")); }
    }

    /// <summary>Draws the invoice's payment link as a picture the page sets as an image, with no outside image host.</summary>
    public static string QrPicture(string text)
    {
        // Failures are logged and give an empty string instead of an image.
        try
        {
            using var generator = new QRCoder.QRCodeGenerator();
            using var qr = generator.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);
            // Medium error correction, 10 pixels per module, with the blank border readers need;
            // the PNG bytes become a data URL.
            var png = new QRCoder.PngByteQRCode(qr).GetGraphic(10, drawQuietZones: true);
            return "data:image/png;base64," + Convert.ToBase64String(png);
        }
        catch (Exception ex) { ErrorLog.Write("Drawing the payment QR code", ex); return ""; }
    }

    /// <summary>Opens the payment page in the buyer's own browser; only http and https links are opened.</summary>
    public static bool OpenInBrowser(string url)
    {
        try
        {
            // Relative links and any scheme other than http or https, such as file, are rejected
            // without starting anything.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                return false;
            // UseShellExecute hands the URL to the default browser instead of trying to run it as
            // a program.
            Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) { ErrorLog.Write("Opening the payment page", ex); return false; }
    }

    public void ShowStartupNoticeIfDue()
    {
        // The flag is set before ShowNotice, so a notice skipped for lack of Info is not retried.
        // When renewal isn't due, the flag stays clear and a later call can still show it.
        if (_startupNoticeDone || !NeedsRenewal) return;
        _startupNoticeDone = true;
        ShowNotice();
    }

    // ---- periodic check ---------------------------------------------------

    public void Start() => _ = Task.Run(async () =>
    {
        // Waits 20 seconds, then checks every 6 hours until Dispose cancels _stop; each delay
        // starts after the previous check ends.
        try
        {
            // Wait a little so an offline PC is not slowed down at startup.
            await Task.Delay(TimeSpan.FromSeconds(20), _stop.Token);
            while (!_stop.IsCancellationRequested)
            {
                // Unactivated or revoked devices never contact the server from here. Touch only
                // raises the clock floor in memory, and the next SaveAsync writes it.
                if (IsActivated && !_file.Revoked) await CheckAsync();
                else Touch();
                await Task.Delay(TimeSpan.FromHours(6), _stop.Token);
            }
        }
        catch (OperationCanceledException) { /* app closed */ }
        catch (Exception ex) { ErrorLog.Write("Licence check loop", ex); }
    });

    // ---- activate / check -------------------------------------------------

    /// <summary>Returns null on success, or a plain-language error for the screen.</summary>
    public async Task<string?> ActivateAsync(string code)
    {
        // Without the key every licence fails Verify, so activation is refused before the server
        // is contacted.
        if (PublicKeyPem is null)
            return Lang.T("This copy of DorviNor has no licence key built in. Ask DorviNor for a new version.");
        if (string.IsNullOrWhiteSpace(code))
            return Lang.T("Type the activation code, for example WV-7K3M-Q9TD.");

        // Busy and Changed let the UI show progress; the finally block always clears Busy,
        // releases the gate and notifies again.
        await _gate.WaitAsync();
        Busy = true;
        Changed?.Invoke();
        try
        {
            // The body pairs the typed code with this PC's hashed id, its name and the app
            // version.
            var body = new { code = code.Trim(), machineId = MachineId(), machineName = Environment.MachineName, appVersion = BackupService.AppVersion };
            HttpResponseMessage response;
            try { response = await Http.PostAsJsonAsync(Url("/api/device/activate"), body); }
            catch (Exception ex)
            {
                ErrorLog.Write("Activation: server not reached", ex);
                return Lang.T("Can't reach the DorviNor server. Check the internet, then try again.");
            }

            var text = await response.Content.ReadAsStringAsync();
            // A failing status returns the server's message and leaves the file untouched.
            if (!response.IsSuccessStatusCode) return ServerMessage(text, (int)response.StatusCode);

            ActivateReply? reply;
            // Any deserialisation failure is treated the same as a missing licence or token.
            try { reply = JsonSerializer.Deserialize<ActivateReply>(text, JsonFileStore.Options); }
            catch { reply = null; }
            if (reply?.Licence is null || string.IsNullOrEmpty(reply.DeviceToken))
                return Lang.T("The server's answer was not understood. Try again.");

            // The signed licence is verified before anything is stored; on failure the previous
            // activation stays as it was.
            var info = Verify(reply.Licence.Payload, reply.Licence.Signature);
            if (info is null) return Lang.T("The licence from the server could not be checked. Ask DorviNor for help.");

            // The token is encrypted for the current Windows user, so a copy of the file under
            // another account can't be decrypted.
            _file.ProtectedToken = Protect(reply.DeviceToken);
            _file.Payload = reply.Licence.Payload;
            _file.Signature = reply.Licence.Signature;
            _file.ActivatedAt = DateTime.UtcNow;
            _file.LastCheckAt = DateTime.UtcNow;
            _file.LastError = "";
            // Clearing Revoked undoes an earlier removal, because this new activation replaces it.
            _file.Revoked = false;
            Info = info;
            // A write failure is only logged; the in-memory state still counts as activated.
            await SaveAsync();
            return null;
        }
        finally { Busy = false; _gate.Release(); Changed?.Invoke(); }
    }

    /// <summary>Checks this device's licence. Returning a message is fine and expected when offline or revoked.</summary>
    public async Task<string?> CheckAsync()
    {
        // Returns before taking the gate when there is nothing to check.
        if (!IsActivated) return Lang.T("This device is not activated yet.");

        await _gate.WaitAsync();
        Busy = true;
        Changed?.Invoke();
        try
        {
            // If the token can't be decrypted, only LastError changes and is saved; the licence
            // and dates stay as they were.
            var token = Unprotect(_file.ProtectedToken);
            if (token is null)
            {
                _file.LastError = Lang.T("This device's activation can't be read here (copied from another PC?). Activate again with a new code.");
                await SaveAsync();
                return _file.LastError;
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, Url("/api/device/check"));
            // The shop identity goes with each check; IdentityReport sends null when store.json
            // can't be read.
            request.Content = JsonContent.Create(new { appVersion = BackupService.AppVersion, identity = IdentityReport() });
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            HttpResponseMessage response;
            // On a network failure the stored licence stays in force; once CheckBy passes, State
            // becomes CheckOverdue.
            try { response = await Http.SendAsync(request); }
            catch (Exception)
            {
                // The deadline is shown in local time, or as a dash when there is no verified
                // licence.
                _file.LastError = Lang.T("Can't reach the DorviNor server (offline). Works offline until {0}.",
                    Info?.CheckBy.ToLocalTime().ToString("d MMM yyyy") ?? "—");
                Touch();
                await SaveAsync();
                return _file.LastError;
            }

            var text = await response.Content.ReadAsStringAsync();
            // 401 or 403 marks the device revoked: State becomes Removed, DeviceToken returns null
            // and the Start loop stops calling. ActivateAsync, StartTrialAsync and
            // RemoveActivationAsync can clear the flag again.
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            {
                _file.Revoked = true;
                _file.LastError = ServerMessage(text, (int)response.StatusCode);
                await SaveAsync();
                return _file.LastError;
            }
            // Other error statuses behave like being offline: the licence is kept and the error is
            // recorded.
            if (!response.IsSuccessStatusCode)
            {
                _file.LastError = ServerMessage(text, (int)response.StatusCode);
                Touch();
                await SaveAsync();
                return _file.LastError;
            }

            CheckReply? reply;
            try { reply = JsonSerializer.Deserialize<CheckReply>(text, JsonFileStore.Options); }
            catch { reply = null; }
            // A reply whose licence fails verification leaves the old licence in place.
            var info = reply?.Licence is null ? null : Verify(reply.Licence.Payload, reply.Licence.Signature);
            if (info is null)
            {
                _file.LastError = Lang.T("The licence from the server could not be checked.");
                await SaveAsync();
                return _file.LastError;
            }

            // Info is non-null only when reply.Licence was non-null, so the null-forgiving
            // operator holds here.
            _file.Payload = reply!.Licence.Payload;
            _file.Signature = reply.Licence.Signature;
            _file.LastCheckAt = DateTime.UtcNow;
            _file.LastError = "";
            Info = info;
            Touch();
            await SaveAsync();
            return null;
        }
        catch (Exception ex)
        {
            // Unexpected exceptions are logged and their text returned; LastError isn't updated
            // and nothing is saved.
            ErrorLog.Write("Licence check", ex);
            return Lang.T("Check failed: {0}", ex.Message);
        }
        finally { Busy = false; _gate.Release(); Changed?.Invoke(); }
    }

    public async Task SetServerUrlAsync(string? url)
    {
        // Surrounding spaces and trailing slashes are removed; an empty value, a relative address
        // or a scheme other than http or https falls back to the default.
        var value = (url ?? "").Trim().TrimEnd('/');
        if (value.Length == 0 || !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            value = DefaultServerUrl;
        // The default is stored as an empty string so ServerUrl keeps following DefaultServerUrl.
        _file.ServerUrl = value == DefaultServerUrl ? "" : value;
        await SaveAsync();
        Changed?.Invoke();
    }

    public async Task RemoveActivationAsync()
    {
        var keepUrl = _file.ServerUrl;
        // The fresh file keeps the server address and the clock floor, so removing the activation
        // doesn't reset the floor that NowUtc relies on.
        _file = new LicenceFile { ServerUrl = keepUrl, LatestSeenUtc = _file.LatestSeenUtc };
        Info = null;
        await SaveAsync();
        Changed?.Invoke();
    }

    // ---- internals --------------------------------------------------------

    private string Url(string path) => ServerUrl.TrimEnd('/') + path;

    private static string ServerMessage(string body, int status)
    {
        try
        {
            // A non-blank Message in the server's JSON error wins over the generic texts; a body
            // that isn't such JSON falls through.
            var err = JsonSerializer.Deserialize<ErrorReply>(body, JsonFileStore.Options);
            if (!string.IsNullOrWhiteSpace(err?.Message)) return err.Message!;
        }
        catch { }
        // 429 gets a wait-and-retry text; any other status shows its number.
        return status == 429
            ? Lang.T("Too many tries. Wait a minute and try again.")
            : Lang.T("The DorviNor server answered with an error ({0}).", status);
    }

    /// <summary>Checks the server's signature. Never trusts the payload on its own.</summary>
    private static LicenceInfo? Verify(string? payload, string? signature)
    {
        // Missing key, payload or signature gives null without any further work.
        if (PublicKeyPem is null || string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(signature)) return null;
        try
        {
            // The payload is base64 of the JSON bytes; the signature is checked over those exact
            // bytes, and they are parsed only afterwards.
            var bytes = Convert.FromBase64String(payload);
            var sig = Convert.FromBase64String(signature);
            // The key is imported on each call; bad PEM, bad base64 or bad JSON all end in the
            // catch and return null.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(PublicKeyPem);
            if (!ecdsa.VerifyData(bytes, sig, HashAlgorithmName.SHA256)) return null;
            var info = JsonSerializer.Deserialize<LicenceInfo>(bytes, JsonFileStore.Options);
            // Dates are converted and marked as UTC so comparisons with NowUtc match, and Features
            // is never null.
            return info is null ? null : info with
            {
                ExpiresAt = DateTime.SpecifyKind(info.ExpiresAt.ToUniversalTime(), DateTimeKind.Utc),
                CheckBy = DateTime.SpecifyKind(info.CheckBy.ToUniversalTime(), DateTimeKind.Utc),
                GraceUntil = info.GraceUntil is { } g ? DateTime.SpecifyKind(g.ToUniversalTime(), DateTimeKind.Utc) : null,
                IssuedAt = DateTime.SpecifyKind(info.IssuedAt.ToUniversalTime(), DateTimeKind.Utc),
                Features = info.Features ?? Array.Empty<string>(),
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Only raises LatestSeenUtc, never lowers it.
    /// </summary>
    private void Touch() { var now = DateTime.UtcNow; if (now > _file.LatestSeenUtc) _file.LatestSeenUtc = now; }
    private async Task SaveAsync()
    {
        // Every save also raises the clock floor; a failed write is only logged.
        Touch();
        try { await JsonFileStore.WriteAsync(FileName, _file); }
        catch (Exception ex) { ErrorLog.Write("Saving licence.dat", ex); }
    }

    /// <summary>The device key is stored using Windows account encryption.</summary>
    private static string Protect(string token) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));
    private static string? Unprotect(string? data)
    {
        // Returns null for a null value, bad base64, or data protected by another Windows user or
        // machine.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(data!), Entropy, DataProtectionScope.CurrentUser)); }
        catch { return null; }
    }

    public static string MachineId()
    {
        var guid = "";
        try
        {
            // The 64-bit registry view makes a 32-bit process read the same MachineGuid as a
            // 64-bit one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = key?.GetValue("MachineGuid") as string ?? "";
        }
        catch { }
        // The GUID is joined with the PC name, so renaming the PC changes the id; if the registry
        // read fails, only "|" and the name are hashed.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(guid + "|" + Environment.MachineName));
        // SHA-256 gives 64 hex characters; the first 32 (16 bytes) form the id.
        return Convert.ToHexString(hash)[..32];
    }

    private static string? LoadPublicKey()
    {
        try
        {
            // The resource name has to match the embedded PEM file exactly, or the stream is null.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DorviNor.Desktop.licence-public.pem");
            if (stream is null) return null;
            using var reader = new StreamReader(stream);
            var text = reader.ReadToEnd();
            // Text without the PEM marker counts as no key.
            return text.Contains("BEGIN PUBLIC KEY") ? text : null;
        }
        catch { return null; }
    }

    public string? DeviceToken()
    {
        // A revoked device gets no token, so billing calls stop even though the token is still
        // stored.
        if (!IsActivated || _file.Revoked) return null;
        return Unprotect(_file.ProtectedToken);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
    }

    // ---- shop change unlock ---------------------------------------------

    /// <summary>True while the buyer may edit the shop's own name and branch; set after a valid change code.</summary>
    public bool IdentityUnlocked =>
        _identityUnlockedUntil is { } until && until > DateTime.UtcNow;

    /// <summary>
    /// Null once the unlock has run out. IdentityUnlocked compares against the raw system clock,
    /// not NowUtc.
    /// </summary>
    public DateTime? IdentityUnlockedUntil => IdentityUnlocked ? _identityUnlockedUntil : null;

    public void EndIdentityUnlock()
    {
        _identityUnlockedUntil = null;
        Changed?.Invoke();
        // After the lock returns, a background check sends the new shop details through
        // IdentityReport; errors are logged only.
        _ = Task.Run(async () =>
        {
            try { await CheckAsync(); } catch (Exception ex) { ErrorLog.Write("Licence check after a shop change", ex); }
        });
    }

    /// <summary>Asks the server to accept a change code. Null means it worked and the unlock is set.</summary>
    public async Task<string?> UseChangeCodeAsync(string code)
    {
        // This call doesn't take the gate or look at Revoked; it only needs a readable token.
        if (!IsActivated) return Lang.T("This PC is not activated, so only DorviNor can change these details.");
        var token = Unprotect(_file.ProtectedToken);
        if (token is null)
            return Lang.T("This device's activation can't be read here (copied from another PC?). Activate again with a new code.");
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Url("/api/device/change-code"));
            request.Content = JsonContent.Create(new { code = (code ?? "").Trim() });
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await Http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode) return ServerMessage(text, (int)response.StatusCode);
            // The unlock lasts 30 minutes and is held only in memory, so it ends when the app
            // restarts.
            _identityUnlockedUntil = DateTime.UtcNow.AddMinutes(30);
            Changed?.Invoke();
            return null;
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Change code", ex);
            return Lang.T("Can't reach the DorviNor server. Check the internet, then try again.");
        }
    }

    /// <summary>Fingerprint of the fields that are tied to the shop. Compared client-side to notice a change.</summary>
    public static string IdentityKey(StoreSettings s) =>
        string.Join('|', Norm(s.DisplayName), Norm(s.LegalBusinessName),
            Norm(s.RegistrationNumber), Norm(s.BranchCode), Norm(s.OrderPrefix), Norm(s.Address), Norm(s.ReceiptHeader), LogoHash(s.LogoDataUrl));

    /// <summary>Name and branch are what identifies the shop.</summary>
    public static bool SameShop(StoreSettings a, StoreSettings b) =>
        Norm(a.DisplayName) == Norm(b.DisplayName) && Norm(a.BranchCode) == Norm(b.BranchCode);

    /// <summary>Puts the locked shop details back; everything else keeps whatever the buyer typed.</summary>
    public static void KeepIdentity(StoreSettings from, StoreSettings into)
    {
        // IdentityKey joins seven normalised text fields and the logo hash with '|', so a change
        // to any of them changes the key. SameShop compares only name and branch. KeepIdentity
        // copies back the same eight fields that IdentityKey covers.
        into.DisplayName = from.DisplayName;
        into.LegalBusinessName = from.LegalBusinessName;
        into.RegistrationNumber = from.RegistrationNumber;
        into.BranchCode = from.BranchCode;
        into.OrderPrefix = from.OrderPrefix;
        into.Address = from.Address;
        into.ReceiptHeader = from.ReceiptHeader;
        into.LogoDataUrl = from.LogoDataUrl;
    }
    /// <summary>Name, branch, address and logo hash — sent with each licence check; the server decides
    /// whether it is the shop's first login or an unauthorised change.</summary>
    private static object? IdentityReport()
    {
        try
        {
            // store.json is read fresh on each check; any failure gives null. Unlike IdentityKey,
            // the report leaves out OrderPrefix.
            var s = JsonFileStore.Read<StoreSettings>("store.json");
            return s is null ? null : new
            {
                displayName = s.DisplayName ?? "",
                legalName = s.LegalBusinessName ?? "",
                registrationNumber = s.RegistrationNumber ?? "",
                branchCode = s.BranchCode ?? "",
                address = s.Address ?? "",
                receiptHeader = s.ReceiptHeader ?? "",
                logoHash = LogoHash(s.LogoDataUrl),
            };
        }
        catch { return null; }
    }
    /// <summary>
    /// Uppercases and collapses runs of whitespace: "  main   street " becomes "MAIN STREET", and
    /// null becomes an empty string.
    /// </summary>
    private static string Norm(string? text) => string.Join(' ', (text ?? "").ToUpperInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    /// <summary>
    /// The first 16 hex characters (8 bytes) of the SHA-256 of the whole data URL; no logo gives an
    /// empty string.
    /// </summary>
    private static string LogoHash(string? dataUrl) => string.IsNullOrEmpty(dataUrl)
        ? "" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(dataUrl)))[..16];

    // ---- Full price list ------------------------------------------------

    public async Task<string?> PublishTemplateAsync(string json)
    {
        // The JSON text is posted as given; null means the server accepted it.
        if (!IsActivated) return Lang.T("This PC is not activated, so it can't publish the price list.");
        var token = Unprotect(_file.ProtectedToken);
        if (token is null)
            return Lang.T("This device's activation can't be read here (copied from another PC?). Activate again with a new code.");
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Url("/api/device/template"));
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await Http.SendAsync(request);
            if (response.IsSuccessStatusCode) return null;
            return ServerMessage(await response.Content.ReadAsStringAsync(), (int)response.StatusCode);
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Publishing the Full price list", ex);
            return Lang.T("Can't reach the DorviNor server. Check the internet, then try again.");
        }
    }

    /// <summary>The newest Full price list for the buyer's country, or null when it fails or the country has none.</summary>
    public async Task<string?> DownloadFullTemplateAsync()
    {
        try
        {
            // Sent without the device token; any failure or error status gives null.
            using var response = await Http.GetAsync(Url("/api/template/full"));
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
        }
        catch { return null; }
    }

    /// <summary>Only the date and size — enough to tell if the copy in use is behind.</summary>
    public async Task<FullTemplateInfo?> FullTemplateInfoAsync()
    {
        try
        {
            // Same as the download, but only the info record is parsed; any failure gives null.
            using var response = await Http.GetAsync(Url("/api/template/full/info"));
            if (!response.IsSuccessStatusCode) return null;
            return JsonSerializer.Deserialize<FullTemplateInfo>(
                await response.Content.ReadAsStringAsync(), JsonFileStore.Options);
        }
        catch { return null; }
    }

    /// <summary>Emails the shop a code that proves the address before a trial starts. Null on success.</summary>
    public async Task<string?> SendTrialCodeAsync(TrialDetails d)
    {
        // StartTrialAsync would refuse without the key as well, so no code is emailed for a trial
        // that could not be verified.
        if (PublicKeyPem is null)
            return Lang.T("This copy of DorviNor has no licence key built in. Ask DorviNor for a new version.");
        // The PC's hashed id and the current UI language go with the contact details.
        var body = new
        {
            email = d.Email.Trim(), phone = d.Phone.Trim(), machineId = MachineId(),
            shopName = d.ShopName.Trim(), language = Lang.Code,
        };
        try
        {
            using var response = await Http.PostAsJsonAsync(Url("/api/trial/send-code"), body);
            var text = await response.Content.ReadAsStringAsync();
            return response.IsSuccessStatusCode ? null : ServerMessage(text, (int)response.StatusCode);
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Free trial: code not sent", ex);
            return Lang.T("Can't reach the DorviNor server. Check the internet, then try again.");
        }
    }

    public async Task<string?> StartTrialAsync(TrialDetails d, string code)
    {
        if (PublicKeyPem is null)
            return Lang.T("This copy of DorviNor has no licence key built in. Ask DorviNor for a new version.");

        // Same gate, Busy flag and finally handling as ActivateAsync.
        await _gate.WaitAsync();
        Busy = true;
        Changed?.Invoke();
        try
        {
            var body = new
            {
                email = d.Email.Trim(),
                code = (code ?? "").Trim(),
                phone = d.Phone.Trim(),
                shopName = d.ShopName.Trim(),
                ownerName = d.OwnerName.Trim(),
                branchCode = d.BranchCode.Trim(),
                country = d.Country,
                machineId = MachineId(),
                machineName = Environment.MachineName,
                appVersion = BackupService.AppVersion,
            };
            HttpResponseMessage response;
            try { response = await Http.PostAsJsonAsync(Url("/api/trial/start"), body); }
            catch (Exception ex)
            {
                ErrorLog.Write("Free trial: server not reached", ex);
                return Lang.T("Can't reach the DorviNor server. Check the internet, then try again.");
            }

            // The response is disposed once its body has been read.
            using (response)
            {
                var text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) return ServerMessage(text, (int)response.StatusCode);

                ActivateReply? reply;
                try { reply = JsonSerializer.Deserialize<ActivateReply>(text, JsonFileStore.Options); }
                catch { reply = null; }
                // From here on, handling matches ActivateAsync: verify first, then store the
                // encrypted token and the signed licence.
                if (reply?.Licence is null || string.IsNullOrEmpty(reply.DeviceToken))
                    return Lang.T("The server's answer was not understood. Try again.");

                var info = Verify(reply.Licence.Payload, reply.Licence.Signature);
                if (info is null) return Lang.T("The licence from the server could not be checked. Ask DorviNor for help.");

                _file.ProtectedToken = Protect(reply.DeviceToken);
                _file.Payload = reply.Licence.Payload;
                _file.Signature = reply.Licence.Signature;
                _file.ActivatedAt = DateTime.UtcNow;
                _file.LastCheckAt = DateTime.UtcNow;
                _file.LastError = "";
                _file.Revoked = false;
                Info = info;
                await SaveAsync();
                return null;
            }
        }
        finally { Busy = false; _gate.Release(); Changed?.Invoke(); }
    }
    /// <summary>True while this device runs on a free trial licence.</summary>
    public bool IsTrial => IsActivated && Info?.Status == "trial";

    /// <summary>When true, a device that is not activated is read-only.</summary>
    public static readonly bool RequireActivation = false;

    /// <summary>
    /// Expiry time for the shop-identity unlock, set by UseChangeCodeAsync. IsTrial above depends
    /// only on the payload's status string, and State sends trial licences through the normal date
    /// checks.
    /// </summary>
    private DateTime? _identityUnlockedUntil;
}
