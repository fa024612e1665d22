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
}
