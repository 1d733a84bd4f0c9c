namespace DorviNor.Desktop.Models;

/// <summary>
/// Everything about how receipts are laid out and printed.
/// Shop identity — name, SSM, address, logo — is not here; receipts read it from
/// the store details.
/// </summary>
public sealed class ReceiptSettings
{
    /// <summary>
    /// The printer connection decides which address fields are used: the Windows name or the
    /// network address and port.
    /// </summary>
    public PrinterConnection Connection { get; set; }

    /// <summary>Windows printer name, or blank for the default printer.</summary>
    public string PrinterName { get; set; } = "";

    public string NetworkAddress { get; set; } = "";

    /// <summary>9100 is the port every network receipt printer listens on.</summary>
    public int NetworkPort { get; set; } = 9100;

    /// <summary>
    /// The paper width and CharsPerLine are set separately. Changing one without the other leaves
    /// the text lines the wrong width for the paper.
    /// </summary>
    public int PaperWidthMm { get; set; } = 80;

    /// <summary>Characters per line of the receipt font — 48 suits 80 mm paper.</summary>
    public int CharsPerLine { get; set; } = 48;

    /// <summary>
    /// When both copies are switched on, one sale prints two receipts.
    /// </summary>
    public bool PrintCustomerCopy { get; set; } = true;

    /// <summary>Prints a copy for the shop's own records alongside the customer's.</summary>
    public bool PrintShopCopy { get; set; }

    /// <summary>Automatic printing once a payment is received.</summary>
    public bool PrintAfterPayment { get; set; } = true;

    /// <summary>Automatic printing when the customer collects their clothes.</summary>
    public bool PrintOnCollection { get; set; } = true;

    public bool OpenDrawerOnCash { get; set; } = true;

    public bool ShowCompanyAndSsm { get; set; } = true;

    public bool ShowAddress { get; set; } = true;

    /// <summary>List each service with its colour, brand and the garment's mark/note.</summary>
    public bool ShowItemDetails { get; set; } = true;

    public bool ShowCashier { get; set; } = true;

    /// <summary>A barcode on the receipt, so counter staff can scan the order number instead of keying it.</summary>
    public bool ShowBarcode { get; set; } = true;

    public bool BigOrderNumber { get; set; } = true;

    public bool BigReadyDate { get; set; } = true;

    /// <summary>Draws the header, order number, dates, QR and footer as images rather than text.</summary>
    public bool GraphicPrint { get; set; } = true;

    /// <summary>Font for graphic lines.</summary>
    public string FontName { get; set; } = "Verdana";

    /// <summary>Marks the shop's copy of the receipt.</summary>
    public bool ShowShopCopyMark { get; set; } = true;

    /// <summary>Wording printed as the shop copy mark. Blank prints the built-in wording.</summary>
    public string ShopCopyMark { get; set; } = "";

    /// <summary>
    /// Blank by default, so nothing extra is printed until a shop sets it.
    /// </summary>
    public string TagText { get; set; } = "";

    /// <summary>
    /// "\n" separates the footer lines. Each one should fit within CharsPerLine.
    /// </summary>
    public string FooterLines { get; set; } = "Mon - Fri : 09:00 AM - 07:00 PM\nSat : 09:00 AM - 07:00 PM";

    /// <summary>
    /// FeedLinesBeforeCut applies only when CutPaper is on.
    /// </summary>
    public bool CutPaper { get; set; } = true;

    /// <summary>Blank lines fed beyond the cutter so the last printed line clears the blade.</summary>
    public int FeedLinesBeforeCut { get; set; } = 4;

    /// <summary>Calibration offset of the graphic receipt, in printer dots.</summary>
    public int PrintDots { get; set; }
}
