using System.Globalization;
using System.Text;
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

/// <summary>
/// Turns plain receipt lines into the bytes ESC/POS printers understand.
///
/// ESC/POS is just text with two extras:
///   • 27 ('ESC'), 29 ('GS') followed by letters for commands
///       (ESC E 1 = bold on, GS B 1 = inverse on, GS ! = give the letters
///       extra height/width, GS V = cut the paper)
///   • ordinary text, which the printer prints as-is
/// </summary>
public static class EscPos
{
    private const byte ESC = 27;
    private const byte GS = 29;

    /// <summary>
    /// The "open the drawer" pulse (ESC p m t1 t2).
    ///
    /// Pin 5 selects m = 1, any other pin m = 0 (pin 2); 25 and 250 are the
    /// pulse's on and off times.
    /// </summary>
    public static byte[] DrawerKick(int pin) =>
        [ESC, (byte)'p', (byte)(pin == 5 ? 1 : 0), 25, 250];

    /// <summary>Build the whole receipt: initialise, print lines, cut.</summary>
    public static byte[] ToBytes(IEnumerable<ReceiptLine> lines, ReceiptSettings r)
    {
        var bytes = new List<byte> { ESC, (byte)'@' }; // initialise printer

        foreach (var line in lines)
        {
            // one alignment command for the whole line
            bytes.AddRange(new[] { ESC, (byte)'a', (byte)(line.Align switch
            {
                ReceiptAlign.Center => 1,
                ReceiptAlign.Right => 2,
                _ => 0
            }) });
            // blank space above the heading, so the hierarchy reads at a
            // glance - one line, not twelve points
            if (line.Gap >= 12) bytes.Add((byte)'\n');

            switch (line.Kind)
            {
                case ReceiptLineKind.Separator:
                    // one dashed row across the full width
                    bytes.AddRange(Ascii(new string('-', r.CharsPerLine)));
                    bytes.Add((byte)'\n');
                    break;

                // a text printer has no finer step than a line, so a blank space is one empty line
                case ReceiptLineKind.Feed:
                case ReceiptLineKind.Space:
                    bytes.Add((byte)'\n');
                    break;

                case ReceiptLineKind.Barcode:
                    // Code 128 Subset B, plain ASCII
                    byte[] bc = Ascii(line.Text ?? "");
                    if (bc.Length > 0)
                    {
                        // Height 110 dots, then the module width, set EVERY
                        // time: 3 dots when the barcode fits the printable
                        // width (384 dots on 58 mm paper, else 576), else 2.
                        // GS H 2 puts the readable text below the bars.
                        int dots = r.PaperWidthMm == 58 ? 384 : 576;
                        bytes.AddRange(new byte[] { GS, (byte)'h', 110 });
                        bytes.AddRange(new byte[]
                        {
                            GS, (byte)'w',
                            (byte)(Code128.Units(line.Text) * 3 <= dots - 40 ? 3 : 2)
                        });
                        bytes.AddRange(new byte[] { GS, (byte)'H', 2 });
                        // GS k 73 (Code 128) then explicit code set B
                        bytes.AddRange(new byte[] { GS, (byte)'k', 73, (byte)(bc.Length + 2), (byte)'{', (byte)'B' });
                        bytes.AddRange(bc);
                        bytes.Add((byte)'\n');
                    }
                    break;

                default:
                    byte size = SizeOf(line.Size);
                    // doubled width halves the characters per line
                    int Width(byte s) => s >= 16 ? r.CharsPerLine / 2 : r.CharsPerLine;
                    int chars = Width(size);

                    // a RIGHT column ("Cash $5.00") fills the whole line, the
                    // way a till printer lines up the amounts
                    IEnumerable<(string Text, byte Size)> pieces;
                    if (line.Right is not null && line.RightSize is { } rightSize && SizeOf(rightSize) != size
                        && (line.Text ?? "").Length + 1 + line.Right.Length > chars)
                    {
                        // the two sizes don't fit side by side: the right side gets a line of its own, in its
                        // own size, so the order number is never cut
                        byte right = SizeOf(rightSize);
                        pieces = [(line.Text ?? "", size), (ReceiptBuilder.Pair("", line.Right, Width(right)), right)];
                    }
                    else if (line.Right is not null)
                        pieces = [(ReceiptBuilder.Pair(line.Text ?? "", line.Right, chars), size)];
                    else if (line.Inverse)
                        pieces = [(line.Text ?? "", size)]; // wrapping an inverted bar would look slack
                    else
                        pieces = ReceiptBuilder.Wrap(line.Text ?? "", chars).Select(piece => (piece, size));

                    foreach (var (piece, pieceSize) in pieces)
                    {
                        // EVERY text line sets its whole state - size, bold,
                        // inverse - so nothing leaks in from an earlier line
                        bytes.AddRange(new byte[] { GS, (byte)'!', pieceSize });
                        bytes.AddRange(new byte[] { ESC, (byte)'E', (byte)(line.Bold ? 1 : 0) });
                        bytes.AddRange(new byte[] { GS, (byte)'B', (byte)(line.Inverse ? 1 : 0) });
                        bytes.AddRange(Ascii(piece));

                        // back to normal immediately: the next line starts from a
                        // clean state
                        bytes.AddRange(new byte[] { GS, (byte)'B', 0, ESC, (byte)'E', 0, GS, (byte)'!', 0 });
                        bytes.Add((byte)'\n');
                    }
                    break;
            }
        }

        bytes.AddRange(new byte[] { ESC, (byte)'a', 0 }); // back to left for the feed/cut
        for (int i = 0; i < r.FeedLinesBeforeCut; i++)
            bytes.Add((byte)'\n');

        if (r.CutPaper)
            bytes.AddRange(new byte[] { GS, (byte)'V', 66, 0 }); // feed and cut

        return [.. bytes];
    }

    /// <summary>The GS ! value for a receipt size.</summary>
    private static byte SizeOf(ReceiptSize size) => size switch
    {
        ReceiptSize.Tall or ReceiptSize.Large => 1,  // 2x height
        ReceiptSize.Wide => 16,                      // 2x width
        ReceiptSize.Big or ReceiptSize.Huge => 17,   // 2x both
        _ => 0                                       // normal
    };

    /// <summary>
    /// ASCII-only plain text (no € symbol — some printers have no glyph for it).
    /// </summary>
    /// <remarks>
    /// Accents are taken off their letters, curly quotes and long dashes are
    /// straightened, bullets become '*', and anything else outside printable
    /// 7-bit ASCII becomes a space.
    /// </remarks>
    private static byte[] Ascii(string text)
    {
        if (text is null)
            text = "";

        var b = new StringBuilder(text.Length);

        // Decompose first, so an accented letter splits into its base letter
        // plus a combining mark, which is then dropped below
        text = (text ?? "").Normalize(NormalizationForm.FormD);

        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];

            // A combining mark needs no print dot of its own
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                continue;

            b.Append(ch switch
            {
                // Curly quotes and apostrophes -> straight (typography)
                '‘' or '’' => '\'',
                '“' or '”' => '"',

                // Long dashes -> hyphen
                '–' or '—' => '-',
                '·' or '•' => '*',   // bullets

                '×' => 'x',

                // Ellipsis -> one dot
                '…' => '.',

                _ when ch >= ' ' && ch < '\x007F' => ch,            // 7-bit ASCII
                _ => ' ',
            });
        }

        return Encoding.ASCII.GetBytes(b.ToString());
    }
}
