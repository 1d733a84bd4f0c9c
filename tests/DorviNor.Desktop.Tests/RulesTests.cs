/*
 * Unit tests of the pure rules with no screens: the storage fee, the ready date, the ESC/POS bytes
 * of a receipt, the 58 mm ticket layout and Code 128 bars.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace DorviNor.Desktop.Tests;

public class RulesTests
{
    [Fact]
    public void Storage_fee_starts_after_the_free_days_and_adds_whole_repeat_periods()
    {
        var s = new StorageChargeSettings
        {
            Enabled = true, ChargeAfterDays = 3, Amount = 5m, IsPercent = false, MinimumCharge = 0m,
            RepeatEnabled = true, RepeatEveryDays = 3, RepeatAmount = 2.5m, RepeatIsPercent = false,
        };
        var ready = new DateTime(2026, 1, 1);

        // Exactly three days after ready is still inside the free days, so no fee is charged.
        Assert.Equal(0m, StorageFeeCalculator.Calculate(s, 100m, ready, ready.AddDays(3)).Amount);
        var fee = StorageFeeCalculator.Calculate(s, 100m, ready, ready.AddDays(10));
        // Ten days leave seven past the three free days, which hold two whole three-day periods,
        // so the amount is 5 + 2 × 2.5 = 10.
        Assert.Equal(2, fee.ExtraPeriods);
        Assert.Equal(10m, fee.Amount);
    }

    [Fact]
    public void Ready_date_counts_open_days_only_and_skips_a_holiday()
    {
        var pos = new PosSettings();
        var t = pos.Turnaround;
        t.ReadyDays = 2;
        // 17 × 60 = 1020 minutes gives the 17:00 time in the expected due date.
        t.ReadyMinutes = 17 * 60;
        t.CutOffEnabled = false;
        t.CountOpenDaysOnly = true;
        t.ClosedWeekdays = [DayOfWeek.Sunday];
        t.Holidays = [new() { Date = new DateTime(2026, 1, 5), Name = "Holiday" }];

        // Saturday 3 Jan: Sunday is closed and Monday a holiday, so two open days end on Wednesday.
        var due = TurnaroundRules.DefaultDue(pos, new DateTime(2026, 1, 3, 10, 0, 0), express: false);
        Assert.Equal(new DateTime(2026, 1, 7, 17, 0, 0), due);
    }

    [Fact]
    public void Esc_pos_receipt_sets_bold_prints_a_code_128_barcode_and_cuts()
    {
        var r = new ReceiptSettings { CutPaper = true };
        var bytes = EscPos.ToBytes([
            new ReceiptLine("TOTAL", Bold: true),
            new ReceiptLine("", ReceiptLineKind.Space),
            new ReceiptLine("A1001", ReceiptLineKind.Barcode),
        ], r);
        // ASCII decoding keeps each control byte as one character, so the command sequences can be
        // matched as strings.
        var text = Encoding.ASCII.GetString(bytes);

        Assert.StartsWith("\u001b@", text);
        Assert.Contains("\u001bE\u0001\u001dB\0TOTAL", text);
        // The length byte 7 counts the two-letter prefix "{B" plus the five letters of A1001.
        Assert.Contains("\u001dk\u0049\u0007{BA1001", text);
        Assert.EndsWith("\u001dV\u0042\0", text);
    }

    [Fact]
    public void A_ticket_on_58_mm_paper_keeps_the_order_number_whole_and_prints_the_ready_date()
    {
        var pos = new PosSettings();
        pos.Receipts.PaperWidthMm = 58;
        // The line holds 32 letters on 58 mm paper; at double width only 16 fit.
        pos.Receipts.CharsPerLine = 32;
        var data = new ReceiptData("BA-10", "Ann", "0123456789", new DateTime(2026, 8, 1, 9, 0, 0), new DateTime(2026, 8, 5, 17, 0, 0),
            [], 0, 0, 0, 0, 0, [], "Cashier");
        var lines = ReceiptBuilder.Build(data, new StoreSettings(), pos, "CUSTOMER COPY");
        var text = Encoding.ASCII.GetString(EscPos.ToBytes(lines, pos.Receipts));

        // The pattern allows either a 12-hour or a 24-hour time.
        Assert.Contains(lines, l => Regex.IsMatch(l.Text, "^READY: 05 Aug 2026 (05:00 PM|17:00)$"));
        // At double width the two sides don't fit in 16 letters: the copy label goes on a line of its own, normal size.
        Assert.Contains("\u001d!\u0011\u001bE\u0001\u001dB\0BA-10\u001dB", text);
        // 19 spaces plus the 13 letters of CUSTOMER COPY fill the 32-letter line, which pushes the
        // label to the right edge.
        Assert.Contains("\u001d!\0\u001bE\u0001\u001dB\0" + new string(' ', 19) + "CUSTOMER COPY", text);
    }

    [Fact]
    public void Code_128_bars_carry_start_check_and_stop()
    {
        var bars = Code128.Bars("A1", out var text);
        Assert.Equal("A1", text);
        // The bar count must equal Units for the same text, so anything sized from Units fits the
        // drawn bars.
        Assert.Equal(Code128.Units("A1"), bars.Length);
        // Start B is 211214 and the stop ends in its two-module bar.
        Assert.Equal([true, true, false, true, false, false], bars[..6]);
        Assert.Equal([true, true], bars[^2..]);
        // Empty text yields no bars at all, not a lone start and stop.
        Assert.Empty(Code128.Bars("", out _));
    }
}
