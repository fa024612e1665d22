/*
 * Tests the serial monitor, its plot, the camera image viewer and the logic analyzer against a
 * Python device script. The script runs on one end of a socat pseudo-terminal pair, with the
 * monitor on the other end. SerialDevice starts both processes, waits until the script holds its
 * end open and connects MainDock.SerialMonitor. On Dispose it disconnects, kills both processes
 * and deletes its folder; tests read its log file to see what the script received. WaitUntilAsync
 * polls a condition while running UI jobs, so work that received data posts to the dispatcher gets
 * done. The plot and broken-frame tests push bytes straight into Received instead of using a
 * device.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.ImageViewer;
using MelroFen.LogicAnalyzer;
using MelroFen.Models;
using MelroFen.Simulator;
using MelroFen.ViewModels.DockViews;
using OxyPlot;
using OxyPlot.Series;
using Xunit;

namespace MelroFen.Tests;

/// <summary>
/// The serial device stand-in (stubs/serial-device/device.py) on one end of a socat pty pair; the
/// serial monitor is connected to the other end. Its log holds each command it was sent.
/// </summary>
public sealed class SerialDevice : IDisposable
{
    private readonly Process _socat, _device;
    /// <summary>
    /// Each device gets its own temporary folder, named with eight characters of a new GUID.
    /// </summary>
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "melrofen-serial-" + Guid.NewGuid().ToString("N")[..8]);
    public string Port => Path.Combine(Dir, "ttyV0");
    public string LogFile => Path.Combine(Dir, "device.log");

    public SerialDevice()
    {
        Directory.CreateDirectory(Dir);
        // socat links the two pty ends to ttyV0 and ttyV1 inside Dir; the monitor uses ttyV0 and
        // the script uses ttyV1.
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={Dir}/ttyV0 pty,raw,echo=0,link={Dir}/ttyV1")!;
        // This waits at most 100 × 20 ms = 2 s for socat to create the ttyV1 link.
        for (var i = 0; i < 100 && !File.Exists(Path.Combine(Dir, "ttyV1")); i++) System.Threading.Thread.Sleep(20);
        var script = Path.Combine(FindRepo(), "stubs", "serial-device", "device.py");
        _device = Process.Start("python3", $"\"{script}\" {Dir}/ttyV1 --log {LogFile}")!;
        // What is sent before the device holds its end open is lost; on a busy machine python
        // takes a while to get there.
        var end = File.ResolveLinkTarget(Path.Combine(Dir, "ttyV1"), true)!.FullName;
        // ttyV1 is a symlink, so its target is resolved to the pty path that shows up among the
        // script's open descriptors. Polling stops after 500 × 20 ms = 10 s even if the path never
        // appears.
        for (var i = 0; i < 500 && !OpenedBy(_device.Id, end); i++) System.Threading.Thread.Sleep(20);
        MainDock.SerialMonitor.Connect(Port);
        // The constructor fails at once if the monitor could not open ttyV0.
        Assert.True(MainDock.SerialMonitor.IsConnected);
    }

    /// <summary>
    /// The log reads as empty until the script has created its log file.
    /// </summary>
    public string Log => File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";

    private static bool OpenedBy(int pid, string path)
    {
        try
        {
            // Each entry in /proc/<pid>/fd is a link to an open file, and the method returns true
            // if any of them resolves to path. An IOException, such as the directory vanishing
            // when the process ends, counts as not opened.
            return Directory.GetFiles($"/proc/{pid}/fd").Any(x => File.ResolveLinkTarget(x, false)?.FullName == path);
        }
        catch (IOException)
        {
            return false;
        }
    }

    private static string FindRepo()
    {
        // The method climbs parent directories from the test binaries until one contains
        // stubs/serial-device.
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "serial-device"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    /// <summary>
    /// The method does not throw on timeout; it returns after the given seconds, and callers assert
    /// the condition themselves. The final RunJobs flushes UI work queued during the last poll.
    /// </summary>
    public static async Task WaitUntilAsync(Func<bool> done, int seconds = 10)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done() && DateTime.Now < end)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Dispatcher.UIThread.RunJobs();
    }

    public void Dispose()
    {
        // The monitor is disconnected first. Then both processes are killed and waited for before
        // their folder is deleted.
        MainDock.SerialMonitor.Disconnect();
        _device.Kill();
        _socat.Kill();
        _device.WaitForExit();
        _socat.WaitForExit();
        Directory.Delete(Dir, true);
    }
}

public class SerialTests
{
    [AvaloniaFact]
    public async Task SendsAndReceivesTextWithChosenLineEndingAndEncoding()
    {
        // The options are set before the device starts. The line-ending option holds the two
        // characters backslash and n, not a newline character.
        Global.Options.SerialMonitorEncoding = "UTF-8";
        Global.Options.SerialMonitorLineEnding = "\\n";
        using var device = new SerialDevice();
        var monitor = MainDock.SerialMonitor;
        // The monitor is shared, so its output is cleared to start from empty.
        monitor.Clear();

        monitor.SendText("Grüße 1");
        await SerialDevice.WaitUntilAsync(() => monitor.OutputDocument.Text.Contains("Grüße 1\n"));
        Assert.Contains("Grüße 1\n", monitor.OutputDocument.Text);
        // The log records a text write as lowercase hex of the bytes it received. Here that is the
        // UTF-8 text with the chosen newline appended, so ü and ß take two bytes each.
        Assert.Contains("text " + Convert.ToHexString(Encoding.UTF8.GetBytes("Grüße 1\n")).ToLower(), device.Log);

        // The command history gives back the sent command.
        monitor.SendText("second");
        // Each InsertUp steps one entry further back in the history, newest first.
        monitor.InsertUp();
        Assert.Equal("second", monitor.CommandText);
        monitor.InsertUp();
        Assert.Equal("Grüße 1", monitor.CommandText);

        Global.Options.SerialMonitorLineEnding = "None";
        monitor.SendText("x");
        Global.Options.SerialMonitorLineEnding = "\\r\\n";
        monitor.SendText("y");
        // The last two sends use different line-ending options; the expected entry is in the same
        // hex form as the first check.
        await SerialDevice.WaitUntilAsync(() => device.Log.Contains("text 78790d0a"));
        Assert.Contains("text 78790d0a", device.Log);
    }

    [AvaloniaFact]
    public void PlotsNamedSeriesFromReceivedLines()
    {
        // No device is used here; the bytes are pushed straight into Received.
        var monitor = MainDock.SerialMonitor;
        var plot = MainDock.SerialMonitorPlot;
        plot.Clear();
        // DeleteAfter = 3 keeps three points per series, so the first temp point (120, 23.5) drops
        // out once the fourth one arrives.
        plot.DeleteAfter = 3;
        plot.TimeUnits = "Increment";
        plot.DisplayModes = "Overlap";

        // Lines may arrive in pieces; the unfinished one waits for its end.
        monitor.Received(Encoding.ASCII.GetBytes("temp: 23.5 C / 120 ms\n42\ntemp: -3 C / 2"));
        // The trailing "2" from the first call and the leading "40 ms" here join into "temp: -3 C
        // / 240 ms", which gives the point (240, -3).
        monitor.Received(Encoding.ASCII.GetBytes("40 ms\ntemp: 1 C / 360 ms\ntemp: 2 C / 480 ms\n"));

        var series = plot.PlotModel.Series.OfType<LineSeries>().ToList();
        // A named value makes a series titled by its name, and the bare number 42 goes to a series
        // with an empty title.
        Assert.Equal(new[] { "temp", "" }, series.Select(x => x.Title));
        Assert.Equal(new[] { new DataPoint(240, -3), new DataPoint(360, 1), new DataPoint(480, 2) }, series[0].Points);
        Assert.Equal(new[] { new DataPoint(0, 42) }, series[1].Points);
        // This restores a larger limit on the shared plot.
        plot.DeleteAfter = 1000;
    }

    [AvaloniaFact]
    public async Task ReceivesCameraFrameAndSavesItAsJpeg()
    {
        using var device = new SerialDevice();
        var viewer = MainDock.ImageViewer;
        // An 8 × 4 frame is requested; the request bytes appear in the log after "camera".
        viewer.Width = 8;
        viewer.Height = 4;
        viewer.Image = null;

        await viewer.PhotoAsync();
        await SerialDevice.WaitUntilAsync(() => viewer.Image != null);
        Assert.NotNull(viewer.Image);
        Assert.Equal(8, viewer.Image!.PixelSize.Width);
        Assert.Contains("camera 6504000800650400080072", device.Log);

        // The last pixel of the first row is full red (R = 255), with G = 0 and B = 128.
        var pixels = new byte[8 * 4 * 4];
        unsafe
        {
            fixed (byte* p = pixels)
                viewer.Image.CopyPixels(new Avalonia.PixelRect(0, 0, 8, 4), (IntPtr)p, pixels.Length, 8 * 4);
        }
        Assert.Equal(new byte[] { 128, 0, 255, 255 }, pixels[28..32]);

        var file = Path.Combine(device.Dir, "frame.jpg");
        // Save writes the received frame. FF D8 is the JPEG start-of-image marker.
        ImageReceiver.Save(file);
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(file)[..2]);
    }

    [AvaloniaFact]
    public async Task ViewerWaitEndsOnBrokenFrameAndOnStop()
    {
        var viewer = MainDock.ImageViewer;
        viewer.Width = 2;
        viewer.Height = 1;
        // No port: the request goes nowhere and the viewer waits for a frame.
        var run = viewer.RunAsync();
        // _isWaiting is private, so it is read through reflection.
        var waiting = typeof(ImageViewerViewModel).GetField("_isWaiting", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        Assert.True((bool)waiting.GetValue(viewer)!);

        ImageReceiver.ReceiveEnable = true;
        // ImageReceiver does not accept these bytes as a frame. It turns ReceiveEnable off, and
        // the viewer stops waiting.
        MainDock.SerialMonitor.Received(new byte[] { 102, 11, 1, 2, 3, 4, 5, 6 });
        Assert.False(ImageReceiver.ReceiveEnable);
        Assert.False((bool)waiting.GetValue(viewer)!);

        // Stopping the active state ends the run, which is then expected to complete within 3 s
        // with loading cleared.
        await ApplicationStateManager.Active.TerminateActiveAsync();
        await SerialDevice.WaitUntilAsync(() => run.IsCompleted, 3);
        Assert.True(run.IsCompleted);
        Assert.False(viewer.IsLoading);
    }

    [AvaloniaFact]
    public async Task CapturesWithTriggerAndSavesVcd()
    {
        using var device = new SerialDevice();
        var analyzer = MainDock.LogicAnalyzer;
        analyzer.SampleSize = 100;
        analyzer.SampleUnit = 0;
        analyzer.PercentSamples = 10;
        analyzer.SampleFrequency = 30000000;
        // Only channels 0, 3 and 8 stay on. Their models are named from 1 as Channel_1, Channel_4
        // and Channel_9.
        foreach (var channel in analyzer.Channels) channel.Enabled = false;
        analyzer.Channels[0].Enabled = true;
        analyzer.Channels[3].Enabled = true;
        analyzer.Channels[8].Enabled = true;
        analyzer.Channels[3].SetTriggerMode(1);

        var run = analyzer.RunAsync();
        // The test allows up to 20 s for the capture to come back over the serial link.
        await SerialDevice.WaitUntilAsync(() => run.IsCompleted, 20);
        Assert.True(run.IsCompleted);

        // 100 samples, 90 after the trigger, rising edge on channel 4, 150 MHz / 5, groups 2 and 3 off.
        foreach (var command in new[] { "8364000000", "845a000000", "c324000000", "8004000000", "8230000000", "sump 01" })
            Assert.Contains(command, device.Log);
        Assert.Equal(new[] { "Channel_1", "Channel_4", "Channel_9" }, analyzer.SignalModels.Select(x => x.Name));

        // The device's inputs count 150 MHz ticks, sampled every 5th: channel 4 (bit 3) first
        // rises at device sample 12, after the 10 samples before the trigger; channel 9 (bit 8, second
        // group) rises 40 samples later (5 × 52 = 260).
        const long period = 33333333;
        // SignalLine lists each change with its time, and the rise is the part that starts at 10
        // periods.
        var ch4 = analyzer.SignalModels[1].SignalLine;
        var rise = Array.FindIndex(ch4, x => x.Time == 10 * period);
        Assert.Equal(new[] { "0", "1" }, new[] { ch4[rise - 1].Data, ch4[rise].Data });
        // Channel 9 starts at 0 and rises at 10 + 40 = 50 periods.
        Assert.Equal(new[] { new SignalPart(0, "0"), new SignalPart(50 * period, "1") }, analyzer.SignalModels[2].SignalLine[..2]);

        var file = Path.Combine(device.Dir, "capture.vcd");
        // DataBuffer holds the raw capture, which is converted to VCD lines with the same period
        // and written to the file.
        OlsDecoder.ConvertToVcdFile(OlsDecoder.ConvertToVcdLines(OlsInterface.DataBuffer.ToArray(), period), file);
        var read = new VcdAnalyzer().GetSimLinesStream(file);
        Assert.Equal(analyzer.SignalModels.Select(x => x.Name), read.Select(x => x.Name));
        // The VCD times match channel 4's change times, with the last part of SignalLine dropped
        // by SkipLast.
        Assert.Equal(ch4.SkipLast(1).Select(x => x.Time), read[1].Times);

        // 50 M samples, half of them before the trigger: 25 M are sent, not an overflowed count.
        (analyzer.SampleSize, analyzer.SampleUnit, analyzer.PercentSamples) = (50, 2, 50);
        run = analyzer.RunAsync();
        await SerialDevice.WaitUntilAsync(() => device.Log.Contains("sump 8440787d01"));
        // Only the sent command is checked, so reception is switched off once the command is
        // logged, and the run is then expected to complete.
        OlsInterface.ReceiveEnable = false;
        Assert.Contains("sump 8440787d01", device.Log);
        await SerialDevice.WaitUntilAsync(() => run.IsCompleted);
        Assert.True(run.IsCompleted);
    }
}
