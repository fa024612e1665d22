using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using MelroFen.Converters;
using MelroFen.Data;
using MelroFen.Models;
using MelroFen.ViewModels.DockViews;

namespace MelroFen.Views.Controls;

/// <summary>
/// Draws the time axis and the waveform rows (signals, then decoders) of a SimulatorBaseViewModel.
/// Times are femtoseconds; x = (time - Offset) / (CalcMult / ZoomMultiply).
/// </summary>
public class SimulatorRenderer : Control
{
    public const double AxisHeight = 22;

    private static readonly Typeface Font = new(FontFamily.Default);
    private static readonly IPen WavePen = new Pen(new SolidColorBrush(Color.FromRgb(80, 200, 120)), 1.5);
    private static readonly IPen ZPen = new Pen(Brushes.Goldenrod, 1.5);
    private static readonly IPen XPen = new Pen(Brushes.IndianRed, 1.5);
    private static readonly IPen AxisPen = new Pen(new SolidColorBrush(Color.FromArgb(90, 200, 200, 200)), 1);
    private static readonly IBrush DenseBrush = new SolidColorBrush(Color.FromArgb(110, 80, 200, 120));
    private static readonly IBrush StripeBrush = new SolidColorBrush(Color.FromArgb(14, 255, 255, 255));
    private static readonly IBrush TextBrush = Brushes.Gainsboro;

    /// <summary>
    /// First row shown (vertical scroll).
    /// </summary>
    public int FirstRow { get; set; }

    /// <summary>
    /// Time per pixel at zoom 1, when max fills width.
    /// </summary>
    public static double CalcMult(long max, double width)
    {
        return width > 0 && max > 0 ? max / width : 1;
    }

    public static double RowHeight => Global.Options?.SimLineHeight ?? 30;

    /// <summary>
    /// Rows of the view: its signals and, for a VCD view, its decoders.
    /// </summary>
    public static List<object> Rows(SimulatorBaseViewModel vm)
    {
        var rows = vm.SignalModels.Cast<object>().ToList();
        if (vm is VcdViewModel vcd) rows.AddRange(vcd.DecoderSettings);
        return rows;
    }

    public override void Render(DrawingContext context)
    {
        if (DataContext is not SimulatorBaseViewModel vm) return;
        using var clip = context.PushClip(new Rect(Bounds.Size));
        var width = Bounds.Width;
        var tpp = CalcMult(vm.Max, width) / vm.ZoomMultiply;
        var left = vm.Offset;
        var right = left + (long)(width * tpp);
        DrawAxis(context, vm, tpp, left, right);

        var rows = Rows(vm);
        var h = RowHeight;
        for (var r = Math.Max(0, FirstRow); r < rows.Count; r++)
        {
            var y = AxisHeight + (r - FirstRow) * h;
            if (y > Bounds.Height) break;
            if (r % 2 == 0) context.FillRectangle(StripeBrush, new Rect(0, y, width, h));
            var top = y + h * 0.2;
            var bottom = y + h * 0.8;
            if (rows[r] is SignalModel model) DrawSignal(context, model, vm.Max, tpp, left, right, top, bottom);
            else if (rows[r] is DecoderSettings decoder)
                foreach (var part in decoder.Decode(vm.Max).Where(x => x.End >= left && x.Start <= right))
                {
                    var x = (part.Start - left) / tpp;
                    if (part.End > part.Start) DrawBus(context, x, (part.End - left) / tpp, top, bottom, part.Text, WavePen);
                    else
                    {
                        // A point event (I2C start or stop): a mark with its name beside it.
                        context.DrawLine(WavePen, new Point(x, top), new Point(x, bottom));
                        DrawText(context, part.Text, x + 3, top, 11, TextBrush);
                    }
                }
        }
    }

    private void DrawAxis(DrawingContext context, SimulatorBaseViewModel vm, double tpp, long left, long right)
    {
        context.DrawLine(AxisPen, new Point(0, AxisHeight - 0.5), new Point(Bounds.Width, AxisHeight - 0.5));
        if (vm.Max <= 0) return;
        // Tick step: 1, 2 or 5 times a power of ten, at least 110 px apart.
        var step = 1.0;
        while (step / tpp < 110) step *= step.ToString(CultureInfo.InvariantCulture)[0] == '2' ? 2.5 : 2;
        for (var t = Math.Floor(left / step) * step; t <= right; t += step)
        {
            var x = (t - left) / tpp;
            context.DrawLine(AxisPen, new Point(x, AxisHeight - 6), new Point(x, Bounds.Height));
            DrawText(context, FormatTime((long)t), x + 3, 2, 11, Brushes.Gray);
        }
        var info = "Cursor " + FormatTime(vm.CursorOffset);
        if (vm.MarkerOffset != long.MaxValue && vm.SecondMarkerOffset != long.MaxValue)
            info = "Δ " + FormatTime(Math.Abs(vm.SecondMarkerOffset - vm.MarkerOffset)) + "   " + info;
        var text = Text(info, 11, TextBrush);
        context.FillRectangle(Brushes.Black, new Rect(Bounds.Width - text.Width - 8, 0, text.Width + 8, AxisHeight - 1), 0);
        context.DrawText(text, new Point(Bounds.Width - text.Width - 4, 3));
    }

    private void DrawSignal(DrawingContext context, SignalModel model, long max, double tpp, long left, long right,
        double top, double bottom)
    {
        var line = model.SignalLine;
        if (line.Length == 0) return;
        double X(long t) => (t - left) / tpp;
        var segments = new List<(long Start, long End, string Data)>();
        if (model.Clk && line.Length > 1 && line[^1].Time > line[0].Time)
        {
            var period = line[^1].Time - line[0].Time;
            var end = Math.Min(right, max);
            if (period / tpp < 3)
            {
                // Too dense to draw each change.
                var x0 = Math.Max(0, X(line[0].Time));
                context.FillRectangle(DenseBrush, new Rect(x0, top, Math.Max(0, X(end) - x0), bottom - top));
                return;
            }
            for (var k = Math.Max(0, (left - line[0].Time) / period); line[0].Time + k * period <= end; k++)
                for (var i = 0; i < line.Length - 1; i++)
                    segments.Add((line[i].Time + k * period, line[i + 1].Time + k * period, line[i].Data));
        }
        else
        {
            var first = Array.FindLastIndex(line, x => x.Time <= left);
            for (var i = Math.Max(0, first); i < line.Length && line[i].Time <= right; i++)
                segments.Add((line[i].Time, i + 1 < line.Length ? line[i + 1].Time : Math.Max(max, line[i].Time), line[i].Data));
        }

        var lastY = double.NaN;
        foreach (var (start, end, data) in segments)
        {
            if (end < left) continue;
            var x1 = Math.Max(-2, X(start));
            var x2 = Math.Min(Bounds.Width + 2, X(end));
            if (x2 < x1) continue;
            var level = DecoderSettings.Level(data);
            var single = data.Trim('\'', '"').Length <= 1 || level >= 0;
            if (!single || model.Type == SignalLineType.Bool)
            {
                DrawBus(context, x1, x2, top, bottom, Format(data, model.DataType), WavePen);
                lastY = double.NaN;
                continue;
            }
            var v = data.Trim('\'', '"').ToLowerInvariant();
            var y = level == 1 ? top : level == 0 ? bottom : (top + bottom) / 2;
            var pen = level >= 0 ? WavePen : v == "z" ? ZPen : XPen;
            if (!double.IsNaN(lastY) && lastY != y) context.DrawLine(WavePen, new Point(x1, lastY), new Point(x1, y));
            context.DrawLine(pen, new Point(x1, y), new Point(x2, y));
            lastY = y;
        }
    }

    private void DrawBus(DrawingContext context, double x1, double x2, double top, double bottom, string text, IPen pen)
    {
        var mid = (top + bottom) / 2;
        var slope = Math.Min(3, (x2 - x1) / 2);
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            g.BeginFigure(new Point(x1, mid), false);
            g.LineTo(new Point(x1 + slope, top));
            g.LineTo(new Point(x2 - slope, top));
            g.LineTo(new Point(x2, mid));
            g.LineTo(new Point(x2 - slope, bottom));
            g.LineTo(new Point(x1 + slope, bottom));
            g.EndFigure(true);
        }
        context.DrawGeometry(null, pen, geometry);
        var formatted = Text(text, 11, TextBrush);
        var room = x2 - x1 - 2 * slope - 4;
        if (formatted.Width <= room)
        {
            var x = Math.Max(Math.Max(x1, 0) + slope + 2, Math.Min((x1 + x2 - formatted.Width) / 2, Bounds.Width - formatted.Width - 2));
            if (x + formatted.Width <= x2 - slope) context.DrawText(formatted, new Point(x, mid - formatted.Height / 2));
        }
    }

    /// <summary>
    /// A bit string value ("b0101", "\"0101\"", "0101") shown in the chosen base; other values as
    /// they are.
    /// </summary>
    public static string Format(string data, SignalDataType type)
    {
        var bits = data.Trim().Trim('"');
        if (bits.Length > 1 && (bits[0] == 'b' || bits[0] == 'B')) bits = bits[1..];
        if (bits.Length == 0 || bits.Length > 64 || bits.Any(c => c != '0' && c != '1')) return data;
        var value = Convert.ToUInt64(bits, 2);
        return type switch
        {
            SignalDataType.Binary => bits,
            SignalDataType.Hex => "0x" + value.ToString("X"),
            _ => value.ToString(CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// The value of a line at time t (a clock line repeats its pattern).
    /// </summary>
    public static string ValueAt(SignalModel model, long t)
    {
        var line = model.SignalLine;
        if (line.Length == 0 || t < line[0].Time) return "";
        if (model.Clk && line.Length > 1 && line[^1].Time > line[0].Time)
            t = line[0].Time + (t - line[0].Time) % (line[^1].Time - line[0].Time);
        return DecoderSettings.ValueAt(line.ToList(), t);
    }

    public static string FormatTime(long fs)
    {
        return (TimeUnitConverter.Instance.Convert(fs, typeof(string), null, CultureInfo.InvariantCulture) as string ?? "")
            .Replace("  ", " ");
    }

    public static FormattedText Text(string text, double size, IBrush brush) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Font, size, brush);

    public static void DrawText(DrawingContext context, string text, double x, double y, double size, IBrush brush) =>
        context.DrawText(Text(text, size, brush), new Point(x, y));
}
