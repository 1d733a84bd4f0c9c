using System.Windows;
using Microsoft.Win32;

namespace DorviNor.Desktop.Services;

/// <summary>
/// The Windows open-file dialog, for the pages that read a file the shop chooses.
/// </summary>
public static class FilePicker
{
    /// <summary>
    /// Filter in the dialog's own form ("Name (*.x)|*.x"). The path chosen, or null when the
    /// dialog was closed, or there is no window to show it on.
    /// </summary>
    public static async Task<string?> OpenAsync(string title, string filter, string? initialFolder = null)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return null;
        // The dialog must be shown on the window's thread, owned by the window so it stays on top.
        return await dispatcher.InvokeAsync(() =>
        {
            var dialog = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true };
            if (!string.IsNullOrEmpty(initialFolder)) dialog.InitialDirectory = initialFolder;
            return dialog.ShowDialog(Application.Current.MainWindow) == true ? dialog.FileName : null;
        });
    }
}
