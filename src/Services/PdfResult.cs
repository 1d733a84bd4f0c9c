namespace DorviNor.Desktop.Services;

/// <summary>
/// What became of one document's PDF, handed from the PDF page back to the page that asked for it.
/// </summary>
public sealed record PdfResult(bool Ok, string Number, string Path, string Message);
