using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using DorviNor.Desktop.Platform;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop
{
    internal partial class MainWindow : Window
    {
        public MainWindow()
        {
            // A crash must not leave the till deaf — log every kind we
            // can still catch, so a next-day report names the cause
            // instead of a guess.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                ErrorLog.Write("App crash", e.ExceptionObject as Exception);
            // Marking it observed keeps a lost background task from being escalated after it is
            // logged.
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                ErrorLog.Write("Background task", e.Exception);
                e.SetObserved();
            };
            Application.Current.DispatcherUnhandledException += (_, e) =>
            {
                ErrorLog.Write("Window error", e.Exception);
                // Handled keeps the dispatcher running; the error stays in the log only.
                e.Handled = true; // a screen hiccup should not end the till
            };
            // Leftover temp files from an interrupted write are cleared before any service reads
            // the store.
            JsonFileStore.CleanTempFiles();
            InitializeComponent();

            blazorWebView.BlazorWebViewInitializing += (_, args) =>
            {
                // Keep the WebView's browser data beside the till data.
                args.UserDataFolder = Path.Combine(JsonFileStore.DataFolder, "WebView2");
            };

            var services = new ServiceCollection();
            services.AddWpfBlazorWebView();
            services.AddDorviNorServices();
            var provider = services.BuildServiceProvider();
            // Stored as an application resource so the Blazor root can resolve these singletons.
            Resources.Add("services", provider);
            // Updates start before the screen loads, so a broken screen can still be replaced by
            // an update.
            provider.GetRequiredService<UpdateService>().Start();

            var pdf = provider.GetRequiredService<PdfService>();
            blazorWebView.BlazorWebViewInitialized += (_, e) =>
            {
                var wv = e.WebView.CoreWebView2;
                pdf.Attach(wv);
                wv.Settings.IsPinchZoomEnabled = false;   // no pinch creep
                wv.Settings.IsZoomControlEnabled = false;
                var webView = e.WebView;
                provider.GetRequiredService<DisplayService>().AttachHost(
                    new WpfDisplayHost(this, factor => webView.ZoomFactor = factor));
                wv.WebMessageReceived += (_, args) =>
                {
                    string? msg;
                    // A message that is not a string throws here; it is ignored.
                    try { msg = args.TryGetWebMessageAsString(); } catch { return; }
                    // Format is the 24-character prefix then a duration;
                    // "dorvinor:screen-stalled:1500" logs 1500 ms, and a bare prefix logs "?".
                    if (msg is null || !msg.StartsWith("dorvinor:screen-stalled", StringComparison.Ordinal)) return;
                    ErrorLog.Write(
                        "Screen stopped drawing (" + (msg.Length > 24 ? msg[24..] : "?")
                        + " ms) — brought back automatically", null);
                    RefreshScreen(webView);
                };
                wv.ProcessFailed += (_, args) =>
                {
                    ErrorLog.Write($"Screen engine problem: {args.ProcessFailedKind} / {args.Reason}", null);
                    // A dead renderer only needs a reload; if the browser process itself exits the
                    // WebView cannot recover, so the whole app restarts.
                    if (args.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
                    { try { wv.Reload(); } catch { } }
                    else if (args.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                    { Dispatcher.BeginInvoke((Action)BackupService.RestartApp); }
                };
            };

            // When the window is activated again, give keyboard focus back
            // to the WebView so the cashier can scan/scale without clicking
            // the screen.
            Activated += (_, _) => Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.ApplicationIdle, () =>
                {
                    // Skipped while the left button is down so a click in progress is not taken
                    // over.
                    if (System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed) return;
                    if (!blazorWebView.IsKeyboardFocusWithin) blazorWebView.Focus();
                });

            // Watchdog and background services start last, once the window and provider are ready.
            UiWatchdog.Start(Dispatcher);
            provider.GetRequiredService<BackupService>().StartAutoBackup();
            provider.GetRequiredService<LicenceService>().Start();
            provider.GetRequiredService<SyncService>().Start();
            provider.GetRequiredService<CloudBackupService>().Start();
        }

        // Last time the screen was redrawn; repeated reports within ten
        // seconds are ignored so they cannot thrash the view.
        private DateTime _lastRefresh = DateTime.MinValue;

        private void RefreshScreen(System.Windows.FrameworkElement webView)
        {
            // Reports inside ten seconds of the last redraw return at once; DateTime.MinValue lets
            // the first one through.
            if (DateTime.Now - _lastRefresh < TimeSpan.FromSeconds(10)) return;
            _lastRefresh = DateTime.Now;
            try
            {
                // Hiding then showing at Render priority forces the WebView to rebuild its drawing
                // surface.
                webView.Visibility = Visibility.Hidden;  // surface torn down
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Render,
                    () =>
                    {
                        webView.Visibility = Visibility.Visible; // new presentation
                        webView.Focus();                     // keep keyboard path
                    });
            }
            catch (Exception ex) { ErrorLog.Write("Bringing the screen back", ex); }
        }
    }
}
