/*
 * Owns a single SerialPort. Connect opens it with the baud rate and encoding from Global.Options
 * and starts ReadAsync. ReadAsync is a background loop that reads raw bytes and posts each chunk
 * to Received on the UI thread. Received gives the bytes to OlsInterface when it is receiving,
 * otherwise to ImageReceiver when it is, and otherwise decodes them with the shared _decoder into
 * text for the monitor and the serial plotter. Subscriptions to the options keep an open port's
 * baud rate and encoding in step. Disconnect cancels the reader before closing the port, so the
 * read that fails afterwards is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using MelroFen.Converters;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.ImageViewer;
using MelroFen.LogicAnalyzer;

namespace MelroFen.ViewModels.DockViews;

/// <summary>
/// The serial monitor: owns the one open serial port. Received bytes go to the tool that waits for
/// them (logic analyzer capture, camera frame); otherwise they are shown as text and handed to the
/// serial plotter.
/// </summary>
public class SerialMonitorViewModel : OutputViewModel
{
    private string _commandText = string.Empty;
    private string? _selectedSerialPort;
    private bool _isConnected;
    private bool _allowConnecting = true;
    /// <summary>
    /// Cancelled by Disconnect to end the read loop; a new source is created for each successful
    /// Connect.
    /// </summary>
    private CancellationTokenSource? _readCancel;
    /// <summary>
    /// The decoder is kept across Received calls, so a multi-byte character split between two reads
    /// is completed by the next chunk.
    /// </summary>
    private Decoder _decoder = Encoding.ASCII.GetDecoder();

    public SerialMonitorViewModel()
    {
        RefreshSerialPorts();
        // Baud rate changes apply to an open port immediately.
        Global.Options.WhenAnyValue(x => x.SerialMonitorBaudrate).Subscribe(x =>
        {
            if (CurrentPort is { IsOpen: true }) CurrentPort.BaudRate = x;
        });
        Global.Options.WhenAnyValue(x => x.SerialMonitorEncoding).Subscribe(_ =>
        {
            // A new decoder replaces the old one, so any partial character it still held is
            // dropped.
            _decoder = GetEncoding().GetDecoder();
            if (CurrentPort != null) CurrentPort.Encoding = GetEncoding();
        });
    }

    public SerialPort? CurrentPort { get; private set; }

    public SerialPlotterConverter SerialPlotterConverter { get; } = new();

    public List<int> BaudRates { get; } = new()
        { 300, 1200, 2400, 4800, 9600, 14400, 19200, 38400, 57600, 115200, 230400, 250000, 500000, 1000000, 2000000 };

    /// <summary>
    /// The rates offered elsewhere (debugger baud rate setting).
    /// </summary>
    public List<int> BaudOptions => BaudRates;

    public List<string> Encodings { get; } = new() { "ASCII", "UTF-8", "UTF-16", "ISO-8859-1" };

    /// <summary>
    /// Escaped text, unescaped when sending; "None" sends nothing after the command.
    /// </summary>
    public List<string> LineEndings { get; } = new() { "\\r\\n", "\\n", "\\r", "None" };

    public ObservableCollection<string> SerialPorts { get; } = new();

    /// <summary>
    /// Choosing a port (from the list or typed) connects to it.
    /// </summary>
    public string? SelectedSerialPort
    {
        get => _selectedSerialPort;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedSerialPort, value);
            // While connected, an assignment only stores the name. Connect and Disconnect write
            // the field directly and raise the change themselves, so they never re-enter this
            // setter.
            if (!string.IsNullOrWhiteSpace(value) && !IsConnected) Connect(value);
        }
    }

    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isConnected, value);
            // IsNotConnected is computed, so it needs its own change notification here.
            this.RaisePropertyChanged(nameof(IsNotConnected));
        }
    }

    public bool IsNotConnected => !_isConnected;

    /// <summary>
    /// False while another part (serial debugging) uses the port.
    /// </summary>
    public bool AllowConnecting
    {
        get => _allowConnecting;
        set => this.RaiseAndSetIfChanged(ref _allowConnecting, value);
    }

    public string CommandText
    {
        get => _commandText;
        set => this.RaiseAndSetIfChanged(ref _commandText, value);
    }

    public Encoding GetEncoding() => Encoding.GetEncoding(Global.Options.SerialMonitorEncoding);

    public void RefreshSerialPorts()
    {
        var selected = SelectedSerialPort;
        SerialPorts.Clear();
        foreach (var port in SerialPort.GetPortNames().Distinct().OrderBy(x => x)) SerialPorts.Add(port);
        // The current selection stays in the list even when the OS no longer reports it, so it
        // still matches an item after the list is rebuilt.
        if (selected != null && !SerialPorts.Contains(selected)) SerialPorts.Add(selected);
    }

    /// <summary>
    /// Opens the port with the chosen baud rate and encoding and starts reading from it.
    /// </summary>
    public void Connect(string portName)
    {
        // An open port is closed first. Disconnect clears the selection, which is set again below.
        if (IsConnected) Disconnect();
        // This is checked after disconnecting, so a blocked connect leaves the monitor
        // disconnected.
        if (!AllowConnecting)
        {
            WriteLine("[Error] The serial port is in use by the debugger", Brushes.Red);
            return;
        }
        // A typed name that is not in the OS list is added, so the selection matches an item.
        if (!SerialPorts.Contains(portName)) SerialPorts.Add(portName);
        if (_selectedSerialPort != portName)
        {
            _selectedSerialPort = portName;
            this.RaisePropertyChanged(nameof(SelectedSerialPort));
        }

        try
        {
            var port = new SerialPort(portName, Global.Options.SerialMonitorBaudrate) { Encoding = GetEncoding() };
            // CurrentPort, the decoder and the cancel source are set only after Open succeeds; if
            // Open throws, they stay as they were.
            port.Open();
            CurrentPort = port;
            _decoder = port.Encoding.GetDecoder();
            _readCancel = new CancellationTokenSource();
            IsConnected = true;
            WriteLine("Connected to " + portName, Brushes.Gray);
            // Fire-and-forget: ReadAsync catches every exception itself.
            _ = ReadAsync(port, _readCancel.Token);
        }
        catch (Exception e)
        {
            Tools.ThrowError("Can't open " + portName + ": " + e.Message, e);
            // After a failed open the selection is cleared, so no port is shown as chosen that is
            // not open.
            _selectedSerialPort = null;
            this.RaisePropertyChanged(nameof(SelectedSerialPort));
        }
    }

    public void Disconnect()
    {
        // Cancelling before Close sends the failing read into ReadAsync's silent catch instead of
        // its error report.
        _readCancel?.Cancel();
        var port = CurrentPort;
        CurrentPort = null;
        try
        {
            port?.Close();
        }
        catch (Exception e)
        {
            Tools.ThrowError(e.Message, e);
        }
        if (port != null) WriteLine("Disconnected from " + port.PortName, Brushes.Gray);
        IsConnected = false;
        _selectedSerialPort = null;
        this.RaisePropertyChanged(nameof(SelectedSerialPort));
    }

    private async Task ReadAsync(SerialPort port, CancellationToken token)
    {
        var buffer = new byte[65536];
        try
        {
            while (!token.IsCancellationRequested)
            {
                var count = await port.BaseStream.ReadAsync(buffer, 0, buffer.Length, token);
                // A zero-byte read ends the loop without disconnecting.
                if (count <= 0) break;
                // The range copies the bytes into a new array. The 64 KiB buffer is reused by the
                // next read, possibly before the UI thread has run Received.
                var data = buffer[..count];
                Dispatcher.UIThread.Post(() => Received(data));
            }
        }
        catch (Exception e) when (!token.IsCancellationRequested)
        {
            Dispatcher.UIThread.Post(() =>
            {
                WriteLine("[Error] " + e.Message, Brushes.Red);
                // Disconnects only if this reader's port is still current; a port opened since
                // then keeps running.
                if (CurrentPort == port) Disconnect();
            });
        }
        catch (Exception)
        {
            // Reading stopped by Disconnect.
        }
    }

    /// <summary>
    /// Hands received bytes on: to a running capture or frame request, else as text to the
    /// monitor and the plotter.
    /// </summary>
    public void Received(byte[] data)
    {
        // Order matters: an active logic-analyzer capture takes all bytes, then a camera frame
        // request. Only when neither is receiving do the bytes reach the text view.
        if (OlsInterface.ReceiveEnable)
        {
            OlsInterface.Received(data);
            return;
        }
        if (ImageReceiver.ReceiveEnable)
        {
            ImageReceiver.Received(data);
            ImageReceiver.ConvertToImage();
            return;
        }

        // The decoder may produce no characters when a chunk ends inside a character. For example,
        // UTF-8 "é" is C3 A9; a chunk ending after C3 gives empty text and returns below, and C3
        // is completed by the next chunk.
        var chars = new char[_decoder.GetCharCount(data, 0, data.Length)];
        _decoder.GetChars(data, 0, data.Length, chars, 0);
        var text = new string(chars);
        if (text.Length == 0) return;
        Write(text);

        var plot = MainDock.SerialMonitorPlot;
        // The plotter is told whether the plot pane uses received time and overlapping display;
        // the plot is redrawn only when that pane's AutoUpdate is on.
        SerialPlotterConverter.Received(text, plot.TimeUnits == "Received Time", plot.DisplayModes == "Overlap");
        UpdatePlot(plot.AutoUpdate);
    }

    /// <summary>
    /// Puts the plotter's series into the plot pane's model; without redraw they show at the next
    /// Refresh.
    /// </summary>
    public void UpdatePlot(bool redraw = true)
    {
        var model = MainDock.SerialMonitorPlot.PlotModel;
        // Clearing and refilling happen while holding model.SyncRoot, so anything else that takes
        // that lock sees either the old or the new series, never a partial set.
        lock (model.SyncRoot)
        {
            model.Series.Clear();
            foreach (var collection in SerialPlotterConverter.ReceivedCollections) model.Series.Add(collection.Series);
        }
        if (redraw) model.InvalidatePlot(true);
    }

    public void SendText(string text)
    {
        // With no open port nothing is sent, and the command text is kept.
        if (CurrentPort is not { IsOpen: true })
        {
            WriteLine("[Error] Not connected to a serial port!", Brushes.Red);
            return;
        }
        text ??= "";

        try
        {
            var lineEnding = Global.Options.SerialMonitorLineEnding;
            // The line ending is stored escaped, e.g. "\r\n" as four characters. Regex.Unescape
            // turns it into CR LF before it is encoded with the port's encoding.
            var bytes = CurrentPort.Encoding.GetBytes(text + (lineEnding == "None" ? "" : Regex.Unescape(lineEnding)));
            CurrentPort.Write(bytes, 0, bytes.Length);
        }
        catch (Exception ex)
        {
            WriteLine("Sending failed: " + ex.Message, Brushes.Red);
            // On a write failure the command is neither remembered nor cleared, so it can be sent
            // again.
            return;
        }

        // Only successful sends enter the history that InsertUp and InsertDown walk through.
        RememberCommand(text);
        CommandText = string.Empty;
    }

    public void InsertUp()
    {
        // A null result (no older entry) leaves CommandText unchanged.
        if (OlderCommand() is { } text) CommandText = text;
    }

    public void InsertDown()
    {
        if (NewerCommand() is { } text) CommandText = text;
    }

    public void LogicAnalyzer() => Global.Factory.ShowDockable(MainDock.LogicAnalyzer);

    public void PlotWindow() => Global.Factory.ShowDockable(MainDock.SerialMonitorPlot);

    public void ImageViewer() => Global.Factory.ShowDockable(MainDock.ImageViewer);
}
