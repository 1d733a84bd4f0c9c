using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

/// <summary>
/// How this device's screen is laid out: the layout (desktop or tablet), the colours and the
/// on-screen keyboard, from this PC's settings or from a choice being tried on the Devices page.
/// The layout is fitted to the window through the host's zoom, and the page is told on Changed.
/// </summary>
public sealed class DisplayService
{
    // The size each layout is drawn for; the zoom makes it fill the window.
    private static readonly (double Width, double Height) DesktopSize = (1920, 1080);
    private static readonly (double Width, double Height) TabletSize = (1280, 800);

    private readonly PosSettingsService _pos;
    private IDisplayHost? _host;
    private DeviceMode? _previewMode;
    private ScreenTheme? _previewTheme;

    public DisplayService(PosSettingsService pos)
    {
        _pos = pos;
        // A saved choice takes effect at once.
        _pos.Changed += Apply;
    }

    public event Action? Changed;

    private SystemSettings Setup => _pos.Current.SystemSetup;

    /// <summary>"desktop" or "tablet".</summary>
    public string Mode => IsTablet ? "tablet" : "desktop";

    /// <summary>"light" or "dark".</summary>
    public string Theme => (_previewTheme ?? Setup.ScreenTheme) == ScreenTheme.Dark ? "dark" : "light";

    /// <summary>"touch" (opens for a finger), "always", or "off".</summary>
    public string Keyboard => !Setup.OnScreenKeyboard ? "off" : Setup.OnScreenKeyboardForMouse ? "always" : "touch";

    public bool CanTrySizes => _host?.CanTrySizes ?? false;

    /// <summary>
    /// Automatic takes the tablet layout in a window nearer the tablet's width than the desktop's;
    /// with no window yet it stays on the desktop layout.
    /// </summary>
    private bool IsTablet => (_previewMode ?? Setup.DeviceMode) switch
    {
        DeviceMode.Tablet => true,
        DeviceMode.Desktop => false,
        _ => _host is not null && _host.WindowSize.Width < (DesktopSize.Width + TabletSize.Width) / 2,
    };

    /// <summary>The zoom that fits the layout's whole design size into the window.</summary>
    private double Zoom
    {
        get
        {
            if (_host is null) return 1;
            var (w, h) = _host.WindowSize;
            var design = IsTablet ? TabletSize : DesktopSize;
            return Math.Min(w / design.Width, h / design.Height);
        }
    }

    public void AttachHost(IDisplayHost host)
    {
        _host = host;
        _host.WindowSizeChanged += Apply;
        Apply();
    }

    /// <summary>Shows a layout on the screen without saving it.</summary>
    public void Preview(DeviceMode mode)
    {
        _previewMode = mode;
        Apply();
    }

    /// <summary>Shows the colours without saving them.</summary>
    public void PreviewTheme(ScreenTheme theme)
    {
        _previewTheme = theme;
        Apply();
    }

    /// <summary>Back to what is saved (after Save, Undo or leaving the page).</summary>
    public void EndPreview()
    {
        _previewMode = null;
        _previewTheme = null;
        Apply();
    }

    /// <summary>What the screen shows now, e.g. "Tablet · Light · 1280×800 window · zoom 100%".</summary>
    public string Describe()
    {
        var text = Lang.T(IsTablet ? "Tablet" : "Desktop") + " · " + Lang.T(Theme == "dark" ? "Dark" : "Light");
        if (_host is null) return text;
        var (w, h) = _host.WindowSize;
        return text + " · " + Lang.T("{0}×{1} window", (int)w, (int)h) + " · " + Lang.T("zoom {0}%", (int)Math.Round(Zoom * 100));
    }

    /// <summary>Null for both: full screen. Only on a real window (CanTrySizes).</summary>
    public void TrySize(int? width, int? height) => _host?.TrySize(width, height);

    private void Apply()
    {
        _host?.SetZoom(Zoom);
        Changed?.Invoke();
    }
}
