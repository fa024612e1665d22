using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelroFen.Models;

/// <summary>
/// A protocol decoder placed on waveform lines (set up by AddDecoderViewModel). Lines and
/// Settings are in the order AddDecoderViewModel adds them: UART (Data) with Baudrate, Bits, MSB;
/// SPI (Data, Enable, Clock) with Polarity (the clock level data is taken at), MSB; I2C (Data,
/// Clock) with MSB. Times are femtoseconds, like all waveform times.
/// </summary>
public class DecoderSettings
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public List<SignalModel> Lines { get; } = new();
    public List<string> Settings { get; } = new();

    private long _decodedMax = -1;
    private List<DecodedPart> _decoded = new();

    /// <summary>
    /// The decoded words up to max, kept until max changes.
    /// </summary>
    public List<DecodedPart> Decode(long max)
    {
        if (max == _decodedMax) return _decoded;
        _decodedMax = max;
        var msb = Settings.Any(x => x == "MSB First");
        _decoded = Type switch
        {
            "UART" when Lines.Count > 0 => DecodeUart(Changes(Lines[0], max), msb),
            "SPI" when Lines.Count > 2 => DecodeSpi(Changes(Lines[0], max), Changes(Lines[1], max), Changes(Lines[2], max), msb),
            "I2C" when Lines.Count > 1 => DecodeI2C(Changes(Lines[0], max), Changes(Lines[1], max), msb),
            _ => new List<DecodedPart>()
        };
        return _decoded;
    }

    private List<DecodedPart> DecodeUart(List<SignalPart> data, bool msb)
    {
        var result = new List<DecodedPart>();
        double.TryParse(Settings.ElementAtOrDefault(0), NumberStyles.Float, CultureInfo.InvariantCulture, out var baud);
        int.TryParse(Settings.ElementAtOrDefault(1), out var bits);
        if (baud <= 0 || bits <= 0 || bits > 32) return result;
        var bitTime = 1e15 / baud;
        long next = long.MinValue;
        for (var i = 1; i < data.Count; i++)
        {
            var start = data[i].Time;
            // A start bit is a fall from idle high.
            if (start < next || Level(data[i - 1].Data) != 1 || Level(data[i].Data) != 0) continue;
            var end = start + (long)(bitTime * (bits + 2));
            var bitList = new List<int>();
            for (var b = 0; b < bits; b++) bitList.Add(Level(ValueAt(data, start + (long)(bitTime * (1.5 + b)))));
            var stop = Level(ValueAt(data, start + (long)(bitTime * (1.5 + bits))));
            var text = Word(bitList, msb, true);
            if (stop != 1) text += " FE";
            result.Add(new DecodedPart(start, end, text));
            next = start + (long)(bitTime * (bits + 1.5));
        }
        return result;
    }

    private List<DecodedPart> DecodeSpi(List<SignalPart> data, List<SignalPart> enable, List<SignalPart> clock, bool msb)
    {
        var result = new List<DecodedPart>();
        var sampleLevel = Settings.ElementAtOrDefault(0) == "0" ? 0 : 1;
        var bitList = new List<int>();
        long wordStart = 0;
        for (var i = 1; i < clock.Count; i++)
        {
            var t = clock[i].Time;
            if (Level(ValueAt(enable, t)) != 0)
            {
                bitList.Clear();
                continue;
            }
            if (Level(clock[i - 1].Data) == sampleLevel || Level(clock[i].Data) != sampleLevel) continue;
            if (bitList.Count == 0) wordStart = t;
            bitList.Add(Level(ValueAt(data, t)));
            if (bitList.Count == 8)
            {
                result.Add(new DecodedPart(wordStart, t, Word(bitList, msb, false)));
                bitList.Clear();
            }
        }
        return result;
    }

    private List<DecodedPart> DecodeI2C(List<SignalPart> sda, List<SignalPart> scl, bool msb)
    {
        var result = new List<DecodedPart>();
        var events = sda.Select(x => (x.Time, Sda: true)).Concat(scl.Select(x => (x.Time, Sda: false)))
            .OrderBy(x => x.Time).ThenBy(x => x.Sda).ToList();
        int sdaLevel = -1, sclLevel = -1;
        var bitList = new List<int>();
        var first = false;
        long wordStart = 0;
        foreach (var (time, isSda) in events)
        {
            if (isSda)
            {
                var level = Level(ValueAt(sda, time));
                if (sclLevel == 1 && sdaLevel == 1 && level == 0)
                {
                    result.Add(new DecodedPart(time, time, "S"));
                    bitList.Clear();
                    first = true;
                }
                else if (sclLevel == 1 && sdaLevel == 0 && level == 1)
                {
                    result.Add(new DecodedPart(time, time, "P"));
                    bitList.Clear();
                }
                sdaLevel = level;
            }
            else
            {
                var level = Level(ValueAt(scl, time));
                if (sclLevel == 0 && level == 1)
                {
                    if (bitList.Count == 0) wordStart = time;
                    bitList.Add(sdaLevel);
                    if (bitList.Count == 9)
                    {
                        var word = bitList.Take(8).ToList();
                        var text = first
                            ? "Addr " + Word(word.Take(7).ToList(), msb, false) + (word[msb ? 7 : 0] == 1 ? " R" : " W")
                            : Word(word, msb, false);
                        result.Add(new DecodedPart(wordStart, time, text + (bitList[8] == 0 ? " A" : " N")));
                        bitList.Clear();
                        first = false;
                    }
                }
                sclLevel = level;
            }
        }
        return result;
    }

    /// <summary>
    /// Bits to "0x.." (with the character for printable UART bytes); unknown bits give "?".
    /// </summary>
    private static string Word(List<int> bitList, bool msb, bool showChar)
    {
        if (bitList.Any(x => x < 0)) return "?";
        long value = 0;
        for (var b = 0; b < bitList.Count; b++)
            if (bitList[b] == 1) value |= 1L << (msb ? bitList.Count - 1 - b : b);
        var text = "0x" + value.ToString(bitList.Count > 8 ? "X4" : "X2");
        if (showChar && value >= 32 && value < 127) text += " '" + (char)value + "'";
        return text;
    }

    /// <summary>
    /// 1 or 0 for a high or low one-bit value ('1', "1", H, true), else -1.
    /// </summary>
    public static int Level(string? value)
    {
        var v = (value ?? "").Trim().Trim('\'', '"').ToLowerInvariant();
        return v switch
        {
            "1" or "h" or "true" => 1,
            "0" or "l" or "false" => 0,
            _ => -1
        };
    }

    /// <summary>
    /// The value a change list holds at time t ("" before its first change).
    /// </summary>
    public static string ValueAt(List<SignalPart> parts, long t)
    {
        int lo = 0, hi = parts.Count - 1, found = -1;
        while (lo <= hi)
        {
            var mid = (lo + hi) / 2;
            if (parts[mid].Time <= t) { found = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        return found < 0 ? "" : parts[found].Data;
    }

    /// <summary>
    /// The changes of a line up to max; a clock line (Clk) repeats its samples, whose last one
    /// marks the end of the period.
    /// </summary>
    public static List<SignalPart> Changes(SignalModel model, long max)
    {
        var line = model.SignalLine;
        if (!model.Clk || line.Length < 2) return line.ToList();
        var period = line[^1].Time - line[0].Time;
        if (period <= 0) return line.ToList();
        var result = new List<SignalPart>();
        for (var start = 0L; line[0].Time + start <= max && result.Count < 1_000_000; start += period)
            for (var i = 0; i < line.Length - 1; i++)
                result.Add(line[i].AddTime(start));
        return result;
    }
}

/// <summary>
/// One decoded word shown on a decoder line from Start to End.
/// </summary>
public record DecodedPart(long Start, long End, string Text);
