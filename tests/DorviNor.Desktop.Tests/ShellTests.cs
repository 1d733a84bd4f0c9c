/*
 * Runs the Main shell end to end in bUnit: each test resets the data folder's files through Shop,
 * renders Main in a new TestHost context, then clicks and types as a user would. Because a handler
 * can finish after Click returns, every helper waits for the screen to show the step before going
 * on. OnDashboard builds an owner-and-cashier shop and signs in through SignIn and TypePin. Most
 * tests then read services such as AuthService from the context to check state the screen does not
 * show. The collection runs these one at a time, since they share the data files and the
 * program-wide language.
 */
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using DorviNor.Desktop.Components;
using DorviNor.Desktop.Components.Layout;

namespace DorviNor.Desktop.Tests;

/// <summary>The shell from Main: setup, sign-in, the lock, the menu, search and the Dashboard.</summary>
[Collection("data folder")]
public class ShellTests : IDisposable
{
    /// <summary>
    /// The tests sign in with these PINs. OwnerAndCashier stores them on the two users.
    /// </summary>
    private const string OwnerPin = "2580", CashierPin = "3691";

    /// <summary>The language is the whole program's: the next test starts in English whatever this one chose.</summary>
    public void Dispose() => Lang.Set("en");

    /// <summary>Each test starts from the files it needs: none for a new shop, or a shop with its users.</summary>
    private static async Task Shop(params (string Name, UserRole Role, string Pin)[] users)
    {
        // File.Delete does not fail on a missing file but throws when the folder is missing, so
        // the folder is made first.
        Directory.CreateDirectory(JsonFileStore.DataFolder);
        // Each file and its .bak copy are removed, so nothing from an earlier test is left behind.
        foreach (var file in new[] { "store.json", "users.json", "catalogue.json", "pos-settings.json" })
            foreach (var path in new[] { JsonFileStore.PathFor(file), JsonFileStore.PathFor(file) + ".bak" })
                File.Delete(path);
        Lang.Set("en");
        // With no users no files are written, which is the empty state the wizard test and the
        // default-Admin tests start from.
        if (users.Length == 0) return;

        var data = new UserStoreData();
        foreach (var (name, role, pin) in users)
        {
            var user = new AppUser { Name = name, Role = role };
            // SetPin stores the PIN on the user, so Login can check it later.
            AuthService.SetPin(user, pin);
            data.Users.Add(user);
        }
        await JsonFileStore.WriteAsync("users.json", data);
        // The display name written here is the one the owner's Dashboard test expects in its
        // heading.
        await JsonFileStore.WriteAsync("store.json", new StoreSettings { DisplayName = "Shell Test Laundry", BranchCode = "SH" });
    }

    private static Task OwnerAndCashier() => Shop(("Owner", UserRole.Admin, OwnerPin), ("Cashier", UserRole.Cashier, CashierPin));

    // A click can be handled after Click returns (while a render is under way, the clock's for
    // one), so each step waits to see the last one on the screen.
    private static void TypePin(IRenderedComponent<Main> cut, string pin)
    {
        // The loop runs one pass past the last digit. For "2580" it waits for 0 dots and presses
        // 2, and so on up to 3 dots and 0, then waits for 4 dots before Submit. That way the last
        // digit has landed before the PIN is sent.
        for (var i = 0; i <= pin.Length; i++)
        {
            var typed = i;
            // This assumes the dots show one character per digit typed.
            cut.WaitForAssertion(() => Assert.Equal(typed, cut.Find(".pin-dots").TextContent.Length));
            if (typed < pin.Length) cut.FindAll(".pin-key").First(k => k.TextContent == pin[typed].ToString()).Click();
        }
        cut.Find(".pin-submit").Click();
    }

    private static void SignIn(IRenderedComponent<Main> cut, string name, string pin)
    {
        Button(cut, name).Click();
        // The PIN pad opens only after a user is picked, so typing waits for it.
        cut.WaitForElement(".pin-pad");
        TypePin(cut, pin);
    }

    /// <summary>A shop with an owner and a cashier, one of them signed in on the Dashboard.</summary>
    private static async Task<(BunitContext, IRenderedComponent<Main>)> OnDashboard(string name, string pin)
    {
        // The context is returned, not disposed, because the caller keeps using it. Each caller
        // then disposes it with using var owned.
        await OwnerAndCashier();
        var ctx = TestHost.Context();
        var cut = ctx.Render<Main>();
        SignIn(cut, name, pin);
        // Sign-in counts as finished only once the Dashboard is on screen.
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".dashboard")));
        return (ctx, cut);
    }

    private static IElement Button(IRenderedComponent<Main> cut, string text)
    {
        // The text is matched with Contains, so the first button holding it is used. The wait
        // covers buttons that appear only after a render.
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("button"), b => b.TextContent.Contains(text)));
        return cut.FindAll("button").First(b => b.TextContent.Contains(text));
    }

    private static void Type(IRenderedComponent<Main> cut, string selector, string text)
    {
        cut.Find(selector).Input(text);
        // Waiting until the value attribute shows the text confirms the binding took it before the
        // next step reads it.
        cut.WaitForAssertion(() => Assert.Equal(text, cut.Find(selector).GetAttribute("value")));
    }

    /// <summary>The wizard's Next, waiting for the next step.</summary>
    private static void Next(IRenderedComponent<Main> cut)
    {
        // The step caption is kept so the wait can tell when the wizard has really moved on.
        var step = cut.Find(".wiz-guide-step").TextContent;
        Button(cut, "Next →").Click();
        cut.WaitForAssertion(() => Assert.NotEqual(step, cut.Find(".wiz-guide-step").TextContent));
    }

    [Fact]
    public async Task A_new_shop_goes_through_the_wizard_into_the_app_with_its_price_list()
    {
        await Shop();
        using var ctx = TestHost.Context();
        var cut = ctx.Render<Main>();

        Next(cut);                                                      // English
        Next(cut);                                                      // Malaysia
        Type(cut, "input[placeholder^='e.g. Sparkle']", "Wizard Test Laundry");
        Next(cut);
        Type(cut, "input[placeholder='e.g. Aiman']", "Aiman");
        // The PIN is typed twice: once to choose it and once to confirm it.
        TypePin(cut, OwnerPin);
        TypePin(cut, OwnerPin);
        Next(cut);
        Button(cut, "Later").Click();
        // The test goes on only once Later carries the "on" class, meaning the choice was
        // recorded.
        cut.WaitForAssertion(() => Assert.Contains("on", Button(cut, "Later").ClassList));
        Next(cut);
        // The newest list cannot be had here, so the built-in one is offered.
        cut.WaitForAssertion(() => Assert.Contains("items •", cut.Find(".wiz-price-count").TextContent), TimeSpan.FromSeconds(30));
        Next(cut);
        Next(cut);                                                      // no printer
        cut.Find(".wiz-next.finish").Click();

        // Finishing saves the shop and signs the owner in, which can take longer than the usual
        // wait.
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".dashboard")), TimeSpan.FromSeconds(10));
        var services = ctx.Services;
        Assert.Equal("Wizard Test Laundry", services.GetRequiredService<StoreSettingsService>().Current.DisplayName);
        Assert.Contains(services.GetRequiredService<CatalogueService>().Current.Categories, c => c.Items.Count > 0);
        Assert.Equal("Aiman", services.GetRequiredService<AuthService>().Current?.Name);
    }

    [Fact]
    public async Task The_owner_signs_in_with_the_PIN_and_sees_the_Dashboard()
    {
        await OwnerAndCashier();
        using var ctx = TestHost.Context();
        var cut = ctx.Render<Main>();

        SignIn(cut, "Owner", OwnerPin);

        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll(".dashboard .dash-tile")));
        Assert.Contains("Shell Test Laundry", cut.Find(".dashboard h1").TextContent);
    }

    [Fact]
    public async Task The_default_Admin_must_change_PIN_1234_first()
    {
        // No users.json but a store.json: the shell offers the default Admin with PIN 1234, as the
        // next assertion checks.
        await Shop();
        await JsonFileStore.WriteAsync("store.json", new StoreSettings { DisplayName = "Shell Test Laundry", BranchCode = "SH" });
        using var ctx = TestHost.Context();
        var cut = ctx.Render<Main>();
        Assert.Contains("PIN 1234", cut.Markup);

        TypePin(cut, "1234");
        cut.WaitForAssertion(() => Assert.Contains("Choose your own PIN", cut.Markup));
        // Choosing 1234 again as the new PIN is refused with its own message.
        TypePin(cut, "1234");
        cut.WaitForAssertion(() => Assert.Contains("Choose a PIN other than 1234.", cut.Markup));
        TypePin(cut, "4826");
        TypePin(cut, "4826");

        cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".dashboard")));
        Assert.False(ctx.Services.GetRequiredService<AuthService>().Current!.MustChangePin);
    }

    [Fact]
    public async Task Signing_in_while_users_json_cannot_be_read_leaves_the_file_as_it_is()
    {
        await Shop();
        await JsonFileStore.WriteAsync("store.json", new StoreSettings { DisplayName = "Shell Test Laundry", BranchCode = "SH" });
        // The file is made unreadable on purpose. The last assertion checks that signing in and
        // choosing a PIN leave its text untouched.
        File.WriteAllText(JsonFileStore.PathFor("users.json"), "{ damaged");
        using var ctx = TestHost.Context();
        var cut = ctx.Render<Main>();
        Assert.Contains("Could not read users.json", cut.Markup);

        TypePin(cut, "1234");
        cut.WaitForAssertion(() => Assert.Contains("Choose your own PIN", cut.Markup));
        TypePin(cut, "4826");
        TypePin(cut, "4826");

        cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".dashboard")));
        Assert.Equal("{ damaged", File.ReadAllText(JsonFileStore.PathFor("users.json")));
    }

    [Fact]
    public async Task A_wrong_PIN_shows_the_message_and_keeps_the_sign_in()
    {
        await OwnerAndCashier();
        using var ctx = TestHost.Context();
        var cut = ctx.Render<Main>();

        // 0000 is not OwnerPin, so the sign-in is refused.
        SignIn(cut, "Owner", "0000");

        cut.WaitForAssertion(() => Assert.Equal("Wrong PIN.", cut.Find(".pin-error").TextContent));
        // The typed digits are cleared after the refusal.
        Assert.Empty(cut.Find(".pin-dots").TextContent);
        Assert.False(ctx.Services.GetRequiredService<AuthService>().IsLoggedIn);
    }

    [Fact]
    public async Task Idle_time_locks_the_screen()
    {
        var (ctx, cut) = await OnDashboard("Owner", OwnerPin);
        using var owned = ctx;

        // Eleven minutes without a touch, as the ten-minute auto-lock sees it on its next look.
        var auth = ctx.Services.GetRequiredService<AuthService>();
        // Reflection sets LastActivity directly, eleven minutes back, one past the ten-minute
        // auto-lock.
        typeof(AuthService).GetProperty(nameof(AuthService.LastActivity))!.SetValue(auth, DateTime.Now.AddMinutes(-11));

        // The lock shows only when its check next runs, so the wait is longer than the default.
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".login-screen")), TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task A_cashiers_restricted_action_asks_a_managers_approval()
    {
        var (ctx, cut) = await OnDashboard("Cashier", CashierPin);
        using var owned = ctx;

        cut.Find(".side-nav-power").Click();
        Button(cut, "Exit DorviNor").Click();
        // A cashier asking to exit gets the approval box instead of the exit.
        cut.WaitForElement(".power-confirm-button").Click();

        cut.WaitForAssertion(() => Assert.Contains("Owner", cut.Find(".approval-users").TextContent));
        // The cashier's own PIN is not a manager's PIN, so it is refused.
        TypePin(cut, CashierPin);
        cut.WaitForAssertion(() => Assert.Equal("Wrong PIN.", cut.Find(".approval-box .pin-error").TextContent));
        // Closing the box gives no approval and leaves the cashier signed in.
        cut.Find(".approval-box .dxpos-close").Click();
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".approval-overlay")));
        var auth = ctx.Services.GetRequiredService<AuthService>();
        Assert.True(auth.IsLoggedIn);

        // The owner's approval covers the action asked for, not the rest of the owner's rights.
        var owner = auth.ActiveUsers.First(u => u.Name == "Owner");
        // Null from Approve means the owner's PIN was accepted for this one request.
        Assert.Null(auth.Approve(new ApprovalRequest(Permission.OpenCashDrawer, "Open the cash drawer", new()), owner.Id, OwnerPin));
        Assert.True(auth.Can(Permission.OpenCashDrawer));
        Assert.False(auth.Can(Permission.ManageUsers));
    }

    [Fact]
    public async Task The_side_menu_hides_what_a_cashier_may_not_open()
    {
        var (ctx, cut) = await OnDashboard("Cashier", CashierPin);
        using var owned = ctx;

        // The cashier's menu shows Closing but neither Reports nor Settings.
        var menu = cut.Find(".side-nav").TextContent;
        Assert.Contains("Closing", menu);
        Assert.DoesNotContain("Reports", menu);
        Assert.DoesNotContain("Settings", menu);

        // Locking and signing in again on the same screen checks that the menu is rebuilt for the
        // owner.
        ctx.Services.GetRequiredService<AuthService>().Lock();
        SignIn(cut, "Owner", OwnerPin);
        cut.WaitForAssertion(() => Assert.Contains("Reports", cut.Find(".side-nav").TextContent));
    }

    private static async Task<SavedOrder> SavedOrder(OrderService orders)
    {
        var now = DateTime.Now;
        var order = new SavedOrder
        {
            Number = "SH-" + Guid.NewGuid().ToString("N")[..8], CustomerName = "Search " + Guid.NewGuid().ToString("N")[..6], CustomerPhone = "01" + Random.Shared.NextInt64(10_000_000, 99_999_999),
            CreatedAt = now, DueAt = now.AddDays(2), Subtotal = 30, Total = 30, CreatedBy = "tester",
            Lines =
            [
                new() { Id = Guid.NewGuid(), ItemName = "Shirt", ServiceName = "Wash", Unit = "pcs", Measure = 2, UnitPrice = 10 },
                new() { Id = Guid.NewGuid(), ItemName = "Laundry", ServiceName = "Wash", Unit = "kg", Measure = 2, UnitPrice = 5 },
            ],
            Payments = [new() { MethodId = "cash", MethodName = "Cash", Method = PaymentMethod.Cash, Amount = 10, Tendered = 10, PaidAt = now, TakenBy = "tester" }],
        };
        // Null from SaveAsync means the order was stored, so the search and the scan can find it.
        Assert.Null(await orders.SaveAsync(order));
        return order;
    }

    [Fact]
    public async Task Global_search_finds_a_screen_and_an_order()
    {
        var (ctx, cut) = await OnDashboard("Owner", OwnerPin);
        using var owned = ctx;
        var order = await SavedOrder(ctx.Services.GetRequiredService<OrderService>());

        // Each event is awaited through the box's renders: focus once, typing twice (at once, and
        // when the database search is done).
        var search = cut.FindComponent<GlobalSearch>();
        // Render counts are taken from this baseline. Focus adds one render and the first typing
        // two more, so the wait is for at least three more.
        var renders = search.RenderCount;
        search.Find(".gsearch-input").Focus();
        search.WaitForState(() => search.RenderCount >= renders + 1);
        search.Find(".gsearch-input").Input("closing");
        search.WaitForState(() => search.RenderCount >= renders + 3);
        Assert.Contains("Daily Closing", cut.Find(".gsearch-results").TextContent);
        search.Find(".gsearch-input").Input(order.Number);
        // The order is found by the database search, which is given up to five seconds.
        cut.WaitForAssertion(() => Assert.Contains(order.Number, cut.Find(".gsearch-results").TextContent), TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task A_scanned_order_number_opens_it()
    {
        var (ctx, cut) = await OnDashboard("Owner", OwnerPin);
        using var owned = ctx;
        var order = await SavedOrder(ctx.Services.GetRequiredService<OrderService>());


        // OnScan is run through InvokeAsync so it runs on the renderer's dispatcher, as a real
        // scan would.
        await cut.InvokeAsync(() => cut.FindComponent<ScannerListener>().Instance.OnScan(order.Number));

        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        // The number is escaped in the expected address the same way Uri.EscapeDataString escapes
        // it.
        cut.WaitForAssertion(() => Assert.EndsWith("/ready?number=" + Uri.EscapeDataString(order.Number), nav.Uri));
    }

    [Fact]
    public async Task The_power_menu_logs_off()
    {
        var (ctx, cut) = await OnDashboard("Owner", OwnerPin);
        using var owned = ctx;

        cut.Find(".side-nav-power").Click();
        Button(cut, "Log Off / Lock").Click();
        // Log Off asks to be confirmed before it locks.
        cut.WaitForElement(".power-confirm-button").Click();

        cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".login-screen")));
        // Logging off leaves nobody signed in, not just the sign-in screen showing.
        Assert.False(ctx.Services.GetRequiredService<AuthService>().IsLoggedIn);
    }

    [Fact]
    public async Task Choosing_Malay_shows_Malay_strings()
    {
        await Shop();
        using var ctx = TestHost.Context();
        var cut = ctx.Render<Main>();

        // Picking Malay switches the program-wide language; Dispose sets English back for the next
        // test.
        Button(cut, "Bahasa Melayu").Click();

        cut.WaitForAssertion(() => Assert.Contains("Pilih bahasa anda", cut.Markup));
        Assert.Contains("Seterusnya →", cut.Find(".wiz-next").TextContent);
    }
}
