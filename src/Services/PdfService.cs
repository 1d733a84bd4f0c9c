using System.Collections.Specialized;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

/// <summary>
/// Saves the page now on the screen as a PDF through the window's WebView2, so a document or a
/// report is printed exactly as the shop sees it; and opens, shows or copies the file after.
/// </summary>
public sealed class PdfService
{
    private CoreWebView2? _webView;
    private Dispatcher? _dispatcher;

    /// <summary>
    /// Set by the PDF page when it is done, read once by the page it goes back to.
    /// </summary>
    public PdfResult? LastResult { get; set; }

    /// <summary>
    /// Called on the window's thread once the WebView is ready; the WebView only takes calls on
    /// that thread, so it is kept with it.
    /// </summary>
    public void Attach(CoreWebView2 webView)
    {
        _webView = webView;
        _dispatcher = Dispatcher.CurrentDispatcher;
    }

    /// <summary>
    /// Prints the page now shown to <paramref name="path"/>. Margin in inches (WebView2's own
    /// margins when not given); wide turns the page to landscape. Null when saved, else what went
    /// wrong.
    /// </summary>
    public Task<string?> SaveScreenAsPdfAsync(string path, double? margin = null, bool wide = false) =>
        // Kept apart from the printing so a page asking early touches nothing of the window.
        _webView is null
            ? Task.FromResult<string?>("The screen is not ready to make a PDF yet. Try again in a moment.")
            : PrintAsync(path, margin, wide);

    private async Task<string?> PrintAsync(string path, double? margin, bool wide)
    {
        var webView = _webView!;
        var dispatcher = _dispatcher!;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var saved = await dispatcher.InvokeAsync(async () =>
            {
                var settings = webView.Environment.CreatePrintSettings();
                settings.ShouldPrintBackgrounds = true;
                if (margin is { } m)
                    settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = m;
                if (wide) settings.Orientation = CoreWebView2PrintOrientation.Landscape;
                return await webView.PrintToPdfAsync(path, settings);
            }).Task.Unwrap();
            return saved ? null : "The PDF could not be saved. Is the file open in another program?";
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Saving a PDF", ex);
            return "The PDF could not be saved: " + ex.Message;
        }
    }

    /// <summary>Documents\DorviNor\Corporate\&lt;number&gt;.pdf; a new PDF of the same document replaces the old.</summary>
    public static string PathFor(CorporateDocument doc)
    {
        var name = string.Concat(doc.Number.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c)).Trim();
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "DorviNor", "Corporate", (name.Length == 0 ? "document" : name) + ".pdf");
    }

    /// <summary>Opens the file in its usual program. Null when opened, else why not.</summary>
    public static string? Open(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return null;
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Opening " + path, ex);
            return ex.Message;
        }
    }

    /// <summary>Opens the file's folder with the file selected.</summary>
    public static void ShowInFolder(string path)
    {
        try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true }); }
        catch (Exception ex) { ErrorLog.Write("Showing " + path, ex); }
    }

    /// <summary>
    /// Puts the file on the clipboard as a file (not its text), so Ctrl + V in WhatsApp attaches
    /// it. False when the clipboard could not be set; the caller then shows the folder.
    /// </summary>
    public static bool CopyToClipboard(string path)
    {
        try
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return false;
            // The clipboard belongs to the window's thread.
            dispatcher.Invoke(() => Clipboard.SetFileDropList(new StringCollection { path }));
            return true;
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Copying the PDF", ex);
            return false;
        }
    }
}
