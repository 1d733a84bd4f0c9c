using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

/// <summary>
/// The receipt paper, drawn once and turned into bytes twice: the same
/// picture the till shows in preview is the one sent to the printer, as a
/// monochrome raster sized to the printer's head.
///
/// The drawing is done with WPF's DrawingVisual and RenderTargetBitmap, the
/// same engine the desktop runs on everywhere else. No browser is involved.
/// </summary>
public static class ReceiptRaster
{
    const byte ESC = 0x1B, GS = 0x1D;

    /// <summary>Dots across the head this printer actually has - 576 for
    /// the usual 80 mm roll, 384 for the 58 mm ones. A configured width
    /// between 200 and 832 dots is used instead, rounded down to whole
    /// bytes.</summary>
    public static int DotsFor(ReceiptSettings r)
    {
        // A configured width inside the range wins over the paper size; dividing by 8 then
        // multiplying drops partial bytes, so 590 becomes 584 and every row is whole bytes.
        if (r.PrintDots is >= 200 and <= 832) return r.PrintDots / 8 * 8;
        // Any paper width other than 58 mm falls back to the 80 mm head.
        return r.PaperWidthMm == 58 ? 384 : 576;
    }

    // ==================================================================
    /// <summary>The receipt as bytes for the printer: the picture, the feed
    /// before the cut, the cut. Nothing else in this file is about the wire.
    /// The strip's length is measured from the picture rather than
    /// configured.</summary>
    // ==================================================================
    public static byte[]? ToEscPos(IReadOnlyList<ReceiptLine> lines, ReceiptSettings r)
    {
        var p = Draw(lines, r);
        // A receipt with no ink at all yields no bytes, so nothing is sent and no paper is fed or
        // cut.
        if (p == null || p.Height == 0) return null;

        var row = p.RowBytes;
        // Reset the printer, then left-justify, so the raster starts at the left edge of the head
        // whatever state an earlier job left behind.
        var o = new List<byte>(p.Bits.Length + 512) { ESC, (byte)'@', ESC, (byte)'a', 0 };

        // GS v 0: whole-band rows, 192 to a command so every command stays
        // inside the two bytes of length they are giving it.
        for (var y = 0; y < p.Height; y += 192)
        {
            // The last band takes whatever rows remain: 500 rows go out as 192, 192 and 116.
            var rows = Math.Min(192, p.Height - y);
            // Width in bytes and row count are each sent low byte first; 576 dots is 72 bytes,
            // sent as 72 then 0.
            o.AddRange(new byte[] { GS, (byte)'v', (byte)'0', 0, (byte)(row & 255), (byte)(row >> 8), (byte)(rows & 255), (byte)(rows >> 8) });
            // Each band is a slice of the packed bits, so bands must follow the same row order the
            // picture was packed in.
            o.AddRange(new ArraySegment<byte>(p.Bits, y * row, rows * row));
        }
        for (var i = 0; i < r.FeedLinesBeforeCut; i++) o.Add(0x0A);
        // The cut comes after the feed so the last printed rows clear the blade.
        if (r.CutPaper) o.AddRange(new byte[] { GS, (byte)'V', 66, 0 });
        return o.ToArray();
    }

    /// <summary>That same picture as what the till sees: a PNG in a data URL,
    /// so the preview is the shape of the paper and needs nothing from a
    /// browser. What <see cref="ToEscPos"/> prints is this picture: changing
    /// how a receipt looks is one edit, and the preview cannot drift from the
    /// paper.</summary>
    public static string PreviewPng(IReadOnlyList<ReceiptLine> lines, ReceiptSettings r)
    {
        try
        {
            // Encoding uses the same Render as Draw, so preview and paper come from one drawing.
            return OnScreenThread(() =>
            {
                var bmp = Render(lines, r);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(bmp));
                using var stream = new MemoryStream();
                png.Save(stream);
                return "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
            });
        }
        catch (Exception e)
        {
            ErrorLog.Write("Drawing the receipt preview", e);
            // A failed preview gives an empty string rather than throwing, and the error is
            // logged.
            return "";
        }
    }

    /// <summary>The picture the printer is about to get: its width in dots,
    /// its height in rows, and one bit per dot, eight dots to a byte.</summary>
    public sealed record Picture(int Width, int Height, byte[] Bits)
    {
        /// <summary>
        /// Width is always a multiple of 8 here, so this division loses nothing.
        /// </summary>
        public int RowBytes => Width / 8;
    }

    public static Picture Draw(IReadOnlyList<ReceiptLine> lines, ReceiptSettings r) => OnScreenThread(() =>
        {
            var bmp  = Render(lines, r);
            var w    = bmp.PixelWidth;
            var h    = bmp.PixelHeight;
            // Pbgra32 is four bytes per pixel, blue, green, red, alpha in that order.
            var stride = w * 4;
            var px = new byte[stride * h];
            bmp.CopyPixels(px, stride, 0);

            // Dots past the last whole byte are left out of the bits.
            var row = w / 8;
            var bits = new byte[row * h];
            var last = -1;
            for (var y = 0; y < h; y++)
                for (var x = 0; x < row * 8; x++)
                {
                    var i = y * stride + x * 4;
                    // Darkness = how much ink. Anti-aliased text is grey - a
                    // threshold at half levels throws away pixels the head
                    // would have printed solid.
                    var luma    = (px[i + 2] * 299 + px[i + 1] * 587 + px[i] * 114) / 1000;
                    var opacity = px[i + 3];
                    // Transparent paper counts as white: a pixel with no alpha adds 255 and never
                    // reaches 140. Solid black gives 0 and prints; mid-grey around 128 prints too.
                    if (luma + (255 - opacity) < 140)
                    {
                        // Leftmost dot is the high bit of its byte.
                        bits[y * row + x / 8] |= (byte)(0x80 >> (x % 8));
                        // Rows fill top to bottom, so this ends as the lowest row with ink.
                        last = y;
                    }
                }

            // Whatever was drawn stops where the ink does: a little paper for
            // it to land on, then the feed and the cut.
            var height = Math.Min(h, last + 3);
            // With no ink, last stays -1, height comes to 2, and the whole picture is kept; only a
            // bitmap under 3 rows tall lands here.
            if (height <= 0) return new Picture(row * 8, 0, Array.Empty<byte>());
            // Rows below the ink are cut off so the printer does not feed blank paper before the
            // feed lines.
            if (height < h) Array.Resize(ref bits, height * row);
            return new Picture(row * 8, height, bits);
        });

    /// <summary>Drawings, and text measured with FormattedText, need a WPF
    /// thread with a Dispatcher - the work is handed to the application's
    /// own when called from any other thread.</summary>
    static T OnScreenThread<T>(Func<T> work)
    {
        var ui = System.Windows.Application.Current?.Dispatcher;
        // Runs in place when there is no application or already on its thread; otherwise blocks
        // until the UI thread has run it.
        return ui == null || ui.CheckAccess() ? work() : ui.Invoke(work);
    }

    static double Dots(ReceiptSize s) => s switch
    {
        // These are the body faces' sizes at the page the receipt is drawn on:
        // Small is the fine print.
        ReceiptSize.Small => 20,
        ReceiptSize.Tall or ReceiptSize.Wide => 29,
        ReceiptSize.Large => 31,
        ReceiptSize.Big   => 38,
        ReceiptSize.Huge  => 64,
        _ => 24,
    };

    // WPF text comes out faint on the printer, so faces that are not bold are
    // drawn twice, a pixel apart, to thicken them.
    static void Put(DrawingContext dc, FormattedText letters, Point at, bool bold)
    {
        dc.DrawText(letters, at);
        if (!bold) dc.DrawText(letters, new Point(at.X + 1, at.Y));
    }

    static bool IsHeading(ReceiptSize s) => s is not ReceiptSize.Normal and not ReceiptSize.Small;

    // ==================================================================
    //  The picture
    // ==================================================================

    static RenderTargetBitmap Render(IReadOnlyList<ReceiptLine> lines, ReceiptSettings r)
    {
        var width = DotsFor(r);
        // Sizes are set for a 576-dot head and scaled; on a 384-dot head k is about 0.67, so Large
        // is drawn near 21 instead of 31.
        var k = width / 576.0;                     // every size X columns wide, whatever the paper
        // The configured face comes first, with common faces behind it for when it is not
        // installed.
        var family = new FontFamily((string.IsNullOrWhiteSpace(r.FontName) ? "Verdana" : r.FontName.Trim()) + ", Verdana, Tahoma, Segoe UI, Arial");

        var vis = new DrawingVisual();
        // Aliased edges keep rules and bars from greying at their edges, which the threshold would
        // then cut or fatten unevenly.
        RenderOptions.SetEdgeMode(vis, EdgeMode.Aliased);
        // Text pegs to whole pixels, so every title the same size prints
        // the same.
        TextOptions.SetTextRenderingMode(vis, TextRenderingMode.Aliased);
        TextOptions.SetTextFormattingMode(vis, TextFormattingMode.Display);

        var y = 2.0;
        using (var dc = vis.RenderOpen())
            foreach (var line in lines)
                y = DrawLine(dc, line, y, width, k, family);

        // Height is at least 8 rows, with a few spare under the last line so descenders are not
        // clipped.
        var height = Math.Max(8, (int)Math.Ceiling(y) + 4);
        // At 96 DPI one WPF unit is one dot, so the bitmap width is the head width.
        var bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(vis);
        bmp.Freeze();
        return bmp;
    }

    static FormattedText Letters(string text, FontFamily family, double size, bool bold, Brush brush) =>
        new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(family, FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            Math.Max(8, size), brush, null, TextFormattingMode.Display, 1.0);

    /// <summary>Draws one line and returns the new y. Kept next to
    /// <see cref="Draw"/> rather than in a file of its own, so the shape the
    /// receipt is drawn in reads top to bottom the way a receipt prints.</summary>
    static double DrawLine(DrawingContext dc, ReceiptLine line, double y, int width, double k, FontFamily family)
    {
        var margin = Math.Round(4 * k);
        var measure = width - 2 * margin;
        // Gap is in the same 576-dot units as the sizes, scaled like them.
        y += line.Gap * k;

        switch (line.Kind)
        {
            case ReceiptLineKind.Separator:
            {
                y += Math.Round(7 * k);
                // The break is a dashed rule across the measure.
                var weight = Math.Max(2, Math.Round(2 * k));
                var dash = Math.Max(4, Math.Round(7 * k));
                // Every dash but the last is full length; the last is clipped to end at the right
                // margin.
                for (var x = margin; x < width - margin; x += dash + Math.Round(4 * k))
                    dc.DrawRectangle(Brushes.Black, null, new Rect(x, Math.Round(y), Math.Min(dash, width - margin - x), weight));
                return y + weight + Math.Round(8 * k);
            }
            case ReceiptLineKind.Feed:
                return y + Math.Round(Dots(ReceiptSize.Normal) * k);
            case ReceiptLineKind.Space:
                return y; // the space is the line's Gap, already added

            case ReceiptLineKind.Barcode:
                return DrawBarcode(dc, line.Text ?? "", y, width, k, family);
        }

        var text = line.Text ?? "";
        var size = Dots(line.Size) * k;

        if (line.Right != null)
        {
            // A total printed large the way it is meant, but with what it
            // labels still there: shrink the figure rather than cut the
            // label, if both will not fit the head.
            var rightSize = Dots(line.RightSize ?? line.Size) * k;
            var right     = Letters(line.Right, family, rightSize, line.Bold, Brushes.Black);
            // The figure shrinks one unit at a time but never below 12, so a very long figure can
            // still pass the measure.
            while (right.WidthIncludingTrailingWhitespace > measure && rightSize > 12)
                right = Letters(line.Right, family, --rightSize, line.Bold, Brushes.Black);
            var figure = right.WidthIncludingTrailingWhitespace;

            if (text.Trim().Length == 0)
            {
                // A figure with no label is set against the right margin.
                Put(dc, right, new Point(Math.Round(width - margin - figure) - 1, Math.Round(y)), line.Bold);
                return y + Math.Ceiling(right.Height) + 1;
            }

            // The label keeps at least 35% of the measure, even when the figure leaves it less.
            var labelMax = Math.Max(measure * 0.35, measure - figure - Math.Round(14 * k));
            var label = Letters(text, family, size, line.Bold, Brushes.Black);
            if (IsHeading(line.Size))
                while (label.WidthIncludingTrailingWhitespace > labelMax && size > Dots(line.Size) * k * 0.6)
                    label = Letters(text, family, --size, line.Bold, Brushes.Black);
            label.MaxTextWidth = labelMax;
            label.Trimming = TextTrimming.None;

            // Label and figure share one baseline, so a large figure and a small label sit on the
            // same line.
            var baseline = Math.Max(label.Baseline, right.Baseline);
            Put(dc, label, new Point(margin, Math.Round(y + baseline - label.Baseline)), line.Bold);
            Put(dc, right, new Point(Math.Round(width - margin - figure) - 1, Math.Round(y + baseline - right.Baseline)), line.Bold);
            return y + Math.Ceiling(Math.Max(baseline - label.Baseline + label.Height, baseline - right.Baseline + right.Height)) + 1;
        }

        // A blank line is a gap of the face's size.
        if (text.Trim().Length == 0) return y + Math.Round(size * 0.8);

        if (line.Inverse)
        {
            // Inverse is a block of ink around white, sized by the line, and
            // fitted to the measure rather than left to spill.
            var t = text.Trim();
            var blockMax = measure - Math.Round(28 * k);
            var ink = Letters(t, family, size, line.Bold, Brushes.White);
            // Inverse text never shrinks below 14, so long text can still make a block as wide as
            // the measure.
            while (ink.WidthIncludingTrailingWhitespace > blockMax && size > 14)
                ink = Letters(t, family, --size, line.Bold, Brushes.White);
            var blockW = Math.Min(measure, Math.Ceiling(ink.WidthIncludingTrailingWhitespace) + Math.Round(28 * k));
            var blockH = Math.Ceiling(ink.Height) + Math.Round(8 * k);
            // A right-aligned block touches the right margin exactly.
            var x      = line.Align switch { ReceiptAlign.Center => Math.Round((width - blockW) / 2), ReceiptAlign.Right => width - margin - blockW, _ => margin };
            dc.DrawRectangle(Brushes.Black, null, new Rect(x, Math.Round(y), blockW, blockH));
            Put(dc, ink, new Point(Math.Round(x + (blockW - ink.WidthIncludingTrailingWhitespace) / 2), Math.Round(y + 4 * k)), line.Bold);
            return y + blockH + Math.Round(4 * k);
        }

        var lettersOf = Letters(text, family, size, line.Bold, Brushes.Black);
        if (IsHeading(line.Size))
            while (lettersOf.WidthIncludingTrailingWhitespace > measure && size > Dots(line.Size) * k * 0.6)
                lettersOf = Letters(text, family, --size, line.Bold, Brushes.Black);
        lettersOf.MaxTextWidth = measure;
        lettersOf.Trimming = TextTrimming.None;
        lettersOf.TextAlignment = line.Align switch { ReceiptAlign.Center => TextAlignment.Center, ReceiptAlign.Right => TextAlignment.Right, _ => TextAlignment.Left };

        Put(dc, lettersOf, new Point(margin, Math.Round(y)), line.Bold);
        return y + Math.Ceiling(lettersOf.Height) + 1;
    }

    /// <summary>The reference printed as a barcode, with its text under it
    /// for when it has to be read by eye.</summary>
    static double DrawBarcode(DrawingContext dc, string code, double y, int width, double k, FontFamily family)
    {
        var bars = Code128.Bars(code, out var text);
        if (bars.Length == 0) return y;

        // How many dots a module is, leaving room for a quiet zone either
        // side of the code.
        var module = Math.Max(1, Math.Min(width >= 500 ? 4 : 3, width / (bars.Length + 20)));
        // Wide modules give up one dot per bar so bars do not spread together on the paper.
        var gap    = module >= 3 ? 1 : 0;
        var height = Math.Round(120 * k);
        var x0     = Math.Round((width - bars.Length * module) / 2.0);
        y          = Math.Round(y);

        // Runs of dark modules are drawn as one bar each.
        for (var i = 0; i < bars.Length; )
        {
            if (!bars[i]) { i++; continue; }
            var start = i;
            while (i < bars.Length && bars[i]) i++;
            dc.DrawRectangle(Brushes.Black, null, new Rect(x0 + start * module, y, (i - start) * module - gap, height));
        }

        y += height + Math.Round(3 * k);
        var caption = Letters(text, family, Dots(ReceiptSize.Normal) * k, false, Brushes.Black);
        caption.MaxTextWidth = width - 8;
        caption.TextAlignment = TextAlignment.Center;
        Put(dc, caption, new Point(4, y), false);
        return y + Math.Ceiling(caption.Height) + 1;
    }
}
