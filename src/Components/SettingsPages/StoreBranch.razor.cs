/*
 * Renders the store-settings page and saves it through StoreSettingsService. OnInitialized copies
 * Store.Current into the editable `form` and takes a text snapshot of it. Every render then
 * compares a fresh snapshot with that one to show unsaved changes and to enable Undo. SaveAsync
 * checks the next order number, puts the stored values back over any locked identity fields,
 * writes through Store.SaveAsync and reloads the form, and it ends a change-code unlock once it
 * has been used. The page subscribes to Licence.Changed so that lock state re-renders, and Dispose
 * removes that handler.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Globalization;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.SettingsPages
{
    /// <summary>
    /// The page is served at this route. It implements IDisposable only so that Dispose can detach
    /// the Licence.Changed handler that OnInitialized attaches.
    /// </summary>
    [Route("/settings/store")]
    public class StoreBranch : ComponentBase, IDisposable
    {
        /// <summary>
        /// The framework sets these injected services before OnInitialized runs, so `default!` only
        /// quiets the nullable check. Using any of them from a field initializer or a constructor
        /// would see null.
        /// </summary>
        [Inject] private StoreSettingsService Store { get; set; } = default!;
        [Inject] private NavigationManager Nav { get; set; } = default!;
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private AuthService Auth { get; set; } = default!;
        [Inject] private LicenceService Licence { get; set; } = default!;

        /// <summary>
        /// This is the working copy that every input binds to. Edits stay here, and only SaveAsync
        /// hands it to the service. The `new()` only keeps it from being null until LoadForm
        /// replaces it.
        /// </summary>
        private StoreSettings form = new();
        /// <summary>
        /// The next order number is held as raw text, apart from form.NextOrderNumber, so that any
        /// input survives while being typed. It is parsed only by ParsedNextNumber, for the preview
        /// and in SaveAsync.
        /// </summary>
        private string nextNumberText = "";
        /// <summary>
        /// Holds the Snapshot string taken by the last LoadForm, which runs on load, on undo and
        /// after a successful save. IsDirty compares against it.
        /// </summary>
        private string savedSnapshot = "";

        /// <summary>
        /// statusText is the line shown under the header. statusKind is appended to the status CSS
        /// class: "" for neutral, "error" from ShowError or a load error, and "ok" after a save.
        /// </summary>
        private string statusText = "";
        private string statusKind = "";
        /// <summary>
        /// This flag is true only while Store.SaveAsync is awaited. It makes a second SaveAsync
        /// return at once, and it disables both Save and Undo.
        /// </summary>
        private bool saving;

        // What makes a shop DorviNor's: name, legal name, SSM no., branch code,
        // address, receipt header and logo. Editable only in the developer's own
        // session, or while DorviNor has unlocked them with a change code.
        private bool Locked => Store.FileExists && !string.IsNullOrWhiteSpace(Store.Current.DisplayName)
            && !Auth.IsDeveloperSession && !Licence.IdentityUnlocked;
        /// <summary>
        /// The padlock is appended to the labels of the fields that go disabled when Locked. It is
        /// an empty string otherwise.
        /// </summary>
        private string LockMark => Locked ? "🔒" : "";

        /// <summary>
        /// changeCode is bound to the change-code box. unlocking disables the box and its button
        /// while the code is checked. unlockError holds the message from the last failed attempt
        /// and is null after success.
        /// </summary>
        private string changeCode = "";
        private bool unlocking;
        private string? unlockError;

        /// <summary>
        /// Licence.UseChangeCodeAsync receives changeCode exactly as typed, without trimming. The
        /// code treats a null result as success. The box is cleared only on success, so a mistyped
        /// code stays in place to be corrected, with the error shown beneath it.
        /// </summary>
        private async Task UnlockAsync()
        {
            unlocking = true; unlockError = null;
            unlockError = await Licence.UseChangeCodeAsync(changeCode);
            unlocking = false;
            if (unlockError == null) changeCode = "";
        }

        /// <summary>
        /// Licence.Changed may be raised outside the renderer's context. InvokeAsync moves
        /// StateHasChanged onto it so that the lock banner and the disabled states redraw. The
        /// returned task is not awaited.
        /// </summary>
        private void OnLicenceChanged() => InvokeAsync(StateHasChanged);
        /// <summary>
        /// Without this unsubscribe, the service would keep a reference to this component and go on
        /// calling StateHasChanged after the page has been left.
        /// </summary>
        public void Dispose() => Licence.Changed -= OnLicenceChanged;

        /// <summary>
        /// The order here is subscribe first, then load the form, then set the status. LoadForm
        /// must run before any render so that the inputs and the snapshot start from Store.Current.
        /// </summary>
        protected override void OnInitialized()
        {
            Licence.Changed += OnLicenceChanged;
            LoadForm();

            // A non-null Store.LoadError takes precedence and is shown as an error. Otherwise the
            // text only says whether a settings file already exists, and the status kind stays
            // neutral.
            statusText = Store.LoadError
                ?? (Store.FileExists ? Lang.T("Loaded from this PC") : Lang.T("Not saved yet — enter details and Save"));
            statusKind = Store.LoadError is null ? "" : "error";
        }

        /// <summary>
        /// Replaces the working copy with a Clone of Store.Current, refreshes the number text and
        /// retakes the snapshot, so IsDirty is false straight afterwards. Initial load, Undo and a
        /// successful save all go through this method.
        /// </summary>
        private void LoadForm()
        {
            form = Store.Current.Clone();
            // The invariant culture writes plain digits with no group separators, for example
            // 100001 gives "100001". That is the form ParsedNextNumber's NumberStyles.None accepts
            // back.
            nextNumberText = form.NextOrderNumber.ToString(CultureInfo.InvariantCulture);
            savedSnapshot = Snapshot();
        }

        /// <summary>
        /// All compared fields are joined with "|" into one string, and two equal strings count as
        /// no change. The logo enters as its length and string hash rather than as the whole data
        /// URL, and the hash only has to be stable within one run. The number is compared as typed
        /// text, so "0100001" against a saved "100001" shows as a change. CountryName is not in the
        /// list, so a change to it alone does not count.
        /// </summary>
        private string Snapshot()
            => string.Join("|", form.DisplayName, form.LegalBusinessName, form.BranchCode, form.OrderPrefix,
                nextNumberText, form.Address, form.Phone, form.WhatsApp, form.Email, form.RegistrationNumber,
                form.ReceiptHeader, form.ReceiptFooter, form.Active, form.LogoDataUrl.Length,
                form.LogoDataUrl.GetHashCode(), form.CurrencySymbol, form.CurrencyWords, form.CurrencyMinorWords, form.CashRoundingStep, form.CountryCode,
                form.TaxName, form.PhoneCountryCode, form.DateFormat, form.Use24Hour, form.TimeZoneId);

        /// <summary>
        /// Overwrites eleven form fields from the chosen preset: the country code and name, three
        /// currency fields, cash rounding, tax name, phone code, date format, the 24-hour flag and
        /// the time zone. Identity fields and the order number are left alone. Nothing is saved
        /// here, and the change shows as unsaved until Save is pressed.
        /// </summary>
        private void ApplyCountry(CountryPreset c)
        {
            form.CountryCode = c.Code;
            form.CountryName = c.Name;
            form.CurrencySymbol = c.CurrencySymbol;
            form.CurrencyWords = c.CurrencyWords;
            form.CurrencyMinorWords = c.MinorWords;
            form.CashRoundingStep = c.CashRoundingStep;
            form.TaxName = c.TaxName;
            form.PhoneCountryCode = c.PhoneCode;
            form.DateFormat = c.DateFormat;
            form.Use24Hour = c.Use24Hour;
            form.TimeZoneId = c.TimeZoneId;
            statusText = Lang.T("{0} defaults filled in — check them, then Save", c.Name);
            statusKind = "";
        }
        
        /// <summary>
        /// Asks the page script to pick a picture and return it as a string, passing 500 unchanged.
        /// A null or empty reply is treated as a cancel. A reply starting "ERROR:" carries a
        /// message to show. Anything else is stored as the logo data URL in the form only, to be
        /// written by Save. Any exception is logged and replaced by a generic message.
        /// </summary>
        private async Task UploadLogoAsync()
        {
            try
            {
                var dataUrl = await JS.InvokeAsync<string>("dorvinor.pickPicture", 500);
                if (string.IsNullOrEmpty(dataUrl)) return; // cancelled
                // "ERROR:" is six characters long, so `[6..]` keeps only the message. For example,
                // "ERROR:Too large" is shown as "Too large".
                if (dataUrl.StartsWith("ERROR:")) { ShowError(dataUrl[6..]); return; }
                form.LogoDataUrl = dataUrl;
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Uploading shop logo", ex);
                ShowError(Lang.T("Could not read the picture."));
            }
        }
        /// <summary>
        /// IsDirty rebuilds the snapshot on every read, and each render reads it twice: once for
        /// the header text and once for the Undo button.
        /// </summary>
        private bool IsDirty => Snapshot() != savedSnapshot;

        /// <summary>
        /// Trim removes outer spaces, and NumberStyles.None then accepts digits only: no sign,
        /// separators or decimal point. So " 100123 " gives 100123, while "1,000", "-5", "" and
        /// null all give null. A value too large for a long also fails TryParse and gives null.
        /// </summary>
        private long? ParsedNextNumber
            => long.TryParse(nextNumberText?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;

        /// <summary>
        /// The preview uses the cleaned order prefix, or the cleaned branch code when the prefix
        /// cleans to nothing. For the number it uses the parsed text, falling back to
        /// FirstOrderNumber when that does not parse, and it shows FirstOrderNumber for anything
        /// below it. For example, a blank prefix, branch "PU" and text "abc" preview as
        /// FormatOrderNumber(CleanCode("PU"), FirstOrderNumber). It is not checked against
        /// LastIssuedOrderNumber.
        /// </summary>
        private string OrderNumberPreview
        {
            get
            {
                var prefix = StoreSettingsService.CleanCode(form.OrderPrefix);
                if (prefix.Length == 0) prefix = StoreSettingsService.CleanCode(form.BranchCode);
                var next = ParsedNextNumber ?? StoreSettingsService.FirstOrderNumber;
                var display = next < StoreSettingsService.FirstOrderNumber ? StoreSettingsService.FirstOrderNumber : next;
                return StoreSettingsService.FormatOrderNumber(prefix, display);
            }
        }

        /// <summary>
        /// Throws away every unsaved edit, including a picked logo and any country preset, by
        /// reloading from Store.Current. The Undo button allows this only while IsDirty is true and
        /// no save is running.
        /// </summary>
        private void UndoChanges()
        {
            LoadForm();
            statusText = Lang.T("Changes undone");
            statusKind = "";
        }

        /// <summary>
        /// The order of steps is: guard against a second click, validate the number, copy it into
        /// the form, decide whether an unlock will be spent, restore the locked fields, then await
        /// the write. The only check made here is that the number is all digits. A value such as
        /// "5" is passed on as 5, even though the preview shows FirstOrderNumber for it.
        /// </summary>
        private async Task SaveAsync()
        {
            if (saving) return;

            // `is not { } next` matches only when ParsedNextNumber is null. Nothing has been
            // changed at that point, and the saving flag is still false.
            if (ParsedNextNumber is not { } next)
            {
                ShowError(Lang.T("Next Order Number must contain digits only."));
                return;
            }
            form.NextOrderNumber = next;

            // Whether the developer is finishing a change-code unlock — saving
            // spends it. (Developer sessions never held the unlock, so they must
            // not have it spent for them.)
            var unlocked = Licence.IdentityUnlocked && !Auth.IsDeveloperSession;

            // Only the developer can edit the locked details. For everyone else
            // those fields are shown, but their stored values are what get saved —
            // so a shop can't be renamed by editing the disabled box.
            if (Locked) LicenceService.KeepIdentity(Store.Current, form);

            // The saving flag is set only after validation, so an early return never leaves it
            // stuck. The render made during the await shows "Saving…" and disables both buttons.
            saving = true;
            statusText = Lang.T("Saving…");
            statusKind = "";

            // A non-null result is treated as the failure message. On failure the form keeps the
            // user's edits, so IsDirty stays true, and the early return means an unlock is not
            // ended.
            var error = await Store.SaveAsync(form);
            saving = false;

            if (error is not null)
            {
                ShowError(error);
                return;
            }

            // Reloads from Store.Current, so the form and the snapshot match the service's record
            // and the page shows no unsaved changes.
            LoadForm();
            if (unlocked) Licence.EndIdentityUnlock();   // one unlock, one save
            // The time is formatted with the Dates.F() pattern under the invariant culture. The
            // same approach is used for the unlock expiry banner.
            statusText = Lang.T("Saved ✓ {0}", DateTime.Now.ToString(Dates.F(), CultureInfo.InvariantCulture));
            statusKind = "ok";
        }

        /// <summary>
        /// This one helper puts a message in the status line and marks it as an error. Number
        /// validation, logo picking and failed saves all use it, and each of them returns right
        /// after calling it.
        /// </summary>
        private void ShowError(string message)
        {
            statusText = message;
            statusKind = "error";
        }

        /// <summary>
        /// Each pair holds the format string stored in form.DateFormat and the sample text shown on
        /// its chip. A chip is highlighted only on an exact string match, so a stored format that
        /// is not in this list highlights none.
        /// </summary>
        private static readonly (string Format, string Sample)[] DateFormats =
        {
            ("dd/MM/yyyy", "31/12/2026"),
            ("MM/dd/yyyy", "12/31/2026"),
            ("yyyy-MM-dd", "2026-12-31"),
        };

        /// <summary>
        /// These are the cash-rounding choices. 0 is labelled "None", and the others are shown with
        /// "0.00": 0.05m shows as "0.05" and 0.10m as "0.10". Highlighting uses decimal equality,
        /// under which 0.1m equals 0.10m.
        /// </summary>
        private static readonly decimal[] RoundingSteps = { 0m, 0.05m, 0.10m };

        /// <summary>
        /// The markup is built by hand. Each OpenElement must be matched by a CloseElement in the
        /// same order. The fixed sequence numbers are what the diff uses to match frames between
        /// renders, so each call site keeps its own number. The numbers inside a loop repeat for
        /// every item.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "storebranch-screen");

            // Header with status
            builder.OpenElement(2, "header");
            builder.AddAttribute(3, "class", "storebranch-header");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "storebranch-header-left");
            builder.OpenElement(6, "div");
            builder.OpenElement(7, "h1");
            builder.AddContent(8, Lang.T("Store & Branch"));
            builder.CloseElement();
            builder.AddMarkupContent(9, "\n");
            builder.OpenElement(10, "p");
            builder.AddContent(11, Lang.T("Branch identity, receipt details and order numbering."));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n");
            builder.OpenElement(13, "div");
            // statusKind is appended to the base class. It is empty, "error" or "ok", so with the
            // empty value the class string just ends in a trailing space.
            builder.AddAttribute(14, "class", "storebranch-status " + statusKind);
            builder.AddMarkupContent(15, "<span class=\"storebranch-status-dot\"></span>\n");
            builder.OpenElement(16, "div");
            builder.OpenElement(17, "strong");
            // The heading switches to "Unsaved changes" as soon as any field in the snapshot
            // differs from what was last loaded or saved.
            builder.AddContent(18, IsDirty ? Lang.T("Unsaved changes") : Lang.T("Configuration"));
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n");
            builder.OpenElement(20, "small");
            builder.AddContent(21, statusText);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n");

            builder.OpenElement(23, "main");
            builder.AddAttribute(24, "class", "storebranch-layout");

            // Branch identity panel
            builder.OpenElement(25, "section");
            builder.AddAttribute(26, "class", "storebranch-panel");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "storebranch-panel-title");
            builder.AddMarkupContent(29, "<span class=\"storebranch-panel-icon\">🏪</span>\n");
            builder.OpenElement(30, "div");
            builder.OpenElement(31, "h2");
            builder.AddContent(32, Lang.T("Branch Identity"));
            builder.CloseElement();
            builder.AddMarkupContent(33, "\n");
            builder.OpenElement(34, "p");
            builder.AddContent(35, Lang.T("Shown on the Dashboard, receipts and POS records."));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // There are three states. When Locked, the page shows a lock notice with code entry.
            // When a change-code unlock is active outside a developer session, it shows an "open"
            // notice with the expiry. Otherwise it shows no notice; this covers a developer
            // session and first setup, where there is no file or no display name yet.
            if (Locked)
            {
                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "sb-lock");
                builder.AddMarkupContent(38, "<span class=\"sb-lock-ic\">🔒</span>\n");
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "sb-lock-text");
                builder.OpenElement(41, "strong");
                builder.AddContent(42, Lang.T("Shop details are locked"));
                builder.CloseElement();
                builder.AddMarkupContent(43, "\n");
                builder.OpenElement(44, "small");
                builder.AddContent(45, Lang.T("The shop name, legal name, SSM no., branch code, address, receipt heading and logo can only be changed with a change code from DorviNor."));
                builder.CloseElement();
                // Code entry is offered only when Licence.IsActivated is true. Otherwise only a
                // note is shown, and there is no way to unlock from this page.
                if (Licence.IsActivated)
                {
                    builder.OpenElement(46, "div");
                    builder.AddAttribute(47, "class", "sb-lock-row");
                    builder.OpenElement(48, "input");
                    builder.AddAttribute(49, "type", "text");
                    builder.AddAttribute(50, "inputmode", "numeric");
                    // The maxlength and the numeric inputmode are only browser hints. Any text
                    // that reaches changeCode is sent to the service unchanged.
                    builder.AddAttribute(51, "maxlength", "6");
                    builder.AddAttribute(52, "placeholder", Lang.T("Change code"));
                    builder.AddAttribute(53, "disabled", unlocking);
                    builder.AddAttribute(54, "autocomplete", "off");
                    builder.AddAttribute(55, "value", BindConverter.FormatValue(changeCode));
                    // The binder updates changeCode on every keystroke, so the button's disabled
                    // test re-runs while typing. SetUpdatesAttributeName tells the renderer that
                    // this event changes "value", so a re-render does not overwrite the text being
                    // typed.
                    builder.AddAttribute(56, "oninput", EventCallback.Factory.CreateBinder(this, value => changeCode = value, changeCode));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.AddMarkupContent(57, "\n");
                    builder.OpenElement(58, "button");
                    builder.AddAttribute(59, "type", "button");
                    // The button stays disabled while a check is running, and while the box holds
                    // nothing but spaces.
                    builder.AddAttribute(60, "disabled", unlocking || changeCode.Trim().Length == 0);
                    builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UnlockAsync));
                    builder.AddContent(62, unlocking ? Lang.T("Checking…") : "🔓 " + Lang.T("Enter change code"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(63, "small");
                    builder.AddContent(64, Lang.T("This PC is not activated, so only DorviNor can change them."));
                    builder.CloseElement();
                }
                // A failed unlock's message is shown inside the lock notice. It is kept in
                // unlockError until the next attempt sets it again.
                if (!string.IsNullOrEmpty(unlockError))
                {
                    builder.OpenElement(65, "small");
                    builder.AddAttribute(66, "class", "sb-lock-error");
                    builder.AddContent(67, unlockError);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (Licence.IdentityUnlocked && !Auth.IsDeveloperSession)
            {
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "sb-lock open");
                builder.AddMarkupContent(70, "<span class=\"sb-lock-ic\">🔓</span>\n");
                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "sb-lock-text");
                builder.OpenElement(73, "strong");
                // The `!` relies on IdentityUnlockedUntil having a value whenever IdentityUnlocked
                // is true. If it had none, `.Value` would throw while rendering. The value is
                // shown in the machine's local time.
                var until = Licence.IdentityUnlockedUntil!.Value.ToLocalTime();
                builder.AddContent(74, Lang.T("Unlocked until {0}", until.ToString(Dates.F(), CultureInfo.InvariantCulture)));
                builder.CloseElement();
                builder.AddMarkupContent(75, "\n");
                builder.OpenElement(76, "small");
                builder.AddContent(77, Lang.T("Change the shop details, then tap Save. They lock again after saving."));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // The display name is a locked identity field. When locked, the box is disabled and
            // its label carries the padlock. The asterisk is only markup; SaveAsync checks nothing
            // here.
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "storebranch-field");
            builder.OpenElement(80, "label");
            builder.AddContent(81, Lang.T("Store Display Name"));
            builder.AddContent(82, " ");
            builder.AddMarkupContent(83, "<span>*</span> ");
            builder.AddContent(84, LockMark);
            builder.CloseElement();
            builder.AddMarkupContent(85, "\n");
            builder.OpenElement(86, "input");
            builder.AddAttribute(87, "type", "text");
            builder.AddAttribute(88, "maxlength", "80");
            // The disabled attribute only blocks editing in the page. It is the Locked branch in
            // SaveAsync that puts the stored value back.
            builder.AddAttribute(89, "disabled", Locked);
            builder.AddAttribute(90, "placeholder", Lang.T("e.g. Sparkle Laundry – Main Branch"));
            builder.AddAttribute(91, "value", BindConverter.FormatValue(form.DisplayName));
            builder.AddAttribute(92, "oninput", EventCallback.Factory.CreateBinder(this, value => form.DisplayName = value, form.DisplayName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(93, "\n");

            // The legal business name is locked like the display name, and is also shown on the
            // receipt preview's company line.
            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "storebranch-field");
            builder.OpenElement(96, "label");
            builder.AddContent(97, Lang.T("Legal / Registered Business Name"));
            builder.AddContent(98, " ");
            builder.AddContent(99, LockMark);
            builder.CloseElement();
            builder.AddMarkupContent(100, "\n");
            builder.OpenElement(101, "input");
            builder.AddAttribute(102, "type", "text");
            builder.AddAttribute(103, "maxlength", "100");
            builder.AddAttribute(104, "disabled", Locked);
            builder.AddAttribute(105, "placeholder", Lang.T("e.g. Bright Star Trading"));
            builder.AddAttribute(106, "value", BindConverter.FormatValue(form.LegalBusinessName));
            builder.AddAttribute(107, "oninput", EventCallback.Factory.CreateBinder(this, value => form.LegalBusinessName = value, form.LegalBusinessName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(108, "\n");

            // Branch code and order prefix sit side by side. Both are disabled when Locked. The
            // branch code only feeds the order-number preview when the cleaned prefix is empty.
            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "storebranch-two-col");
            builder.OpenElement(111, "div");
            builder.AddAttribute(112, "class", "storebranch-field");
            builder.OpenElement(113, "label");
            builder.AddContent(114, Lang.T("Branch Code"));
            builder.AddContent(115, " ");
            builder.AddMarkupContent(116, "<span>*</span> ");
            builder.AddContent(117, LockMark);
            builder.CloseElement();
            builder.AddMarkupContent(118, "\n");
            builder.OpenElement(119, "input");
            builder.AddAttribute(120, "type", "text");
            builder.AddAttribute(121, "maxlength", "6");
            builder.AddAttribute(122, "disabled", Locked);
            builder.AddAttribute(123, "placeholder", Lang.T("PU"));
            builder.AddAttribute(124, "value", BindConverter.FormatValue(form.BranchCode));
            builder.AddAttribute(125, "oninput", EventCallback.Factory.CreateBinder(this, value => form.BranchCode = value, form.BranchCode));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(126, "\n");
            builder.OpenElement(127, "small");
            builder.AddContent(128, Lang.T("Short code, e.g. PU, BJ, SJ."));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(129, "\n");
            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "storebranch-field");
            builder.OpenElement(132, "label");
            builder.AddContent(133, Lang.T("Order Prefix"));
            builder.AddContent(134, " ");
            builder.AddMarkupContent(135, "<span>*</span> ");
            builder.AddContent(136, LockMark);
            builder.CloseElement();
            builder.AddMarkupContent(137, "\n");
            // Whatever is typed here reaches the preview after StoreSettingsService.CleanCode. A
            // prefix that cleans to nothing falls back to the branch code.
            builder.OpenElement(138, "input");
            builder.AddAttribute(139, "type", "text");
            builder.AddAttribute(140, "maxlength", "10");
            builder.AddAttribute(141, "disabled", Locked);
            builder.AddAttribute(142, "placeholder", Lang.T("PU"));
            builder.AddAttribute(143, "value", BindConverter.FormatValue(form.OrderPrefix));
            builder.AddAttribute(144, "oninput", EventCallback.Factory.CreateBinder(this, value => form.OrderPrefix = value, form.OrderPrefix));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(145, "\n");
            builder.OpenElement(146, "small");
            builder.AddContent(147, Lang.T("Starts every order number."));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(148, "\n");

            // The next order number is editable even when Locked. It binds to nextNumberText
            // rather than the form, so non-digits are kept until Save rejects them. Nine
            // characters always fit in a long.
            builder.OpenElement(149, "div");
            builder.AddAttribute(150, "class", "storebranch-field");
            builder.OpenElement(151, "label");
            builder.AddContent(152, Lang.T("Next Order Number"));
            builder.AddContent(153, " ");
            builder.AddMarkupContent(154, "<span>*</span>");
            builder.CloseElement();
            builder.AddMarkupContent(155, "\n");
            builder.OpenElement(156, "input");
            builder.AddAttribute(157, "type", "text");
            builder.AddAttribute(158, "inputmode", "numeric");
            builder.AddAttribute(159, "maxlength", "9");
            builder.AddAttribute(160, "value", BindConverter.FormatValue(nextNumberText));
            builder.AddAttribute(161, "oninput", EventCallback.Factory.CreateBinder(this, value => nextNumberText = value, nextNumberText));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(162, "\n");
            builder.OpenElement(163, "small");
            builder.AddMarkupContent(164, "\n                    Minimum 100001.\n");
            // The last issued number is read from the saved record, Store.Current, not from the
            // form, and is shown only when it is above zero. This method does not compare it with
            // the entered value.
            if (Store.Current.LastIssuedOrderNumber > 0L)
            {
                builder.AddContent(165, Lang.T("Last used: {0} — the next number must be higher.", Store.Current.LastIssuedOrderNumber));
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(166, "\n");

            // The preview is recomputed on each render, so it follows every keystroke in the
            // prefix, branch code and number boxes.
            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "storebranch-order-preview");
            builder.OpenElement(169, "div");
            builder.OpenElement(170, "small");
            builder.AddContent(171, Lang.T("Next Order Number Preview"));
            builder.CloseElement();
            builder.AddMarkupContent(172, "\n");
            builder.OpenElement(173, "strong");
            builder.AddContent(174, OrderNumberPreview);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(175, "\n");
            builder.OpenElement(176, "span");
            builder.AddContent(177, Lang.T("Sequential"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(178, "\n");

            // The toggle flips form.Active. Because Active is part of the snapshot, one click
            // marks the page as changed and a second click clears that again.
            builder.OpenElement(179, "button");
            builder.AddAttribute(180, "type", "button");
            builder.AddAttribute(181, "class", "storebranch-toggle " + (form.Active ? "enabled" : ""));
            builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => form.Active = !form.Active));
            builder.AddMarkupContent(183, "<span class=\"storebranch-toggle-switch\"><span></span></span>\n");
            builder.OpenElement(184, "div");
            builder.OpenElement(185, "strong");
            builder.AddContent(186, form.Active ? Lang.T("Branch Active") : Lang.T("Branch Inactive"));
            builder.CloseElement();
            builder.AddMarkupContent(187, "\n");
            builder.OpenElement(188, "small");
            builder.AddContent(189, form.Active ? Lang.T("This POS is assigned to this branch.") : Lang.T("Branch is disabled in configuration."));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(190, "\n");

            // Contact & receipt panel
            builder.OpenElement(191, "section");
            builder.AddAttribute(192, "class", "storebranch-panel");
            builder.OpenElement(193, "div");
            builder.AddAttribute(194, "class", "storebranch-panel-title");
            builder.AddMarkupContent(195, "<span class=\"storebranch-panel-icon\">🧾</span>\n");
            builder.OpenElement(196, "div");
            builder.OpenElement(197, "h2");
            builder.AddContent(198, Lang.T("Contact & Receipt Identity"));
            builder.CloseElement();
            builder.AddMarkupContent(199, "\n");
            builder.OpenElement(200, "p");
            builder.AddContent(201, Lang.T("Printed on receipts and used for WhatsApp messages."));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(202, "\n");

            // The address is a locked identity field, shown as a three-line textarea with the same
            // disabled and padlock treatment.
            builder.OpenElement(203, "div");
            builder.AddAttribute(204, "class", "storebranch-field");
            builder.OpenElement(205, "label");
            builder.AddContent(206, Lang.T("Address"));
            builder.AddContent(207, " ");
            builder.AddContent(208, LockMark);
            builder.CloseElement();
            builder.AddMarkupContent(209, "\n");
            builder.OpenElement(210, "textarea");
            builder.AddAttribute(211, "rows", "3");
            builder.AddAttribute(212, "maxlength", "250");
            builder.AddAttribute(213, "disabled", Locked);
            builder.AddAttribute(214, "placeholder", Lang.T("Branch address"));
            builder.AddAttribute(215, "value", BindConverter.FormatValue(form.Address));
            builder.AddAttribute(216, "oninput", EventCallback.Factory.CreateBinder(this, value => form.Address = value, form.Address));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(217, "\n");

            // The phone and WhatsApp numbers are never locked and are stored as free text. Their
            // placeholders are literal rather than translated.
            builder.OpenElement(218, "div");
            builder.AddAttribute(219, "class", "storebranch-two-col");
            builder.OpenElement(220, "div");
            builder.AddAttribute(221, "class", "storebranch-field");
            builder.OpenElement(222, "label");
            builder.AddContent(223, Lang.T("Phone"));
            builder.CloseElement();
            builder.AddMarkupContent(224, "\n");
            builder.OpenElement(225, "input");
            builder.AddAttribute(226, "type", "tel");
            builder.AddAttribute(227, "maxlength", "30");
            builder.AddAttribute(228, "placeholder", "03-1234 5678");
            builder.AddAttribute(229, "value", BindConverter.FormatValue(form.Phone));
            builder.AddAttribute(230, "oninput", EventCallback.Factory.CreateBinder(this, value => form.Phone = value, form.Phone));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(231, "\n");
            builder.OpenElement(232, "div");
            builder.AddAttribute(233, "class", "storebranch-field");
            builder.OpenElement(234, "label");
            builder.AddContent(235, Lang.T("WhatsApp Number"));
            builder.CloseElement();
            builder.AddMarkupContent(236, "\n");
            builder.OpenElement(237, "input");
            builder.AddAttribute(238, "type", "tel");
            builder.AddAttribute(239, "maxlength", "30");
            builder.AddAttribute(240, "placeholder", "012-345 6789");
            builder.AddAttribute(241, "value", BindConverter.FormatValue(form.WhatsApp));
            builder.AddAttribute(242, "oninput", EventCallback.Factory.CreateBinder(this, value => form.WhatsApp = value, form.WhatsApp));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(243, "\n");

            // The email is free text. The registration number next to it is a locked identity
            // field and appears in parentheses on the receipt preview.
            builder.OpenElement(244, "div");
            builder.AddAttribute(245, "class", "storebranch-two-col");
            builder.OpenElement(246, "div");
            builder.AddAttribute(247, "class", "storebranch-field");
            builder.OpenElement(248, "label");
            builder.AddContent(249, Lang.T("Email"));
            builder.CloseElement();
            builder.AddMarkupContent(250, "\n");
            builder.OpenElement(251, "input");
            builder.AddAttribute(252, "type", "email");
            builder.AddAttribute(253, "maxlength", "100");
            builder.AddAttribute(254, "placeholder", "branch@email.com");
            builder.AddAttribute(255, "value", BindConverter.FormatValue(form.Email));
            builder.AddAttribute(256, "oninput", EventCallback.Factory.CreateBinder(this, value => form.Email = value, form.Email));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(257, "\n");
            builder.OpenElement(258, "div");
            builder.AddAttribute(259, "class", "storebranch-field");
            builder.OpenElement(260, "label");
            builder.AddContent(261, Lang.T("SSM / Registration No."));
            builder.AddContent(262, " ");
            builder.AddContent(263, LockMark);
            builder.CloseElement();
            builder.AddMarkupContent(264, "\n");
            builder.OpenElement(265, "input");
            builder.AddAttribute(266, "type", "text");
            builder.AddAttribute(267, "maxlength", "50");
            builder.AddAttribute(268, "disabled", Locked);
            builder.AddAttribute(269, "placeholder", Lang.T("Registration number"));
            builder.AddAttribute(270, "value", BindConverter.FormatValue(form.RegistrationNumber));
            builder.AddAttribute(271, "oninput", EventCallback.Factory.CreateBinder(this, value => form.RegistrationNumber = value, form.RegistrationNumber));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(272, "\n");

            // The receipt header is locked and the footer is not. The preview prints the header
            // above the name and the footer last, each only when it is not blank.
            builder.OpenElement(273, "div");
            builder.AddAttribute(274, "class", "storebranch-two-col");
            builder.OpenElement(275, "div");
            builder.AddAttribute(276, "class", "storebranch-field");
            builder.OpenElement(277, "label");
            builder.AddContent(278, Lang.T("Receipt Header"));
            builder.AddContent(279, " ");
            builder.AddContent(280, LockMark);
            builder.CloseElement();
            builder.AddMarkupContent(281, "\n");
            builder.OpenElement(282, "input");
            builder.AddAttribute(283, "type", "text");
            builder.AddAttribute(284, "maxlength", "100");
            builder.AddAttribute(285, "disabled", Locked);
            builder.AddAttribute(286, "placeholder", Lang.T("Optional heading"));
            builder.AddAttribute(287, "value", BindConverter.FormatValue(form.ReceiptHeader));
            builder.AddAttribute(288, "oninput", EventCallback.Factory.CreateBinder(this, value => form.ReceiptHeader = value, form.ReceiptHeader));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(289, "\n");
            builder.OpenElement(290, "div");
            builder.AddAttribute(291, "class", "storebranch-field");
            builder.OpenElement(292, "label");
            builder.AddContent(293, Lang.T("Receipt Footer / Tagline"));
            builder.CloseElement();
            builder.AddMarkupContent(294, "\n");
            builder.OpenElement(295, "input");
            builder.AddAttribute(296, "type", "text");
            builder.AddAttribute(297, "maxlength", "120");
            builder.AddAttribute(298, "placeholder", Lang.T("Thank you. Please come again"));
            builder.AddAttribute(299, "value", BindConverter.FormatValue(form.ReceiptFooter));
            builder.AddAttribute(300, "oninput", EventCallback.Factory.CreateBinder(this, value => form.ReceiptFooter = value, form.ReceiptFooter));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(301, "\n");

            // Logo
            builder.OpenElement(302, "div");
            builder.AddAttribute(303, "class", "storebranch-field");
            builder.OpenElement(304, "label");
            builder.AddContent(305, Lang.T("Shop logo"));
            builder.AddContent(306, " ");
            builder.AddContent(307, LockMark);
            builder.CloseElement();
            builder.AddMarkupContent(308, "\n");
            builder.OpenElement(309, "div");
            builder.AddAttribute(310, "class", "corp-logo-row");
            builder.OpenElement(311, "div");
            builder.AddAttribute(312, "class", "corp-logo-box");
            if (string.IsNullOrEmpty(form.LogoDataUrl))
            {
                builder.OpenElement(313, "span");
                builder.AddAttribute(314, "class", "corp-logo-none");
                builder.AddContent(315, Lang.T("No logo"));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(316, "img");
                builder.AddAttribute(317, "src", form.LogoDataUrl);
                // This overload adds the alt attribute with no text of its own.
                builder.AddAttribute(318, "alt");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(319, "\n");
            builder.OpenElement(320, "div");
            builder.AddAttribute(321, "class", "corp-logo-buttons");
            builder.OpenElement(322, "button");
            builder.AddAttribute(323, "type", "button");
            builder.AddAttribute(324, "disabled", Locked);
            builder.AddAttribute(325, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UploadLogoAsync));
            builder.AddMarkupContent(326, "⬆ ");
            builder.AddContent(327, Lang.T("Upload Logo"));
            builder.CloseElement();
            builder.AddMarkupContent(328, "\n");
            builder.OpenElement(329, "button");
            builder.AddAttribute(330, "type", "button");
            builder.AddAttribute(331, "disabled", Locked || string.IsNullOrEmpty(form.LogoDataUrl));
            builder.AddAttribute(332, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => form.LogoDataUrl = ""));
            builder.AddMarkupContent(333, "✕ ");
            builder.AddContent(334, Lang.T("Remove Logo"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(335, "\n");

            // Country presets
            builder.OpenElement(336, "div");
            builder.AddAttribute(337, "class", "storebranch-field");
            builder.OpenElement(338, "label");
            builder.AddContent(339, Lang.T("Country"));
            builder.AddContent(340, " ");
            builder.OpenElement(341, "small");
            builder.AddMarkupContent(342, "— ");
            builder.AddContent(343, Lang.T("tap to fill in the defaults below"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(344, "\n");
            builder.OpenElement(345, "div");
            builder.AddAttribute(346, "class", "set-chips sb-countries");
            foreach (var preset in CountryPresets.All)
            {
                // The per-item copy is what the click lambda captures, so each button applies its
                // own preset.
                var country = preset;
                builder.OpenElement(347, "button");
                builder.AddAttribute(348, "type", "button");
                builder.AddAttribute(349, "class", form.CountryCode == country.Code ? "set-chip on" : "set-chip");
                builder.AddAttribute(350, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApplyCountry(country)));
                builder.AddContent(351, country.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(352, "\n");

            // Date and time format
            builder.OpenElement(353, "div");
            builder.AddAttribute(354, "class", "storebranch-two-col");
            builder.OpenElement(355, "div");
            builder.AddAttribute(356, "class", "storebranch-field");
            builder.OpenElement(357, "label");
            builder.AddContent(358, Lang.T("Date format"));
            builder.CloseElement();
            builder.AddMarkupContent(359, "\n");
            builder.OpenElement(360, "div");
            builder.AddAttribute(361, "class", "set-chips");
            foreach (var (format, sample) in DateFormats)
            {
                // As with the country chips, the lambda captures this copy, so each chip stores
                // its own format.
                var chosen = format;
                builder.OpenElement(362, "button");
                builder.AddAttribute(363, "type", "button");
                builder.AddAttribute(364, "class", form.DateFormat == chosen ? "set-chip on" : "set-chip");
                builder.AddAttribute(365, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => form.DateFormat = chosen));
                builder.AddContent(366, sample);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(367, "\n");
            builder.OpenElement(368, "div");
            builder.AddAttribute(369, "class", "storebranch-field");
            builder.OpenElement(370, "label");
            builder.AddContent(371, Lang.T("Time"));
            builder.CloseElement();
            builder.AddMarkupContent(372, "\n");
            builder.OpenElement(373, "div");
            builder.AddAttribute(374, "class", "set-chips");
            builder.OpenElement(375, "button");
            builder.AddAttribute(376, "type", "button");
            builder.AddAttribute(377, "class", !form.Use24Hour ? "set-chip on" : "set-chip");
            builder.AddAttribute(378, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => form.Use24Hour = false));
            builder.AddContent(379, Lang.T("12-hour (06:30 PM)"));
            builder.CloseElement();
            builder.AddMarkupContent(380, "\n");
            builder.OpenElement(381, "button");
            builder.AddAttribute(382, "type", "button");
            builder.AddAttribute(383, "class", form.Use24Hour ? "set-chip on" : "set-chip");
            builder.AddAttribute(384, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => form.Use24Hour = true));
            builder.AddContent(385, Lang.T(""));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(386, "\n");

            // Tax and phone country code
            builder.OpenElement(387, "div");
            builder.AddAttribute(388, "class", "storebranch-two-col");
            builder.OpenElement(389, "div");
            builder.AddAttribute(390, "class", "storebranch-field");
            builder.OpenElement(391, "label");
            builder.AddContent(392, Lang.T("Tax name"));
            builder.CloseElement();
            builder.AddMarkupContent(393, "\n");
            builder.OpenElement(394, "input");
            builder.AddAttribute(395, "type", "text");
            builder.AddAttribute(396, "maxlength", "12");
            builder.AddAttribute(397, "placeholder", Lang.T("SST / GST / VAT"));
            builder.AddAttribute(398, "value", BindConverter.FormatValue(form.TaxName));
            builder.AddAttribute(399, "oninput", EventCallback.Factory.CreateBinder(this, value => form.TaxName = value, form.TaxName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(400, "\n");
            builder.OpenElement(401, "div");
            builder.AddAttribute(402, "class", "storebranch-field");
            builder.OpenElement(403, "label");
            builder.AddContent(404, Lang.T("Phone country code (WhatsApp)"));
            builder.CloseElement();
            builder.AddMarkupContent(405, "\n");
            builder.OpenElement(406, "input");
            builder.AddAttribute(407, "type", "text");
            builder.AddAttribute(408, "inputmode", "numeric");
            builder.AddAttribute(409, "maxlength", "4");
            builder.AddAttribute(410, "placeholder", "60");
            builder.AddAttribute(411, "value", BindConverter.FormatValue(form.PhoneCountryCode));
            builder.AddAttribute(412, "oninput", EventCallback.Factory.CreateBinder(this, value => form.PhoneCountryCode = value, form.PhoneCountryCode));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(413, "\n");

            // Time zone
            builder.OpenElement(414, "div");
            builder.AddAttribute(415, "class", "storebranch-field");
            builder.OpenElement(416, "label");
            builder.AddContent(417, Lang.T("Time zone"));
            builder.AddContent(418, " ");
            builder.AddMarkupContent(419, "<small>— used for cloud reports; the clock comes from this device</small>");
            builder.CloseElement();
            builder.AddMarkupContent(420, "\n");
            builder.OpenElement(421, "input");
            builder.AddAttribute(422, "type", "text");
            builder.AddAttribute(423, "maxlength", "60");
            builder.AddAttribute(424, "placeholder", Lang.T("Asia/Kuala_Lumpur"));
            builder.AddAttribute(425, "value", BindConverter.FormatValue(form.TimeZoneId));
            builder.AddAttribute(426, "oninput", EventCallback.Factory.CreateBinder(this, value => form.TimeZoneId = value, form.TimeZoneId));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(427, "\n");

            // Currency
            builder.OpenElement(428, "div");
            builder.AddAttribute(429, "class", "storebranch-two-col");
            builder.OpenElement(430, "div");
            builder.AddAttribute(431, "class", "storebranch-field");
            builder.OpenElement(432, "label");
            builder.AddContent(433, Lang.T("Currency symbol"));
            builder.CloseElement();
            builder.AddMarkupContent(434, "\n");
            builder.OpenElement(435, "input");
            builder.AddAttribute(436, "type", "text");
            builder.AddAttribute(437, "maxlength", "5");
            builder.AddAttribute(438, "placeholder", Lang.T("RM"));
            builder.AddAttribute(439, "value", BindConverter.FormatValue(form.CurrencySymbol));
            builder.AddAttribute(440, "oninput", EventCallback.Factory.CreateBinder(this, value => form.CurrencySymbol = value, form.CurrencySymbol));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(441, "\n");
            builder.OpenElement(442, "div");
            builder.AddAttribute(443, "class", "storebranch-field");
            builder.OpenElement(444, "label");
            builder.AddContent(445, Lang.T("Currency in words (invoices)"));
            builder.CloseElement();
            builder.AddMarkupContent(446, "\n");
            builder.OpenElement(447, "input");
            builder.AddAttribute(448, "type", "text");
            builder.AddAttribute(449, "maxlength", "40");
            builder.AddAttribute(450, "placeholder", Lang.T("RINGGIT MALAYSIA"));
            builder.AddAttribute(451, "value", BindConverter.FormatValue(form.CurrencyWords));
            builder.AddAttribute(452, "oninput", EventCallback.Factory.CreateBinder(this, value => form.CurrencyWords = value, form.CurrencyWords));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(453, "\n");
            builder.OpenElement(454, "div");
            builder.AddAttribute(455, "class", "storebranch-two-col");
            builder.OpenElement(456, "div");
            builder.AddAttribute(457, "class", "storebranch-field");
            builder.OpenElement(458, "label");
            builder.AddContent(459, Lang.T("Cents in words"));
            builder.CloseElement();
            builder.AddMarkupContent(460, "\n");
            builder.OpenElement(461, "input");
            builder.AddAttribute(462, "type", "text");
            builder.AddAttribute(463, "maxlength", "20");
            builder.AddAttribute(464, "placeholder", Lang.T("SEN"));
            builder.AddAttribute(465, "value", BindConverter.FormatValue(form.CurrencyMinorWords));
            builder.AddAttribute(466, "oninput", EventCallback.Factory.CreateBinder(this, value => form.CurrencyMinorWords = value, form.CurrencyMinorWords));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(467, "\n");
            builder.OpenElement(468, "div");
            builder.AddAttribute(469, "class", "storebranch-field");
            builder.OpenElement(470, "label");
            builder.AddContent(471, Lang.T("Cash rounding"));
            builder.CloseElement();
            builder.AddMarkupContent(472, "\n");
            builder.OpenElement(473, "div");
            builder.AddAttribute(474, "class", "set-chips");
            // Each rounding chip captures its own step and writes it to form.CashRoundingStep.
            // Because that value is in the snapshot, picking a different step marks the page as
            // changed.
            foreach (var roundingStep in RoundingSteps)
            {
                var step = roundingStep;
                builder.OpenElement(475, "button");
                builder.AddAttribute(476, "type", "button");
                builder.AddAttribute(477, "class", form.CashRoundingStep == step ? "set-chip on" : "set-chip");
                builder.AddAttribute(478, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => form.CashRoundingStep = step));
                builder.AddContent(479, step == 0m ? Lang.T("None") : step.ToString("0.00"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(480, "\n");

            // Receipt preview
            builder.OpenElement(481, "div");
            builder.AddAttribute(482, "class", "storebranch-receipt");
            builder.OpenElement(483, "small");
            builder.AddContent(484, Lang.T("Receipt preview"));
            builder.CloseElement();
            builder.AddMarkupContent(485, "\n");
            builder.OpenElement(486, "div");
            builder.AddAttribute(487, "class", "storebranch-receipt-paper");
            if (!string.IsNullOrWhiteSpace(form.ReceiptHeader))
            {
                builder.OpenElement(488, "div");
                builder.AddAttribute(489, "class", "r-header");
                builder.AddContent(490, form.ReceiptHeader);
                builder.CloseElement();
            }
            builder.OpenElement(491, "div");
            builder.AddAttribute(492, "class", "r-name");
            builder.AddContent(493, string.IsNullOrWhiteSpace(form.DisplayName) ? Lang.T("Store name") : form.DisplayName);
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(form.LegalBusinessName) || !string.IsNullOrWhiteSpace(form.RegistrationNumber))
            {
                builder.OpenElement(494, "div");
                builder.AddAttribute(495, "class", "r-company");
                builder.AddContent(496, form.LegalBusinessName);
                if (!string.IsNullOrWhiteSpace(form.RegistrationNumber))
                {
                    builder.OpenElement(497, "span");
                    builder.AddContent(498, "(");
                    builder.AddContent(499, form.RegistrationNumber);
                    builder.AddContent(500, ")");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            if (!string.IsNullOrWhiteSpace(form.Address))
            {
                builder.OpenElement(501, "div");
                builder.AddAttribute(502, "class", "r-line r-address");
                builder.AddContent(503, form.Address);
                builder.CloseElement();
            }
            if (!string.IsNullOrWhiteSpace(form.Phone))
            {
                builder.OpenElement(504, "div");
                builder.AddAttribute(505, "class", "r-line");
                builder.AddContent(506, "Tel: ");
                builder.AddContent(507, form.Phone);
                builder.CloseElement();
            }
            // The dashed rules frame the previewed order number, which uses the same
            // OrderNumberPreview as the identity panel.
            builder.AddMarkupContent(508, "<div class=\"r-dash\"></div>\n");
            builder.OpenElement(509, "div");
            builder.AddAttribute(510, "class", "r-number");
            builder.AddContent(511, OrderNumberPreview);
            builder.CloseElement();
            builder.AddMarkupContent(512, "\n<div class=\"r-dash\"></div>");
            if (!string.IsNullOrWhiteSpace(form.WhatsApp))
            {
                builder.OpenElement(513, "div");
                builder.AddAttribute(514, "class", "r-line r-bold");
                builder.AddContent(515, "WHATSAPP NO : ");
                builder.AddContent(516, form.WhatsApp);
                builder.CloseElement();
            }
            if (!string.IsNullOrWhiteSpace(form.ReceiptFooter))
            {
                builder.OpenElement(517, "div");
                builder.AddAttribute(518, "class", "r-line");
                builder.AddContent(519, form.ReceiptFooter);
                builder.CloseElement();
            }
            // These four closes end, in order, the receipt paper, the preview block, the contact
            // section and the main layout.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(520, "\n");

            // Save bar
            builder.OpenElement(521, "div");
            builder.AddAttribute(522, "class", "storebranch-save-bar");
            builder.OpenElement(523, "div");
            builder.OpenElement(524, "strong");
            builder.AddContent(525, Lang.T("Store & Branch Configuration"));
            builder.CloseElement();
            builder.AddMarkupContent(526, "\n");
            builder.OpenElement(527, "small");
            builder.AddContent(528, Lang.T("Saved on this PC:"));
            builder.AddContent(529, " ");
            builder.AddContent(530, Store.FilePath);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(531, "\n");
            builder.OpenElement(532, "div");
            builder.AddAttribute(533, "class", "storebranch-save-actions");
            builder.OpenElement(534, "button");
            builder.AddAttribute(535, "type", "button");
            builder.AddAttribute(536, "class", "storebranch-undo-button");
            // Undo needs unsaved changes and no save in progress.
            builder.AddAttribute(537, "disabled", !IsDirty || saving);
            builder.AddAttribute(538, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UndoChanges));
            builder.AddMarkupContent(539, "\n↺ ");
            builder.AddContent(540, Lang.T("Undo"));
            builder.CloseElement();
            builder.AddMarkupContent(541, "\n");
            builder.OpenElement(542, "button");
            builder.AddAttribute(543, "type", "button");
            builder.AddAttribute(544, "class", "storebranch-save-button");
            // Save is disabled only while a save runs, so it also works with no changes. In that
            // case an active change-code unlock is still spent.
            builder.AddAttribute(545, "disabled", saving);
            builder.AddAttribute(546, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            builder.AddContent(547, saving ? Lang.T("Saving…") : Lang.T("✓ Save Store & Branch"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // This closes the root "storebranch-screen" div opened at the top of the method.
            builder.CloseElement();
        }
    }
}
