using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using Dock.Model.ReactiveUI.Controls;
using ReactiveUI;

namespace MelroFen.ViewModels.DockViews;

/// <summary>
/// A read-only log. Lines may be written from any thread; each keeps its colour.
/// </summary>
public class OutputViewModel : Tool
{
    private bool _autoScroll = true;
    private bool _isLoading;
    private readonly List<string> _lastCommands = new List<string>();
    private bool _firstInsert;
    private int _lastCommandIndex;

    public TextDocument OutputDocument { get; } = new();

    /// <summary>
    /// Coloured ranges of the document: offset, length and brush.
    /// </summary>
    public List<(int Offset, int Length, IBrush Brush)> ColoredSegments { get; } = new();

    /// <summary>
    /// The dockable that shows this output inside itself, if it is not a pane of its own.
    /// </summary>
    public object? DockableOwner { get; set; }

    public bool AutoScroll
    {
        get => _autoScroll;
        set => this.RaiseAndSetIfChanged(ref _autoScroll, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => this.RaiseAndSetIfChanged(ref _isLoading, value);
    }

    public void WriteLine(string text, IBrush? brush = null) => Write(text + "\n", brush);

    public void Write(string text, IBrush? brush = null)
    {
        Dispatcher.UIThread.Post(() =>
        {
            int offset = OutputDocument.TextLength;
            if (brush != null) ColoredSegments.Add((offset, text.Length, brush));
            OutputDocument.Insert(offset, text);
        });
    }

    public void Clear()
    {
        Dispatcher.UIThread.Post(() =>
        {
            ColoredSegments.Clear();
            OutputDocument.Text = "";
        });
    }

    /// <summary>
    /// Keeps a sent command for the monitors' command history.
    /// </summary>
    protected void RememberCommand(string text)
    {
        // Newest command goes to index 0; sending the same text twice in a row keeps one entry.
        if (_lastCommands.Count == 0 || _lastCommands[0] != text)
            _lastCommands.Insert(0, text);

        _lastCommandIndex = 0;
        // After a send, the first Up shows entry 0 itself rather than skipping it.
        _firstInsert = true;
    }

    /// <summary>
    /// The first Up after a send shows the newest command; each later Up moves one step older and
    /// stops at the oldest. Null when there is nothing to show.
    /// </summary>
    protected string? OlderCommand()
    {
        if (!_firstInsert && _lastCommands.Count > _lastCommandIndex + 1)
        {
            _lastCommandIndex++;
            return _lastCommands[_lastCommandIndex];
        }

        if (_firstInsert && _lastCommands.Count > _lastCommandIndex)
        {
            _firstInsert = false;
            return _lastCommands[_lastCommandIndex];
        }
        return null;
    }

    protected string? NewerCommand()
    {
        // Down stops at index 0 and keeps showing the newest command.
        if (_lastCommandIndex > 0) _lastCommandIndex--;
        return _lastCommands.Count > _lastCommandIndex ? _lastCommands[_lastCommandIndex] : null;
    }
}
