/*
 * Exercises each settings screen through bUnit and checks what lands in the services or the JSON
 * files. It also covers the backup, reset, update, import and history-file paths behind the system
 * screens. KeepsSettingsFiles snapshots the shared settings files before each test and writes them
 * back afterwards, so one test's changes do not reach the next. The helpers Save, Plus and Field
 * find controls by CSS class and label text, and UseTestBackupFolder points backups at the test
 * data folder before anything is backed up.
 */
using Bunit;
using DorviNor.Desktop.Components.SettingsPages;
using Microsoft.Extensions.DependencyInjection;

namespace DorviNor.Desktop.Tests;

/// <summary>
/// The settings screens save the shop's shared settings files; each test puts them back as it found
/// them, so the tests that run after it keep the settings they rely on.
/// </summary>
public abstract class KeepsSettingsFiles : IAsyncLifetime
{
    /// <summary>
    /// These are the only files put back; anything else a test writes stays.
    /// </summary>
    private static readonly string[] Files = ["pos-settings.json", "cash.json", "catalogue.json", "presets.json", "store.json", "users.json"];
    /// <summary>
    /// Maps each file name to its text before the test, or to null when the file did not exist.
    /// </summary>
    private readonly Dictionary<string, string?> kept = new();

    /// <summary>
    /// xUnit runs this before each test on a fresh instance, so each snapshot belongs to one test.
    /// </summary>
    public Task InitializeAsync()
    {
        foreach (var file in Files)
            kept[file] = File.Exists(JsonFileStore.PathFor(file)) ? File.ReadAllText(JsonFileStore.PathFor(file)) : null;
        return Task.CompletedTask;
    }

    public Task DisposeAsync()
    {
        // A file that was absent is deleted again, and one that existed gets its old text back,
        // even if the test's reset removed it.
        foreach (var (file, text) in kept)
            if (text is null) File.Delete(JsonFileStore.PathFor(file));
            else File.WriteAllText(JsonFileStore.PathFor(file), text);
        return Task.CompletedTask;
    }
}

/// <summary>One job per settings screen, through the screen and the services it saves to.</summary>
[Collection("data folder")]
public class SettingsScreensTests : KeepsSettingsFiles
{
    /// <summary>
    /// Clicks the screen's save button and waits for the status to say Saved; a refused save fails
    /// here when the wait runs out.
    /// </summary>
    private static void Save<T>(IRenderedComponent<T> cut) where T : Microsoft.AspNetCore.Components.IComponent
    {
        cut.Find(".storebranch-save-button").Click();
        cut.WaitForAssertion(() => Assert.Contains("Saved", cut.Find(".storebranch-status small").TextContent));
    }

    /// <summary>Presses + on the stepper of the settings row with this label.</summary>
    private static void Plus<T>(IRenderedComponent<T> cut, string label) where T : Microsoft.AspNetCore.Components.IComponent =>
        cut.FindAll(".set-row").First(r => r.QuerySelector("label")?.TextContent == label)
            .QuerySelectorAll(".dx-stepper button")[1].Click();

    [Fact]
    public void Turnaround_sets_ready_days_the_express_charge_and_a_holiday()
    {
        using var ctx = TestHost.Context();
        var pos = ctx.Services.GetRequiredService<PosSettingsService>();
        // The starting values are read first, so the asserts check the change rather than a fixed
        // number that earlier tests could have moved.
        var (days, upcharge) = (pos.Current.Turnaround.ReadyDays, pos.Current.Express.UpchargePercent);
        var cut = ctx.Render<Turnaround>();

        Plus(cut, "Ready after");
        Plus(cut, "Upcharge");
        cut.Find(".set-holiday-add input[type=date]").Change("2031-03-03");
        cut.Find(".set-holiday-add input[type=text]").Input("Shop week");
        cut.Find(".set-holiday-add button").Click();
        Save(cut);

        Assert.Equal(days + 1, pos.Current.Turnaround.ReadyDays);
        // One press of the upcharge stepper moves it by 5 percentage points.
        Assert.Equal(upcharge + 5, pos.Current.Express.UpchargePercent);
        Assert.Contains(pos.Current.Turnaround.Holidays, h => h.Date == new DateTime(2031, 3, 3) && h.Name == "Shop week");
    }

    [Fact]
    public async Task Store_and_branch_details_and_the_next_order_number_are_saved()
    {
        using var ctx = TestHost.Context();
        var store = ctx.Services.GetRequiredService<StoreSettingsService>();
        // A shop that has a name locks its identity on this screen; the other details stay editable.
        var named = store.Current.Clone();
        if (named.DisplayName.Length == 0) (named.DisplayName, named.BranchCode) = ("Bright Laundry", "BL");
        Assert.Null(await store.SaveAsync(named));
        // Deriving the number from the current value lets the assertion hold whatever earlier
        // tests left.
        var next = store.Current.NextOrderNumber + 1000;
        var cut = ctx.Render<StoreBranch>();

        Field(cut, "Phone").Input("03-5555 0199");
        Field(cut, "Next Order Number").Input(next.ToString());
        // This is typed into the locked name field and must not be kept, as the last assertion
        // checks.
        Field(cut, "Store Display Name").Input("Fresh Fold Laundry");
        Save(cut);

        Assert.Equal("03-5555 0199", store.Current.Phone);
        Assert.Equal(next, store.Current.NextOrderNumber);
        Assert.Equal(named.DisplayName, store.Current.DisplayName);
    }

    [Fact]
    public void Colours_and_brands_each_get_a_new_entry()
    {
        using var ctx = TestHost.Context();
        var cut = ctx.Render<ColoursBrands>();

        // Reads presets.json from disk, so the asserts check the saved file rather than the
        // screen's state.
        PresetData Saved() => JsonFileStore.Read<PresetData>("presets.json")!;
        cut.Find(".cb-add").Click();
        cut.Find(".editor-field input").Input("Sea Foam");
        cut.Find(".save-button").Click();
        // Waits until the status no longer mentions "on this PC" before moving to the second tab,
        // brands, and adding there.
        cut.WaitForAssertion(() => Assert.DoesNotContain("on this PC", cut.Find(".settings-save-status small").TextContent));
        cut.FindAll(".cb-tab")[1].Click();
        cut.Find(".cb-add").Click();
        cut.Find(".editor-field input").Input("Kedai Jahit Aminah");
        cut.Find(".save-button").Click();

        // The brand is waited for because the second save may land after the click returns.
        cut.WaitForAssertion(() => Assert.Contains(Saved().Brands, b => b.Name == "Kedai Jahit Aminah"));
        Assert.Contains(Saved().Colours, c => c.Name == "Sea Foam");
    }

    [Fact]
    public void Discounts_get_a_new_button_and_the_storage_charge_is_switched()
    {
        using var ctx = TestHost.Context();
        var pos = ctx.Services.GetRequiredService<PosSettingsService>();
        var (storage, maxPercent) = (pos.Current.Storage.Enabled, pos.Current.Discounts.MaxPercent);
        var cut = ctx.Render<DiscountsCharges>();

        Plus(cut, "New button");
        // One press of the New button stepper then adding is expected to put 30 among the preset
        // percents.
        cut.Find(".set-add").Click();
        Plus(cut, "Maximum discount");
        cut.FindAll(".storebranch-toggle").First(t => t.TextContent.Contains("Storage charge")).Click();
        Save(cut);

        Assert.Contains(30m, pos.Current.Discounts.PresetPercents);
        // The expected value is capped at 100, so the test also passes when the maximum starts
        // near the top.
        Assert.Equal(Math.Min(100m, maxPercent + 5), pos.Current.Discounts.MaxPercent);
        // The toggle flips whatever state it found, so only a change is checked.
        Assert.NotEqual(storage, pos.Current.Storage.Enabled);
    }

    [Fact]
    public void A_payment_method_is_added()
    {
        using var ctx = TestHost.Context();
        var pos = ctx.Services.GetRequiredService<PosSettingsService>();
        var cut = ctx.Render<PaymentMethods>();

        cut.Find(".pm-add").Click();
        cut.Find(".pm-dialog .editor-field input").Input("MAE Wallet");
        cut.Find(".pm-dialog .save-button").Click();
        Save(cut);

        // Only a name was typed, yet the method is expected to come out as the EWallet kind.
        Assert.Contains(pos.Current.Payments.Methods, m => m.Name == "MAE Wallet" && m.Kind == PaymentMethod.EWallet);
    }

    [Fact]
    public async Task Receipts_set_a_network_printer_at_127_0_0_1_print_a_test_and_save_the_layout()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint below.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        using var ctx = TestHost.Context();
        var pos = ctx.Services.GetRequiredService<PosSettingsService>();
        var cut = ctx.Render<ReceiptsPrinting>();

        // The screen may still be listing the installed printers; the chip is pressed until it shows.
        cut.WaitForAssertion(() =>
        {
            // The chip is pressed again on each retry until the IP field exists, and Field throws
            // until it does.
            cut.FindAll(".set-chip").First(c => c.TextContent.Contains("Network")).Click();
            Field(cut, "Printer IP address");
        });
        Field(cut, "Printer IP address").Input("127.0.0.1");
        Field(cut, "Port").Input(((System.Net.IPEndPoint)listener.LocalEndpoint).Port.ToString());
        // The drawn receipt is WPF's; the printer's own letters are the path that runs here.
        cut.FindAll(".storebranch-toggle").First(t => t.TextContent.Contains("Drawn receipt")).Click();
        cut.FindAll(".set-chip").First(c => c.TextContent.Contains("58 mm")).Click();
        // Listening starts before the test print is pressed; reading to the end of the stream
        // needs the sender to close its connection.
        var received = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var data = new MemoryStream();
            await client.GetStream().CopyToAsync(data);
            return System.Text.Encoding.ASCII.GetString(data.ToArray());
        });
        cut.Find(".rp-actions .rp-primary").Click();

        // The 20-second limit stops the test from hanging if nothing is ever sent.
        Assert.Contains("PRINTER TEST", await received.WaitAsync(TimeSpan.FromSeconds(20)));
        cut.WaitForAssertion(() => Assert.StartsWith("Test sent", cut.Find(".storebranch-status small").TextContent));
        Save(cut);
        listener.Stop();
        var r = pos.Current.Receipts;
        // GraphicPrint is false because the drawn-receipt toggle was switched off above.
        Assert.Equal((PrinterConnection.Network, "127.0.0.1", 58, false), (r.Connection, r.NetworkAddress, r.PaperWidthMm, r.GraphicPrint));
    }

    [Fact]
    public void WhatsApp_click_to_chat_with_an_edited_message()
    {
        using var ctx = TestHost.Context();
        var pos = ctx.Services.GetRequiredService<PosSettingsService>();
        var cut = ctx.Render<WhatsAppSettingsPage>();

        cut.FindAll(".wa-mode").First(m => m.TextContent.Contains("Click-to-chat")).Click();
        // The second message tab is the one edited, and Messages[1] is checked to match it.
        cut.FindAll(".wa-msg-tab")[1].Click();
        cut.Find("textarea.wa-text").Input("Your order is ready to collect.");
        Save(cut);

        var w = pos.Current.WhatsApp;
        Assert.Equal(WhatsAppMode.ClickToChat, w.Mode);
        Assert.Equal("Your order is ready to collect.", w.Messages[1].Text);
    }

    [Fact]
    public void The_subscription_page_leaves_for_settings_on_a_device_that_is_not_activated()
    {
        using var ctx = TestHost.Context();
        var nav = ctx.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>();
        ctx.Render<SubscriptionPage>();

        // The test device has no licence, so the page moves to settings on its own.
        Assert.Equal(LicenceState.NotActivated, ctx.Services.GetRequiredService<LicenceService>().State);
        Assert.EndsWith("/settings", nav.Uri);
    }

    [Fact]
    public async Task A_starter_template_fills_an_empty_price_list()
    {
        using var ctx = TestHost.Context();
        await UseTestBackupFolder(ctx);
        var catalogue = ctx.Services.GetRequiredService<CatalogueService>();
        // The price list is emptied first so the template has an empty list to fill.
        Assert.Null(await catalogue.ReplaceAllAsync([]));
        var template = new ShopTemplate
        {
            Name = "Starter list",
            Catalogue = new() { Categories = [new() { Name = "Shirts", Items = [new() { Name = "Shirt", Services = [new() { Name = "Wash", Price = 4m }] }] }] },
        };

        // Every other part of the template is switched off, so only the catalogue is applied.
        var error = await ctx.Services.GetRequiredService<TemplateService>().ApplyAsync(template,
            new TemplateApplyOptions { ColoursAndBrands = false, ShopRules = false, Payments = false, WhatsApp = false });

        Assert.Null(error);
        Assert.Equal(4m, catalogue.Current.Categories.Single().Items.Single(i => i.Name == "Shirt").Services.Single().Price);
    }

    [Fact]
    public void Cash_page_saves_the_notes_to_count_and_the_first_day_float()
    {
        using var ctx = TestHost.Context();
        var cut = ctx.Render<CashSettingsPage>();

        // The notes are typed as a comma list and come back as decimals in the same order.
        Field(cut, "Notes & coins").Input("100, 50, 10, 0.50");
        Field(cut, "Cash in the drawer").Input("321.50");
        cut.Find(".corp-dialog-actions .ok").Click();

        cut.WaitForAssertion(() => Assert.Equal("Saved ✓", cut.Find(".corp-msg").TextContent));
        var cash = ctx.Services.GetRequiredService<CashService>().Settings;
        Assert.Equal([100m, 50m, 10m, 0.5m], cash.Denominations);
        Assert.Equal(321.50m, cash.FirstDayFloat);
    }

    [Fact]
    public void Items_and_pricing_add_a_category_an_item_and_a_priced_service()
    {
        using var ctx = TestHost.Context();
        var cut = ctx.Render<ItemsPricing>();

        // Opens an editor dialog, types the name, sets a price when given, saves, and waits for
        // the dialog to close before the next one opens.
        void Editor(string opener, string name, string? price = null)
        {
            cut.Find(opener).Click();
            cut.Find(".settings-dialog .editor-field input[type=text]").Input(name);
            if (price != null) cut.Find(".settings-dialog input[type=number]").Change(price);
            cut.Find(".settings-dialog .save-button").Click();
            cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".settings-dialog")));
        }
        Editor(".ip-cat-add", "Pleats");
        Editor(".ip-tile-add", "Pleated skirt");
        Editor(".ip-add", "Steam press", "7.50");

        // The screen saves 0.8 s after the last change.
        ItemSetting Saved() => JsonFileStore.Read<CatalogueData>("catalogue.json")!.Categories.Single(c => c.Name == "Pleats").Items.Single();
        // The five-second wait covers the screen's delayed save, and the file is read again until
        // the service appears.
        cut.WaitForAssertion(() => Assert.Single(Saved().Services), TimeSpan.FromSeconds(5));
        var item = Saved();
        Assert.Equal(("Pleated skirt", "Steam press", 7.50m), (item.Name, item.Services.Single().Name, item.Services.Single().Price));
    }

    [Fact]
    public void Devices_set_the_scale_scanner_and_drawer_and_a_scale_without_a_port_is_refused()
    {
        using var ctx = TestHost.Context();
        var pos = ctx.Services.GetRequiredService<PosSettingsService>();
        var cut = ctx.Render<DevicesSettings>();
        // Presses the first button whose text contains the words, so each label must single out
        // one button on the page.
        void Press(string text) => cut.FindAll("button").First(b => b.TextContent.Contains(text)).Click();

        Press("Use a weighing scale");
        Press("⚙");
        Press("4800");
        Press("Only when asked");
        // The scale is on with no port chosen, so this save is refused with the message checked
        // next.
        cut.Find(".storebranch-save-button").Click();
        Assert.Equal("Choose the scale port, or switch the scale off.", cut.Find(".storebranch-status small").TextContent);

        // Pressing it again switches the scale off, which lets the second save through while
        // keeping the baud rate and mode chosen before.
        Press("Use a weighing scale");
        Press("Slow / Bluetooth");
        Press("6 letters");
        Press("Receipt printer");
        Press("Pin 5");
        Save(cut);

        var d = pos.Current.Devices;
        Assert.Equal((false, 4800, ScaleMode.AskForWeight), (d.Scale.Enabled, d.Scale.BaudRate, d.Scale.Mode));
        // The Slow / Bluetooth choice comes out as a MaxGapMs of 90.
        Assert.Equal((90, 6), (d.Scanner.MaxGapMs, d.Scanner.MinLength));
        Assert.Equal((DrawerConnection.ReceiptPrinter, 5), (d.Drawer.Connection, d.Drawer.Pin));
    }

    [Fact]
    public async Task Back_up_now_shows_the_file_and_restoring_it_brings_the_data_back()
    {
        using var ctx = TestHost.Context();
        await UseTestBackupFolder(ctx);
        var store = ctx.Services.GetRequiredService<StoreSettingsService>();
        var backup = ctx.Services.GetRequiredService<BackupService>();
        var auth = ctx.Services.GetRequiredService<AuthService>();
        var users = auth.CloneData();
        var admin = new AppUser { Name = "Owner Siti", Role = UserRole.Admin };
        AuthService.SetPin(admin, "2580");
        users.Users.Add(admin);
        Assert.Null(await auth.SaveAsync(users));
        // The new admin, given a PIN through SetPin, is signed in with that PIN before the backup
        // screen opens.
        Assert.Null(auth.Login(admin.Id, "2580"));
        // Saves a store phone through a clone, giving a value to compare before and after the
        // restore.
        async Task Phone(string phone) { var s = store.Current.Clone(); s.Phone = phone; Assert.Null(await store.SaveAsync(s)); }
        await Phone("03-1111 0001");
        var cut = ctx.Render<SystemBackup>();
        // The backup list is read after the first render.
        cut.WaitForAssertion(() => Assert.True(cut.RenderCount > 1)); // the backup list is read after the first render

        cut.FindAll("button").First(b => b.TextContent.Contains("Back Up Now")).Click();
        cut.WaitForAssertion(() => Assert.StartsWith("Backup saved", cut.Find(".storebranch-status small").TextContent));
        // The first listed backup is taken to be the one just made.
        var made = backup.List(backup.Folder)[0];
        // The screen's list must catch up with the folder before its restore button is pressed.
        cut.WaitForAssertion(() => Assert.Equal(backup.List(backup.Folder).Count, cut.FindAll(".sys-backup").Count));
        Assert.EndsWith(".wvbak", made.Path);
        await Phone("03-2222 0002");
        cut.Find(".sys-backup button").Click();
        Assert.Contains("Restore this backup?", cut.Markup);
        // The dialog's own Restore button restarts the program afterwards; the test calls what it calls.
        var (ok, message) = await backup.RestoreAsync(made.Path, settingsOnly: false);

        Assert.True(ok, message);
        // Read from store.json on disk, the phone is the one saved before the backup, not the
        // later change.
        Assert.Equal("03-1111 0001", JsonFileStore.Read<StoreSettings>("store.json")!.Phone);
    }

    [Fact]
    public async Task Reset_to_a_new_shop_backs_up_first_then_clears_the_data_folder()
    {
        using var ctx = TestHost.Context();
        await UseTestBackupFolder(ctx);
        var backup = ctx.Services.GetRequiredService<BackupService>();

        var (ok, message) = await backup.ResetToNewShopAsync();

        Assert.True(ok, message);
        Assert.False(JsonFileStore.Exists("pos-settings.json"));
        // The reset removed pos-settings.json and left a "before reset" backup in the test folder;
        // KeepsSettingsFiles writes the settings files back afterwards.
        Assert.Contains(backup.List(Path.Combine(TestData.Root, "backups")), b => b.Kind == "before reset");
    }

    [Fact]
    public async Task Check_for_updates_on_a_copy_the_installer_did_not_put_on_says_so()
    {
        using var ctx = TestHost.Context();
        var updates = ctx.Services.GetRequiredService<UpdateService>();
        // VelopackApp has to run before the update service starts, just as at program start.
        Velopack.VelopackApp.Build().Run(); // as App.OnStartup does first
        updates.Start();

        await updates.CheckAsync(manual: true);

        // Run from the test output, this copy is not installed, so the check stops at
        // NotInstalled.
        Assert.Equal(UpdateStage.NotInstalled, updates.Stage);
        Assert.Equal("This copy wasn't put on by the DorviNor installer, so it can't update itself.", updates.Note);
    }

    [Fact]
    public async Task Customer_import_reads_a_csv_and_a_small_xlsx_and_a_known_phone_is_updated_not_added()
    {
        using var ctx = TestHost.Context();
        var orders = ctx.Services.GetRequiredService<OrderService>();
        var store = ctx.Services.GetRequiredService<StoreSettingsService>();
        var csv = Path.Combine(TestData.Root, "customers.csv");
        // Two new customers whose phones are written with dashes.
        File.WriteAllText(csv, "Name,Phone\nAisyah Rahman,011-5550 1001\nBala Krishnan,011-5550 1002\n");
        var xlsx = Path.Combine(TestData.Root, "customers.xlsx");
        using (var zip = System.IO.Compression.ZipFile.Open(xlsx, System.IO.Compression.ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open()))
        {
            // Inline strings keep the sheet self-contained, with no shared-strings part in the
            // zip.
            static string Row(string a, string b) => $"<row><c t=\"inlineStr\"><is><t>{a}</t></is></c><c t=\"inlineStr\"><is><t>{b}</t></is></c></row>";
            // The last row is the CSV's first phone written with spaces instead of a dash, under a
            // longer name.
            w.Write("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>"
                + Row("Name", "Phone") + Row("Chong Wei", "011-5550 1003") + Row("Aisyah binti Rahman", "011 5550 1001") + "</sheetData></worksheet>");
        }

        // The steps DataImport takes once its (Windows) file dialog has given a path.
        async Task<CustomerImportResult> Import(string path)
        {
            var table = CustomerImport.Read(path);
            // Guess supplies the column choice, and PhoneKey with the known keys lets Build tell
            // new phones from ones already held.
            var rows = CustomerImport.Build(table, CustomerImport.Guess(table), orders.PhoneKey,
                await orders.CustomerPhoneKeysAsync(), store.Current.PhoneCountryCode);
            var (result, error) = await orders.ImportCustomersAsync(rows);
            Assert.Null(error);
            return result!;
        }

        // The CSV adds two. The sheet adds Chong Wei and updates the Aisyah match, and the third
        // count stays zero both times.
        Assert.Equal(new CustomerImportResult(2, 0, 0), await Import(csv));
        Assert.Equal(new CustomerImportResult(1, 1, 0), await Import(xlsx));
        var known = await orders.CustomerPhoneKeysAsync();
        // Keys built from differently spaced numbers find the same customers, and the stored name
        // stays Aisyah Rahman after the update.
        Assert.Equal("Aisyah Rahman", known[orders.PhoneKey("0115550 1001")]);
        Assert.Equal("Chong Wei", known[orders.PhoneKey("01155501003")]);
    }

    [Fact]
    public async Task A_backup_opened_as_a_history_file_is_refused_with_the_code_message()
    {
        using var ctx = TestHost.Context();
        // A backup written into a history folder is then opened as a history file.
        var (ok, message, path) = await ctx.Services.GetRequiredService<BackupService>()
            .CreateAsync("", Path.Combine(TestData.Root, "history"));
        Assert.True(ok, message);

        var refused = Assert.Throws<InvalidDataException>(() => HistoryPack.Open(path!));

        Assert.Equal("This is a DorviNor backup, not a history file. Restore backups in System & Backup.", refused.Message);
    }

    /// <summary>Backups go to the test's own data folder, never the user's Documents.</summary>
    private static async Task UseTestBackupFolder(BunitContext ctx)
    {
        var pos = ctx.Services.GetRequiredService<PosSettingsService>();
        var settings = pos.CloneCurrent();
        // Backups go under the test data root, where the reset test also looks for them.
        settings.SystemSetup.BackupFolder = Path.Combine(TestData.Root, "backups");
        Assert.Null(await pos.SaveAsync(settings));
    }

    /// <summary>
    /// Finds the input or textarea of the first field whose label starts with the given text.
    /// </summary>
    private static AngleSharp.Dom.IElement Field<T>(IRenderedComponent<T> cut, string label) where T : Microsoft.AspNetCore.Components.IComponent =>
        cut.FindAll(".storebranch-field").First(f => f.QuerySelector("label")!.TextContent.StartsWith(label)).QuerySelector("input, textarea")!;
}
