// Stand-in for AvalonStudio.Terminals (not served): joins a PseudoTerminal to VtNetCore's
// terminal emulation, so the screen survives while views come and go.
using System;
using System.Text;
using VtNetCore.VirtualTerminal;
using VtNetCore.XTermParser;

namespace AvalonStudio.Terminals;

public sealed class TerminalSession : IDisposable
{
    private readonly DataConsumer _consumer;

    public TerminalSession(string[] command, string? workDir, int columns = 80, int rows = 24)
    {
        Controller = new VirtualTerminalController();
        Controller.ResizeView(columns, rows);
        _consumer = new DataConsumer(Controller);
        Controller.SendData += (_, e) => Terminal.Write(e.Data);
        Terminal = new PseudoTerminal(command, workDir, columns, rows);
        Terminal.DataReceived += data =>
        {
            lock (Controller) _consumer.Push(data);
            Changed?.Invoke();
        };
        Terminal.Exited += () =>
        {
            HasExited = true;
            Changed?.Invoke();
        };
    }

    public VirtualTerminalController Controller { get; }

    public PseudoTerminal Terminal { get; }

    public bool HasExited { get; private set; }

    /// <summary>Raised on the reading thread when the screen changed.</summary>
    public event Action? Changed;

    public int Columns => Controller.VisibleColumns;
    public int Rows => Controller.VisibleRows;

    public void Resize(int columns, int rows)
    {
        if (columns == Columns && rows == Rows) return;
        lock (Controller) Controller.ResizeView(columns, rows);
        Terminal.Resize(columns, rows);
        Changed?.Invoke();
    }

    public void Send(string text) => Terminal.Write(Encoding.UTF8.GetBytes(text));

    /// <summary>The visible screen as text, one line a row.</summary>
    public string GetScreenText()
    {
        lock (Controller) return Controller.GetScreenText();
    }

    public void Dispose() => Terminal.Dispose();
}
