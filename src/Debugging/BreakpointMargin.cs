/*
 * An AvaloniaEdit left margin bound to one file path, attached only to C, C++, Arduino and
 * assembly sources. It reads and changes the shared Global.Breakpoints store: a click adds or
 * removes the breakpoint of the clicked document line, and rendering walks the visible lines to
 * draw dots and the arrow of the current stop. It repaints when the store's collection changes,
 * when CurrentBreakPoint changes and when the text view's visible lines change.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using MelroFen.Data;
using ReactiveUI;

namespace MelroFen.Debugging;

/// <summary>
/// The editor margin of a source file: a click toggles a breakpoint of Global.Breakpoints on the
/// line, breakpoints show as red dots and the line where the program stopped as a yellow arrow.
/// </summary>
public class BreakpointMargin : AbstractMargin
{
    /// <summary>
    /// Contains compares case-sensitively, which is why ".s" and ".S" are both listed; ".CPP" or
    /// ".H" are not matched.
    /// </summary>
    private static readonly string[] SourceExtensions = { ".c", ".cpp", ".cc", ".cxx", ".h", ".hpp", ".ino", ".s", ".S" };
    private readonly string _file;

    public BreakpointMargin(string file)
    {
        _file = file;
        // Any change in the store, made from any margin, repaints this one.
        Global.Breakpoints.Breakpoints.CollectionChanged += (_, _) => InvalidateVisual();
        Global.Breakpoints.WhenAnyValue(x => x.CurrentBreakPoint).Subscribe(_ => InvalidateVisual());
    }

    /// <summary>
    /// Gives the editor of a source file its margin (and removes the one of a former file).
    /// </summary>
    public static void Attach(TextEditor editor, string? file)
    {
        // Removing every existing margin first leaves at most one per editor; ToList copies them
        // because the collection is modified in the loop.
        foreach (var margin in editor.TextArea.LeftMargins.OfType<BreakpointMargin>().ToList())
            editor.TextArea.LeftMargins.Remove(margin);
        // A null file or a non-source extension leaves the editor without a margin; index 0 places
        // it left of the other margins.
        if (file != null && SourceExtensions.Contains(Path.GetExtension(file)))
            editor.TextArea.LeftMargins.Insert(0, new BreakpointMargin(file));
    }

    /// <summary>
    /// Fixed 16 px width; height 0 lets the editor stretch it to its own height.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(16, 0);

    protected override void OnTextViewChanged(TextView? oldTextView, TextView? newTextView)
    {
        // The handler moves to the new view, so scrolling or editing in it redraws the markers.
        if (oldTextView != null) oldTextView.VisualLinesChanged -= OnVisualLinesChanged;
        base.OnTextViewChanged(oldTextView, newTextView);
        if (newTextView != null) newTextView.VisualLinesChanged += OnVisualLinesChanged;
        InvalidateVisual();
    }

    private void OnVisualLinesChanged(object? sender, EventArgs e) => InvalidateVisual();

    public override void Render(DrawingContext context)
    {
        // The transparent fill makes the whole margin hit-testable, so clicks register on empty
        // rows too.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        var view = TextView;
        if (view is not { VisualLinesValid: true }) return;
        var current = Global.Breakpoints.CurrentBreakPoint;
        foreach (var line in view.VisualLines)
        {
            int number = line.FirstDocumentLine.LineNumber;
            // VisualTop is in document coordinates, so the offset is subtracted: VisualTop 200,
            // VerticalOffset 180 and Height 16 give a centre at y 28.
            double middle = line.VisualTop - view.VerticalOffset + line.Height / 2;
            if (Global.Breakpoints.Find(_file, number) != null)
                context.DrawEllipse(Brushes.Firebrick, null, new Point(8, middle), 5, 5);
            // The path comparison ignores separator style, and case except on Linux.
            if (current != null && current.Line == number && Platform.IsSamePathAs(current.File, _file))
            {
                var arrow = new StreamGeometry();
                using (var g = arrow.Open())
                {
                    // A right-pointing triangle from x 3 to x 14, 10 px tall around the line's
                    // centre.
                    g.BeginFigure(new Point(3, middle - 5), true);
                    g.LineTo(new Point(14, middle));
                    g.LineTo(new Point(3, middle + 5));
                    g.EndFigure(true);
                }
                context.DrawGeometry(Brushes.Gold, null, arrow);
            }
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var view = TextView;
        if (view is not { VisualLinesValid: true }) return;
        // Adding VerticalOffset turns the margin position into a document coordinate, the reverse
        // of Render.
        var line = view.GetVisualLineFromVisualTop(e.GetPosition(view).Y + view.VerticalOffset);
        if (line == null) return;
        int number = line.FirstDocumentLine.LineNumber;
        var existing = Global.Breakpoints.Find(_file, number);
        // Clicking a line toggles its breakpoint: an existing one is removed, otherwise one is
        // added.
        if (existing != null) Global.Breakpoints.Breakpoints.Remove(existing);
        else Global.Breakpoints.Breakpoints.Add(new BreakPoint(_file, number));
        // Handled stops the click from also reaching the editor.
        e.Handled = true;
    }
}
