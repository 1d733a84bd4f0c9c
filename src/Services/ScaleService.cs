/*
 * Reads one weight per call from a serial-port scale. ReadAsync chooses the settings and lets only
 * one read run at a time through a one-slot semaphore. It then runs the blocking Read on a
 * thread-pool thread. Read opens the port, sends the ask command in asking mode and gathers
 * incoming text. It splits that text into frames and turns each into kilograms with TryParse. It
 * stops on the first stable frame, on any parsed frame in asking mode, or on three equal weights
 * in a row, and falls back to what it saw once the timeout passes. Success rounds the weight to
 * the configured step and Fail builds an error result, and both show a shortened copy of the raw
 * text.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using DorviNor.Desktop.Models;

namespace DorviNor.Desktop.Services;

/// <summary>
/// Weight comes from the store's digital shop scale — no timers and no retry
/// chains. Every read opens the port and listens for up to the configured timeout.
/// It returns the first stable reading, or a weight seen three times in a row.
/// Reading starts again only when the worker taps Read again.
/// </summary>
public sealed class ScaleService
{
    /// <summary>
    /// Settings are read through Current on each call, so saved changes apply to the next read.
    /// </summary>
    private readonly PosSettingsService _pos;
    /// <summary>
    /// One slot: concurrent ReadAsync calls queue up, so two reads never open the port together.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ScaleService(PosSettingsService pos) => _pos = pos;

    /// <summary>
    /// Needs both the enabled flag and a non-blank port name.
    /// </summary>
    public bool IsEnabled => _pos.Current.Devices.Scale.Enabled
                             && !string.IsNullOrWhiteSpace(_pos.Current.Devices.Scale.PortName);

    /// <summary>
    /// Duplicates are removed, then ports are sorted by the number formed from their digits, so
    /// COM3 comes before COM10. Names whose digits don't parse as an int sort with key 999.
    /// </summary>
    public static List<string> PortNames()
    {
        try
        {
            return SerialPort.GetPortNames()
                .Distinct()
                .OrderBy(p => int.TryParse(new string(p.Where(char.IsDigit).ToArray()), out var n) ? n : 999)
                .ToList();
        }
        catch (Exception exception)
        {
            // A failure is logged and gives an empty list instead of throwing.
            ErrorLog.Write("Listing COM ports", exception);
            return [];
        }
    }

    /// <summary>
    /// A caller can pass settings that are not saved yet. Null uses the saved scale settings. A
    /// blank port fails before the gate is taken.
    /// </summary>
    public async Task<ScaleReading> ReadAsync(ScaleSettings? settings = null)
    {
        var s = settings ?? _pos.Current.Devices.Scale;
        if (string.IsNullOrWhiteSpace(s.PortName))
            return Fail("No scale port chosen. Go to Settings → Devices.");

        // Waits with no timeout, so a second caller blocks until the first read ends, which can
        // take up to its TimeoutMs.
        await _gate.WaitAsync();
        try
        {
            // Read sleeps and polls the port, so it runs off the caller's thread.
            return await Task.Run(() => Read(s));
        }
        finally
        {
            // Released in finally so an exception still frees the gate.
            _gate.Release();
        }
    }

    // --- One port open -------------------------------------------------------------------

    private static ScaleReading Read(ScaleSettings s)
    {
        // Collects every received character so results and failure messages can show what the
        // scale sent.
        var raw = new StringBuilder();

        try
        {
            // Any other parity text, including null, gives None. A StopBits value of 2 gives two
            // stop bits and any other value gives one.
            var parity = s.Parity switch
            {
                "Even" => Parity.Even,
                "Odd" => Parity.Odd,
                _ => Parity.None,
            };

            using var port = new SerialPort(s.PortName, s.BaudRate, parity, s.DataBits,
                s.StopBits == 2 ? StopBits.Two : StopBits.One)
            {
                Encoding = Encoding.ASCII,
                ReadTimeout = 300,
                WriteTimeout = 500,
                DtrEnable = true,
                RtsEnable = true,
            };
            port.Open();
            // Drops bytes queued before this read so an old frame is not taken as the current
            // weight.
            port.DiscardInBuffer();

            // Asking protocol: ask first, then collect the answer.
            if (s.Mode == ScaleMode.AskForWeight) SendCommand(port, s.AskCommand);

            var watch = Stopwatch.StartNew();
            // Holds text after the last separator, which is a frame not yet complete.
            var window = "";
            decimal? lastWeight = null;
            var lastStable = false;
            var sameCount = 0;
            // Starts at 0, so the first re-ask can happen once more than 700 ms have passed since
            // the port opened.
            long lastAsk = 0;

            while (watch.ElapsedMilliseconds < s.TimeoutMs)
            {
                // Returns only what is already buffered, or an empty string. The loop then sleeps
                // 30 ms and polls again until TimeoutMs.
                var chunk = port.ReadExisting();
                if (chunk.Length == 0)
                {
                    // Nothing yet: in asking mode, ask again, but not more often than every 700 ms.
                    if (s.Mode == ScaleMode.AskForWeight
                        && watch.ElapsedMilliseconds - lastAsk > 700)
                    {
                        lastAsk = watch.ElapsedMilliseconds;
                        SendCommand(port, s.AskCommand);
                    }

                    Thread.Sleep(30);
                    continue;
                }

                raw.Append(chunk);
                window += chunk;

                // Splits on runs of CR/LF and just before each '=', keeping the '=' at the start
                // of the next piece. For example, "12.5 kg\r\n3" gives "12.5 kg" and "3", and the
                // "3" stays in window.
                var collected = Regex.Split(window, "[\r\n]+|(?==)");
                window = collected[^1];               // keep any partial frame for next time

                foreach (var frame in collected.Take(collected.Length - 1))
                {
                    // Pieces that don't parse, including empty ones, are skipped.
                    if (!TryParse(frame, s, out var kg, out var stable)) continue;

                    if (kg < 0m)
                        return Fail("The scale shows a minus weight. Press ZERO / TARE on the scale and try again.", raw.ToString());

                    if (s.Mode == ScaleMode.AskForWeight || stable)
                        return Success(kg, stable || s.Mode == ScaleMode.AskForWeight, s, raw.ToString());

                    // Counts equal weights in a row among unstable frames, and a different weight
                    // restarts at 1. For example, 1.20, 1.25, 1.25, 1.25 gives counts 1, 1, 2, 3
                    // and returns 1.25 as stable on the fourth frame.
                    sameCount = lastWeight == kg ? sameCount + 1 : 1;
                    lastWeight = kg;
                    lastStable = stable;

                    // The same weight three times in a row counts as stable.
                    if (sameCount >= 3)
                        return Success(kg, true, s, raw.ToString());
                }
            }

            // Nothing stable; fall back to the last whole reading we did see, or to the trailing
            // piece when no whole frame came.
            if (lastWeight is null && TryParse(window, s, out var last, out var lastFrameStable) && last >= 0m)
                return Success(last, lastFrameStable, s, raw.ToString());

            // Whole frames came but none settled, so the last weight is returned with a warning
            // note in place of the usual note.
            if (lastWeight is decimal w)
                return Success(w, lastStable, s, raw.ToString(), "Weight was still moving — check the reading.");

            // Whether any byte arrived separates "no answer" from "unreadable answer".
            return raw.Length == 0
                ? Fail($"No answer from the scale on {s.PortName}. Check the cable, that the scale is ON, and the speed (baud) setting.")
                : Fail("The scale answered but DorviNor could not read a weight. Check the settings below.", raw.ToString());
        }
        catch (UnauthorizedAccessException)
        {
            // Open reports a port held elsewhere this way. It is not logged.
            return Fail($"{s.PortName} is being used by another program. Close the other program (or the scale's own software) and try again.");
        }
        catch (Exception exception)
        {
            // Any other error is logged, and its message is shown with the raw text received so
            // far.
            ErrorLog.Write($"Reading scale on {s.PortName}", exception);
            return Fail($"Could not open {s.PortName}: {exception.Message}", raw.ToString());
        }
    }

    // --- Sending -------------------------------------------------------------------------

    private static void SendCommand(SerialPort port, string command)
    {
        // The four short names match in any case. ENQ is sent as one control character, and every
        // other command gets a CR appended, so a custom "SI" is sent as "SI\r".
        var bytes = command.ToUpperInvariant() switch
        {
            "ENQ" => "\x05",       // ENQ control character
            "W" => "W\r",
            "P" => "P\r",
            "R" => "R\r",
            _ => command + "\r"
        };
        port.Write(bytes);
    }

    // --- Parsing -------------------------------------------------------------------------

    /// <summary>Turn one frame into kilograms. Handles frames with a leading '=' and mixed units.</summary>
    public static bool TryParse(string? frame, ScaleSettings s, out decimal kg, out bool stable)
    {
        // Both outputs are reset first, so early false returns carry 0.
        kg = 0m;
        stable = false;
        if (string.IsNullOrWhiteSpace(frame)) return false;

        var text = frame.Trim();
        var upper = text.ToUpperInvariant();
        // Stable means the text contains "ST" and not "US", in any case. For example, "ST,GS" is
        // stable and "US,GS" is not.
        stable = upper.Contains("ST") && !upper.Contains("US");

        string body;
        if (s.ReversedDigits)
        {
            // Takes the first run of three or more digits or dots and reverses it, so "0.521"
            // becomes "125.0". No sign is kept.
            var reversed = Regex.Match(text, @"[0-9.]{3,}");
            if (!reversed.Success) return false;
            body = new string(reversed.Value.Reverse().ToArray());
        }
        else
        {
            // Takes the first number, allowing a sign, spaces after the sign and a comma or dot
            // decimal. For example, "- 1,250" becomes "-1.250".
            var number = Regex.Match(text, @"[-+]?\s*\d+(?:[.,]\d+)?");
            if (!number.Success) return false;
            body = number.Value.Replace(" ", "").Replace(',', '.');
        }

        // Invariant culture makes the dot the decimal separator whatever the PC locale.
        if (!decimal.TryParse(body, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
            return false;

        // "kg" anywhere keeps the value as kilograms. Otherwise "lb" converts by the exact pound
        // factor. A g after a digit or space, or at the end, divides by 1000, so "1250 g" gives
        // 1.25. With no unit, only a DefaultUnit of "g" divides, and anything else is taken as kg.
        var lower = text.ToLowerInvariant();
        if (!lower.Contains("kg"))
        {
            if (lower.Contains("lb")) value *= 0.45359237m;
            else if (Regex.IsMatch(lower, @"\dg\b|\sg\b|g$")) value /= 1000m;
            else if (s.DefaultUnit == "g") value /= 1000m;           // no unit shown: use the configured default
        }

        // Rounds to grams with the default to-even midpoint rule.
        kg = Math.Round(value, 3);
        return true;
    }

    private static ScaleReading Success(decimal rawKg, bool stable, ScaleSettings s, string raw, string? note = null)
    {
        // A RoundTo of zero or less uses 0.1 kg.
        var snap = s.RoundTo <= 0 ? 0.1m : s.RoundTo;
        var stepped = rawKg / snap;
        // For 1.234 kg with step 0.1, stepped is 12.34. With RoundUp, Ceiling gives 13, so 1.3.
        // Otherwise it rounds to 12, so 1.2. Rounding stepped to six places first stops a tiny
        // remainder from the division from pushing it up a whole step.
        var rounded = (s.RoundUp ? Math.Ceiling(Math.Round(stepped, 6)) : Math.Round(stepped, MidpointRounding.AwayFromZero)) * snap;
        rounded = Math.Round(rounded, 2);

        // For example, "1.234 kg on the scale → 1.3 kg". A given note replaces this.
        note ??= $"{rawKg:0.000} kg on the scale → {rounded:0.0#} kg";
        return new ScaleReading(true, rounded, rawKg, stable, Shorten(raw), note);
    }

    private static ScaleReading Fail(string message, string raw = "")
        => new(false, 0, 0, false, Shorten(raw), message);

    /// <summary>
    /// Keeps the last 160 characters. CR and LF become visible marks and other control characters
    /// become bracketed hex, so ENQ shows as [05].
    /// </summary>
    private static string Shorten(string raw)
    {
        if (raw.Length > 160) raw = raw[^160..];
        var sb = new StringBuilder();
        foreach (var ch in raw)
            sb.Append(ch switch { '\r' => "⏎", '\n' => "↵ ", < ' ' => $"[{(int)ch:X2}]", _ => ch.ToString() });
        return sb.ToString();
    }
}
