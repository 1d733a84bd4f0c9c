/*
 * Blazor settings page, routed at /settings/corporate, for editing the list of company accounts
 * and the shared estimate and invoice settings. Its UI is built by hand with RenderTreeBuilder. On
 * initialization it takes accounts and settings from CorporateService and records a JSON snapshot
 * of them. Every edit changes those in-memory objects, and IsDirty compares a fresh snapshot with
 * the stored one to drive the header text and the Undo button. An account is edited on a separate
 * copy in a modal dialog and enters the list only through ApplyAccount. Nothing reaches
 * CorporateService until SaveAsync, which reloads afterwards so the snapshot matches what was
 * saved.
 */
#nullable enable
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using DorviNor.Desktop.Models;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Components.SettingsPages;

[Route("/settings/corporate")]
public class CorporateSettingsPage : ComponentBase
{
    /// <summary>
    /// The component framework fills these injected properties before OnInitialized runs; the null!
    /// initializers exist only to satisfy nullable checks.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    /// <summary>
    /// Store is read only for Store.Current.LogoDataUrl, which RenderSetup uses as the fallback
    /// logo preview.
    /// </summary>
    [Inject] private StoreSettingsService Store { get; set; } = null!;
    /// <summary>
    /// Corporate supplies the working data (CloneSetup), the load error text, the document list
    /// used for per-company counts, and the save call.
    /// </summary>
    [Inject] private CorporateService Corporate { get; set; } = null!;

    /// <summary>
    /// The page's working list of accounts. Load replaces it wholesale, and the list only changes
    /// in memory until SaveAsync hands it to Corporate.
    /// </summary>
    private List<CorporateAccount> accounts = new();
    /// <summary>
    /// Working estimate and invoice settings, edited directly by the bound inputs, chips and
    /// toggles in RenderSetup.
    /// </summary>
    private CorporateSettings settings = new();
    /// <summary>
    /// JSON of accounts and settings as they stood at the last Load. IsDirty compares against it.
    /// </summary>
    private string snapshot = "";
    private string statusText = "";
    /// <summary>
    /// Appended to the header status CSS class. The code sets only "", "error" and "ok".
    /// </summary>
    private string statusKind = "";
    /// <summary>
    /// True while SaveAsync awaits the service. It disables the Save and Undo buttons and switches
    /// the Save label.
    /// </summary>
    private bool saving;
    /// <summary>
    /// Choices shown as estimate-validity chips. If settings hold a value outside this set, for
    /// example 21, no chip is highlighted until one is tapped.
    /// </summary>
    private static readonly int[] ValidDays   = [7, 14, 30, 60];
    /// <summary>
    /// Credit-day choices in the edit dialog; 0 is rendered as cash terms.
    /// </summary>
    private static readonly int[] CreditOptions = [0, 7, 14, 30, 45, 60, 90];

    // edit dialog
    private CorporateAccount? editing;
    /// <summary>
    /// isNew only picks the dialog title and hides Delete. ApplyAccount decides between appending
    /// and replacing by Id alone, and the dialog shows whenever editing is non-null.
    /// </summary>
    private bool isNew;
    /// <summary>
    /// Validation message shown inside the dialog. Opening the dialog clears it, and a failed
    /// ApplyAccount sets it.
    /// </summary>
    private string editError = "";

    /// <summary>
    /// Loads the working data, then fills the status line with either the service's load error or a
    /// company count.
    /// </summary>
    protected override void OnInitialized()
    {
        Load();
        // A non-null LoadError wins over the count. Otherwise a count of 1 gives the singular
        // text, while 0 or 3 give "{0} companies" with that number filled in.
        statusText = Corporate.LoadError
                     ?? (accounts.Count == 1 ? Lang.T("1 company")
                                             : Lang.T("{0} companies", accounts.Count));
        // Only a load error colours the status; a successful load leaves the kind empty.
        statusKind = Corporate.LoadError == null ? "" : "error";
    }

    /// <summary>
    /// Pulls accounts and settings from the service and re-baselines the snapshot. Initialization,
    /// Undo and a successful Save all call it.
    /// </summary>
    private void Load()
    {
        var (accs, setup) = Corporate.CloneSetup();
        accounts = accs;
        settings = setup;
        // The snapshot is taken after both fields are assigned, so IsDirty is false right after
        // every Load.
        snapshot = Snapshot();
    }

    /// <summary>
    /// Serializes both working objects into one JSON string. Any change to a serialized property,
    /// or to the order of the accounts list, gives a different string.
    /// </summary>
    private string Snapshot()
        => JsonSerializer.Serialize(new { A = accounts, S = settings });

    /// <summary>
    /// Recomputed on every read. BuildRenderTree reads it twice per render, so each render
    /// serializes the whole setup twice.
    /// </summary>
    private bool IsDirty => Snapshot() != snapshot;

    /// <summary>
    /// Counts the documents whose AccountId matches by scanning the whole document list. It runs
    /// once per list row and again when the dialog decides whether to offer Delete.
    /// </summary>
    private int DocCount(CorporateAccount a)
        => Corporate.Data.Documents.Count(d => d.AccountId == a.Id);

    // ── accounts ──
    private void AddAccount()
    {
        // A fresh account opens the dialog. Its Id is whatever CorporateAccount's constructor
        // gives it, and ApplyAccount relies on that Id to append it.
        editing = new CorporateAccount();
        isNew = true;
        editError = "";
    }
    private void EditAccount(CorporateAccount a)
    {
        // A JSON round trip gives the dialog its own object, so typing in the dialog leaves the
        // list entry untouched until Done. Back simply drops the copy. Only properties that
        // System.Text.Json serializes survive the copy.
        editing = JsonSerializer.Deserialize<CorporateAccount>(JsonSerializer.Serialize(a))!;
        isNew = false;
        editError = "";
    }
    private void ApplyAccount()
    {
        if (editing == null) return;
        // Trimming comes before both checks, so a name of only spaces fails as empty, and the
        // stored name never carries outer whitespace.
        editing.Name = editing.Name.Trim();
        if (editing.Name.Length == 0)
        { editError = Lang.T("Enter the company name."); return; }
        // Duplicate names are compared ordinally and ignoring case, skipping the account's own Id.
        // Renaming "alpha" to "Alpha" on the same account passes, but a second account named
        // "ALPHA" is rejected.
        if (accounts.Any(a => a.Id != editing.Id &&
                              a.Name.Equals(editing.Name, StringComparison.OrdinalIgnoreCase)))
        { editError = Lang.T("A company with this name already exists."); return; }

        // An Id already in the list means an edited copy, which replaces the old entry in place
        // and keeps its position. Otherwise the account is appended as new.
        var i = accounts.FindIndex(a => a.Id == editing.Id);
        if (i >= 0) accounts[i] = editing; else accounts.Add(editing);
        // Clearing editing closes the dialog on the next render. The change is only in memory,
        // which is why the status asks for Save.
        editing = null;
        statusText = Lang.T("Press Save to keep the changes");
    }
    private void DeleteAccount()
    {
        if (editing == null) return;
        // Removes every entry with this Id from the working list only; the deletion persists at
        // Save and Undo brings it back. The dialog offers Delete only for existing accounts with
        // no documents.
        accounts.RemoveAll(a => a.Id == editing.Id);
        editing = null;
        statusText = Lang.T("Press Save to keep the changes");
    }

    private async Task UploadLogoAsync()
    {
        try
        {
            // The JS function and the 600 argument are passed as they stand. The returned string
            // is read three ways: null or empty leaves the logo unchanged, an "ERROR:" prefix
            // carries a message, and anything else is stored as the logo data URL.
            var result = await JS.InvokeAsync<string>("dorvinor.pickPicture", 600);
            if (string.IsNullOrEmpty(result)) return;
            // The range [6..] drops the six characters of "ERROR:", so "ERROR:Too big" shows "Too
            // big" as an error status.
            if (result.StartsWith("ERROR:"))
            { statusText = result[6..]; statusKind = "error"; return; }
            // Storing the data URL in settings changes the snapshot, so the page turns dirty and
            // the preview switches to the new logo.
            settings.LogoDataUrl = result;
        }
        catch (Exception ex)
        {
            // Interop failures are logged and reported in the status line instead of escaping the
            // event handler.
            ErrorLog.Write("Uploading corporate logo", ex);
            statusText = Lang.T("Could not read the picture."); statusKind = "error";
        }
    }

    // ── save / undo ──
    private void Undo()
    {
        // Reloading from the service discards every unsaved change at once, including added,
        // edited and deleted accounts and all setup fields.
        Load();
        statusText = Lang.T("Changes undone"); statusKind = "";
    }

    private async Task SaveAsync()
    {
        // The flag is set before the await so the render after the click already shows the Save
        // button disabled with the saving label.
        saving = true;
        var error = await Corporate.SaveSetupAsync(accounts, settings);
        saving = false;
        // A non-null string from the service is the failure message. The working data stays as
        // edited, so the user can retry without losing changes.
        if (error != null)
        { statusText = error; statusKind = "error"; return; }
        // After a successful save the page reloads from the service, so the snapshot matches the
        // stored state and IsDirty goes false.
        Load();
        // The timestamp uses the invariant culture with the format from Dates.F("").
        statusText = Lang.T("Saved ✓ {0}", DateTime.Now.ToString(Dates.F(""), System.Globalization.CultureInfo.InvariantCulture));
        statusKind = "ok";
    }

    // ── layout ──
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the diff can match frames between renders. Each
        // block has its own range: 0–46 and 78–82 here, 47–77 in the list, 83–265 in the setup
        // panel, 266–298 for the save bar, 299–411 in the dialog and 412–422 in the toggle.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "storebranch-screen");

        // header
        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "storebranch-header");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "storebranch-header-left");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "h1");
        builder.AddContent(8, Lang.T("Corporate"));
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n                ");
        builder.OpenElement(10, "p");
        builder.AddContent(11, Lang.T("Company accounts, estimate & invoice layout, bank and tax details."));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n        ");
        builder.OpenElement(13, "div");
        // statusKind extends the class, giving "storebranch-status error" after a failure or
        // "storebranch-status ok" after a save.
        builder.AddAttribute(14, "class", "storebranch-status " + statusKind);
        builder.AddMarkupContent(15, "<span class=\"storebranch-status-dot\"></span>\n            ");
        builder.OpenElement(16, "div");
        builder.OpenElement(17, "strong");
        // The heading reflects IsDirty, while the small text below shows the last status message.
        builder.AddContent(18, IsDirty ? Lang.T("Unsaved changes") : Lang.T("Configuration"));
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n                ");
        builder.OpenElement(20, "small");
        builder.AddContent(21, statusText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n\n    ");

        builder.OpenElement(23, "main");
        builder.AddAttribute(24, "class", "storebranch-layout");

        // company list
        builder.OpenElement(25, "section");
        builder.AddAttribute(26, "class", "storebranch-panel rp-panel");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "storebranch-panel-title");
        builder.AddMarkupContent(29, "<span class=\"storebranch-panel-icon\">🏢</span>\n                ");
        builder.OpenElement(30, "div");
        builder.OpenElement(31, "h2");
        builder.AddContent(32, Lang.T("Corporate Accounts"));
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n                    ");
        builder.OpenElement(34, "p");
        builder.AddContent(35, Lang.T("Companies you bill by estimate & invoice."));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n                ");
        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "type", "button");
        builder.AddAttribute(39, "class", "corp-add");
        // Opens the edit dialog on a blank account.
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAccount));
        builder.AddMarkupContent(41, "＋ ");
        builder.AddContent(42, Lang.T("Add Company"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n\n            ");
        // The list is the scroller's ChildContent fragment, rendered by RenderAccountList with
        // numbers 47–77, so the next literal here continues at 78.
        builder.OpenComponent<TouchScroller>(44);
        builder.AddComponentParameter(45, "BodyClass", "corp-list");
        builder.AddAttribute(46, "ChildContent", (RenderFragment)RenderAccountList);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(78, "\n\n        ");

        // estimate & invoice setup
        builder.OpenElement(79, "section");
        builder.AddAttribute(80, "class", "storebranch-panel rp-panel");
        // The setup panel is RenderSetup's fragment, which uses numbers 83–265.
        builder.OpenComponent<TouchScroller>(81);
        builder.AddAttribute(82, "ChildContent", (RenderFragment)RenderSetup);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(266, "\n\n    ");

        // save bar
        builder.OpenElement(267, "div");
        builder.AddAttribute(268, "class", "storebranch-save-bar");
        builder.OpenElement(269, "div");
        builder.OpenElement(270, "strong");
        builder.AddContent(271, Lang.T("Corporate"));
        builder.CloseElement();
        builder.AddMarkupContent(272, "\n            ");
        builder.OpenElement(273, "small");
        builder.AddContent(274, Lang.T("Documents: Dashboard → Corporate"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(275, "\n        ");
        builder.OpenElement(276, "div");
        builder.AddAttribute(277, "class", "storebranch-save-actions");
        builder.OpenElement(278, "button");
        builder.AddAttribute(279, "type", "button");
        builder.AddAttribute(280, "class", "storebranch-undo-button");
        // Navigates to the documents page at once; the save state plays no part in this button.
        builder.AddAttribute(281, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/corporate")));
        builder.AddMarkupContent(282, "📄 ");
        builder.AddContent(283, Lang.T("Open Documents"));
        builder.CloseElement();
        builder.AddMarkupContent(284, "\n            ");
        builder.OpenElement(285, "button");
        builder.AddAttribute(286, "type", "button");
        builder.AddAttribute(287, "class", "storebranch-undo-button");
        // Undo is only offered when there is something to undo and no save is running.
        builder.AddAttribute(288, "disabled", !IsDirty || saving);
        builder.AddAttribute(289, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Undo));
        builder.AddMarkupContent(290, "↺ ");
        builder.AddContent(291, Lang.T("Undo"));
        builder.CloseElement();
        builder.AddMarkupContent(292, "\n            ");
        builder.OpenElement(293, "button");
        builder.AddAttribute(294, "type", "button");
        builder.AddAttribute(295, "class", "storebranch-save-button");
        // Save is disabled only while saving, so it stays clickable when nothing has changed.
        builder.AddAttribute(296, "disabled", saving);
        builder.AddAttribute(297, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddContent(298, saving ? Lang.T("Saving…") : Lang.T("✓ Save Corporate"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The dialog is rendered after the whole layout, as an overlay, and only while an account
        // is being edited.
        if (editing != null)
            RenderEditDialog(builder, editing);
    }

    private void RenderAccountList(RenderTreeBuilder list)
    {
        // With no accounts only the hint is shown; the loop below then renders nothing.
        if (accounts.Count == 0)
        {
            list.OpenElement(47, "div");
            list.AddAttribute(48, "class", "rp-empty");
            list.AddContent(49, Lang.T("No companies yet. Tap ＋ Add Company."));
            list.CloseElement();
        }
        // Sorting happens only for display with the default string comparer; the working list
        // keeps its own order, which is what ApplyAccount's in-place replace and the snapshot see.
        foreach (var account in accounts.OrderBy(g => g.Name))
        {
            var a = account;
            list.OpenElement(50, "button");
            list.AddAttribute(51, "type", "button");
            // Inactive accounts get the extra "off" class.
            list.AddAttribute(52, "class", a.Active ? "corp-row" : "corp-row off");
            // Each row opens the dialog on a copy of its own account.
            list.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAccount(a)));
            list.OpenElement(54, "div");
            list.AddAttribute(55, "class", "corp-row-main");
            list.OpenElement(56, "strong");
            list.AddContent(57, a.Name);
            list.CloseElement();
            list.AddMarkupContent(58, "\n                            ");
            list.OpenElement(59, "span");
            list.AddContent(60, string.IsNullOrWhiteSpace(a.ContactPerson) ? Lang.T("No contact person") : a.ContactPerson);
            list.AddContent(61, " ");
            list.AddContent(62, string.IsNullOrWhiteSpace(a.Phone) ? "" : "• " + a.Phone);
            list.CloseElement();
            list.AddMarkupContent(63, "\n                            ");
            list.OpenElement(64, "small");
            // Zero credit days is shown as cash terms; for example, 30 gives "{0} days credit"
            // with 30 filled in.
            list.AddContent(65, a.CreditDays == 0 ? Lang.T("Cash terms") : Lang.T("{0} days credit", a.CreditDays));
            list.AddContent(66, " ");
            list.AddContent(67, a.Active ? "" : Lang.T("• INACTIVE"));
            list.CloseElement();
            list.CloseElement();
            list.AddMarkupContent(68, "\n                        ");
            list.OpenElement(69, "div");
            list.AddAttribute(70, "class", "corp-row-side");
            list.OpenElement(71, "span");
            list.AddAttribute(72, "class", "corp-pill estimate");
            // Shows how many documents reference this account, which also decides whether the
            // dialog can delete it.
            list.AddContent(73, DocCount(a));
            list.AddContent(74, " ");
            list.AddContent(75, Lang.T("docs"));
            list.CloseElement();
            list.AddMarkupContent(76, "\n                            ");
            list.AddMarkupContent(77, "<span class=\"corp-edit\">✎</span>");
            list.CloseElement();
            list.CloseElement();
        }
    }

    private void RenderSetup(RenderTreeBuilder panel)
    {
        panel.OpenElement(83, "div");
        panel.AddAttribute(84, "class", "storebranch-panel-title");
        panel.AddMarkupContent(85, "<span class=\"storebranch-panel-icon\">📄</span>\n                    ");
        panel.OpenElement(86, "div");
        panel.OpenElement(87, "h2");
        panel.AddContent(88, Lang.T("Estimate & Invoice"));
        panel.CloseElement();
        panel.AddMarkupContent(89, "\n                        ");
        panel.OpenElement(90, "p");
        panel.AddContent(91, Lang.T("Letterhead uses Store & Branch: legal name, SSM, address, phone."));
        panel.CloseElement();
        panel.CloseElement();
        panel.CloseElement();
        panel.AddMarkupContent(92, "\n\n                ");

        // logo
        panel.OpenElement(93, "label");
        panel.AddAttribute(94, "class", "set-label");
        panel.AddContent(95, Lang.T("Logo"));
        panel.CloseElement();
        panel.AddMarkupContent(96, "\n                ");
        panel.OpenElement(97, "div");
        panel.AddAttribute(98, "class", "corp-logo-row");
        panel.OpenElement(99, "div");
        panel.AddAttribute(100, "class", "corp-logo-box");
        // A preview appears when either the page's own logo or the store logo is set, and the
        // placeholder only when both are empty.
        if (!string.IsNullOrEmpty(settings.LogoDataUrl) || !string.IsNullOrEmpty(Store.Current.LogoDataUrl))
        {
            panel.OpenElement(101, "img");
            // The page's logo takes priority. When it is empty, the store logo shows instead.
            panel.AddAttribute(102, "src", string.IsNullOrEmpty(settings.LogoDataUrl) ? Store.Current.LogoDataUrl : settings.LogoDataUrl);
            panel.AddAttribute(103, "alt");
            panel.CloseElement();
        }
        else
        {
            panel.OpenElement(104, "span");
            panel.AddAttribute(105, "class", "corp-logo-none");
            panel.AddContent(106, Lang.T("No logo"));
            panel.CloseElement();
        }
        panel.CloseElement();
        panel.AddMarkupContent(107, "\n                    ");
        panel.OpenElement(108, "div");
        panel.AddAttribute(109, "class", "corp-logo-buttons");
        panel.OpenElement(110, "button");
        panel.AddAttribute(111, "type", "button");
        panel.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UploadLogoAsync));
        panel.AddMarkupContent(113, "⬆ ");
        panel.AddContent(114, Lang.T("Upload Logo"));
        panel.CloseElement();
        panel.AddMarkupContent(115, "\n                        ");
        panel.OpenElement(116, "button");
        panel.AddAttribute(117, "type", "button");
        // Disabled when no page logo is set, because the store logo is already the one in use.
        panel.AddAttribute(118, "disabled", string.IsNullOrEmpty(settings.LogoDataUrl));
        // Clearing to "" is what makes the preview fall back to the store logo.
        panel.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { settings.LogoDataUrl = ""; }));
        panel.AddMarkupContent(120, "↺ ");
        panel.AddContent(121, Lang.T("Use shop logo"));
        panel.CloseElement();
        panel.CloseElement();
        panel.CloseElement();
        panel.AddMarkupContent(122, "\n                ");
        // Toggle is given the untranslated title and help text and passes them through Lang.T
        // itself.
        panel.AddContent(123, Toggle(settings.ShowLogo, v => settings.ShowLogo = v,
            "Show logo on estimates & invoices", "Top left of the A4 page."));
        panel.AddMarkupContent(124, "\n\n                ");

        // estimate validity
        panel.OpenElement(125, "label");
        panel.AddAttribute(126, "class", "set-label");
        panel.AddContent(127, Lang.T("Estimate valid for"));
        panel.CloseElement();
        panel.AddMarkupContent(128, "\n                ");
        panel.OpenElement(129, "div");
        panel.AddAttribute(130, "class", "set-chips");
        foreach (var days in ValidDays)
        {
            panel.OpenElement(131, "button");
            panel.AddAttribute(132, "type", "button");
            // A chip is highlighted only when its value equals the stored setting exactly.
            panel.AddAttribute(133, "class", settings.EstimateValidDays == days ? "set-chip on" : "set-chip");
            // Each chip's lambda captures the days value of its own iteration, so every chip sets
            // its own number.
            panel.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { settings.EstimateValidDays = days; }));
            panel.AddContent(135, days);
            panel.AddContent(136, " ");
            panel.AddContent(137, Lang.T("days"));
            panel.CloseElement();
        }
        panel.CloseElement();
        panel.AddMarkupContent(138, "\n\n                ");
        // Another setting toggled on the settings object; only the stored flag changes here.
        panel.AddContent(139, Toggle(settings.PrintThermalCopy, v => settings.PrintThermalCopy = v,
            "Print a receipt slip too",
            "When a corporate order is saved, the receipt printer prints a slip marked ESTIMATE to keep with the clothes."));
        panel.AddMarkupContent(140, "\n\n                ");

        // bank
        panel.OpenElement(141, "div");
        panel.AddAttribute(142, "class", "storebranch-panel-title rp-subtitle");
        panel.AddMarkupContent(143, "<span class=\"storebranch-panel-icon\">🏦</span>\n                    ");
        panel.OpenElement(144, "div");
        panel.OpenElement(145, "h2");
        panel.AddContent(146, Lang.T("Bank Details"));
        panel.CloseElement();
        panel.AddMarkupContent(147, "\n                        ");
        panel.OpenElement(148, "p");
        panel.AddContent(149, Lang.T("Printed on invoices so companies can pay by transfer."));
        panel.CloseElement();
        panel.CloseElement();
        panel.CloseElement();
        panel.AddMarkupContent(150, "\n                ");
        panel.OpenElement(151, "div");
        panel.AddAttribute(152, "class", "storebranch-field");
        panel.OpenElement(153, "label");
        panel.AddContent(154, Lang.T("Bank"));
        panel.CloseElement();
        panel.AddMarkupContent(155, "\n                    ");
        panel.OpenElement(156, "input");
        panel.AddAttribute(157, "type", "text");
        // maxlength is enforced only by the browser input; nothing in this code checks lengths
        // before saving.
        panel.AddAttribute(158, "maxlength", "60");
        panel.AddAttribute(159, "placeholder", Lang.T("e.g. Maybank"));
        panel.AddAttribute(160, "value", BindConverter.FormatValue(settings.BankName));
        // The binder fires on every keystroke, so IsDirty and the header change while typing, not
        // on blur.
        panel.AddAttribute(161, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => settings.BankName = v, settings.BankName));
        // Marks the value attribute as updated by this event, so the diff does not overwrite what
        // the user is typing.
        panel.SetUpdatesAttributeName("value");
        panel.CloseElement();
        panel.CloseElement();
        panel.AddMarkupContent(162, "\n                ");
        panel.OpenElement(163, "div");
        panel.AddAttribute(164, "class", "storebranch-two-col");
        panel.OpenElement(165, "div");
        panel.AddAttribute(166, "class", "storebranch-field");
        panel.OpenElement(167, "label");
        panel.AddContent(168, Lang.T("Account name"));
        panel.CloseElement();
        panel.AddMarkupContent(169, "\n                        ");
        panel.OpenElement(170, "input");
        panel.AddAttribute(171, "type", "text");
        panel.AddAttribute(172, "maxlength", "80");
        panel.AddAttribute(173, "value", BindConverter.FormatValue(settings.BankAccountName));
        panel.AddAttribute(174, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => settings.BankAccountName = v, settings.BankAccountName));
        panel.SetUpdatesAttributeName("value");
        panel.CloseElement();
        panel.CloseElement();
        panel.AddMarkupContent(175, "\n                    ");
        panel.OpenElement(176, "div");
        panel.AddAttribute(177, "class", "storebranch-field");
        panel.OpenElement(178, "label");
        panel.AddContent(179, Lang.T("Account no."));
        panel.CloseElement();
        panel.AddMarkupContent(180, "\n                        ");
        panel.OpenElement(181, "input");
        panel.AddAttribute(182, "type", "text");
        panel.AddAttribute(183, "maxlength", "30");
        panel.AddAttribute(184, "value", BindConverter.FormatValue(settings.BankAccountNo));
        panel.AddAttribute(185, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => settings.BankAccountNo = v, settings.BankAccountNo));
        panel.SetUpdatesAttributeName("value");
        panel.CloseElement();
        panel.CloseElement();
        panel.CloseElement();
        panel.AddMarkupContent(186, "\n\n                ");

        // tax
        panel.OpenElement(187, "div");
        panel.AddAttribute(188, "class", "storebranch-panel-title rp-subtitle");
        panel.AddMarkupContent(189, "<span class=\"storebranch-panel-icon\">🧮</span>\n                    ");
        panel.OpenElement(190, "div");
        panel.OpenElement(191, "h2");
        panel.AddContent(192, Lang.T("Tax"));
        panel.CloseElement();
        panel.AddMarkupContent(193, "\n                        ");
        panel.OpenElement(194, "p");
        panel.AddContent(195, Lang.T("Only switch on if your business is registered for SST."));
        panel.CloseElement();
        panel.CloseElement();
        panel.CloseElement();
        panel.AddMarkupContent(196, "\n                ");
        panel.AddContent(197, Toggle(settings.TaxEnabled, v => settings.TaxEnabled = v,
            "Charge tax on estimates & invoices", "Added after discount."));
        // The rate, name and registration inputs are shown only while tax is on. Switching it off
        // hides them but keeps their values in settings and in the snapshot.
        if (settings.TaxEnabled)
        {
            panel.OpenElement(198, "div");
            panel.AddAttribute(199, "class", "set-row");
            panel.OpenElement(200, "label");
            panel.AddContent(201, Lang.T("Tax rate"));
            panel.CloseElement();
            panel.AddMarkupContent(202, "\n                        ");
            // The stepper is limited to whole percentages from 0 to 30, and its changed event
            // writes straight into settings.
            panel.OpenComponent<Stepper>(203);
            panel.AddComponentParameter(204, "Min", 0m);
            panel.AddComponentParameter(205, "Max", 30m);
            panel.AddComponentParameter(206, "Step", 1m);
            panel.AddComponentParameter(207, "Suffix", "%");
            panel.AddComponentParameter(208, "Value", settings.TaxPercent);
            panel.AddComponentParameter(209, "ValueChanged", EventCallback.Factory.Create<decimal>(this, (decimal v) => settings.TaxPercent = v));
            panel.CloseComponent();
            panel.CloseElement();
            panel.AddMarkupContent(210, "\n                    ");
            panel.OpenElement(211, "div");
            panel.AddAttribute(212, "class", "storebranch-two-col");
            panel.OpenElement(213, "div");
            panel.AddAttribute(214, "class", "storebranch-field");
            panel.OpenElement(215, "label");
            panel.AddContent(216, Lang.T("Tax name"));
            panel.CloseElement();
            panel.AddMarkupContent(217, "\n                            ");
            panel.OpenElement(218, "input");
            panel.AddAttribute(219, "type", "text");
            panel.AddAttribute(220, "maxlength", "12");
            // The placeholder shows Money.TaxName, so an empty tax label still shows that name as
            // a hint.
            panel.AddAttribute(221, "placeholder", Money.TaxName);
            panel.AddAttribute(222, "value", BindConverter.FormatValue(settings.TaxLabel));
            panel.AddAttribute(223, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => settings.TaxLabel = v, settings.TaxLabel));
            panel.SetUpdatesAttributeName("value");
            panel.CloseElement();
            panel.CloseElement();
            panel.AddMarkupContent(224, "\n                        ");
            panel.OpenElement(225, "div");
            panel.AddAttribute(226, "class", "storebranch-field");
            panel.OpenElement(227, "label");
            panel.AddContent(228, Lang.T("Tax registration no."));
            panel.CloseElement();
            panel.AddMarkupContent(229, "\n                            ");
            panel.OpenElement(230, "input");
            panel.AddAttribute(231, "type", "text");
            panel.AddAttribute(232, "maxlength", "30");
            panel.AddAttribute(233, "value", BindConverter.FormatValue(settings.TaxRegistrationNo));
            panel.AddAttribute(234, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => settings.TaxRegistrationNo = v, settings.TaxRegistrationNo));
            panel.SetUpdatesAttributeName("value");
            panel.CloseElement();
            panel.CloseElement();
            panel.CloseElement();
        }

        // notes
        panel.OpenElement(235, "div");
        panel.AddAttribute(236, "class", "storebranch-panel-title rp-subtitle");
        panel.AddMarkupContent(237, "<span class=\"storebranch-panel-icon\">📝</span>\n                    ");
        panel.OpenElement(238, "div");
        panel.OpenElement(239, "h2");
        panel.AddContent(240, Lang.T("Notes at the Bottom"));
        panel.CloseElement();
        panel.AddMarkupContent(241, "\n                        ");
        panel.OpenElement(242, "p");
        panel.AddContent(243, Lang.T("Terms shown at the bottom of each PDF."));
        panel.CloseElement();
        panel.CloseElement();
        panel.CloseElement();
        panel.AddMarkupContent(244, "\n                ");
        panel.OpenElement(245, "div");
        panel.AddAttribute(246, "class", "storebranch-field");
        panel.OpenElement(247, "label");
        panel.AddContent(248, Lang.T("Estimate notes"));
        panel.CloseElement();
        panel.AddMarkupContent(249, "\n                    ");
        panel.OpenElement(250, "textarea");
        panel.AddAttribute(251, "rows", "3");
        panel.AddAttribute(252, "maxlength", "500");
        // Both note fields bind like the text inputs, updating settings on each keystroke with a
        // browser limit of 500 characters.
        panel.AddAttribute(253, "value", BindConverter.FormatValue(settings.EstimateNotes));
        panel.AddAttribute(254, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => settings.EstimateNotes = v, settings.EstimateNotes));
        panel.SetUpdatesAttributeName("value");
        panel.CloseElement();
        panel.CloseElement();
        panel.AddMarkupContent(255, "\n                ");
        panel.OpenElement(256, "div");
        panel.AddAttribute(257, "class", "storebranch-field");
        panel.OpenElement(258, "label");
        panel.AddContent(259, Lang.T("Invoice notes"));
        panel.CloseElement();
        panel.AddMarkupContent(260, "\n                    ");
        panel.OpenElement(261, "textarea");
        panel.AddAttribute(262, "rows", "3");
        panel.AddAttribute(263, "maxlength", "500");
        panel.AddAttribute(264, "value", BindConverter.FormatValue(settings.InvoiceNotes));
        panel.AddAttribute(265, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => settings.InvoiceNotes = v, settings.InvoiceNotes));
        panel.SetUpdatesAttributeName("value");
        panel.CloseElement();
        panel.CloseElement();
    }

    /// <summary>
    /// Builds the modal for the account in editing, binding every input to that object so changes
    /// reach the working list only through ApplyAccount. It shows the validation message when one
    /// is set and offers Delete only for existing accounts with no documents.
    /// </summary>
    private void RenderEditDialog(RenderTreeBuilder builder, CorporateAccount account)
    {
        builder.OpenElement(299, "div");
        builder.AddAttribute(300, "class", "dxpos-overlay");
        builder.OpenElement(301, "div");
        builder.AddAttribute(302, "class", "corp-dialog wide");
        builder.OpenElement(303, "h2");
        builder.AddContent(304, isNew ? Lang.T("New Company") : Lang.T("Edit Company"));
        builder.CloseElement();
        builder.AddMarkupContent(305, "\n            ");
        builder.OpenElement(306, "div");
        builder.AddAttribute(307, "class", "storebranch-field");
        builder.OpenElement(308, "label");
        builder.AddContent(309, Lang.T("Company name *"));
        builder.CloseElement();
        builder.AddMarkupContent(310, "\n                ");
        builder.OpenElement(311, "input");
        builder.AddAttribute(312, "type", "text");
        builder.AddAttribute(313, "maxlength", "100");
        builder.AddAttribute(314, "placeholder", Lang.T("e.g. Sunway Hotel Sdn Bhd"));
        builder.AddAttribute(315, "value", BindConverter.FormatValue(account.Name));
        // Typing writes into the dialog's own copy, not into the list, so the list and IsDirty
        // stay unchanged until Done.
        builder.AddAttribute(316, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => account.Name = v, account.Name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(317, "\n            ");
        builder.OpenElement(318, "div");
        builder.AddAttribute(319, "class", "storebranch-two-col");
        builder.OpenElement(320, "div");
        builder.AddAttribute(321, "class", "storebranch-field");
        builder.OpenElement(322, "label");
        builder.AddContent(323, Lang.T("SSM / Registration no."));
        builder.CloseElement();
        builder.AddMarkupContent(324, "\n                    ");
        builder.OpenElement(325, "input");
        builder.AddAttribute(326, "type", "text");
        builder.AddAttribute(327, "maxlength", "40");
        builder.AddAttribute(328, "value", BindConverter.FormatValue(account.RegistrationNo));
        builder.AddAttribute(329, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => account.RegistrationNo = v, account.RegistrationNo));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(330, "\n                ");
        builder.OpenElement(331, "div");
        builder.AddAttribute(332, "class", "storebranch-field");
        builder.OpenElement(333, "label");
        builder.AddContent(334, Lang.T("Contact person"));
        builder.CloseElement();
        builder.AddMarkupContent(335, "\n                    ");
        builder.OpenElement(336, "input");
        builder.AddAttribute(337, "type", "text");
        builder.AddAttribute(338, "maxlength", "60");
        builder.AddAttribute(339, "value", BindConverter.FormatValue(account.ContactPerson));
        builder.AddAttribute(340, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => account.ContactPerson = v, account.ContactPerson));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(341, "\n            ");
        builder.OpenElement(342, "div");
        builder.AddAttribute(343, "class", "storebranch-two-col");
        builder.OpenElement(344, "div");
        builder.AddAttribute(345, "class", "storebranch-field");
        builder.OpenElement(346, "label");
        builder.AddContent(347, Lang.T("Phone"));
        builder.CloseElement();
        builder.AddMarkupContent(348, "\n                    ");
        builder.OpenElement(349, "input");
        builder.AddAttribute(350, "type", "tel");
        builder.AddAttribute(351, "maxlength", "30");
        builder.AddAttribute(352, "value", BindConverter.FormatValue(account.Phone));
        builder.AddAttribute(353, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => account.Phone = v, account.Phone));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(354, "\n                ");
        builder.OpenElement(355, "div");
        builder.AddAttribute(356, "class", "storebranch-field");
        builder.OpenElement(357, "label");
        builder.AddContent(358, Lang.T("Email"));
        builder.CloseElement();
        builder.AddMarkupContent(359, "\n                    ");
        builder.OpenElement(360, "input");
        builder.AddAttribute(361, "type", "email");
        builder.AddAttribute(362, "maxlength", "100");
        builder.AddAttribute(363, "value", BindConverter.FormatValue(account.Email));
        builder.AddAttribute(364, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => account.Email = v, account.Email));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(365, "\n            ");
        builder.OpenElement(366, "div");
        builder.AddAttribute(367, "class", "storebranch-field");
        builder.OpenElement(368, "label");
        builder.AddContent(369, Lang.T("Billing address"));
        builder.CloseElement();
        builder.AddMarkupContent(370, "\n                ");
        builder.OpenElement(371, "textarea");
        builder.AddAttribute(372, "rows", "3");
        builder.AddAttribute(373, "maxlength", "250");
        builder.AddAttribute(374, "value", BindConverter.FormatValue(account.Address));
        builder.AddAttribute(375, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => account.Address = v, account.Address));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(376, "\n            ");
        builder.OpenElement(377, "label");
        builder.AddAttribute(378, "class", "set-label");
        builder.AddContent(379, Lang.T("Payment terms"));
        builder.CloseElement();
        builder.AddMarkupContent(380, "\n            ");
        builder.OpenElement(381, "div");
        builder.AddAttribute(382, "class", "set-chips");
        // One chip per credit option; the highlighted chip is the one equal to the copy's current
        // CreditDays.
        foreach (var days in CreditOptions)
        {
            builder.OpenElement(383, "button");
            builder.AddAttribute(384, "type", "button");
            builder.AddAttribute(385, "class", account.CreditDays == days ? "set-chip on" : "set-chip");
            builder.AddAttribute(386, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { account.CreditDays = days; }));
            // Zero reads as cash; other values show their number followed by the translated word
            // for days.
            builder.AddContent(387, days == 0 ? Lang.T("Cash") : $"{days} " + Lang.T("days"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(388, "\n            ");
        // The Active flag also sets the row's "off" styling in the list once the account is
        // applied.
        builder.AddContent(389, Toggle(account.Active, v => account.Active = v,
            "Active", "Inactive companies are hidden on New Drop Order."));
        // The message from a failed ApplyAccount stays visible until the next Done succeeds or the
        // dialog is reopened.
        if (!string.IsNullOrEmpty(editError))
        {
            builder.OpenElement(390, "div");
            builder.AddAttribute(391, "class", "rp-empty error");
            builder.AddContent(392, editError);
            builder.CloseElement();
        }
        builder.OpenElement(393, "div");
        builder.AddAttribute(394, "class", "corp-dialog-actions");
        // Delete is offered only for an account already in the list with no documents, which keeps
        // referenced accounts from being removed here.
        if (!isNew && DocCount(account) == 0)
        {
            builder.OpenElement(395, "button");
            builder.AddAttribute(396, "type", "button");
            builder.AddAttribute(397, "class", "danger");
            builder.AddAttribute(398, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAccount));
            builder.AddMarkupContent(399, "🗑 ");
            builder.AddContent(400, Lang.T("Delete"));
            builder.CloseElement();
        }
        builder.OpenElement(401, "button");
        builder.AddAttribute(402, "type", "button");
        // Back discards the copy without validation; the list is untouched.
        builder.AddAttribute(403, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { editing = null; }));
        builder.AddContent(404, Lang.T("Back"));
        builder.CloseElement();
        builder.AddMarkupContent(405, "\n                ");
        builder.OpenElement(406, "button");
        builder.AddAttribute(407, "type", "button");
        builder.AddAttribute(408, "class", "ok");
        // Done validates and applies the copy. On failure the dialog stays open with the message.
        builder.AddAttribute(409, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyAccount));
        builder.AddMarkupContent(410, "✓ ");
        builder.AddContent(411, Lang.T("Done"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Returns a fragment for a switch-style button. The value is captured when the fragment is
    /// created, so a click always sets the opposite of what was rendered, for example false becomes
    /// true.
    /// </summary>
    private RenderFragment Toggle(bool value, Action<bool> set, string title, string help) => toggle =>
    {
        toggle.OpenElement(412, "button");
        toggle.AddAttribute(413, "type", "button");
        toggle.AddAttribute(414, "class", "storebranch-toggle " + (value ? "enabled" : ""));
        // The setter receives the negated captured value. The framework re-renders after the
        // callback, which rebuilds the toggle with the new state.
        toggle.AddAttribute(415, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => set(!value)));
        toggle.AddMarkupContent(416, "<span class=\"storebranch-toggle-switch\"><span></span></span>\n            ");
        toggle.OpenElement(417, "div");
        toggle.OpenElement(418, "strong");
        toggle.AddContent(419, Lang.T(title));
        toggle.CloseElement();
        toggle.AddMarkupContent(420, "\n                ");
        toggle.OpenElement(421, "small");
        toggle.AddContent(422, Lang.T(help));
        toggle.CloseElement();
        toggle.CloseElement();
        toggle.CloseElement();
    };
}
