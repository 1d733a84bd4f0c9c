using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace DorviNor.Desktop.Tests;

/// <summary>A bUnit context holding the program's own services, registered as the program registers them.</summary>
public static class TestHost
{
    public static BunitContext Context()
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddDorviNorServices();
        return ctx;
    }
}
