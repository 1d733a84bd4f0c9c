using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace DorviNor.Desktop.Tests;

/// <summary>What the counter-screen tests share: a signed-in admin and clicks by a button's words.</summary>
internal static class Counter
{
    /// <summary>A test context whose AuthService has a fresh admin of its own signed in.</summary>
    public static async Task<BunitContext> SignedInAsync()
    {
        var ctx = TestHost.Context();
        var auth = ctx.Services.GetRequiredService<AuthService>();
        var data = auth.CloneData();
        var me = new AppUser { Name = "Counter " + Guid.NewGuid().ToString("N")[..8], Role = UserRole.Admin };
        AuthService.SetPin(me, "2580");
        data.Users.Add(me);
        Assert.Null(await auth.SaveAsync(data));
        Assert.Null(auth.Login(me.Id, "2580"));
        return ctx;
    }

    public static T Get<T>(this BunitContext ctx) where T : notnull => ctx.Services.GetRequiredService<T>();

    /// <summary>Clicks the first button showing these words and waits for its handler. Finding and
    /// clicking run on the renderer together, so a render in between cannot swap the button.</summary>
    public static Task Click<T>(this IRenderedComponent<T> cut, string words) where T : IComponent =>
        cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Contains(words)).ClickAsync(new MouseEventArgs()));

    public static Task Type<T>(this IRenderedComponent<T> cut, string selector, string text) where T : IComponent =>
        cut.InvokeAsync(() => cut.Find(selector).InputAsync(new ChangeEventArgs { Value = text }));
}
