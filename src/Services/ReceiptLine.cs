namespace DorviNor.Desktop.Services;

/// <summary>
/// One printed row of a receipt.
///
/// Each ingredient is something the receipt printer already knows how to do:
/// weight and size for the hierarchy, alignment, an inverse band, a full
/// line for the barcode.
///
/// A value, not a string, so the text path and the graphic path print the
/// same receipt from the same lines.
/// </summary>
public sealed record ReceiptLine(
    string Text,
    ReceiptLineKind Kind = ReceiptLineKind.Text,
    ReceiptAlign Align = ReceiptAlign.Left,
    ReceiptSize Size = ReceiptSize.Normal,
    bool Bold = false,
    bool Inverse = false,
    // When set, the line is two columns: Text on the left, Right on the
    // right, filling the receipt printer's full width
    string? Right = null,
    // A size for the right-hand amount alone, while the name on the left
    // stays normal size
    ReceiptSize? RightSize = null,
    // Blank SPACE above the line, in points - the receipt's hierarchy
    int Gap = 0);
