using System.Security.Cryptography;
using System.Text.Json;
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

/// <summary>
/// Local user accounts, PINs, roles, custom permissions and manager approval.
/// Everyone signs in with their own PIN; each gets the role's permissions.
/// When no Admin exists, one is created with a welcome PIN (1234) that has
/// to be changed. The master access code opens a Developer session.
/// </summary>
public sealed class AuthService
{
    private const string FileName = "users.json";
    private static readonly TimeSpan ElevationTime = TimeSpan.FromMinutes(2);
    private const string FirstPin = "1234";

    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// One counter covers Login, Approve and LoginMaster, so five wrong entries across any of them
    /// start the cooldown.
    /// </summary>
    private int _failedAttempts;
    /// <summary>
    /// MinValue means not locked out.
    /// </summary>
    private DateTime _lockedOutUntil = DateTime.MinValue;

    /// <summary>Who approved the current elevation, for which permissions, and until when.</summary>
    private AppUser? _approver;
    private DateTime _approvedUntil = DateTime.MinValue;
    /// <summary>
    /// Permissions build up across approvals until ClearApproval.
    /// </summary>
    private readonly HashSet<Permission> _approvedPermissions = new();

    public UserStoreData Data { get; private set; } = null!;
    public string? LoadError { get; private set; }
    public bool IsFirstRun { get; private set; }

    public AppUser? Current { get; private set; }
    public bool IsLoggedIn => Current != null;
    public DateTime LastActivity { get; private set; } = DateTime.Now;

    public event Action? Changed;
    public event Action<ApprovalRequest>? ApprovalRequested;

    public AuthService()
    {
        try
        {
            var data = JsonFileStore.Read<UserStoreData>(FileName);
            if (data == null)
            {
                IsFirstRun = true;
                data = new UserStoreData();
            }
            Data = Repair(data);
        }
        catch (Exception ex)
        {
            // IsFirstRun stays false here, so nothing is written over the unreadable file.
            Data = Repair(new UserStoreData());
            LoadError = Lang.T("Could not read users.json: {0}", ex.Message);
        }

        // A constructor can't await, so this write runs on its own and its returned message is not
        // looked at.
        if (IsFirstRun) _ = SaveAsync(Data);
        ApplyLanguage();

        // In source (debug) builds, skip the login screen and enter the app
        // as a Developer-mode user. Release builds never see this — they
        // start at the login screen.
        if (DeveloperModeAvailable) LoginDeveloper();
    }

    // ---------------------------------------------------------------- login --

    /// <summary>
    /// True only for a source (Debug) build. A Release build never offers
    /// Developer mode (the UI and the auto-login both key off it).
    /// </summary>
    public static bool DeveloperModeAvailable => AppInfo.IsDebugBuild;

    /// <summary>True when the current session is the Developer one.</summary>
    public bool IsDeveloperSession => Current?.Id == DeveloperSessionId;

    /// <summary>
    /// Log in straight into a Developer-mode session, used only in source
    /// (debug) builds — see <see cref="DeveloperModeAvailable"/>.
    /// The session is not tied to any stored user.
    /// </summary>
    public void LoginDeveloper()
    {
        if (!DeveloperModeAvailable) return; // Release build: never developer mode.
        StartDeveloperSession();
    }

    /// <summary>
    /// The master access code opens the app as the Developer account, with a
    /// wrong-code cooldown. Returns null on success, else an explanation.
    /// </summary>
    public string? LoginMaster(string code)
    {
        if (SecondsLockedOut > 0) return Lang.T("Try again in {0} s.", SecondsLockedOut);
        if (!MasterAccess.Verify(code))
        {
            _failedAttempts++;
            if (_failedAttempts >= 5) { _lockedOutUntil = DateTime.Now.AddSeconds(60); _failedAttempts = 0; }
            return Lang.T("Wrong code.");
        }
        _failedAttempts = 0;
        StartDeveloperSession(); // same owner-level rights as Developer mode
        return null;
    }

    private const string DeveloperSessionId = "visual-studio-developer";

    private void StartDeveloperSession()
    {
        Current = new AppUser
        {
            Id = DeveloperSessionId,
            Name = "Developer",
            Role = UserRole.Developer,
            Active = true,
        };
        // Not saved back to users.json; stays entirely in memory.
        ClearApproval();
        Touch();
        ApplyLanguage();
        Changed?.Invoke();
    }

    /// <summary>Active users a person can sign in as — the login screen's list. The
    /// built-in developer account is never listed.</summary>
    public IEnumerable<AppUser> ActiveUsers =>
        Data.Users.Where(u => u.Active && u.Role != UserRole.Developer).OrderBy(u => u.Role).ThenBy(u => u.Name);

    /// <summary>Seconds left on the wrong-PIN cooldown (0 when not locked out).</summary>
    public int SecondsLockedOut =>
        Math.Max(0, (int)Math.Ceiling((_lockedOutUntil - DateTime.Now).TotalSeconds));

    /// <summary>Sign in with a user's PIN. Returns null on success, else an explanation.</summary>
    public string? Login(string userId, string pin)
    {
        if (SecondsLockedOut > 0)
            return Lang.T("Too many wrong PINs. Try again in {0} s.", SecondsLockedOut);

        // Inactive users can't sign in even with the right PIN.
        var user = Data.Users.FirstOrDefault(u => u.Id == userId && u.Active);
        if (user == null) return Lang.T("Choose a user.");

        if (!VerifyPin(user, pin))
        {
            _failedAttempts++;
            if (_failedAttempts >= 5)
            {
                _lockedOutUntil = DateTime.Now.AddSeconds(30);
                _failedAttempts = 0;
                return Lang.T("Wrong PIN 5 times — wait 30 seconds.");
            }
            return Lang.T("Wrong PIN.");
        }

        _failedAttempts = 0;
        Current = user;
        // A set LastLoginAt keeps this Admin from being dropped as an unused placeholder in
        // CreateOwnerAsync.
        user.LastLoginAt = DateTime.Now;
        // Approvals from an earlier session never carry over.
        ClearApproval();
        Touch();
        // After a failed read, saving would replace every account on disk with the store built
        // after that failure.
        if (LoadError == null) _ = SaveAsync(Data);
        ApplyLanguage();
        Changed?.Invoke();
        return null;
    }

    public void Lock()
    {
        Current = null;
        ClearApproval();
        ApplyLanguage();
        Changed?.Invoke();
    }

    // ---------------------------------------------------- first-run setup --

    /// <summary>Create the owner's Admin account with a real PIN and language.</summary>
    public async Task<string?> CreateOwnerAsync(string name, string pin, string language)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) return Lang.T("Enter your name.");
        var bad = ValidatePin(pin);
        if (bad != null) return bad;
        // 1234 passes ValidatePin, so it is refused separately; it is the welcome PIN of the
        // fallback Admin.
        if (pin == FirstPin) return Lang.T("Choose a PIN other than 1234.");

        // Edits go to a copy, so a name clash or failed save leaves Data unchanged.
        var data = CloneData();
        // Drop untouched placeholder Admins that were never signed in to.
        data.Users.RemoveAll(u => u.Role == UserRole.Admin && u.MustChangePin && u.LastLoginAt == null);
        if (data.Users.Any(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase)))
            return Lang.T("Another user already has that name.");

        // An unknown language is stored as empty, meaning the company default.
        var owner = new AppUser { Name = name, Role = UserRole.Admin, Language = Lang.IsKnown(language) ? language : "" };
        SetPin(owner, pin);
        data.Users.Insert(0, owner);
        data.DefaultLanguage = Lang.Normalize(language);

        var error = await SaveAsync(data);
        if (error != null) return error;

        // A developer session keeps running; the new owner signs in later.
        if (!IsDeveloperSession)
        {
            // The owner is looked up by Id in the saved store instead of being used directly.
            Current = Data.Users.FirstOrDefault(u => u.Id == owner.Id);
            if (Current != null) Current.LastLoginAt = DateTime.Now;
            ClearApproval();
            Touch();
            ApplyLanguage();
            Changed?.Invoke();
        }
        return null;
    }

    // ------------------------------------------------------------ language --

    /// <summary>Language that should show for this user (falls back to the company default).</summary>
    public string LanguageOf(AppUser? user)
    {
        if (user == null) return Lang.Normalize(Data.DefaultLanguage);
        // The developer session is not stored, so its language lives on the store itself.
        var language = user.Id == DeveloperSessionId ? Data.DeveloperLanguage : user.Language;
        return Lang.IsKnown(language) ? language : Lang.Normalize(Data.DefaultLanguage);
    }

    public void ApplyLanguage() => Lang.Set(LanguageOf(Current));

    /// <summary>Preview a language on the login screen (nobody signed in yet).</summary>
    public void PreviewLanguage(string code) { if (Current == null) Lang.Set(code); }

    public void Touch() => LastActivity = DateTime.Now;

    // -------------------------------------------------- roles & permissions --

    /// <summary>Does <paramref name="role"/> have this permission?
    /// Admin and Developer always do.</summary>
    public static bool RoleHas(UserStoreData data, UserRole role, Permission permission) => role switch
    {
        UserRole.Admin or UserRole.Developer => true,
        UserRole.Manager => data.ManagerPermissions.Contains(permission),
        _ => data.CashierPermissions.Contains(permission),
    };

    public bool UserHas(AppUser? user, Permission permission) => user != null && user.Active && RoleHas(Data, user.Role, permission);

    /// <summary>Does the current user hold this permission — on their own role, or
    /// through a still-fresh manager approval?</summary>
    public bool Can(Permission permission) =>
        UserHas(Current, permission) || (DateTime.Now < _approvedUntil && _approvedPermissions.Contains(permission) && UserHas(_approver, permission));

    /// <summary>Used by screens to decide whether to act right away or ask first.</summary>
    public async Task<bool> EnsureAsync(Permission permission, string action)
    {
        Touch();
        if (Can(permission)) return true;

        // With approval switched off, or no screen listening, the action is refused without
        // asking.
        if (!Data.AllowManagerApproval || ApprovalRequested == null) return false;

        var request = new ApprovalRequest(permission, action, new TaskCompletionSource<bool>());
        // The handler must complete request.Result, or this await never finishes.
        ApprovalRequested(request);
        return await request.Result.Task;
    }

    /// <summary>Check a manager's PIN and grant them the needed permission for a short while.</summary>
    public string? Approve(ApprovalRequest request, string userId, string pin)
    {
        if (SecondsLockedOut > 0)
            return Lang.T("Too many wrong PINs. Try again in {0} s.", SecondsLockedOut);

        var user = Data.Users.FirstOrDefault(u => u.Id == userId && u.Active);
        if (user == null) return Lang.T("Choose who approves.");
        // UserHas ignores approvals, so an approver must hold the permission through their own
        // role.
        if (!UserHas(user, request.Permission))
            return Lang.T("{0} is not allowed to approve this.", user.Name);
        if (!VerifyPin(user, pin))
        {
            _failedAttempts++;
            if (_failedAttempts >= 5) { _lockedOutUntil = DateTime.Now.AddSeconds(30); _failedAttempts = 0; }
            return Lang.T("Wrong PIN.");
        }
        _failedAttempts = 0;
        // A new approval replaces the approver and restarts the two-minute window for every
        // permission collected so far. For example, approved at 10:00:00, usable until 10:02:00.
        _approver = user;
        _approvedPermissions.Add(request.Permission);
        _approvedUntil = DateTime.Now.Add(ElevationTime);
        return null;
    }

    /// <summary>Active people who hold this permission — shown in the elevation dialog.</summary>
    public IEnumerable<AppUser> ApproversFor(Permission permission) =>
        ActiveUsers.Where(u => UserHas(u, permission));

    private void ClearApproval()
    {
        _approver = null;
        _approvedPermissions.Clear();
        _approvedUntil = DateTime.MinValue;
    }

    // ----------------------------------------------------------- PIN rules --

    public static string? ValidatePin(string? pin)
    {
        // char.IsDigit also accepts decimal digits from other scripts.
        if (string.IsNullOrEmpty(pin) || pin.Length < 4 || pin.Length > 6 || !pin.All(char.IsDigit))
            return Lang.T("PIN must be 4 to 6 digits.");
        // Rejects a PIN like 1111; 1212 is accepted.
        if (pin.Distinct().Count() == 1) return Lang.T("PIN can't be all the same digit.");
        return null;
    }

    public static void SetPin(AppUser user, string pin)
    {
        // A new random salt on every change gives the same PIN a different hash each time.
        var salt = RandomNumberGenerator.GetBytes(16);
        user.PinSalt = Convert.ToBase64String(salt);
        user.PinHash = Convert.ToBase64String(Hash(pin, salt));
    }

    private static bool VerifyPin(AppUser user, string pin)
    {
        // An account with no stored hash or salt can never sign in.
        if (string.IsNullOrEmpty(user.PinHash) || string.IsNullOrEmpty(user.PinSalt)) return false;
        try
        {
            var expected = Convert.FromBase64String(user.PinHash);
            // A null PIN is hashed as empty, and bad Base64 falls to the catch and counts as a
            // wrong PIN.
            var actual = Hash(pin ?? "", Convert.FromBase64String(user.PinSalt));
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch { return false; }
    }

    /// <summary>
    /// Changing the iteration count, algorithm or length makes every stored PIN fail to verify.
    /// </summary>
    private static byte[] Hash(string pin, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(pin, salt, 100_000, HashAlgorithmName.SHA256, 32);

    // --------------------------------------------------- managing accounts --

    /// <summary>Change your own PIN — anyone signed in can.</summary>
    public async Task<string?> ChangeOwnPinAsync(string newPin)
    {
        if (Current == null) return Lang.T("Not logged in.");
        var bad = ValidatePin(newPin);
        if (bad != null) return bad;
        if (newPin == FirstPin) return Lang.T("Choose a PIN other than 1234.");
        SetPin(Current, newPin);
        Current.MustChangePin = false;
        // While users.json could not be read, Data is the stand-in store; writing it would replace
        // every real account. The Users screen's Save is the deliberate way to do that.
        if (LoadError == null) return await SaveAsync(Data);
        // SaveAsync raises Changed itself, so it is raised here only when nothing was saved.
        Changed?.Invoke();
        return null;
    }

    /// <summary>
    /// A JSON round trip gives a deep copy; edits to it reach Data only through SaveAsync.
    /// </summary>
    public UserStoreData CloneData() =>
        JsonSerializer.Deserialize<UserStoreData>(JsonSerializer.Serialize(Data, JsonFileStore.Options), JsonFileStore.Options)
        ?? new UserStoreData();

    /// <summary>Replace the whole user store (used by the Users screen when saving account edits).</summary>
    public async Task<string?> SaveAsync(UserStoreData updated)
    {
        // Repair changes and returns the same object it is given.
        var clean = Repair(updated);

        // Repair adds an Admin only when none exist at all, so this catches a store whose Admins
        // are all inactive.
        if (clean.Users.Count(u => u.Active && u.Role == UserRole.Admin) == 0)
            return Lang.T("Keep at least one active Admin.");

        await _lock.WaitAsync();
        try
        {
            await JsonFileStore.WriteAsync(FileName, clean);
            // Data and LoadError change only after the write succeeded.
            Data = clean;
            LoadError = null;

            // Keep the signed-in account in step with the change when a real
            // account is logged in — applies at once, with no re-login needed.
            // The developer session isn't a stored user.
            if (Current != null && !IsDeveloperSession)
            {
                // If the signed-in account was removed or deactivated, Current becomes null, which
                // signs the person out.
                Current = Data.Users.FirstOrDefault(u => u.Id == Current.Id && u.Active);
            }
        }
        catch (Exception ex)
        {
            return Lang.T("Save failed: {0}", ex.Message);
        }
        finally
        {
            _lock.Release();
        }

        ApplyLanguage();
        Changed?.Invoke();
        return null;
    }

    private static UserStoreData Repair(UserStoreData d)
    {
        d.Users ??= new();
        d.ManagerPermissions ??= Permissions.DefaultManager();
        d.CashierPermissions ??= Permissions.DefaultCashier();

        // Permissions added after a file was first written are granted once to the
        // roles listed in <c>AddedLater</c>; nothing is taken away.
        // <c>PermissionsVersion</c> records the highest version already applied.
        foreach (var (version, permission, manager, cashier) in Permissions.AddedLater)
        {
            if (d.PermissionsVersion < version)
            {
                if (manager) d.ManagerPermissions.Add(permission);
                if (cashier) d.CashierPermissions.Add(permission);
            }
        }
        // Max throws on an empty sequence, so AddedLater must hold at least one entry. For
        // example, a file at version 2 with entries for versions 1 to 4 gains entries 3 and 4 and
        // is recorded as 4.
        d.PermissionsVersion = Math.Max(d.PermissionsVersion, Permissions.AddedLater.Max(x => x.Level));

        d.ManagerPermissions = d.ManagerPermissions.Distinct().ToList();
        d.CashierPermissions = d.CashierPermissions.Distinct().ToList();
        // Auto-lock is kept between 0 and 240 minutes.
        d.AutoLockMinutes = Math.Clamp(d.AutoLockMinutes, 0, 240);
        d.DefaultLanguage = Lang.Normalize(d.DefaultLanguage);
        d.DeveloperLanguage = Lang.IsKnown(d.DeveloperLanguage) ? d.DeveloperLanguage : "";

        foreach (var u in d.Users)
        {
            // A missing Id gets a GUID in 32-hex-digit form.
            if (string.IsNullOrWhiteSpace(u.Id)) u.Id = Guid.NewGuid().ToString("N");
            u.Name = string.IsNullOrWhiteSpace(u.Name) ? "User" : u.Name.Trim();
            u.Language = Lang.IsKnown(u.Language) ? u.Language : "";
        }

        // The store always needs an admin: recreate one if it's gone.
        if (d.Users.All(u => u.Role != UserRole.Admin))
        {
            var fallback = new AppUser { Name = "Admin", Role = UserRole.Admin, MustChangePin = true };
            SetPin(fallback, FirstPin);
            d.Users.Insert(0, fallback);
        }

        return d;
    }
}
