/*
 * Runs the Quartus nios2-terminal tool as a child process and wires its streams to a text console.
 * Connect starts the process with all three streams redirected. It hooks handlers that print each
 * output line, and each error line in red. SendText writes typed commands, followed by the chosen
 * line ending, to the process input. Disconnect unhooks those handlers before stopping the
 * process. It runs when asked, when the view closes and when the process exits by itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Avalonia.Media;
using ReactiveUI;
using MelroFen.Data;
using MelroFen.Views.Windows;
using System.Text.RegularExpressions;
using MelroFen.Create;

namespace MelroFen.ViewModels.DockViews;

public class NiosJtagMonitorViewModel : OutputViewModel
{
    public string LineEnding
    {
        get => _lineEnding;
        set => this.RaiseAndSetIfChanged(ref _lineEnding, value);
    }

    /// <summary>
    /// Entries are escaped text, a backslash followed by r or n. SendText turns them into real
    /// control characters with Regex.Unescape, and "None" adds nothing.
    /// </summary>
    public List<string> AvailableLineEndings { get; } = new List<string>() { "\\r\\n", "\\n", "None" };

    public string CommandBoxText
    {
        get => _commandBoxText;
        set => this.RaiseAndSetIfChanged(ref _commandBoxText, value);
    }
    private string _commandBoxText = string.Empty;
    private string _lineEnding = "\\r\\n";
    
    public bool IsConnected
    {
        get => _isConnected;
        set => this.RaiseAndSetIfChanged(ref _isConnected, value);
    }
    private bool _isConnected;

    private Process _niosProcess;

    public void Connect()
    {
        // IsConnected is set before starting and reset on each failure path, so a repeated call
        // during a start returns at once.
        if (_isConnected) return;
        IsConnected = true;

        // With "Auto" no arguments are passed; otherwise the chosen cable name is quoted after
        // --cable.
        var hw = Global.Options.SelectedHardware == "Auto" ? "" : "--cable \"" + Global.Options.SelectedHardware + "\"";
        var cmd = Tools.GetQuartusTool(Global.Options.QuartusPath, "nios2-terminal");
        if (cmd == null)
        {
            Tools.ThrowError("Nios terminal not found!");
            IsConnected = false;
            return;
        }
        var startinfo = new ProcessStartInfo
        {
            FileName = cmd,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            CreateNoWindow = true,
            Arguments = hw
        };

        _niosProcess = new Process { StartInfo = startinfo, EnableRaisingEvents = true };
        _niosProcess.OutputDataReceived += Text_Received;
        _niosProcess.ErrorDataReceived += Error_Received;
        // A terminal that ends by itself (cable lost) disconnects the monitor.
        _niosProcess.Exited += NiosProcess_Exited;

        try
        {
            _niosProcess.Start();
            _niosProcess.BeginOutputReadLine();
            _niosProcess.BeginErrorReadLine();
        }
        catch (Exception ex)
        {
            Tools.ThrowError(ex.Message, ex);
            IsConnected = false;
        }
    }

    public void Disconnect()
    {
        try
        {
            if (_niosProcess != null)
            {
                // Handlers are removed before the kill so that stopping the process does not raise
                // Exited and post a second Disconnect.
                _niosProcess.OutputDataReceived -= Text_Received;
                _niosProcess.ErrorDataReceived -= Error_Received;
                _niosProcess.Exited -= NiosProcess_Exited;

                if (_niosProcess.IsRunning()) _niosProcess.Kill();
                _niosProcess.Close();
            }

            Clear();
            IsConnected = false;
        }
        catch (Exception ex)
        {
            Tools.ThrowError(ex.Message, ex);
        }
    }

    public override bool OnClose()
    {
        Disconnect();

        return base.OnClose();
    }

    public void SendText(string text)
    {
        if (_niosProcess == null)
        {
            WriteLine("[Error] Not connected to NIOS JTag service!", Brushes.Red);
            return;
        }

        try
        {
            _niosProcess.StandardInput.Write(text + (LineEnding == "None" ? "" : Regex.Unescape(LineEnding)));
        }
        catch (Exception ex)
        {
            WriteLine("Sending failed" + ex.Message, Brushes.Red);
        }

        // The command is remembered and the box is cleared even when the write fails.
        RememberCommand(text);
        CommandBoxText = string.Empty;
    }

    public void Text_Received(object sender, DataReceivedEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Data)) return;
        
        // Output keeps the printable ASCII characters; control characters from the terminal are
        // stripped.
        var rgx = new Regex("[^\\x20-\\x7E]");
        var output = rgx.Replace(e.Data, "");
        
        WriteLine(output, null);
    }

    public void Error_Received(object sender, DataReceivedEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Data)) return;
        WriteLine(e.Data, Brushes.Red);
    }

    private void NiosProcess_Exited(object sender, EventArgs e)
    {
        // Exited is raised off the UI thread, so Disconnect is posted to the dispatcher before it
        // changes bound properties.
        Avalonia.Threading.Dispatcher.UIThread.Post(Disconnect);
    }

    public void InsertUp()
    {
        // A null result from the command history keeps the current box text.
        if (OlderCommand() is { } text) CommandBoxText = text;
    }

    public void InsertDown()
    {
        if (NewerCommand() is { } text) CommandBoxText = text;
    }
}
