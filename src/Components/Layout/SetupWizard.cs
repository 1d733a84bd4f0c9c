/*
 * Runs a first-run shop setup wizard, drawn by hand with a RenderTreeBuilder, whose eight steps
 * are selected by the step field: language, country, shop details, owner PIN, licence account,
 * price list, receipt printer and review. Each step edits wizard fields or a working StoreSettings
 * and ReceiptSettings, and Next runs Check on the current step before advancing. FinishAsync
 * re-checks steps 0–6, then saves store settings, price list, printer settings and the owner login
 * in that order. If a save fails, it returns to the step whose save failed. The first step can
 * instead restore a whole shop from a cloud backup and restart. In a test run nothing is saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.Layout;

/// <summary>
/// Shop setup wizard — simple step-by-step, every choice is a big tap button.
/// Saves the shop details, owner login, price list and printer all at once when finished.
/// </summary>
public class SetupWizard : ComponentBase, IDisposable
{
    /// <summary>
    /// All nine services arrive by injection. Store, Pos and Updates are first read in
    /// OnInitialized, and the others are used only from event handlers and render methods.
    /// </summary>
    [Inject] private UpdateService Updates { get; set; } = null!;
    [Inject] private BackupService Backup { get; set; } = null!;
    [Inject] private CloudBackupService Cloud { get; set; } = null!;
    [Inject] private LicenceService Licence { get; set; } = null!;
    [Inject] private PrinterService Printer { get; set; } = null!;
    [Inject] private PosSettingsService Pos { get; set; } = null!;
    [Inject] private TemplateService Templates { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;
    [Inject] private StoreSettingsService Store { get; set; } = null!;

    // ----- Wizard steps ---------------------------------------------------
    //
    // Language first, so every screen after it is read in the shop's language.
    // Each step asks one simple question; the guide panel always explains it.

    private static readonly string[] StepNames =
    [
        "Language", "Country", "Shop details", "Owner & PIN", "Account",
        "Price list", "Receipt printer", "Finish",
    ];

    /// <summary>
    /// A plain-language help panel for every step: how long it takes, what it
    /// means, a concrete example, the one thing not to get wrong, and what happens next.
    /// </summary>
    private sealed record Guide(string Time, string What, string Example, string Tip, string Next);

    /// <summary>
    /// Holds one help entry per step, in the same order as StepNames, so RenderGuide picks
    /// Guides[step]. Both arrays hold eight entries, and adding or moving a step means changing
    /// both together, or the panel shows another step's help. The strings go through Lang.T when
    /// drawn, so they serve as translation keys as well as English text.
    /// </summary>
    private static readonly Guide[] Guides =
    [
        new("about 10 seconds",
            "The language DorviNor uses on the screens.",
            "Bahasa Melayu for the staff at the counter.",
            "Replacing a broken or stolen shop PC? Don't set up a new shop — use “Restore from DorviNor cloud” below.",
            "Choose the country of the shop."),

        new("about 10 seconds",
            "Fills in the money, tax, phone code and date format for you.",
            "Malaysia → RM, SST, +60, 31/12/2026.",
            "Check the four boxes below the countries are right for your shop.",
            "Type the shop's name and contact details."),

        new("about 1 minute",
            "The shop name, address and phone are printed at the top of every ticket. The branch code starts every order number.",
            "Name: Sparkle Laundry Bangsar • Branch code: SB → first order SB-100001.",
            "Check the spelling carefully. After setup the shop name, branch code, address and SSM no. are locked and can only be changed with a code from DorviNor.",
            "Set up the owner's login."),

        new("about 30 seconds",
            "The owner (Administrator) can do everything: prices, staff, reports, settings.",
            "Name: Aiman • PIN: 6 digits only you know.",
            "Don't use 1234, 0000 or your phone number. Staff get their own PINs later — never share yours.",
            "Start your free trial or activate with a code."),

        new("about 1 minute",
            "Connects this PC to your DorviNor account. A free trial gives you every feature for 7 days.",
            "owner@gmail.com and 012 345 6789 → a 6-digit code arrives by email.",
            "Use the owner's real email — the trial code, payment receipts and renewal reminders go there. Check the Spam folder if the code doesn't arrive in 2 minutes.",
            "Choose a starting price list."),

        new("about 20 seconds",
            "Full gives you DorviNor's complete laundry & dry-cleaning price list so you can take orders straight away. Empty starts with nothing.",
            "Full → Wash & Fold per KG, Shirt, Baju Kurung, Dry Clean …",
            "Most shops choose Full and then change a few prices. The price list can't be swapped later — only edited.",
            "Connect the receipt printer."),

        new("about 1 minute",
            "The thermal printer for tickets and receipts.",
            "USB: “POS-80” • Network: 192.168.1.100.",
            "USB printer: install its Windows driver first, then tap Refresh. Always tap Print Test — if nothing prints, check the paper and the cable.",
            "Check everything and finish."),

        new("about 20 seconds",
            "A last look at everything before DorviNor starts.",
            "Tap a line to go back and fix it.",
            "After you finish, the shop details are locked (they protect your licence). Check them now.",
            "DorviNor opens with a “Getting started” checklist on the Dashboard."),
    ];

    /// <summary>
    /// Zero-based index of the current step: 0 is Language and 7 (LastStep) is the review.
    /// BuildRenderTree switches on it, the sidebar marks lower indexes as done, and FinishAsync
    /// sets it directly to send the user back to a failing step.
    /// </summary>
    private int step;
    /// <summary>
    /// Whether the help panel is expanded. It is not reset when the step changes, so hiding it once
    /// keeps it hidden on the following steps until Show help is tapped.
    /// </summary>
    private bool guideOpen = true;
    /// <summary>
    /// True only while FinishAsync is saving. It disables Back, Next and Finish in the footer so
    /// the chain of saves cannot be started a second time while the first is running.
    /// </summary>
    private bool busy;

    // Step 1 — language
    private string languageCode = Lang.Code;

    // Step 2 — country & shop details (bound straight to the store model)
    private StoreSettings store = new();
    /// <summary>
    /// The message shown under the current step's content. Next, GoTo, Back, the account handlers
    /// and FinishAsync set or clear it, so it refers to the step that was on screen when it was
    /// set.
    /// </summary>
    private string? error;
    // Step 4 — owner & PIN
    private string ownerName = "";
    /// <summary>
    /// Set only after PinEntered sees the same acceptable PIN twice. Null means the keypad is still
    /// shown. FinishAsync relies on Check(3) having rejected null before it uses ownerPin!.
    /// </summary>
    private string? ownerPin;
    /// <summary>
    /// Holds the first PIN entry while the keypad waits for the confirmation. Null means the next
    /// submitted PIN is treated as a new first entry.
    /// </summary>
    private string? pinFirst;
    private string? pinError;
    private int pinStage;   // key of the PIN pad; bumping it recreates the pad

    // Step 6 — price list
    private ShopTemplate? fullOnline;     // newest full list downloaded from admin site
    /// <summary>
    /// True while LoadFullAsync awaits the download. During that time FullCountText shows a waiting
    /// message instead of item and price counts.
    /// </summary>
    private bool fullLoading;
    /// <summary>
    /// Set before the first download attempt, so LoadFullAsync runs at most once per wizard. This
    /// holds even if the user re-enters the price step or the first attempt failed.
    /// </summary>
    private bool fullTried;

    // Step 7 — receipts & printing
    private string priceChoice = "full";   // full | empty
    /// <summary>
    /// Starts from the saved receipt settings in OnInitialized. The string is compared directly in
    /// Check, Next, PrinterChosen, ApplyPrinterMode, PrinterText and the render code, so a new mode
    /// has to be handled in each of them.
    /// </summary>
    private string printerMode = "none";   // none | usb | network
    /// <summary>
    /// Working receipt settings taken from Pos.CloneCurrent in OnInitialized. Printer choices and
    /// paper width are written here and reach the saved POS settings only in FinishAsync.
    /// </summary>
    private ReceiptSettings receipt = new();
    /// <summary>
    /// Names returned by the last USB lookup. The list stays empty until the USB chip or Refresh is
    /// tapped, and the printer step shows a "no printers found" note while it is empty.
    /// </summary>
    private List<string> usbPrinters = [];
    /// <summary>
    /// Null until a network search has run, which hides the result chips. An empty list after a
    /// search shows the "no network printer found" note instead.
    /// </summary>
    private List<string>? networkFound;
    private bool searching;
    private bool testing;
    /// <summary>
    /// True only after the most recent test print reported no problem. Next uses it to decide
    /// whether to warn, and the review line reads "Test printed" from it.
    /// </summary>
    private bool printerOk;
    private string printerMessage = "";
    /// <summary>
    /// Makes the untested-printer warning in Next appear once. After that, the next tap on Next
    /// passes through.
    /// </summary>
    private bool printerWarned;
    // Step 5 — account (free trial or activation code)
    private string accountMode = "trial";
    private string trialEmail = "";
    private string trialPhone = "";
    private string trialCode = "";
    private string activationCode = "";
    /// <summary>
    /// True after SendTrialCodeAsync succeeds. It switches the trial form from the email-and-mobile
    /// stage to the code-entry stage and locks the email and mobile boxes.
    /// </summary>
    private bool codeSent;
    /// <summary>
    /// NameTyped reads this before overwriting BranchCode. CodeTyped sets it back to false when the
    /// box is emptied, so suggestions resume from the name.
    /// </summary>
    private bool codeEdited;          // a branch code was typed or assigned — stop auto-suggesting
    /// <summary>
    /// Disables the account buttons and inputs while a licence call is awaited. Each account
    /// handler clears it in a finally block.
    /// </summary>
    private bool accountBusy;
    private string? accountError;

    // Shops restoring an old PC type this branch's activation code here and
    // get the whole shop back instead of starting over.
    private string restoreCode = "";
    /// <summary>
    /// Progress text under the restore box. It is set before each stage of RestoreFromCloudAsync
    /// and cleared whenever a stage fails, so it never sits beside an error.
    /// </summary>
    private string? restoreStatus;
    private string? restoreError;
    /// <summary>
    /// Stops RestoreFromCloudAsync from running twice and disables the restore button and code box
    /// while it runs.
    /// </summary>
    private bool restoring;

    /// <summary>
    /// Index of the review step, 7 with the current eight names. The footer shows Finish instead of
    /// Next there, and FinishAsync re-checks only the steps before it.
    /// </summary>
    private int LastStep => StepNames.Length - 1;

    /// <summary>
    /// Called by the review rows to jump to a step without validation. The error is cleared even
    /// when the index is out of range and ignored, so no stale message is left over.
    /// </summary>
    private void GoTo(int s)
    {
        error = null;
        if (s >= 0 && s < StepNames.Length) step = s;
    }

    // ----- Full price list from the admin site ----------------------------

    private ShopTemplate FullBuiltIn => Templates.BuiltInFull();
    /// <summary>
    /// Prefers the list downloaded by LoadFullAsync. While fullOnline is null, it falls back to
    /// Templates.BuiltInFull(), so the Full choice shows and applies the built-in list until a
    /// download succeeds.
    /// </summary>
    private ShopTemplate FullTemplate => fullOnline ?? FullBuiltIn;

    /// <summary>
    /// Text under the Full choice and in the review line. For a template with 120 items and 300
    /// prices it reads "120 items • 300 prices" after translation. When the downloaded list is in
    /// use, its creation date is appended after "updated". The null test covers a template that is
    /// not available.
    /// </summary>
    private string FullCountText
    {
        get
        {
            if (fullLoading) return Lang.T("Getting the newest list…");
            var t = FullTemplate;
            if (t is null) return "";
            var built = Lang.T("{0} items • {1} prices", t.ItemCount, t.PriceCount);
            return fullOnline is null
                ? built
                : built + " • " + Lang.T("updated {0}",
                    fullOnline.CreatedAt.ToString(Dates.F("dd MMM yyyy"), CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Downloads the newest full price list once. It is started without awaiting from Next when the
    /// user reaches step 5. Because of that, it calls StateHasChanged itself before and after the
    /// download to show the loading text and then the new counts.
    /// </summary>
    private async Task LoadFullAsync()
    {
        // A later entry returns at once, for example after going Back to step 4 and Next again. A
        // failed first attempt is not retried.
        if (fullTried) return;
        fullTried = true;
        fullLoading = true;
        StateHasChanged();
        // Any exception is only logged and fullOnline keeps its previous value, so FullTemplate
        // keeps using the built-in list and setup is never stopped by the download.
        try { fullOnline = await Templates.DownloadFullAsync(); }
        catch (Exception ex) { ErrorLog.Write("Wizard: newest price list", ex); }
        // The flag is cleared on both the success and the failure path, so the waiting text always
        // gives way to counts.
        fullLoading = false;
        StateHasChanged();
    }

    // ----- Lifecycle ------------------------------------------------------

    protected override void OnInitialized()
    {
        // The wizard edits the object returned by Clone and passes it to Store.SaveAsync only in
        // FinishAsync, so leaving through CloseTest saves none of these edits.
        store = Store.Current.Clone();
        // No settings file means a first install. An existing shop instead keeps its name and
        // branch code as the starting values of the form.
        if (!Store.FileExists)
        {
            // Fresh install — leave the identity blank so it forces real entries.
            store.DisplayName = "";
            store.BranchCode = "";
            store.OrderPrefix = "";
            // The preset for the current country code, if one is found, is applied so currency,
            // tax name, phone code and date format are filled before the country step.
            var c = CountryPresets.Find(store.CountryCode);
            if (c is not null) store.ApplyCountry(c);
        }
        // An existing branch code counts as already chosen, so typing the shop name will not
        // replace it with a suggestion.
        codeEdited = store.BranchCode.Length > 0;
        receipt = Pos.CloneCurrent().Receipts;
        // The starting mode follows the saved receipt settings: "network" or "usb" when
        // PrinterService.IsSet reports a configured printer, otherwise "none".
        printerMode = PrinterService.IsSet(receipt)
            ? receipt.Connection == PrinterConnection.Network ? "network" : "usb"
            : "none";

        // Redraws the sidebar's update line whenever the update service reports progress. Dispose
        // removes this handler again.
        Updates.Changed += OnUpdatesChanged;

        // Outside a test run, a newer version is installed before the shop is set up.
        if (!SetupState.TestRun)
        {
            // If an update is already downloaded, it is applied and the app restarts at once,
            // before any setup data exists. Otherwise the service is asked to restart when a
            // download finishes, and a check is started without awaiting it.
            if (Updates.Stage == UpdateStage.Ready)
                Updates.ApplyNowAndRestart();   // a new version is already on disk
            else
            {
                Updates.RestartWhenReady = true;
                Updates.CheckAsync();   // installs the moment the download ends
            }
        }
    }

    /// <summary>
    /// The Restarting arm comes first so the installing message wins over whatever stage is
    /// current. Any stage not listed yields null, and the sidebar then shows no update line.
    /// </summary>
    private string? WizardUpdateText => Updates.Stage switch
    {
        _ when Updates.Restarting => Lang.T("Installing version {0} — DorviNor will restart…", Updates.NewVersion ?? ""),
        UpdateStage.Checking => Lang.T("Checking for a newer version…"),
        UpdateStage.Downloading => Lang.T("Downloading version {0}… {1}%", Updates.NewVersion ?? "", Updates.Percent),
        UpdateStage.Ready => Lang.T("Version {0} ready — restart to use it", Updates.NewVersion ?? ""),
        UpdateStage.UpToDate => Lang.T("Up to date ✓"),
        _ => null,
    };

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, which is needed when the
    /// Changed event is raised from a thread other than the renderer's.
    /// </summary>
    private void OnUpdatesChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unhooks the update handler and withdraws the restart request, so an update finishing after
    /// the wizard closes does not restart the app because of a flag the wizard set.
    /// </summary>
    public void Dispose()
    {
        Updates.Changed -= OnUpdatesChanged;
        Updates.RestartWhenReady = false;
    }

    // ----- Navigation -----------------------------------------------------

    private void Next()
    {
        // Check tries its rules for the step in order and returns the first message that applies;
        // the user stays on the step with it. On step 2 a blank name is reported before a missing
        // branch code, and a two-character name only once a code is present. On step 3 a weak PIN
        // is reported before a missing name. Step 4 passes in a test run, once activated, or with
        // "later" while activation isn't required. Steps 0, 1 and 5 have no rules.
        error = Check(step);
        if (error is not null) return;

        // A printer is connected but never tested — ask once before moving on.
        if (step == 6 && printerMode != "none" && !printerOk && !printerWarned)
        {
            // The flag is set before returning, so the tap that shows this message is the only one
            // held back. The next tap on Next continues, as the message says.
            printerWarned = true;
            error = Lang.T("You haven't printed a test yet. Tap Print Test to check the printer — or tap Next again to continue.");
            return;
        }

        // Only leaving the first step clears RestartWhenReady. While the user is still on the
        // language step, a finished update may restart the app.
        if (step == 0)
            // The shop is choosing to set up — an update finishing later
            // must not restart the app now.
            Updates.RestartWhenReady = false;

        // The increment cannot pass the review step, because the footer replaces Next with Finish
        // once step reaches LastStep.
        step++;
        // Entering the account step pre-fills the trial mobile number from the shop phone typed on
        // step 2, unless a mobile number was already typed.
        if (step == 4 && trialPhone.Length == 0) trialPhone = store.Phone ?? "";
        // The download is started without awaiting so the price step appears immediately.
        // LoadFullAsync redraws the component itself when it ends.
        if (step == 5) _ = LoadFullAsync();
    }

    private void Back()
    {
        // Back never validates, so a step can be left with invalid input. Next and FinishAsync
        // check it again later.
        error = null;
        if (step > 0) step--;
    }

    /// <summary>Validation for one step. Returns a message, or null when OK.</summary>
    private string? Check(int s) => s switch
    {
        2 when string.IsNullOrWhiteSpace(store.DisplayName)
            => Lang.T("Enter the Store Display Name."),
        2 when StoreSettingsService.CleanCode(store.BranchCode).Length == 0
            => Lang.T("Enter a Branch Code (letters/numbers)."),
        2 when store.DisplayName.Trim().Length < 3
            => Lang.T("The shop name is too short — type the full name customers know."),
        2 when StoreSettingsService.CleanCode(store.BranchCode).Length < 2
            => Lang.T("Use 2–4 letters for the branch code, e.g. SB."),
        2 when !PhoneOk(store.Phone) => Lang.T("Check the shop's phone number (at least 9 digits)."),
        2 when !PhoneOk(store.WhatsApp) => Lang.T("Check the WhatsApp number (at least 9 digits)."),

        3 when ownerPin is not null && WeakPin(ownerPin)
            => Lang.T("Choose a harder PIN — not the same digit repeated and not 123456."),
        3 when string.IsNullOrWhiteSpace(ownerName)
            => Lang.T("Enter your name."),
        3 when ownerPin is null
            => Lang.T("Choose your PIN on the keypad (type it twice)."),

        4 when !SetupState.TestRun && !Licence.IsActivated
               && !(accountMode == "later" && !LicenceService.RequireActivation)
            => Lang.T("Start the free trial (or type your activation code) to continue."),

        6 when printerMode == "usb" && string.IsNullOrWhiteSpace(receipt.PrinterName)
            => Lang.T("Tap your printer, or choose “No printer / later”."),
        6 when printerMode == "network" && string.IsNullOrWhiteSpace(receipt.NetworkAddress)
            => Lang.T("Type the printer's IP address, or choose “No printer / later”."),

        _ => null,
    };

    // ----- Language -------------------------------------------------------

    private void ChooseLanguage(string code)
    {
        // The chosen code is kept here because FinishAsync passes it to CreateOwnerAsync as the
        // owner's language.
        languageCode = code;
        Lang.Set(code);   // re-renders every translated string in the wizard at once
    }

    // ----- Restore an old shop PC from the cloud backup -------------------

    /// <summary>
    /// A shop that lost its PC (stolen, broken) types a fresh activation code
    /// for THIS branch. The wizard activates this PC, downloads the branch's
    /// newest backup, restores the whole shop from it and restarts into the
    /// restored shop.
    /// </summary>
    private async Task RestoreFromCloudAsync()
    {
        // A tap while a restore is already running does nothing. So does any tap once an update is
        // restarting the app.
        if (restoring || Updates.Restarting) return;
        Updates.RestartWhenReady = false;   // an update must not restart the app mid-restore
        restoring = true;
        restoreError = null;
        try
        {
            // An already-activated PC skips activation, so restoreCode matters only on a fresh PC.
            // The code box is disabled in that case.
            if (!Cloud.IsActivated)
            {
                restoreStatus = Lang.T("Activating this PC…");
                // StateHasChanged before each awaited stage lets the status text appear while that
                // stage runs. Otherwise the click handler's own re-render would come only after
                // the whole method finished.
                StateHasChanged();
                // ActivateAsync returns an error message or null. On a message, the restore stops
                // with it shown and nothing is downloaded.
                var err = await Licence.ActivateAsync(restoreCode);
                if (err is not null) { restoreStatus = null; restoreError = err; return; }
            }

            restoreStatus = Lang.T("Downloading the newest backup…");
            StateHasChanged();
            // DownloadLatestAsync returns a file path or an error message. A null path stops the
            // restore and shows that message.
            var (path, dlError) = await Cloud.DownloadLatestAsync();
            if (path is null) { restoreStatus = null; restoreError = dlError; return; }

            restoreStatus = Lang.T("Restoring the shop…");
            StateHasChanged();
            // settingsOnly: false requests a restore of the whole backup. The failure message
            // returned by the backup service is passed through Lang.T before display.
            var (ok, message) = await Backup.RestoreAsync(path, settingsOnly: false);
            if (!ok) { restoreStatus = null; restoreError = Lang.T(message); return; }

            // The cloud state is saved only after a successful restore, just before the success
            // message and restart.
            await Cloud.SaveStateAsync();
            restoreStatus = Lang.T("Restored ✓ DorviNor will now restart.");
            StateHasChanged();
            // The 1.5-second pause keeps the success message on screen before the app relaunches.
            await Task.Delay(1500);
            BackupService.RestartApp();     // relaunches onto the restored shop
        }
        catch (Exception ex)
        {
            // Any exception from any stage is logged and shown with its message. The finally block
            // then re-enables the button, so the restore can be tried again.
            ErrorLog.Write("Restore from DorviNor cloud", ex);
            restoreStatus = null;
            restoreError = Lang.T("Restore failed: {0}", ex.Message);
        }
        finally
        {
            restoring = false;
            StateHasChanged();
        }
    }

    // ----- Country & shop details -----------------------------------------

    private void NameTyped(ChangeEventArgs e)
    {
        // e.Value is the raw input text, and null becomes an empty string, so DisplayName is never
        // null after typing.
        store.DisplayName = e.Value?.ToString() ?? "";
        // While no branch code has been typed or assigned, each keystroke in the name replaces the
        // code with a fresh suggestion.
        if (!codeEdited) store.BranchCode = SuggestCode(store.DisplayName);
    }

    private void CodeTyped(ChangeEventArgs e)
    {
        // The typed text is passed through CleanCode before storing, so the box shows only what
        // CleanCode keeps. An empty result turns name-based suggestions back on.
        store.BranchCode = StoreSettingsService.CleanCode(e.Value?.ToString());
        codeEdited = store.BranchCode.Length > 0;
    }

    /// <summary>First letters of the last two words, or the first two letters of a one-word name.</summary>
    private static string SuggestCode(string name)
    {
        // Splits on spaces, hyphens, en dashes and ampersands, cleans each word, and drops words
        // that clean to nothing. For "Sunny Wash & Fold" the words are Sunny, Wash and Fold, and
        // the last two give their first characters. A one-word name such as "Bubbles" gives its
        // first two characters. An empty or all-symbol name gives "".
        var words = name.Split(new[] { ' ', '-', '–', '&' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(StoreSettingsService.CleanCode)
            .Where(w => w.Length > 0)
            .ToList();
        if (words.Count == 0) return "";
        // Math.Min clamps the range, so a single-character word returns that character instead of
        // throwing.
        if (words.Count == 1) return words[0][..Math.Min(2, words[0].Length)];
        return string.Concat(words.TakeLast(2).Select(w => w[0]));
    }

    /// <summary>Once a shop is activated the branch code comes from DorviNor admin.</summary>
    private bool BranchCodeLocked => !SetupState.TestRun && Licence.IsActivated;

    // ----- Account (free trial / activation) ------------------------------

    private string AccountText
    {
        // Builds the review line from the licence: "Test run", "Not activated yet", the local
        // trial end date for status "trial", or plan and company name for any other status.
        get
        {
            if (SetupState.TestRun) return Lang.T("Test run");
            // Info is consulted only when IsActivated is true. Otherwise the line reads "Not
            // activated yet" even if Info holds something.
            var info = Licence.IsActivated ? Licence.Info : null;
            if (info is null) return Lang.T("Not activated yet");
            return info.Status == "trial"
                ? Lang.T("Free trial until {0}", info.ExpiresAt.ToLocalTime()
                    .ToString(Dates.F("dd MMM yyyy"), CultureInfo.InvariantCulture))
                : info.PlanName + " • " + info.CompanyName;
        }
    }

    /// <summary>
    /// Switching mode clears both the account error and the step error, so a message from the other
    /// form does not linger. Choosing the trial also pre-fills the mobile number from the shop
    /// phone when it is empty.
    /// </summary>
    private void ChooseAccount(string mode)
    {
        accountMode = mode;
        accountError = null;
        error = null;
        // The pre-fill here and in Next uses the shop phone as typed on step 2, not a cleaned form
        // of it.
        if (mode == "trial" && trialPhone.Length == 0) trialPhone = store.Phone ?? "";
    }

    /// <summary>An empty number is fine; otherwise it needs at least 9 digits.</summary>
    private static bool PhoneOk(string? phone) =>
        string.IsNullOrWhiteSpace(phone) || DigitsOf(phone).Length >= 9;

    /// <summary>The same digit repeated, or a straight run up or down.</summary>
    private static bool WeakPin(string pin) =>
        pin.Distinct().Count() == 1 || "0123456789".Contains(pin) || "9876543210".Contains(pin);

    /// <summary>
    /// Keeps only ASCII digits. PhoneOk, the trial mobile check and the trial code all rely on it.
    /// For example "+60 12-345 678" becomes "6012345678", ten digits, which passes the nine-digit
    /// rule, and null gives "".
    /// </summary>
    private static string DigitsOf(string? text) =>
        new((text ?? "").Where(char.IsAsciiDigit).ToArray());

    /// <summary>The details saved on the DorviNor licence/admin side.</summary>
    private TrialDetails TrialData() => new(
        trialEmail.Trim(),
        trialPhone.Trim(),
        store.DisplayName.Trim(),
        ownerName.Trim(),
        StoreSettingsService.CleanCode(store.BranchCode),
        store.CountryCode ?? "MY");

    /// <summary>
    /// Step 1: confirm email + mobile, then email a 6-digit code to the
    /// owner. The owner reads it back at step 2 — that proves they see
    /// this email.
    /// </summary>
    private async Task SendTrialCodeAsync()
    {
        // Runs the local checks first, so no request is sent for an obviously incomplete email or
        // mobile number.
        accountError = null;
        var email = trialEmail.Trim();
        if (email.Length < 6 || !email.Contains('@') || !email.Contains('.'))
        {
            accountError = Lang.T("Type the owner's email address.");
            return;
        }
        // Unlike the shop phone on step 2, which may be empty, the trial mobile must have at least
        // nine digits.
        if (DigitsOf(trialPhone).Length < 9)
        {
            accountError = Lang.T("Type the shop's mobile number.");
            return;
        }

        // accountBusy disables the form until the call returns, and the finally block clears it
        // even when the call throws.
        accountBusy = true;
        try
        {
            // TrialData sends the trimmed email, mobile, shop name and owner name, the cleaned
            // branch code, and the country code, using "MY" when none is set. A null result means
            // the code was sent.
            accountError = await Licence.SendTrialCodeAsync(TrialData());
            if (accountError is null)
            {
                // Moving to the code stage clears any earlier code, so a resend starts with an
                // empty box.
                codeSent = true;
                trialCode = "";
            }
        }
        finally { accountBusy = false; }
    }

    /// <summary>Back to step 1 to fix a typo in the email or number.</summary>
    private void ChangeTrialEmail()
    {
        // Returning to the first stage unlocks the email and mobile boxes. The next send goes out
        // with the corrected details.
        codeSent = false;
        trialCode = "";
        accountError = null;
    }

    /// <summary>Step 2: the typed code is sent together with the owner/shop details.</summary>
    private async Task StartTrialAsync()
    {
        accountError = null;
        accountBusy = true;
        try
        {
            // Only the digits of the typed code are sent, so spaces pasted with it are ignored.
            // The same TrialData is sent again, which is why its fields were locked after the
            // first send.
            accountError = await Licence.StartTrialAsync(TrialData(), DigitsOf(trialCode));
            // After a successful trial, the branch code assigned on the licence side replaces the
            // local one.
            if (accountError is null) UseAccountBranchCode();
        }
        finally { accountBusy = false; }
    }

    private async Task ActivateWithCodeAsync()
    {
        accountError = null;
        accountBusy = true;
        try
        {
            // Follows the same pattern as the trial: an error text or null, and on success the
            // assigned branch code is applied.
            accountError = await Licence.ActivateAsync(activationCode);
            if (accountError is null) UseAccountBranchCode();
        }
        finally { accountBusy = false; }
    }

    /// <summary>The branch code assigned by DorviNor admin replaces whatever was typed.</summary>
    private void UseAccountBranchCode()
    {
        // Clearing error removes a step-4 "start the trial" message left by an earlier Next once
        // the account is set up.
        error = null;
        var assigned = StoreSettingsService.CleanCode(Licence.Info?.BranchCode);
        // An empty assigned code leaves the typed code alone. A non-empty one also marks the code
        // as chosen, so later name edits no longer overwrite it, and BranchCodeLocked now disables
        // the box.
        if (assigned.Length > 0)
        {
            store.BranchCode = assigned;
            codeEdited = true;
        }
    }

    // ----- Owner & PIN ----------------------------------------------------

    /// <summary>
    /// PIN keypad: the first entry becomes the PIN, then it must be typed
    /// again (<see cref="pinFirst"/> holds it while confirming).
    /// </summary>
    private void PinEntered(string pin)
    {
        // Each PIN submitted by the keypad arrives here. A first entry must pass
        // AuthService.ValidatePin, then the 1234 test, then WeakPin, and only then is kept in
        // pinFirst. On the second entry, a match becomes ownerPin and a mismatch discards the
        // first entry.
        pinError = null;
        if (pinFirst is null)
        {
            pinError = AuthService.ValidatePin(pin);
            if (pinError is null && pin == "1234")
                pinError = Lang.T("Choose a PIN other than 1234.");
            // WeakPin refuses a PIN of one repeated digit, or one that is a run inside
            // "0123456789" or "9876543210". So 111111, 123456 and 4321 are refused, while 1357 and
            // 124578 pass. Check(3) applies the same test again at Next and Finish.
            if (pinError is null && WeakPin(pin))
                pinError = Lang.T("Choose a harder PIN — not the same digit repeated and not 123456.");
            if (pinError is null) pinFirst = pin;
            return;
        }

        if (pin != pinFirst)
        {
            pinError = Lang.T("The two PINs are different — start again.");
            // Clearing pinFirst makes the next keypad entry a new first PIN. pinStage is not
            // bumped here, so the same keypad instance stays on screen.
            pinFirst = null;
            return;
        }

        // Setting ownerPin hides the keypad on the next render and shows "PIN set". The step error
        // is cleared so a "choose your PIN" message disappears.
        ownerPin = pin;
        error = null;
    }

    /// <summary>
    /// Clears every piece of PIN state, returning the owner step to a blank first entry.
    /// </summary>
    private void ResetPin()
    {
        ownerPin = null;
        pinFirst = null;
        pinError = null;
        pinStage++;    // recreates the keypad at step 1
    }

    // ----- Receipts & printing --------------------------------------------

    private async Task ChooseUsbAsync()
    {
        // The mode is set before the await, so the USB section appears at once, showing the
        // previous list until the lookup finishes.
        printerMode = "usb";
        // Task.Run moves the installed-printer lookup off the UI path. The result replaces the old
        // list, which is why Refresh calls this same method.
        usbPrinters = await Task.Run(PrinterService.InstalledPrinters);
    }

    private async Task FindNetworkAsync()
    {
        // searching disables the Find button and changes its text while the scan runs.
        searching = true;
        // Scans on the configured port, or on 9100 when the saved port is zero or negative.
        networkFound = await PrinterService.FindNetworkPrintersAsync(
            receipt.NetworkPort > 0 ? receipt.NetworkPort : 9100);
        searching = false;
        // With exactly one printer found, its address is filled in. With several, the user taps
        // one chip.
        if (networkFound.Count == 1) receipt.NetworkAddress = networkFound[0];
    }

    private void SetPaper(int mm)
    {
        // 58 mm paper gets 32 characters per line, and any other width, including 80 mm, gets 48.
        receipt.PaperWidthMm = mm;
        receipt.CharsPerLine = mm == 58 ? 32 : 48;
    }

    /// <summary>
    /// A printer counts as chosen only when the field for the current mode is filled. This enables
    /// Print Test and matches the step-6 rules in Check.
    /// </summary>
    private bool PrinterChosen => printerMode switch
    {
        "usb" => !string.IsNullOrWhiteSpace(receipt.PrinterName),
        "network" => !string.IsNullOrWhiteSpace(receipt.NetworkAddress),
        _ => false,
    };

    private void ApplyPrinterMode()
    {
        // Both "usb" and "none" store the USB connection type. "none" is expressed by clearing
        // both the printer name and the address instead.
        receipt.Connection = printerMode == "network" ? PrinterConnection.Network : PrinterConnection.Usb;
        if (printerMode == "none")
        {
            receipt.PrinterName = "";
            receipt.NetworkAddress = "";
        }
        // Clearing the field of the unused connection leaves only one of name or address set, so
        // the saved receipt settings describe a single printer.
        if (printerMode == "usb") receipt.NetworkAddress = "";
        if (printerMode == "network") receipt.PrinterName = "";
        // A missing or non-positive port becomes 9100, the same default FindNetworkAsync scans.
        if (receipt.NetworkPort <= 0) receipt.NetworkPort = 9100;
    }

    /// <summary>
    /// ApplyPrinterMode runs first, so the test uses exactly the fields that FinishAsync will save.
    /// </summary>
    private async Task TestPrintAsync()
    {
        ApplyPrinterMode();
        testing = true;
        // PrintTestAsync returns a problem text or null. Null marks the printer as tested and
        // shows the "check the printer" note, while any text is shown as an error.
        var problem = await Printer.PrintTestAsync(receipt);
        testing = false;
        printerOk = problem is null;
        printerMessage = problem ?? Lang.T("Test sent ✓ — check the printer");
    }

    /// <summary>Test run only — leave without saving.</summary>
    private void CloseTest()
    {
        // Runs from Close test and from FinishAsync in a test run. Auth.ApplyLanguage is called
        // before leaving because ChooseLanguage changed the language globally through Lang.Set.
        Auth.ApplyLanguage();
        SetupState.Finished();
    }

    // ----- Review + finish ------------------------------------------------

    private string TemplateName => priceChoice == "full"
        ? Lang.T("Full price list") + " • " + FullCountText
        : Lang.T("Empty price list");

    /// <summary>
    /// The review line shows the USB printer name, the network address, or the no-printer text.
    /// </summary>
    private string PrinterText => printerMode switch
    {
        "usb" => receipt.PrinterName,
        "network" => Lang.T("Printer at {0}", receipt.NetworkAddress),
        _ => Lang.T("No printer / later"),
    };

    /// <summary>
    /// Loops over steps 0 to 6. A step made invalid after it was passed, such as a printer cleared
    /// after going Back, sends the user there with its message before anything is saved.
    /// </summary>
    private async Task FinishAsync()
    {
        // Re-check everything, jump back to the first step that is wrong.
        for (var s = 0; s < LastStep; s++)
        {
            error = Check(s);
            if (error is not null) { step = s; return; }
        }

        // A test run stops here after the same checks, saving nothing.
        if (SetupState.TestRun) { CloseTest(); return; }

        busy = true;
        error = null;
        try
        {
            // The code is cleaned once more and copied into OrderPrefix, so order numbers start
            // with the branch code. The name is trimmed so stray spaces are not saved.
            store.BranchCode = StoreSettingsService.CleanCode(store.BranchCode);
            store.OrderPrefix = store.BranchCode;
            store.DisplayName = store.DisplayName.Trim();

            // Each save returns null or an error message. The store goes first, and a failure
            // sends the user back to step 2.
            error = await Store.SaveAsync(store);
            if (error != null) { step = 2; return; }

            // The empty choice applies Templates.BuiltInEmpty(). A null template is skipped
            // instead of failing, and the apply call is made with newShop: true.
            var template = priceChoice == "full" ? FullTemplate : Templates.BuiltInEmpty();
            if (template is not null)
            {
                error = await Templates.ApplyAsync(template, new TemplateApplyOptions(), newShop: true);
                // A failure after the store save leaves the earlier saves in place. The user is
                // sent to the matching step, and Finish can be tapped again.
                if (error != null) { step = 5; return; }
            }

            // The printer fields are normalised. The working receipt settings then replace
            // Receipts on a fresh CloneCurrent, so the other POS settings keep their current
            // values.
            ApplyPrinterMode();
            var pos = Pos.CloneCurrent();
            pos.Receipts = receipt;
            error = await Pos.SaveAsync(pos);
            if (error != null) { step = 6; return; }

            // The owner login is created last, after all settings are saved. ownerPin is non-null
            // here because Check(3) passed in the loop above.
            error = await Auth.CreateOwnerAsync(ownerName, ownerPin!, languageCode);
            if (error != null) { step = 3; return; }

            // Show the "Getting started" checklist on the next Dashboard only
            // for a real new shop — never on a restored or recovered one.
            GettingStarted.StartForNewShop();

            // Reached only when every save returned null. The getting-started call just above is
            // likewise made only on this path, and not after a cloud restore.
            SetupState.Finished();
        }
        catch (Exception ex)
        {
            // Any exception is logged and shown on the review step. busy is cleared in finally, so
            // Finish can be tapped again.
            ErrorLog.Write("Setup wizard", ex);
            error = Lang.T("Save failed: {0}", ex.Message);
        }
        finally { busy = false; }
    }

    // ----- Layout ---------------------------------------------------------

    private EventCallback<MouseEventArgs> Click(Action action) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, action);

    /// <summary>
    /// The two overloads let handlers be plain or async. Both are created with this component as
    /// receiver, so Blazor re-renders it after the handler finishes.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Func<Task> action) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, action);

    /// <summary>Two-way binds a text box: "value" at <paramref name="sequence"/>, "oninput" right after it.</summary>
    private void AddTextBinding(RenderTreeBuilder builder, int sequence, string? value, Action<string> setter)
    {
        // The value goes at sequence and the oninput binder at sequence + 1, so callers skip one
        // number after each binding (129 then 131, 227 then 229). SetUpdatesAttributeName tells
        // the renderer that this event updates "value", keeping its record of the box in step with
        // what was typed.
        builder.AddAttribute(sequence, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(sequence + 1, "oninput", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
    }

    /// <summary>
    /// Sequence numbers are fixed literals, unique across these render methods, so the renderer can
    /// match frames between renders. Loops reuse the same numbers for each item. A new element
    /// needs an unused number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wiz-screen");

        RenderSidebar(builder);

        builder.AddMarkupContent(32, "\n\n    ");
        builder.OpenElement(33, "main");
        builder.AddAttribute(34, "class", "wiz-main");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "wiz-body");

        RenderGuide(builder);

        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "wiz-content");
        // Next, Back and GoTo keep step within 0–7, and each value has its own render method. Any
        // other value would draw an empty content area.
        switch (step)
        {
            case 0: RenderLanguageStep(builder); break;
            case 1: RenderCountryStep(builder); break;
            case 2: RenderShopStep(builder); break;
            case 3: RenderOwnerStep(builder); break;
            case 4: RenderAccountStep(builder); break;
            case 5: RenderPriceStep(builder); break;
            case 6: RenderPrinterStep(builder); break;
            case 7: RenderReviewStep(builder); break;
        }
        // The step error is drawn inside the content area, below whichever step is shown.
        if (!string.IsNullOrEmpty(error))
        {
            builder.OpenElement(702, "div");
            builder.AddAttribute(703, "class", "rp-empty error");
            builder.AddContent(704, error);
            builder.CloseElement();
        }
        builder.CloseElement();   // wiz-content
        builder.CloseElement();   // wiz-body

        builder.AddMarkupContent(705, "\n\n        ");
        RenderFooter(builder);

        builder.CloseElement();   // main
        builder.CloseElement();   // wiz-screen
    }

    /// <summary>
    /// Draws the logo, the numbered step list and the version line. Steps before the current one
    /// get class "done" and a tick, the current one gets "on", and later ones show their number.
    /// </summary>
    private void RenderSidebar(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "aside");
        builder.AddAttribute(3, "class", "wiz-steps");
        builder.AddMarkupContent(4, "<img src=\"images/dorvinor-logo.png\" alt=\"DorviNor\" class=\"wiz-logo logo-on-dark\">\n        <img src=\"images/dorvinor-logo-light.png\" alt=\"DorviNor\" class=\"wiz-logo logo-on-light\">\n        ");
        builder.OpenElement(5, "h1");
        builder.AddContent(6, Lang.T("Welcome to DorviNor"));
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n        ");
        builder.OpenElement(8, "p");
        builder.AddContent(9, Lang.T("Let's set up this shop. It takes about 3 minutes."));
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n\n        ");

        builder.OpenElement(11, "ol");
        for (var i = 0; i < StepNames.Length; i++)
        {
            builder.OpenElement(12, "li");
            builder.AddAttribute(13, "class", i == step ? "on" : i < step ? "done" : "");
            builder.OpenElement(14, "span");
            builder.AddContent(15, i < step ? "✓" : (i + 1).ToString());
            builder.CloseElement();
            builder.AddMarkupContent(16, "\n                    ");
            builder.AddContent(17, Lang.T(StepNames[i]));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n\n        ");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "wiz-version");
        builder.OpenElement(21, "strong");
        builder.AddContent(22, Lang.T("DorviNor version"));
        builder.AddContent(23, " ");
        builder.AddContent(24, Updates.CurrentVersion);
        builder.CloseElement();
        // The update text is computed once per render. When WizardUpdateText is null or empty, no
        // line is drawn.
        var updateText = WizardUpdateText;
        if (!string.IsNullOrEmpty(updateText))
        {
            builder.OpenElement(25, "small");
            builder.AddAttribute(26, "class", Updates.Restarting ? "busy" : "");
            builder.AddContent(27, updateText);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The test-run banner appears only in a test run, matching the early returns in the
        // language and account steps.
        if (SetupState.TestRun)
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "wiz-test");
            builder.AddMarkupContent(30, "🧪 ");
            builder.AddContent(31, Lang.T("Test run — nothing is saved."));
            builder.CloseElement();
        }
        builder.CloseElement();   // aside
    }

    private void RenderGuide(RenderTreeBuilder builder)
    {
        // ElementAtOrDefault yields null for a step with no guide entry, which skips the panel
        // instead of throwing.
        var guide = Guides.ElementAtOrDefault(step);
        if (guide is null) return;

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "wiz-guide");

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "wiz-guide-head");
        builder.OpenElement(41, "span");
        builder.AddAttribute(42, "class", "wiz-guide-step");
        builder.AddContent(43, Lang.T("Step {0} of {1}", step + 1, StepNames.Length));
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n                        ");
        builder.OpenElement(45, "span");
        builder.AddAttribute(46, "class", "wiz-guide-time");
        builder.AddMarkupContent(47, "⏱ ");
        builder.AddContent(48, Lang.T(guide.Time));
        builder.CloseElement();
        // Exactly one of Show help or Hide help is drawn, each flipping guideOpen. The component
        // re-renders after the tap because Click binds the lambda to it.
        if (!guideOpen)
        {
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "type", "button");
            builder.AddAttribute(51, "class", "wiz-guide-toggle");
            builder.AddAttribute(52, "onclick", Click(() => guideOpen = true));
            builder.AddMarkupContent(53, "💡 ");
            builder.AddContent(54, Lang.T("Show help"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(55, "button");
            builder.AddAttribute(56, "type", "button");
            builder.AddAttribute(57, "class", "wiz-guide-toggle");
            builder.AddAttribute(58, "onclick", Click(() => guideOpen = false));
            builder.AddMarkupContent(59, "✕ ");
            builder.AddContent(60, Lang.T("Hide help"));
            builder.CloseElement();
        }
        builder.CloseElement();

        // The four parts of the guide are drawn only while the panel is open. The head with step
        // number and time is always drawn.
        if (guideOpen)
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "wiz-guide-grid");

            builder.OpenElement(63, "div");
            builder.OpenElement(64, "b");
            builder.AddMarkupContent(65, "💡 ");
            builder.AddContent(66, Lang.T("What is this?"));
            builder.CloseElement();
            builder.OpenElement(67, "span");
            builder.AddContent(68, Lang.T(guide.What));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(69, "\n                            ");

            builder.OpenElement(70, "div");
            builder.OpenElement(71, "b");
            builder.AddMarkupContent(72, "✏\uFE0F ");
            builder.AddContent(73, Lang.T("Example"));
            builder.CloseElement();
            builder.OpenElement(74, "span");
            builder.AddContent(75, Lang.T(guide.Example));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(76, "\n                            ");

            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "tip");
            builder.OpenElement(79, "b");
            builder.AddMarkupContent(80, "⚠\uFE0F ");
            builder.AddContent(81, Lang.T("Important"));
            builder.CloseElement();
            builder.OpenElement(82, "span");
            builder.AddContent(83, Lang.T(guide.Tip));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(84, "\n                            ");

            builder.OpenElement(85, "div");
            builder.OpenElement(86, "b");
            builder.AddMarkupContent(87, "➡\uFE0F ");
            builder.AddContent(88, Lang.T("Next"));
            builder.CloseElement();
            builder.OpenElement(89, "span");
            builder.AddContent(90, Lang.T(guide.Next));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();   // wiz-guide
    }

    private void RenderLanguageStep(RenderTreeBuilder builder)
    {
        builder.OpenElement(93, "h2");
        builder.AddMarkupContent(94, "🌐 ");
        builder.AddContent(95, Lang.T("Choose your language"));
        builder.CloseElement();
        builder.AddMarkupContent(96, "\n                    ");
        builder.OpenElement(97, "p");
        builder.AddContent(98, Lang.T("Used on the screens. Each staff member can pick their own later."));
        builder.CloseElement();
        builder.AddMarkupContent(99, "\n                    ");

        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "wiz-big-choices");
        // One button per entry in Lang.All, with the current code highlighted. Each foreach
        // iteration has its own option variable, so every lambda selects its own language.
        foreach (var option in Lang.All)
        {
            builder.OpenElement(102, "button");
            builder.AddAttribute(103, "type", "button");
            builder.AddAttribute(104, "class", languageCode == option.Code ? "wiz-big on" : "wiz-big");
            builder.AddAttribute(105, "onclick", Click(() => ChooseLanguage(option.Code)));
            builder.OpenElement(106, "strong");
            builder.AddContent(107, option.Name);
            builder.CloseElement();
            builder.AddMarkupContent(108, "\n                                ");
            builder.OpenElement(109, "small");
            builder.AddContent(110, option.EnglishName);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // A test run ends the language step here, hiding the restore panel.
        if (SetupState.TestRun) return;

        builder.OpenElement(111, "div");
        builder.AddAttribute(112, "class", "wiz-restore");
        builder.OpenElement(113, "h3");
        builder.AddMarkupContent(114, "☁ ");
        builder.AddContent(115, Lang.T("Replacing a shop PC?"));
        builder.CloseElement();
        builder.AddMarkupContent(116, "\n                            ");
        builder.OpenElement(117, "p");
        builder.AddContent(118, Lang.T("If this branch's old PC was stolen or broke, make a new activation code for the branch in admin.laundry-portal.example and type it here. DorviNor downloads the branch's newest backup and restores everything."));
        builder.CloseElement();
        builder.AddMarkupContent(119, "\n                            ");

        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "wiz-restore-row");
        builder.OpenElement(122, "input");
        builder.AddAttribute(123, "type", "text");
        builder.AddAttribute(124, "placeholder", "WV-XXXX-XXXX");
        // The code box is disabled once this PC is activated, because RestoreFromCloudAsync then
        // skips activation and does not use the code.
        builder.AddAttribute(125, "disabled", restoring || Cloud.IsActivated);
        builder.AddAttribute(126, "maxlength", "40");
        builder.AddAttribute(127, "autocomplete", "off");
        builder.AddAttribute(128, "spellcheck", "false");
        // restoreCode is bound two-way and passed to ActivateAsync exactly as typed.
        AddTextBinding(builder, 129, restoreCode, v => restoreCode = v);
        builder.CloseElement();
        builder.AddMarkupContent(131, "\n                                ");
        builder.OpenElement(132, "button");
        builder.AddAttribute(133, "type", "button");
        builder.AddAttribute(134, "class", "wiz-secondary");
        builder.AddAttribute(135, "disabled", restoring);
        builder.AddAttribute(136, "onclick", Click(RestoreFromCloudAsync));
        builder.AddContent(137, restoring ? Lang.T("Restoring…") : "☁ " + Lang.T("Restore from DorviNor cloud"));
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrEmpty(restoreStatus))
        {
            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "class", "wiz-restore-status");
            builder.AddContent(140, restoreStatus);
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(restoreError))
        {
            builder.OpenElement(141, "div");
            builder.AddAttribute(142, "class", "rp-empty error");
            builder.AddContent(143, restoreError);
            builder.CloseElement();
        }
        builder.OpenElement(144, "small");
        builder.AddContent(145, Lang.T("No free device left? In admin.laundry-portal.example, remove the old PC from the branch first."));
        builder.CloseElement();
        builder.CloseElement();   // wiz-restore
    }

    private void RenderCountryStep(RenderTreeBuilder builder)
    {
        builder.OpenElement(146, "h2");
        builder.AddMarkupContent(147, "🗺 ");
        builder.AddContent(148, Lang.T("Where is the shop?"));
        builder.CloseElement();
        builder.AddMarkupContent(149, "\n                    ");
        builder.OpenElement(150, "p");
        builder.AddContent(151, Lang.T("Fills in the currency, tax name, phone code and date format. You can change them in Store & Branch."));
        builder.CloseElement();
        builder.AddMarkupContent(152, "\n                    ");

        builder.OpenElement(153, "div");
        builder.AddAttribute(154, "class", "set-chips wiz-chips");
        // Tapping a country calls ApplyCountry on the working store, which fills currency, tax
        // name, phone code and date format. The chip matching store.CountryCode is highlighted.
        foreach (var country in CountryPresets.All)
        {
            builder.OpenElement(155, "button");
            builder.AddAttribute(156, "type", "button");
            builder.AddAttribute(157, "class", store.CountryCode == country.Code ? "set-chip on" : "set-chip");
            builder.AddAttribute(158, "onclick", Click(() => store.ApplyCountry(country)));
            builder.AddContent(159, country.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(160, "\n                    ");

        builder.OpenElement(161, "div");
        builder.AddAttribute(162, "class", "wiz-summary");
        builder.OpenElement(163, "span");
        builder.AddMarkupContent(164, "💰 ");
        builder.AddContent(165, store.CurrencySymbol);
        builder.CloseElement();
        builder.AddMarkupContent(166, "\n                        ");
        builder.OpenElement(167, "span");
        builder.AddMarkupContent(168, "🧾 ");
        // An empty tax name shows a dash so the summary keeps its four parts.
        builder.AddContent(169, string.IsNullOrEmpty(store.TaxName) ? "—" : store.TaxName);
        builder.CloseElement();
        builder.AddMarkupContent(170, "\n                        ");
        builder.OpenElement(171, "span");
        builder.AddMarkupContent(172, "📞 +");
        builder.AddContent(173, store.PhoneCountryCode);
        builder.CloseElement();
        builder.AddMarkupContent(174, "\n                        ");
        builder.OpenElement(175, "span");
        builder.AddMarkupContent(176, "📅 ");
        // Today's date is formatted with the country's DateFormat under the invariant culture, as
        // a preview of the date style.
        builder.AddContent(177, DateTime.Today.ToString(store.DateFormat, CultureInfo.InvariantCulture));
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderShopStep(RenderTreeBuilder builder)
    {
        builder.OpenElement(178, "h2");
        builder.AddMarkupContent(179, "🏪 ");
        builder.AddContent(180, Lang.T("Shop details"));
        builder.CloseElement();
        builder.AddMarkupContent(181, "\n                    ");
        builder.OpenElement(182, "p");
        builder.AddContent(183, Lang.T("Printed on receipts and shown on the screen. The logo can be added later in Store & Branch."));
        builder.CloseElement();
        builder.AddMarkupContent(184, "\n                    ");

        // Shop name
        builder.OpenElement(185, "div");
        builder.AddAttribute(186, "class", "storebranch-field");
        builder.OpenElement(187, "label");
        builder.AddContent(188, Lang.T("Store Display Name"));
        builder.AddContent(189, " ");
        builder.AddMarkupContent(190, "<span>*</span>");
        builder.CloseElement();
        builder.AddMarkupContent(191, "\n                        ");
        builder.OpenElement(192, "input");
        builder.AddAttribute(193, "type", "text");
        builder.AddAttribute(194, "maxlength", "80");
        // The name box sets value and oninput by hand instead of using AddTextBinding. Each
        // keystroke then goes through NameTyped and can refresh the suggested branch code in the
        // same render.
        builder.AddAttribute(195, "value", store.DisplayName);
        builder.AddAttribute(196, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, NameTyped));
        builder.AddAttribute(197, "placeholder", Lang.T("e.g. Sparkle Laundry – Main Branch"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(198, "\n                    ");

        // Branch code + legal name
        builder.OpenElement(199, "div");
        builder.AddAttribute(200, "class", "storebranch-two-col");
        builder.OpenElement(201, "div");
        builder.AddAttribute(202, "class", "storebranch-field");
        builder.OpenElement(203, "label");
        builder.AddContent(204, Lang.T("Branch Code"));
        builder.AddContent(205, " ");
        builder.AddMarkupContent(206, "<span>*</span>");
        builder.CloseElement();
        builder.AddMarkupContent(207, "\n                            ");
        builder.OpenElement(208, "input");
        builder.AddAttribute(209, "type", "text");
        // The box accepts up to six characters, while Check requires at least two after cleaning.
        builder.AddAttribute(210, "maxlength", "6");
        builder.AddAttribute(211, "value", store.BranchCode);
        builder.AddAttribute(212, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, CodeTyped));
        // Locked once a licence is activated outside a test run, after UseAccountBranchCode may
        // have written the assigned code.
        builder.AddAttribute(213, "disabled", BranchCodeLocked);
        builder.CloseElement();
        builder.AddMarkupContent(214, "\n                            ");
        builder.OpenElement(215, "small");
        builder.AddAttribute(216, "class", "set-help");
        // The help line previews the first order number, built from the cleaned code and
        // StoreSettingsService.FirstOrderNumber.
        builder.AddContent(217, Lang.T("Order numbers start with it, e.g. {0}",
            StoreSettingsService.FormatOrderNumber(StoreSettingsService.CleanCode(store.BranchCode), StoreSettingsService.FirstOrderNumber)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(218, "\n                        ");
        builder.OpenElement(219, "div");
        builder.AddAttribute(220, "class", "storebranch-field");
        builder.OpenElement(221, "label");
        builder.AddContent(222, Lang.T("Legal / Registered Business Name"));
        builder.CloseElement();
        builder.AddMarkupContent(223, "\n                            ");
        builder.OpenElement(224, "input");
        builder.AddAttribute(225, "type", "text");
        builder.AddAttribute(226, "maxlength", "100");
        // Uses sequences 227 and 228, so the next markup starts at 229.
        AddTextBinding(builder, 227, store.LegalBusinessName, v => store.LegalBusinessName = v);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(229, "\n                    ");

        // Address
        builder.OpenElement(230, "div");
        builder.AddAttribute(231, "class", "storebranch-field");
        builder.OpenElement(232, "label");
        builder.AddContent(233, Lang.T("Address"));
        builder.CloseElement();
        builder.AddMarkupContent(234, "\n                        ");
        builder.OpenElement(235, "textarea");
        builder.AddAttribute(236, "rows", "3");
        builder.AddAttribute(237, "maxlength", "250");
        AddTextBinding(builder, 238, store.Address, v => store.Address = v);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(240, "\n                    ");

        // Phone + WhatsApp
        builder.OpenElement(241, "div");
        builder.AddAttribute(242, "class", "storebranch-two-col");
        builder.OpenElement(243, "div");
        builder.AddAttribute(244, "class", "storebranch-field");
        builder.OpenElement(245, "label");
        builder.AddContent(246, Lang.T("Phone"));
        builder.CloseElement();
        builder.AddMarkupContent(247, "\n                            ");
        builder.OpenElement(248, "input");
        builder.AddAttribute(249, "type", "tel");
        builder.AddAttribute(250, "inputmode", "tel");
        builder.AddAttribute(251, "maxlength", "20");
        AddTextBinding(builder, 252, store.Phone, v => store.Phone = v);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(254, "\n                        ");
        builder.OpenElement(255, "div");
        builder.AddAttribute(256, "class", "storebranch-field");
        builder.OpenElement(257, "label");
        builder.AddContent(258, Lang.T("WhatsApp Number"));
        builder.CloseElement();
        builder.AddMarkupContent(259, "\n                            ");
        builder.OpenElement(260, "input");
        builder.AddAttribute(261, "type", "tel");
        builder.AddAttribute(262, "inputmode", "tel");
        builder.AddAttribute(263, "maxlength", "20");
        AddTextBinding(builder, 264, store.WhatsApp, v => store.WhatsApp = v);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderOwnerStep(RenderTreeBuilder builder)
    {
        builder.OpenElement(266, "h2");
        builder.AddMarkupContent(267, "👤 ");
        builder.AddContent(268, Lang.T("The owner (Administrator)"));
        builder.CloseElement();
        builder.AddMarkupContent(269, "\n                    ");
        builder.OpenElement(270, "p");
        builder.AddContent(271, Lang.T("This person can do everything, including adding staff. Choose a PIN only you know."));
        builder.CloseElement();
        builder.AddMarkupContent(272, "\n                    ");

        builder.OpenElement(273, "div");
        builder.AddAttribute(274, "class", "wiz-owner");
        builder.OpenElement(275, "div");
        builder.OpenElement(276, "div");
        builder.AddAttribute(277, "class", "storebranch-field");
        builder.OpenElement(278, "label");
        builder.AddContent(279, Lang.T("Your name"));
        builder.AddContent(280, " ");
        builder.AddMarkupContent(281, "<span>*</span>");
        builder.CloseElement();
        builder.AddMarkupContent(282, "\n                                ");
        builder.OpenElement(283, "input");
        builder.AddAttribute(284, "type", "text");
        builder.AddAttribute(285, "maxlength", "30");
        builder.AddAttribute(286, "placeholder", Lang.T("e.g. Aiman"));
        AddTextBinding(builder, 287, ownerName, v => ownerName = v);
        builder.CloseElement();
        builder.CloseElement();
        // Once a PIN is confirmed, the keypad is replaced by a "PIN set" note and a link to
        // ResetPin.
        if (ownerPin != null)
        {
            builder.OpenElement(289, "p");
            builder.AddAttribute(290, "class", "wa-result ok");
            builder.AddMarkupContent(291, "✓ ");
            builder.AddContent(292, Lang.T("PIN set."));
            builder.CloseElement();
            builder.AddMarkupContent(293, "\n                                ");
            builder.OpenElement(294, "button");
            builder.AddAttribute(295, "type", "button");
            builder.AddAttribute(296, "class", "wiz-link");
            builder.AddAttribute(297, "onclick", Click(ResetPin));
            builder.AddMarkupContent(298, "↺ ");
            builder.AddContent(299, Lang.T("Choose a different PIN"));
            builder.CloseElement();
        }
        builder.CloseElement();

        if (ownerPin == null)
        {
            // The keypad gets the submit callback and the current error, plus a hint and button
            // text that change between the first entry and the confirmation.
            builder.OpenComponent<PinPad>(300);
            builder.AddComponentParameter(301, "OnSubmit", EventCallback.Factory.Create<string>(this, PinEntered));
            builder.AddComponentParameter(302, "Error", pinError);
            builder.AddComponentParameter(303, "Hint",
                pinFirst == null ? Lang.T("New PIN (4–6 digits)") : Lang.T("Type the same PIN again"));
            builder.AddComponentParameter(304, "SubmitText",
                pinFirst == null ? Lang.T("Next →") : "✓ " + Lang.T("Use this PIN"));
            // SetKey(pinStage) ties the keypad instance to pinStage, so the increment in ResetPin
            // makes Blazor discard the old keypad and build a new one.
            builder.SetKey(pinStage);
            builder.CloseComponent();
        }
        builder.CloseElement();   // wiz-owner
    }

    private void RenderAccountStep(RenderTreeBuilder builder)
    {
        builder.OpenElement(305, "h2");
        builder.AddMarkupContent(306, "🔑 ");
        builder.AddContent(307, Lang.T("Your DorviNor account"));
        builder.CloseElement();

        // A test run shows only the heading and a note; no licence call can be made from here.
        if (SetupState.TestRun)
        {
            builder.OpenElement(308, "p");
            builder.AddContent(309, Lang.T("Test run — this step is only shown; no code is sent and nothing is activated."));
            builder.CloseElement();
            return;
        }

        // An activated PC shows company, branch, plan, a trial marker and the local expiry date,
        // then returns, so neither form is offered again.
        var info = Licence.IsActivated ? Licence.Info : null;
        if (info is not null)
        {
            builder.OpenElement(310, "div");
            builder.AddAttribute(311, "class", "wiz-account-done");
            builder.AddMarkupContent(312, "<span>✓</span>\n                            ");
            builder.OpenElement(313, "div");
            builder.OpenElement(314, "strong");
            builder.AddContent(315, Lang.T("This PC is ready"));
            builder.CloseElement();
            builder.AddMarkupContent(316, "\n                                ");
            builder.OpenElement(317, "small");
            builder.AddContent(318, info.CompanyName + " • " + Lang.T("Branch {0}", info.BranchCode) + " • " + info.PlanName
                + (info.Status == "trial" ? " (" + Lang.T("free trial") + ")" : ""));
            builder.CloseElement();
            builder.AddMarkupContent(319, "\n                                ");
            builder.OpenElement(320, "small");
            builder.AddContent(321, Lang.T("Until {0}", info.ExpiresAt.ToLocalTime()
                .ToString(Dates.F("dd MMM yyyy"), CultureInfo.InvariantCulture)));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(322, "p");
        builder.AddContent(323, Lang.T("Try every DorviNor feature free for 7 days — no payment now. Or type the activation code you got from DorviNor."));
        builder.CloseElement();
        builder.AddMarkupContent(324, "\n                        ");

        // Trial / code / later
        builder.OpenElement(325, "div");
        builder.AddAttribute(326, "class", "wiz-big-choices wiz-account-choices");
        builder.OpenElement(327, "button");
        builder.AddAttribute(328, "type", "button");
        builder.AddAttribute(329, "class", accountMode == "trial" ? "wiz-big on" : "wiz-big");
        builder.AddAttribute(330, "onclick", Click(() => ChooseAccount("trial")));
        builder.OpenElement(331, "strong");
        builder.AddMarkupContent(332, "🎁 ");
        builder.AddContent(333, Lang.T("Start 7-day free trial"));
        builder.CloseElement();
        builder.AddMarkupContent(334, "\n                                ");
        builder.OpenElement(335, "small");
        builder.AddContent(336, Lang.T("Pro plan • all features • no card needed"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(337, "\n                            ");
        builder.OpenElement(338, "button");
        builder.AddAttribute(339, "type", "button");
        builder.AddAttribute(340, "class", accountMode == "code" ? "wiz-big on" : "wiz-big");
        builder.AddAttribute(341, "onclick", Click(() => ChooseAccount("code")));
        builder.OpenElement(342, "strong");
        builder.AddMarkupContent(343, "🔑 ");
        builder.AddContent(344, Lang.T("I have an activation code"));
        builder.CloseElement();
        builder.AddMarkupContent(345, "\n                                ");
        builder.OpenElement(346, "small");
        builder.AddContent(347, Lang.T("WV-XXXX-XXXX from DorviNor"));
        builder.CloseElement();
        builder.CloseElement();
        // The Later choice is drawn only when RequireActivation is false, matching the exemption
        // for step 4 in Check.
        if (!LicenceService.RequireActivation)
        {
            builder.OpenElement(348, "button");
            builder.AddAttribute(349, "type", "button");
            builder.AddAttribute(350, "class", accountMode == "later" ? "wiz-big on" : "wiz-big");
            builder.AddAttribute(351, "onclick", Click(() => ChooseAccount("later")));
            builder.OpenElement(352, "strong");
            builder.AddMarkupContent(353, "⏭ ");
            builder.AddContent(354, Lang.T("Later"));
            builder.CloseElement();
            builder.AddMarkupContent(355, "\n                                    ");
            builder.OpenElement(356, "small");
            builder.AddContent(357, Lang.T("Activate in Settings → Subscription"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // "later" draws no form. Next then relies on Check to decide whether skipping is allowed.
        if (accountMode == "trial")
            RenderTrialForm(builder);
        else if (accountMode == "code")
            RenderActivationForm(builder);

        // Errors from the send, trial or activation calls are shown below whichever form is
        // active.
        if (!string.IsNullOrEmpty(accountError))
        {
            builder.OpenElement(474, "div");
            builder.AddAttribute(475, "class", "rp-empty error");
            builder.AddContent(476, accountError);
            builder.CloseElement();
        }
    }

    private void RenderTrialForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(358, "div");
        builder.AddAttribute(359, "class", "storebranch-two-col");
        builder.OpenElement(360, "div");
        builder.AddAttribute(361, "class", "storebranch-field");
        builder.OpenElement(362, "label");
        builder.AddContent(363, Lang.T("Owner's email"));
        builder.AddContent(364, " ");
        builder.AddMarkupContent(365, "<span>*</span>");
        builder.CloseElement();
        builder.AddMarkupContent(366, "\n                                    ");
        builder.OpenElement(367, "input");
        builder.AddAttribute(368, "type", "email");
        builder.AddAttribute(369, "maxlength", "160");
        // The email and mobile boxes lock once a code is sent, so StartTrialAsync sends the same
        // details. Change email / mobile unlocks them.
        builder.AddAttribute(370, "disabled", codeSent || accountBusy);
        builder.AddAttribute(371, "placeholder", Lang.T("e.g. owner@gmail.com"));
        builder.AddAttribute(372, "autocomplete", "off");
        builder.AddAttribute(373, "spellcheck", "false");
        AddTextBinding(builder, 374, trialEmail, v => trialEmail = v);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(376, "\n                                ");
        builder.OpenElement(377, "div");
        builder.AddAttribute(378, "class", "storebranch-field");
        builder.OpenElement(379, "label");
        builder.AddContent(380, Lang.T("Mobile number"));
        builder.AddContent(381, " ");
        builder.AddMarkupContent(382, "<span>*</span>");
        builder.CloseElement();
        builder.AddMarkupContent(383, "\n                                    ");
        builder.OpenElement(384, "input");
        builder.AddAttribute(385, "type", "tel");
        builder.AddAttribute(386, "inputmode", "tel");
        builder.AddAttribute(387, "maxlength", "20");
        builder.AddAttribute(388, "disabled", codeSent || accountBusy);
        builder.AddAttribute(389, "placeholder", Lang.T(""));
        AddTextBinding(builder, 390, trialPhone, v => trialPhone = v);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(392, "\n                            ");

        builder.OpenElement(393, "div");
        builder.AddAttribute(394, "class", "wiz-summary");
        builder.OpenElement(395, "span");
        builder.AddMarkupContent(396, "🏪 ");
        // The summary shows the shop name, cleaned branch code and owner name that TrialData will
        // send with the trial request.
        builder.AddContent(397, store.DisplayName);
        builder.CloseElement();
        builder.AddMarkupContent(398, "\n                                ");
        builder.OpenElement(399, "span");
        builder.AddMarkupContent(400, "🔤 ");
        builder.AddContent(401, Lang.T("Branch {0}", StoreSettingsService.CleanCode(store.BranchCode)));
        builder.CloseElement();
        builder.AddMarkupContent(402, "\n                                ");
        builder.OpenElement(403, "span");
        builder.AddMarkupContent(404, "👤 ");
        builder.AddContent(405, ownerName);
        builder.CloseElement();
        builder.CloseElement();

        // Before a code is sent, only the Email me a code button is drawn, and the method returns.
        if (!codeSent)
        {
            builder.OpenElement(406, "div");
            builder.AddAttribute(407, "class", "rp-actions");
            builder.OpenElement(408, "button");
            builder.AddAttribute(409, "type", "button");
            builder.AddAttribute(410, "class", "wiz-secondary");
            builder.AddAttribute(411, "disabled", accountBusy);
            builder.AddAttribute(412, "onclick", Click(SendTrialCodeAsync));
            builder.AddContent(413, accountBusy ? Lang.T("Sending…") : "📧 " + Lang.T("Email me a code"));
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(414, "p");
        builder.AddAttribute(415, "class", "wa-result ok");
        builder.AddMarkupContent(416, "✓ ");
        // Shows the trimmed email, the same value TrialData sends.
        builder.AddContent(417, Lang.T("We emailed a 6-digit code to {0}. It works for 15 minutes — check Spam too.", trialEmail.Trim()));
        builder.CloseElement();
        builder.AddMarkupContent(418, "\n                                ");

        builder.OpenElement(419, "div");
        builder.AddAttribute(420, "class", "wiz-code-row");
        builder.OpenElement(421, "input");
        builder.AddAttribute(422, "type", "text");
        builder.AddAttribute(423, "inputmode", "numeric");
        builder.AddAttribute(424, "maxlength", "6");
        builder.AddAttribute(425, "class", "wiz-code");
        builder.AddAttribute(426, "placeholder", "••••••");
        builder.AddAttribute(427, "autocomplete", "one-time-code");
        builder.AddAttribute(428, "disabled", accountBusy);
        AddTextBinding(builder, 429, trialCode, v => trialCode = v);
        builder.CloseElement();
        builder.AddMarkupContent(431, "\n                                    ");
        builder.OpenElement(432, "button");
        builder.AddAttribute(433, "type", "button");
        builder.AddAttribute(434, "class", "wiz-next");
        // Start stays disabled until DigitsOf finds exactly six digits in the code box.
        builder.AddAttribute(435, "disabled", accountBusy || DigitsOf(trialCode).Length != 6);
        builder.AddAttribute(436, "onclick", Click(StartTrialAsync));
        builder.AddContent(437, accountBusy ? Lang.T("Starting…") : "✓ " + Lang.T("Start free trial"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(438, "\n                                ");

        builder.OpenElement(439, "div");
        builder.AddAttribute(440, "class", "rp-actions");
        builder.OpenElement(441, "button");
        builder.AddAttribute(442, "type", "button");
        builder.AddAttribute(443, "class", "wiz-link");
        builder.AddAttribute(444, "disabled", accountBusy);
        builder.AddAttribute(445, "onclick", Click(ChangeTrialEmail));
        builder.AddMarkupContent(446, "✎ ");
        builder.AddContent(447, Lang.T("Change email / mobile"));
        builder.CloseElement();
        builder.AddMarkupContent(448, "\n                                    ");
        builder.OpenElement(449, "button");
        builder.AddAttribute(450, "type", "button");
        builder.AddAttribute(451, "class", "wiz-link");
        builder.AddAttribute(452, "disabled", accountBusy);
        // Send again reuses SendTrialCodeAsync, which clears trialCode on success.
        builder.AddAttribute(453, "onclick", Click(SendTrialCodeAsync));
        builder.AddMarkupContent(454, "↻ ");
        builder.AddContent(455, Lang.T("Send the code again"));
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderActivationForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(456, "div");
        builder.AddAttribute(457, "class", "wiz-code-row");
        builder.OpenElement(458, "input");
        builder.AddAttribute(459, "type", "text");
        builder.AddAttribute(460, "maxlength", "40");
        builder.AddAttribute(461, "placeholder", "WV-XXXX-XXXX");
        builder.AddAttribute(462, "autocomplete", "off");
        builder.AddAttribute(463, "spellcheck", "false");
        builder.AddAttribute(464, "disabled", accountBusy);
        AddTextBinding(builder, 465, activationCode, v => activationCode = v);
        builder.CloseElement();
        builder.AddMarkupContent(467, "\n                                ");
        builder.OpenElement(468, "button");
        builder.AddAttribute(469, "type", "button");
        builder.AddAttribute(470, "class", "wiz-next");
        // Activate is disabled while the code box is blank or a licence call is running.
        builder.AddAttribute(471, "disabled", accountBusy || string.IsNullOrWhiteSpace(activationCode));
        builder.AddAttribute(472, "onclick", Click(ActivateWithCodeAsync));
        builder.AddContent(473, accountBusy ? Lang.T("Activating…") : "🔑 " + Lang.T("Activate"));
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderPriceStep(RenderTreeBuilder builder)
    {
        builder.OpenElement(477, "h2");
        builder.AddMarkupContent(478, "📦 ");
        builder.AddContent(479, Lang.T("Start with a price list"));
        builder.CloseElement();
        builder.AddMarkupContent(480, "\n                    ");
        builder.OpenElement(481, "p");
        builder.AddContent(482, Lang.T("Two choices. Every price can be changed later in Settings → Items & Pricing."));
        builder.CloseElement();
        builder.AddMarkupContent(483, "\n                    ");

        builder.OpenElement(484, "div");
        builder.AddAttribute(485, "class", "wiz-big-choices wiz-price-choices");
        builder.OpenElement(486, "button");
        builder.AddAttribute(487, "type", "button");
        // Only these two buttons set priceChoice. FinishAsync reads it to choose the template.
        builder.AddAttribute(488, "class", priceChoice == "full" ? "wiz-big on" : "wiz-big");
        builder.AddAttribute(489, "onclick", Click(() => priceChoice = "full"));
        builder.OpenElement(490, "strong");
        builder.AddMarkupContent(491, "📋 ");
        builder.AddContent(492, Lang.T("Full price list"));
        builder.CloseElement();
        builder.AddMarkupContent(493, "\n                            ");
        builder.OpenElement(494, "small");
        builder.AddContent(495, Lang.T("DorviNor's complete laundry & dry-cleaning price list, ready to take orders."));
        builder.CloseElement();
        builder.AddMarkupContent(496, "\n                            ");
        builder.OpenElement(497, "small");
        builder.AddAttribute(498, "class", "wiz-price-count");
        // Shows the loading text or the counts. LoadFullAsync redraws this when its download ends.
        builder.AddContent(499, FullCountText);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(500, "\n                        ");
        builder.OpenElement(501, "button");
        builder.AddAttribute(502, "type", "button");
        builder.AddAttribute(503, "class", priceChoice == "empty" ? "wiz-big on" : "wiz-big");
        builder.AddAttribute(504, "onclick", Click(() => priceChoice = "empty"));
        builder.OpenElement(505, "strong");
        builder.AddMarkupContent(506, "⬜ ");
        builder.AddContent(507, Lang.T("Empty"));
        builder.CloseElement();
        builder.AddMarkupContent(508, "\n                            ");
        builder.OpenElement(509, "small");
        builder.AddContent(510, Lang.T("No items. You add your own items and prices in Items & Pricing."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderPrinterStep(RenderTreeBuilder builder)
    {
        builder.OpenElement(511, "h2");
        builder.AddMarkupContent(512, "🧾 ");
        builder.AddContent(513, Lang.T("Receipt printer"));
        builder.CloseElement();
        builder.AddMarkupContent(514, "\n                    ");
        builder.OpenElement(515, "p");
        builder.AddContent(516, Lang.T("How is the thermal printer connected? You can skip this and set it up later in Receipts & Printing."));
        builder.CloseElement();
        builder.AddMarkupContent(517, "\n                    ");

        // Connection type
        builder.OpenElement(518, "div");
        builder.AddAttribute(519, "class", "set-chips");
        builder.OpenElement(520, "button");
        builder.AddAttribute(521, "type", "button");
        builder.AddAttribute(522, "class", printerMode == "usb" ? "set-chip on" : "set-chip");
        // Choosing USB is async because it loads the installed printers. Network and none only set
        // the mode.
        builder.AddAttribute(523, "onclick", Click(ChooseUsbAsync));
        builder.AddMarkupContent(524, "🔌 ");
        builder.AddContent(525, Lang.T("USB (installed in Windows)"));
        builder.CloseElement();
        builder.AddMarkupContent(526, "\n                        ");
        builder.OpenElement(527, "button");
        builder.AddAttribute(528, "type", "button");
        builder.AddAttribute(529, "class", printerMode == "network" ? "set-chip on" : "set-chip");
        builder.AddAttribute(530, "onclick", Click(() => printerMode = "network"));
        builder.AddMarkupContent(531, "📶 ");
        builder.AddContent(532, Lang.T("Network (Wi-Fi / LAN)"));
        builder.CloseElement();
        builder.AddMarkupContent(533, "\n                        ");
        builder.OpenElement(534, "button");
        builder.AddAttribute(535, "type", "button");
        builder.AddAttribute(536, "class", printerMode == "none" ? "set-chip on" : "set-chip");
        builder.AddAttribute(537, "onclick", Click(() => printerMode = "none"));
        builder.AddMarkupContent(538, "⏭ ");
        builder.AddContent(539, Lang.T("No printer / later"));
        builder.CloseElement();
        builder.CloseElement();

        if (printerMode == "usb")
        {
            // With no USB printers listed, a note is shown, but the Refresh chip below is still
            // drawn.
            if (usbPrinters.Count == 0)
            {
                builder.OpenElement(540, "div");
                builder.AddAttribute(541, "class", "rp-empty");
                builder.AddContent(542, Lang.T("No printers found in Windows. Install the printer driver, then tap Refresh."));
                builder.CloseElement();
            }
            builder.OpenElement(543, "div");
            builder.AddAttribute(544, "class", "set-chips");
            foreach (var name in usbPrinters)
            {
                builder.OpenElement(545, "button");
                builder.AddAttribute(546, "type", "button");
                builder.AddAttribute(547, "class", receipt.PrinterName == name ? "set-chip on" : "set-chip");
                // Tapping stores the name in receipt.PrinterName, which satisfies both Check and
                // PrinterChosen.
                builder.AddAttribute(548, "onclick", Click(() => receipt.PrinterName = name));
                builder.AddMarkupContent(549, "🖨 ");
                builder.AddContent(550, name);
                builder.CloseElement();
            }
            builder.OpenElement(551, "button");
            builder.AddAttribute(552, "type", "button");
            builder.AddAttribute(553, "class", "set-chip");
            builder.AddAttribute(554, "onclick", Click(ChooseUsbAsync));
            builder.AddMarkupContent(555, "↻ ");
            builder.AddContent(556, Lang.T("Refresh"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (printerMode == "network")
        {
            builder.OpenElement(557, "div");
            builder.AddAttribute(558, "class", "storebranch-two-col");
            builder.OpenElement(559, "div");
            builder.AddAttribute(560, "class", "storebranch-field");
            builder.OpenElement(561, "label");
            builder.AddContent(562, Lang.T("Printer IP address"));
            builder.CloseElement();
            builder.AddMarkupContent(563, "\n                                ");
            builder.OpenElement(564, "input");
            builder.AddAttribute(565, "type", "text");
            builder.AddAttribute(566, "inputmode", "decimal");
            builder.AddAttribute(567, "maxlength", "40");
            builder.AddAttribute(568, "placeholder", Lang.T(""));
            // The address is bound directly to receipt.NetworkAddress, so a typed address counts
            // as a choice just like a tapped result.
            AddTextBinding(builder, 569, receipt.NetworkAddress, v => receipt.NetworkAddress = v);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(571, "\n                            ");
            builder.OpenElement(572, "div");
            builder.AddAttribute(573, "class", "storebranch-field");
            builder.AddMarkupContent(574, "<label>&nbsp;</label>\n                                ");
            builder.OpenElement(575, "button");
            builder.AddAttribute(576, "type", "button");
            builder.AddAttribute(577, "class", "wiz-secondary");
            builder.AddAttribute(578, "disabled", searching);
            builder.AddAttribute(579, "onclick", Click(FindNetworkAsync));
            builder.AddContent(580, searching
                ? Lang.T("Searching this shop's network… (about 5–10 seconds)")
                : "🔍 " + Lang.T("Find Printers"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Results are drawn only after a search has run. A found address is highlighted when
            // it matches the current address.
            if (networkFound != null)
            {
                builder.OpenElement(581, "div");
                builder.AddAttribute(582, "class", "set-chips");
                if (networkFound.Count == 0)
                {
                    builder.OpenElement(583, "div");
                    builder.AddAttribute(584, "class", "rp-empty");
                    builder.AddContent(585, Lang.T("No network printer found. Check it is ON and on the same Wi-Fi/LAN as this device, or type its IP address."));
                    builder.CloseElement();
                }
                foreach (var address in networkFound)
                {
                    builder.OpenElement(586, "button");
                    builder.AddAttribute(587, "type", "button");
                    builder.AddAttribute(588, "class", receipt.NetworkAddress == address ? "set-chip on" : "set-chip");
                    builder.AddAttribute(589, "onclick", Click(() => receipt.NetworkAddress = address));
                    builder.AddMarkupContent(590, "🖨 ");
                    builder.AddContent(591, address);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        // With no printer, paper width and Print Test are hidden.
        if (printerMode == "none") return;

        // Paper width + test print
        builder.OpenElement(592, "label");
        builder.AddAttribute(593, "class", "set-label");
        builder.AddContent(594, Lang.T("Paper width"));
        builder.CloseElement();
        builder.AddMarkupContent(595, "\n                        ");
        builder.OpenElement(596, "div");
        builder.AddAttribute(597, "class", "set-chips");
        builder.OpenElement(598, "button");
        builder.AddAttribute(599, "type", "button");
        // Only 80 and 58 have chips, so a saved width of any other value highlights neither until
        // one is tapped.
        builder.AddAttribute(600, "class", receipt.PaperWidthMm == 80 ? "set-chip on" : "set-chip");
        builder.AddAttribute(601, "onclick", Click(() => SetPaper(80)));
        builder.AddContent(602, Lang.T("80 mm (normal)"));
        builder.CloseElement();
        builder.AddMarkupContent(603, "\n                            ");
        builder.OpenElement(604, "button");
        builder.AddAttribute(605, "type", "button");
        builder.AddAttribute(606, "class", receipt.PaperWidthMm == 58 ? "set-chip on" : "set-chip");
        builder.AddAttribute(607, "onclick", Click(() => SetPaper(58)));
        builder.AddContent(608, Lang.T("58 mm (small)"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(609, "\n                        ");
        builder.OpenElement(610, "div");
        builder.AddAttribute(611, "class", "rp-actions");
        builder.OpenElement(612, "button");
        builder.AddAttribute(613, "type", "button");
        // Print Test is disabled until a printer is chosen for the current mode, and while a test
        // is running.
        builder.AddAttribute(614, "disabled", !PrinterChosen || testing);
        builder.AddAttribute(615, "onclick", Click(TestPrintAsync));
        builder.AddMarkupContent(616, "🧾 ");
        builder.AddContent(617, testing ? Lang.T("Printing test…") : Lang.T("Print Test"));
        builder.CloseElement();
        builder.CloseElement();
        if (!string.IsNullOrEmpty(printerMessage))
        {
            builder.OpenElement(618, "div");
            // printerOk chooses plain styling for the success note and error styling for a
            // reported problem.
            builder.AddAttribute(619, "class", printerOk ? "rp-empty" : "rp-empty error");
            builder.AddContent(620, printerMessage);
            builder.CloseElement();
        }
    }

    private void RenderReviewStep(RenderTreeBuilder builder)
    {
        builder.OpenElement(621, "h2");
        builder.AddMarkupContent(622, "✅ ");
        builder.AddContent(623, Lang.T("All set — check and finish"));
        builder.CloseElement();
        builder.AddMarkupContent(624, "\n                    ");
        builder.OpenElement(625, "p");
        builder.AddContent(626, Lang.T("Tap any line to go back and change it."));
        builder.CloseElement();
        builder.AddMarkupContent(627, "\n                    ");

        builder.OpenElement(628, "div");
        builder.AddAttribute(629, "class", "wiz-review");

        // Language
        builder.OpenElement(630, "div");
        builder.AddAttribute(631, "class", "wiz-review-go");
        // Each review row calls GoTo with its step index. The user returns with Next, which
        // validates each step again on the way.
        builder.AddAttribute(632, "onclick", Click(() => GoTo(0)));
        builder.AddMarkupContent(633, "<span>🌐</span>");
        builder.OpenElement(634, "strong");
        // Shows the name that Lang.Find returns for the chosen code.
        builder.AddContent(635, Lang.Find(languageCode).Name);
        builder.CloseElement();
        builder.AddMarkupContent(636, "<em>✎</em>");
        builder.CloseElement();
        builder.AddMarkupContent(637, "\n                        ");

        // Country
        builder.OpenElement(638, "div");
        builder.AddAttribute(639, "class", "wiz-review-go");
        builder.AddAttribute(640, "onclick", Click(() => GoTo(1)));
        builder.AddMarkupContent(641, "<span>🗺</span>");
        builder.OpenElement(642, "strong");
        builder.AddContent(643, store.CountryName);
        builder.CloseElement();
        builder.OpenElement(644, "small");
        builder.AddContent(645, store.CurrencySymbol);
        builder.AddMarkupContent(646, " • ");
        builder.AddContent(647, store.TaxName);
        builder.CloseElement();
        builder.AddMarkupContent(648, "<em>✎</em>");
        builder.CloseElement();
        builder.AddMarkupContent(649, "\n                        ");

        // Shop
        builder.OpenElement(650, "div");
        builder.AddAttribute(651, "class", "wiz-review-go");
        builder.AddAttribute(652, "onclick", Click(() => GoTo(2)));
        builder.AddMarkupContent(653, "<span>🏪</span>");
        builder.OpenElement(654, "strong");
        builder.AddContent(655, store.DisplayName);
        builder.CloseElement();
        builder.OpenElement(656, "small");
        // The order-number preview uses the cleaned branch code, as FinishAsync will save it.
        builder.AddContent(657, StoreSettingsService.FormatOrderNumber(StoreSettingsService.CleanCode(store.BranchCode), StoreSettingsService.FirstOrderNumber));
        // Only the first line of the address is shown, after a " • " separator, and nothing when
        // it is blank.
        builder.AddContent(658, string.IsNullOrWhiteSpace(store.Address) ? "" : " • " + store.Address.Split('\n')[0]);
        builder.CloseElement();
        builder.AddMarkupContent(659, "<em>✎</em>");
        builder.CloseElement();
        builder.AddMarkupContent(660, "\n                        ");

        // Owner
        builder.OpenElement(661, "div");
        builder.AddAttribute(662, "class", "wiz-review-go");
        builder.AddAttribute(663, "onclick", Click(() => GoTo(3)));
        builder.AddMarkupContent(664, "<span>👤</span>");
        builder.OpenElement(665, "strong");
        builder.AddContent(666, ownerName);
        builder.CloseElement();
        builder.OpenElement(667, "small");
        builder.AddContent(668, Lang.T("Administrator"));
        // The PIN is always shown as four fixed dots, whatever its length, so the review never
        // reveals it.
        builder.AddMarkupContent(669, " • PIN ●●●●");
        builder.CloseElement();
        builder.AddMarkupContent(670, "<em>✎</em>");
        builder.CloseElement();
        builder.AddMarkupContent(671, "\n                        ");

        // Account
        builder.OpenElement(672, "div");
        builder.AddAttribute(673, "class", "wiz-review-go");
        builder.AddAttribute(674, "onclick", Click(() => GoTo(4)));
        builder.AddMarkupContent(675, "<span>🔑</span>");
        builder.OpenElement(676, "strong");
        builder.AddContent(677, AccountText);
        builder.CloseElement();
        builder.AddMarkupContent(678, "<em>✎</em>");
        builder.CloseElement();
        builder.AddMarkupContent(679, "\n                        ");

        // Price list
        builder.OpenElement(680, "div");
        builder.AddAttribute(681, "class", "wiz-review-go");
        builder.AddAttribute(682, "onclick", Click(() => GoTo(5)));
        builder.AddMarkupContent(683, "<span>📦</span>");
        builder.OpenElement(684, "strong");
        builder.AddContent(685, TemplateName);
        builder.CloseElement();
        builder.AddMarkupContent(686, "<em>✎</em>");
        builder.CloseElement();
        builder.AddMarkupContent(687, "\n                        ");

        // Printer
        builder.OpenElement(688, "div");
        builder.AddAttribute(689, "class", "wiz-review-go");
        builder.AddAttribute(690, "onclick", Click(() => GoTo(6)));
        builder.AddMarkupContent(691, "<span>🧾</span>");
        builder.OpenElement(692, "strong");
        builder.AddContent(693, PrinterText);
        builder.CloseElement();
        builder.OpenElement(694, "small");
        // With no printer, a setup-later hint is shown. Otherwise printerOk chooses between "Test
        // printed" and "Not tested yet".
        builder.AddContent(695, printerMode == "none"
            ? Lang.T("Set it up later in Receipts & Printing")
            : printerOk ? "✓ " + Lang.T("Test printed") : Lang.T("Not tested yet"));
        builder.CloseElement();
        builder.AddMarkupContent(696, "<em>✎</em>");
        builder.CloseElement();

        builder.CloseElement();   // wiz-review
        builder.AddMarkupContent(697, "\n                    ");

        builder.OpenElement(698, "div");
        builder.AddAttribute(699, "class", "wiz-lock-note");
        builder.AddMarkupContent(700, "🔒 ");
        builder.AddContent(701, Lang.T("After you finish, the shop name, branch code, address and SSM no. are locked. To change them later you need a change code from DorviNor — so please check the spelling now."));
        builder.CloseElement();
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(706, "footer");
        builder.AddAttribute(707, "class", "wiz-nav");

        builder.OpenElement(708, "button");
        builder.AddAttribute(709, "type", "button");
        builder.AddAttribute(710, "class", "wiz-back");
        // Back is disabled on the first step and while FinishAsync is saving.
        builder.AddAttribute(711, "disabled", step == 0 || busy);
        builder.AddAttribute(712, "onclick", Click(Back));
        builder.AddMarkupContent(713, "← ");
        builder.AddContent(714, Lang.T("Back"));
        builder.CloseElement();

        // Close test appears only in a test run and leaves through CloseTest without saving.
        if (SetupState.TestRun)
        {
            builder.OpenElement(715, "button");
            builder.AddAttribute(716, "type", "button");
            builder.AddAttribute(717, "class", "wiz-back");
            builder.AddAttribute(718, "onclick", Click(CloseTest));
            builder.AddMarkupContent(719, "✕ ");
            builder.AddContent(720, Lang.T("Close test"));
            builder.CloseElement();
        }

        // The last step swaps Next for Finish. Finish runs FinishAsync and reads "Setting up…"
        // while busy.
        if (step < LastStep)
        {
            builder.OpenElement(721, "button");
            builder.AddAttribute(722, "type", "button");
            builder.AddAttribute(723, "class", "wiz-next");
            builder.AddAttribute(724, "disabled", busy);
            builder.AddAttribute(725, "onclick", Click(Next));
            builder.AddContent(726, Lang.T("Next →"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(727, "button");
            builder.AddAttribute(728, "type", "button");
            builder.AddAttribute(729, "class", "wiz-next finish");
            builder.AddAttribute(730, "disabled", busy);
            builder.AddAttribute(731, "onclick", Click(FinishAsync));
            builder.AddContent(732, busy ? Lang.T("Setting up…") : "✓ " + Lang.T("Finish & Start DorviNor"));
            builder.CloseElement();
        }

        builder.CloseElement();   // footer
    }
}
