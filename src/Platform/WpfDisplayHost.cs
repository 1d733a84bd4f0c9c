using System.Windows;
using DorviNor.Desktop.Services;

namespace DorviNor.Desktop.Platform;

/// <summary>
/// Windows display host: reports the window's size, sets the screen zoom and
/// sizes the window from the work area, never the screen area, so the
/// taskbar stays visible.
/// </summary>
public sealed class WpfDisplayHost : IDisplayHost
{
    private readonly Window _window;
    private readonly Action<double> _setZoom;

    public WpfDisplayHost(Window window, Action<double> setZoom)
    {
        _window = window;
        _setZoom = setZoom;
        // Any resize — button, maximise, double-click the title bar — must
        // reach the web page.
        _window.SizeChanged += (_, _) => WindowSizeChanged?.Invoke();
    }

    public event Action? WindowSizeChanged;

    public (double Width, double Height) WindowSize
    {
        get
        {
            // The 100 threshold also catches the tiny sizes seen before layout, not only zero.
            var w = _window.ActualWidth;
            var h = _window.ActualHeight;
            // During startup WPF reports a zero size; use the screen size instead.
            if (w < 100 || h < 100)
                return (SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
            return (w, h);
        }
    }

    /// <summary>
    /// The zoom callback runs on the window's thread, and a failure is logged rather than thrown
    /// back to the caller.
    /// </summary>
    public void SetZoom(double factor) =>
        _window.Dispatcher.Invoke(() =>
        {
            try { _setZoom(factor); }
            catch (Exception ex) { ErrorLog.Write("Setting screen zoom", ex); }
        });

    /// <summary>
    /// Real window only — maximised, or set to a given size.
    /// </summary>
    public bool CanTrySizes => true;

    public void TrySize(int? width, int? height)
    {
        _window.Dispatcher.Invoke(() =>
        {
            // Either size missing means maximise; both are needed for a fixed size.
            if (width is null || height is null)
            {
                _window.WindowState = WindowState.Maximized;
                return;
            }

            // A maximised window ignores Width and Height, so it is restored to Normal first.
            _window.WindowState = WindowState.Normal;
            _window.Width = width.Value;
            _window.Height = height.Value;
            // Centre within the work area, never the screen area.
            var area = SystemParameters.WorkArea;
            // Math.Max keeps a window larger than the work area pinned to its top-left corner
            // instead of pushing it off-screen. A 1200-wide window in a 1920-wide area sits 360 in
            // from the left.
            _window.Left = area.Left + Math.Max(0, (area.Width - width.Value) / 2);
            _window.Top = area.Top + Math.Max(0, (area.Height - height.Value) / 2);
        });
    }
}
