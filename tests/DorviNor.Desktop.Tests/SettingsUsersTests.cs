/*
 * Drives the users-and-permissions settings page the way a person would: it adds a user, gives
 * them a name and PIN, marks the PIN to be reset, changes one cashier permission and saves. It
 * then checks the result through AuthService rather than the screen: the user is a cashier, their
 * given PIN signs them in but asks for a new one, and the cashier's Take payment right has
 * changed. A second test checks that a two-digit PIN is refused with the message the code gives.
 */
using Bunit;
using DorviNor.Desktop.Components.SettingsPages;
using Microsoft.Extensions.DependencyInjection;

namespace DorviNor.Desktop.Tests;

[Collection("data folder")]
public class SettingsUsersTests : KeepsSettingsFiles
{
    [Fact]
    public void A_cashier_given_a_PIN_must_choose_their_own_at_sign_in_and_a_permission_is_taken_from_cashiers()
    {
        using var ctx = TestHost.Context();
        var auth = ctx.Services.GetRequiredService<AuthService>();
        // Read before the page is touched, so the last assertion checks for a change whichever way
        // the setting started.
        var before = AuthService.RoleHas(auth.Data, UserRole.Cashier, Permission.TakePayment);
        var cut = ctx.Render<UsersPermissions>();

        cut.Find(".pm-add").Click();
        // The rows are looked up again for each step because a render after Input can replace
        // them; the last .set-user row is taken as the one Add just made.
        cut.FindAll(".set-user").Last().QuerySelector("input[type=text]")!.Input("Mei Ling");
        cut.FindAll(".set-user").Last().QuerySelector("input[type=password]")!.Input("4821");
        cut.FindAll(".set-user").Last().QuerySelector(".set-pin-reset")!.Click();
        // The second button in the Take payment row is clicked; the test only requires that the
        // cashier's setting ends up different from before.
        cut.FindAll(".set-permission").Single(p => p.QuerySelector("strong")!.TextContent == "Take payment")
            .QuerySelectorAll("button")[1].Click();
        cut.Find(".storebranch-save-button").Click();

        cut.WaitForAssertion(() => Assert.Contains("Saved", cut.Find(".storebranch-status small").TextContent));
        var user = auth.Data.Users.Single(u => u.Name == "Mei Ling");
        Assert.Equal(UserRole.Cashier, user.Role);
        // Null from Login means the given PIN was accepted; MustChangePin then shows the reset
        // mark was saved with the user.
        Assert.Null(auth.Login(user.Id, "4821"));
        Assert.True(auth.Current!.MustChangePin);
        Assert.NotEqual(before, AuthService.RoleHas(auth.Data, UserRole.Cashier, Permission.TakePayment));
    }

    [Fact]
    public void A_PIN_that_is_too_short_is_refused_with_the_code_message()
    {
        using var ctx = TestHost.Context();
        var cut = ctx.Render<UsersPermissions>();

        cut.Find(".pm-add").Click();
        cut.FindAll(".set-user").Last().QuerySelector("input[type=password]")!.Input("12");
        cut.FindAll(".set-user").Last().QuerySelector(".set-pin-reset")!.Click();

        Assert.Equal("PIN must be 4 to 6 digits.", cut.Find(".storebranch-status small").TextContent);
    }
}
