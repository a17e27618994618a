/*
 * Builds the live-weight query for the scale and turns its reply into whole grams in the range 0
 * to 30000. Parse accepts two reply layouts: a 263-byte one without a checksum and a 265-byte one
 * with a checksum. Stable calls a reader repeatedly until the weight has settled, pacing the reads
 * on a clock that tests can replace.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Solnevik.Scale;

public static class ScaleWeight
{
    /// RLS1100 live-weight query with its trailing checksum.
    public static byte[] Query()
    {
        // The 263 data bytes are zero apart from the 7-byte header. The last two bytes hold the
        // byte sum, low byte first. Here the sum is 528, so they are 0x10 and 0x02.
        var packet = new byte[263 + 2];
        new byte[] { 0xd2, 0x30, 0, 0xff, 0x0f, 0, 0 }.CopyTo(packet, 0);
        var sum = packet.Take(263).Sum(b => b);
        packet[263] = (byte)sum;
        packet[264] = (byte)(sum >> 8);
        return packet;
    }

    /// Parse RLS1100's 263-byte or checksummed 265-byte weight response into grams.
    public static int Parse(byte[] packet)
    {
        // isFull is true for the short form that has no checksum. That form requires the tag "{Wei
        // S=" and zeros from byte 23 onward. The long form is checked by its sum.
        var isFull = packet.Length == 263;
        if ((packet.Length != 263 && packet.Length != 263 + 2) ||
            !packet.AsSpan(0, 7).SequenceEqual(Query().AsSpan(0, 7)) ||
            (isFull
                ? !packet.AsSpan(7, 7).SequenceEqual("{Wei S="u8) ||
                  packet.AsSpan(23).ContainsAnyExcept((byte)0)
                : packet.Take(263).Sum(b => b) !=
                  packet[263] + 256 * packet[264] ||
                  !packet.AsSpan(7, 7).SequenceEqual("{Weight"u8)) ||
            packet[22] != 0x7d)
            throw new InvalidDataException(
                "Весы вернули неподдерживаемый ответ. Повторите чтение; если ошибка остаётся, попросите настройщика проверить прошивку и подключение. Вес не использован.");

        // The eight weight characters are sent in reverse order, so the bytes "543.2100" read as
        // "0012.345", which gives 12345 grams.
        var reversed = Encoding.ASCII.GetString(packet, 14, 8);
        var decimalText = new string(reversed.Reverse().ToArray());
        var text = isFull ? decimalText : decimalText.Trim();
        // The short form needs exactly 4.3 digits. The long form may be padded, use a comma, or
        // carry a fourth decimal that must be zero: "1.2340" passes, "1.2345" fails.
        if (!Regex.IsMatch(text, isFull
                ? @"\A[0-9]{4}\.[0-9]{3}\z"
                : @"\A-?[0-9]{1,5}[.,][0-9]{3,4}\z", RegexOptions.CultureInvariant) ||
            !decimal.TryParse(text.Replace(',', '.'),
                System.Globalization.NumberStyles.AllowDecimalPoint |
                System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out var kg) ||
            kg < 0 || kg > 30 || kg * 1000 != decimal.Truncate(kg * 1000))
            throw new InvalidDataException(
                "Не удалось прочитать вес в килограммах. Проверьте дисплей весов.");
        return (int)(kg * 1000);
    }

    /// Read until four successive samples carry the same weight.
    public static int Stable(Func<int> read, TimeSpan? timeout = null)
    {
        // Sleeps are rounded up to whole milliseconds, so a wait never ends before its read slot.
        var clock = Stopwatch.StartNew();
        return Stable(read, timeout ?? TimeSpan.FromSeconds(6), () => clock.Elapsed,
            wait => Thread.Sleep((int)Math.Ceiling(wait.TotalMilliseconds)));
    }

    internal static int Stable(Func<int> read, TimeSpan timeout, Func<TimeSpan> elapsed,
        Action<TimeSpan> delay)
    {
        // Reads start at most every 250 ms. Until the next slot the loop sleeps, but never past
        // the timeout.
        var interval = TimeSpan.FromMilliseconds(250);
        int? last = null;
        var matches = 0;
        var firstMatch = TimeSpan.Zero;
        var next = TimeSpan.Zero;
        while (elapsed() < timeout)
        {
            var started = elapsed();
            if (started < next)
            {
                var sleep = next - started;
                var remaining = timeout - started;
                delay(sleep < remaining ? sleep : remaining);
                continue;
            }
            next = started + interval;
            var value = read();
            var finished = elapsed();
            // A read that ends after the deadline is discarded, even if it would have completed a
            // match.
            if (finished >= timeout) break;
            if (value is < 0 or > 30000)
                throw new InvalidDataException("Вес вне диапазона RLS1100.");
            // A changed value restarts the count at 1 and restarts the 750 ms window from when
            // that read finished.
            if (last != value)
            {
                last = value;
                matches = 1;
                firstMatch = finished;
                continue;
            }
            matches++;
            // Reads ending at 0.05, 0.30, 0.55 and 0.80 s that all give 1250 reach four matches
            // over 0.75 s, so 1250 is returned.
            if (matches >= 4 && finished - firstMatch >= TimeSpan.FromMilliseconds(750))
                return value;
        }
        throw new InvalidDataException(
            "Вес меняется. Дождитесь остановки показания и повторите.");
    }
}
