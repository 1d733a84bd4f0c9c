// Stands in for the WPF window and WebView2, which do not run on Linux: runs App's Velopack hook,
// registers the program's services through the same list as MainWindow, runs MainWindow's start-up
// steps that are not WPF, in its order, and serves the real Components.Main to a browser at http://127.0.0.1:5000.
using DorviNor.Desktop;
using DorviNor.Desktop.Services;
using DorviNor.WebHost;
using Microsoft.Extensions.FileProviders;
using Velopack;

// App's own first step: Velopack's install and update hooks, before anything else.
try { VelopackApp.Build().Run(); }
catch (Exception ex) { ErrorLog.Write("Velopack start", ex); }

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5000");
// Run from the build output, not a published folder: the framework's scripts come from there.
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddDorviNorServices();

// Leftover temp files from an interrupted write are cleared before any service reads the store.
JsonFileStore.CleanTempFiles();
var app = builder.Build();
app.Services.GetRequiredService<UpdateService>().Start();
app.Services.GetRequiredService<BackupService>().StartAutoBackup();
app.Services.GetRequiredService<LicenceService>().Start();
app.Services.GetRequiredService<SyncService>().Start();
app.Services.GetRequiredService<CloudBackupService>().Start();

// The program's own wwwroot, which MainWindow's BlazorWebView serves as its host page's folder.
var wwwroot = Path.GetFullPath(Path.Combine(app.Environment.ContentRootPath, "../../src/wwwroot"));
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(wwwroot) });
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<HostPage>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(AppServices).Assembly);
Console.WriteLine("DorviNor data folder: " + JsonFileStore.DataFolder);
app.Run();
