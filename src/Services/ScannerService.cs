namespace DorviNor.Desktop.Services;

/// <summary>
/// Handheld barcode scanners behave like a keyboard: they type the code and press Enter.
/// Places in the app that want a scanned code listen here.
/// </summary>
public sealed class ScannerService
{
    /// <summary>
    /// Raised on the caller's thread for each non-empty code.
    /// </summary>
    public event Action<string>? Scanned;

    public string LastCode { get; private set; } = "";
    public DateTime? LastScanAt { get; private set; }

    public void Report(string code)
    {
        code = (code ?? "").Trim();
        // Blank or whitespace-only input, such as a lone Enter, is ignored and does not notify.
        if (code.Length == 0) return;

        LastCode = code;
        LastScanAt = DateTime.Now;
        Scanned?.Invoke(code);
    }
}
