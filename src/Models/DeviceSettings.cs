namespace DorviNor.Desktop.Models;

/// <summary>
/// POS peripheral settings — barcode scanner
/// behaviour, the Bluetooth/serial weighing-scale protocol, and the cash
/// drawer. Everything stays editable; the presets are starting points for a
/// store's own equipment.
/// </summary>
public sealed class DeviceSettings
{
    public ScannerSettings Scanner { get; set; } = new();
    public ScaleSettings Scale { get; set; } = new();
    public DrawerSettings Drawer { get; set; } = new();
}

/// <summary>A USB scanner is a keyboard wedge: it types the code fast and ends
/// with Enter. A fast digit burst ending in Enter adds the matching item.</summary>
public sealed class ScannerSettings
{
    public bool Enabled { get; set; } = true;
    /// <summary>Ignore bursts shorter than this — stops a stray numpad Enter
    /// adding an item.</summary>
    public int MinLength { get; set; } = 4;
    /// <summary>A gap longer than this between keystrokes means a human typed —
    /// don't treat it as a scan.</summary>
    public int MaxGapMs { get; set; } = 50;
}

/// <summary>
/// Weighing-scale settings. A paired Bluetooth scale reads through the standard
/// Bluetooth serial SPP — COM port, same as a USB/serial scale.
/// </summary>
public sealed class ScaleSettings
{
    public bool Enabled { get; set; }
    public ScaleMode Mode { get; set; } = ScaleMode.Continuous;
    /// <summary>The scale sends its digits in reverse order.</summary>
    public bool ReversedDigits { get; set; }
    public string PortName { get; set; } = "";
    public int BaudRate { get; set; } = 9600;
    public int DataBits { get; set; } = 8;
    public string Parity { get; set; } = "None";
    public int StopBits { get; set; } = 1;
    /// <summary>Bytes the app sends to request a reading, for scales that don't
    /// stream.</summary>
    public string AskCommand { get; set; } = "W";
    /// <summary>Unit stamped onto measures typed by hand ("kg"/"g"). Cosmetic —
    /// the weight is a number either way.</summary>
    public string DefaultUnit { get; set; } = "kg";
    /// <summary>Round each weight to the nearest this before pricing. 0.1 = 1 dp
    /// (0.7kg); 1 = whole kg. Free-text measures are never rounded.</summary>
    public decimal RoundTo { get; set; } = 0.1m;
    /// <summary>Round up to the next step rather than to nearest — 5.84 at 0.1
    /// becomes 5.9.</summary>
    public bool RoundUp { get; set; } = true;
    /// <summary>How long to wait for a stable reading before giving up.</summary>
    public int TimeoutMs { get; set; } = 2000;
}

public sealed class DrawerSettings
{
    public DrawerConnection Connection { get; set; } = DrawerConnection.None;
    /// <summary>Pin that kicks the drawer open.</summary>
    public int Pin { get; set; } = 2;
}
