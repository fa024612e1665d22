/*
 * Base class for an editor's language help: the constructor hooks the editor's caret, pointer, key
 * and text-entry events, and Close unhooks the same set and removes the folding manager, so Close
 * has to run before an editor is dropped or the handlers stay attached. Subclasses provide hover
 * text through GetHoverTextAsync and foldings through UpdateFoldings, and the base turns that text
 * into a tooltip. The base also reports the caret to the main window, types brackets and comments
 * lines out. PlainTypeAssistance adds nothing but a line comment sequence.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using AvaloniaEdit;
using AvaloniaEdit.Folding;
using MelroFen.Data;
using MelroFen.Models.ProjectFiles;
using MelroFen.ViewModels.DockViews;

namespace MelroFen.LanguageService;

/// <summary>
/// What every editor's language help shares: folding (Options.UseFolding), the hover tooltip
/// (Options.HoverInformation), the caret position in the status bar and line comments.
/// </summary>
public abstract class TypeAssistance
{
    protected TypeAssistance(TextEditor editor, ProjectFile file, EditViewModelBase evm)
    {
        CodeBox = editor;
        CurrentFile = file;
        ViewModel = evm;
        // FoldingManager stays null when folding is off, so UpdateFoldings overrides and Close
        // have to check for null.
        if (Global.Options.UseFolding) FoldingManager = FoldingManager.Install(editor.TextArea);
        editor.TextArea.Caret.PositionChanged += OnCaretPositionChanged;
        editor.PointerHover += OnPointerHover;
        editor.PointerHoverStopped += OnPointerHoverStopped;
        editor.KeyDown += OnKeyDown;
        editor.TextArea.TextEntered += OnTextEnteredBase;
    }

    /// <summary>
    /// Marks the ')' that AutoBracket inserted, so that a ')' typed right before it replaces it
    /// instead of doubling it.
    /// </summary>
    private AvaloniaEdit.Document.TextAnchor? _autoBracket;

    public TextEditor CodeBox { get; }
    public ProjectFile CurrentFile { get; }
    public EditViewModelBase ViewModel { get; }
    public FoldingManager? FoldingManager { get; }

    public virtual void UpdateFoldings()
    {
    }

    /// <summary>
    /// Formats the whole document; files without language help stay as they are.
    /// </summary>
    public virtual void Format()
    {
    }

    public virtual void Close()
    {
        CodeBox.TextArea.Caret.PositionChanged -= OnCaretPositionChanged;
        CodeBox.PointerHover -= OnPointerHover;
        CodeBox.PointerHoverStopped -= OnPointerHoverStopped;
        CodeBox.KeyDown -= OnKeyDown;
        CodeBox.TextArea.TextEntered -= OnTextEnteredBase;
        if (FoldingManager != null) FoldingManager.Uninstall(FoldingManager);
    }

    /// <summary>
    /// The hover text for the pointer at this offset, or null for none.
    /// </summary>
    protected virtual Task<string?> GetHoverTextAsync(int offset, PointerEventArgs e) => Task.FromResult<string?>(null);

    /// <summary>
    /// Options.AutoBracket closes a typed '(' right away; Options.AutoFormat re-indents a line
    /// when its closing bracket is typed.
    /// </summary>
    private void OnTextEnteredBase(object? sender, TextInputEventArgs e)
    {
        var caret = CodeBox.CaretOffset;
        // Typing over only happens while the anchor's text still exists, the anchor sits at the
        // caret and the character there is still a ')'.
        if (e.Text == ")" && _autoBracket is { IsDeleted: false } auto && auto.Offset == caret && CodeBox.Document.GetCharAt(caret) == ')')
        {
            // The ')' put in by AutoBracket is typed over.
            CodeBox.Document.Remove(caret, 1);
            _autoBracket = null;
        }
        else if (e.Text == "(" && Global.Options.AutoBracket)
        {
            CodeBox.Document.Insert(caret, ")");
            // Inserting at the caret moves it past the new ')'. Setting it back keeps it between
            // the brackets: after "(" the caret is at 11, ')' goes in at 11 and the caret returns
            // to 11.
            CodeBox.CaretOffset = caret;
            _autoBracket = CodeBox.Document.CreateAnchor(caret);
        }
        else if (e.Text is "}" or ")" && Global.Options.AutoFormat && CodeBox.TextArea.IndentationStrategy is { } strategy)
        {
            var line = CodeBox.Document.GetLineByOffset(CodeBox.CaretOffset);
            // A line is re-indented only when it holds nothing but the bracket, as in "    }", so
            // a bracket typed after code never shifts that line.
            if (CodeBox.Document.GetText(line).Trim() == e.Text) strategy.IndentLine(CodeBox.Document, line);
        }
    }

    private void OnCaretPositionChanged(object? sender, EventArgs e)
    {
        var main = Global.MainWindowViewModel;
        // Caret moves in editors other than the current one leave the status bar alone.
        if (main == null || main.CurrentEditor != ViewModel) return;
        main.EditorLine = CodeBox.TextArea.Caret.Line;
        main.EditorColumn = CodeBox.TextArea.Caret.Column;
    }

    private async void OnPointerHover(object? sender, PointerEventArgs e)
    {
        if (!Global.Options.HoverInformation) return;
        var position = CodeBox.GetPositionFromPoint(e.GetPosition(CodeBox));
        // Position is null when the pointer is not over text.
        if (position == null) return;
        var text = await GetHoverTextAsync(CodeBox.Document.GetOffset(position.Value.Location), e);
        if (string.IsNullOrWhiteSpace(text)) return;
        ToolTip.SetTip(CodeBox, text.Trim());
        ToolTip.SetIsOpen(CodeBox, true);
        // The event is marked handled only when a tooltip is actually shown.
        e.Handled = true;
    }

    private void OnPointerHoverStopped(object? sender, PointerEventArgs e)
    {
        ToolTip.SetIsOpen(CodeBox, false);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // The modifiers must equal the control key exactly, so Ctrl+Shift+K is not taken. Only
        // subclasses that also implement ITypeAssistance with a non-empty sequence comment lines.
        if (e.KeyModifiers != Global.ControlKey || this is not ITypeAssistance { LineCommentSequence: { Length: > 0 } comment }) return;
        if (e.Key == Key.K) CommentLines(comment, true);
        else if (e.Key == Key.U) CommentLines(comment, false);
        else return;
        e.Handled = true;
    }

    /// <summary>
    /// Puts the comment sequence in front of every selected line, or takes it away again.
    /// </summary>
    private void CommentLines(string comment, bool add)
    {
        var doc = CodeBox.Document;
        var first = doc.GetLineByOffset(CodeBox.SelectionStart).LineNumber;
        var last = doc.GetLineByOffset(CodeBox.SelectionStart + CodeBox.SelectionLength).LineNumber;
        doc.BeginUpdate();
        foreach (var line in Enumerable.Range(first, last - first + 1).Select(doc.GetLineByNumber))
        {
            var text = doc.GetText(line);
            var indent = text.Length - text.TrimStart().Length;
            // The sequence goes after the indentation: "  x" becomes "  --x" with "--". Removal
            // only touches lines whose text starts with the sequence after their indentation.
            if (add) doc.Insert(line.Offset + indent, comment);
            else if (text.TrimStart().StartsWith(comment)) doc.Remove(line.Offset + indent, comment.Length);
        }
        doc.EndUpdate();
    }
}

/// <summary>
/// Editor help without a language server: line comments only.
/// </summary>
public class PlainTypeAssistance : TypeAssistance, ITypeAssistance
{
    public PlainTypeAssistance(TextEditor editor, ProjectFile file, EditViewModelBase evm, string lineComment = "") : base(editor, file, evm)
    {
        // The default "" turns off Ctrl+K and Ctrl+U, because OnKeyDown needs a sequence of length
        // above zero.
        LineCommentSequence = lineComment;
    }

    public string LineCommentSequence { get; }
}
