/*
 * Connects one editor to a language server. The constructor subscribes to text, typing, save,
 * diagnostic and server-start events and opens the file in the server. Edits reach the server as
 * full-text didChange notifications, debounced by 300 ms, or sent at once before completion and
 * formatting requests so the server sees the current text. Diagnostics stored on the ProjectFile
 * are drawn as underlines and put in front of hover text. Close undoes each subscription and sends
 * didClose.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using MelroFen.Data;
using MelroFen.EditorExtensions;
using MelroFen.Models.ProjectFiles;
using MelroFen.ViewModels.DockViews;

namespace MelroFen.LanguageService;

/// <summary>
/// Language help from a language server: the file is opened in the server and every change is
/// sent; hover text, completion (Options.AutoCompletion) and folding ranges come from it, and its
/// diagnostics are underlined.
/// </summary>
public class TypeAssistanceLsp : TypeAssistance
{
    private readonly DiagnosticRenderer _diagnosticRenderer;
    /// <summary>
    /// Token of the pending debounced change; each new edit cancels the previous one, so only the
    /// last edit of a burst is sent.
    /// </summary>
    private CancellationTokenSource? _changeDelay;
    /// <summary>
    /// The open completion popup, or null; while it is set no new completion request starts, and
    /// its Closed handler resets it.
    /// </summary>
    private CompletionWindow? _completionWindow;

    public TypeAssistanceLsp(TextEditor editor, ProjectFile file, EditViewModel evm, GenericLanguageService languageService) : base(editor, file, evm)
    {
        LanguageService = languageService;
        _diagnosticRenderer = new DiagnosticRenderer(file);
        editor.TextArea.TextView.BackgroundRenderers.Add(_diagnosticRenderer);
        editor.Document.TextChanged += OnTextChanged;
        editor.TextArea.TextEntered += OnTextEntered;
        evm.FileSaved += OnFileSaved;
        languageService.DiagnosticsUpdated += OnDiagnosticsUpdated;
        languageService.Started += OnStarted;
        // Not awaited, so the constructor does not wait for the server to start.
        _ = OpenAsync();
    }

    public GenericLanguageService LanguageService { get; }
    public CustomHighlightManager? CustomHighlightManager { get; set; }
    public LspFoldingStrategy? FoldingStrategy { get; set; }

    private async Task OpenAsync()
    {
        // Skips didOpen when the file is already open in this service; otherwise OpenAsync may
        // start the server.
        if (!LanguageService.IsOpen(CurrentFile)) await LanguageService.OpenAsync(CurrentFile, CodeBox.Document.Text);
        UpdateFoldings();
    }

    public override void UpdateFoldings()
    {
        // Does nothing until both a folding manager and a strategy are assigned; the update is
        // posted to the UI thread, so this may be called from any thread.
        if (FoldingManager != null && FoldingStrategy != null)
            Dispatcher.UIThread.Post(async () => await FoldingStrategy.UpdateFoldingsAsync(FoldingManager, CodeBox.Document));
    }

    /// <summary>
    /// Applies the server's textDocument/formatting edits, last first so earlier offsets hold.
    /// </summary>
    public override async void Format()
    {
        // The current text is sent first, so the returned edits refer to the content the editor
        // holds.
        await LanguageService.ChangeAsync(CurrentFile, CodeBox.Document.Text);
        var edits = await LanguageService.FormattingAsync(CurrentFile, CodeBox.Options.IndentationSize);
        var doc = CodeBox.Document;
        // LSP positions are turned into offsets, then applied from the highest start down, so no
        // replacement shifts an edit not yet applied. For example, edits at offsets 10 and 40 are
        // applied at 40 first.
        var changes = edits.Select(x => (start: Offset(doc, x.Range.Start), end: Offset(doc, x.Range.End), text: x.NewText))
            .OrderByDescending(x => x.start).ToList();
        // BeginUpdate and EndUpdate group all replacements into one document update.
        doc.BeginUpdate();
        foreach (var (start, end, text) in changes) doc.Replace(start, end - start, text);
        doc.EndUpdate();
    }

    public override void Close()
    {
        base.Close();
        CodeBox.Document.TextChanged -= OnTextChanged;
        CodeBox.TextArea.TextEntered -= OnTextEntered;
        ViewModel.FileSaved -= OnFileSaved;
        LanguageService.DiagnosticsUpdated -= OnDiagnosticsUpdated;
        LanguageService.Started -= OnStarted;
        CodeBox.TextArea.TextView.BackgroundRenderers.Remove(_diagnosticRenderer);
        // didClose is only sent if the file is still recorded as open, and it is not awaited.
        _ = LanguageService.CloseAsync(CurrentFile);
    }

    protected override async Task<string?> GetHoverTextAsync(int offset, PointerEventArgs e)
    {
        // Editor locations are 1-based and LSP positions 0-based, hence the minus one on line and
        // column.
        var location = CodeBox.Document.GetLocation(offset);
        var diagnostic = CurrentFile.Diagnostics.FirstOrDefault(x => x != null && Contains(x.Range, location.Line - 1, location.Column - 1));
        var hover = await LanguageService.HoverAsync(CurrentFile, location.Line - 1, location.Column - 1);
        // A diagnostic under the pointer comes first, separated from the server's hover text by a
        // blank line; with neither, the result is null.
        return diagnostic == null ? hover : diagnostic.Message + (hover != null ? "\n\n" + hover : "");
    }

    private static bool Contains(OmniSharp.Extensions.LanguageServer.Protocol.Models.Range range, int line, int character) =>
        (line > range.Start.Line || line == range.Start.Line && character >= range.Start.Character) &&
        (line < range.End.Line || line == range.End.Line && character <= range.End.Character);

    /// <summary>
    /// After a restart the service's file table is empty, so this sends didOpen again. It is posted
    /// to the UI thread because it reads the document.
    /// </summary>
    private void OnStarted(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() => _ = OpenAsync());

    private void OnFileSaved(object? sender, EventArgs e) => _ = LanguageService.SaveAsync(CurrentFile);

    private void OnDiagnosticsUpdated(object? sender, ProjectFile file)
    {
        // The service raises this for every file it serves, so files of other editors are ignored.
        if (file != CurrentFile) return;
        // Redraws the background layer, where the diagnostic renderer draws, and refreshes
        // foldings.
        CodeBox.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
        UpdateFoldings();
    }

    /// <summary>
    /// Sends the text 300 ms after the last change.
    /// </summary>
    private async void OnTextChanged(object? sender, EventArgs e)
    {
        // Each edit cancels the previous delay. With edits at 0, 100 and 250 ms, only the last one
        // sends, at about 550 ms.
        _changeDelay?.Cancel();
        var cts = _changeDelay = new CancellationTokenSource();
        try
        {
            await Task.Delay(300, cts.Token);
        }
        catch (TaskCanceledException)
        {
            return;
        }
        await LanguageService.ChangeAsync(CurrentFile, CodeBox.Document.Text);
    }

    private async void OnTextEntered(object? sender, TextInputEventArgs e)
    {
        // Completion is requested only when the option is on, no popup is open, and the typed text
        // ends in a letter, a dot or an underscore.
        if (!Global.Options.AutoCompletion || _completionWindow != null || string.IsNullOrEmpty(e.Text)) return;
        var c = e.Text[^1];
        if (!char.IsLetter(c) && c != '.' && c != '_') return;
        // The text is sent before asking, so the server's completion sees the character just
        // typed.
        await LanguageService.ChangeAsync(CurrentFile, CodeBox.Document.Text);
        var caret = CodeBox.TextArea.Caret;
        var items = await LanguageService.CompletionAsync(CurrentFile, caret.Line - 1, caret.Column - 1);
        // Checked again after the awaits, since another request may have opened a popup in the
        // meantime.
        if (items.Count == 0 || _completionWindow != null) return;
        // The popup starts at the beginning of the word at the caret, found by scanning back over
        // letters, digits and underscores. Typing "sig" after a space starts it three characters
        // back, and the list preselects by "sig".
        var start = CodeBox.CaretOffset;
        while (start > 0 && (char.IsLetterOrDigit(CodeBox.Document.GetCharAt(start - 1)) || CodeBox.Document.GetCharAt(start - 1) == '_')) start--;
        _completionWindow = new CompletionWindow(CodeBox.TextArea) { StartOffset = start };
        // At most 200 items are added to the list.
        foreach (var item in items.Take(200)) _completionWindow.CompletionList.CompletionData.Add(new LspCompletionData(item));
        _completionWindow.Closed += (_, _) => _completionWindow = null;
        _completionWindow.Show();
        _completionWindow.CompletionList.SelectItem(CodeBox.Document.GetText(start, CodeBox.CaretOffset - start));
    }

    private static int Offset(AvaloniaEdit.Document.TextDocument doc, Position p)
    {
        if (p.Line >= doc.LineCount) return doc.TextLength;
        var line = doc.GetLineByNumber(p.Line + 1);
        return line.Offset + Math.Min(p.Character, line.Length);
    }

    private class LspCompletionData : ICompletionData
    {
        private readonly CompletionItem _item;

        public LspCompletionData(CompletionItem item) => _item = item;

        public IImage? Image => null;
        /// <summary>
        /// The server's FilterText is matched against the typed word when present, otherwise the
        /// label.
        /// </summary>
        public string Text => _item.FilterText ?? _item.Label;
        public object Content => _item.Label;
        public object? Description => _item.Detail;
        public double Priority => 0;

        /// <summary>
        /// Puts InsertText, or the label when there is none, in place of the typed segment.
        /// </summary>
        public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs) =>
            textArea.Document.Replace(completionSegment, _item.InsertText ?? _item.Label);
    }

    /// <summary>
    /// Underlines the diagnostics of the file: errors red, warnings orange, the rest blue.
    /// </summary>
    private class DiagnosticRenderer : IBackgroundRenderer
    {
        private readonly ProjectFile _file;

        public DiagnosticRenderer(ProjectFile file) => _file = file;

        public KnownLayer Layer => KnownLayer.Background;

        /// <summary>
        /// Draws a line under the bottom edge of each text rectangle a diagnostic covers. An empty
        /// range is widened to one character so it stays visible; ranges past the document end are
        /// clipped, or skipped when they start beyond the last line.
        /// </summary>
        public void Draw(TextView textView, DrawingContext drawingContext)
        {
            var doc = textView.Document;
            if (doc == null) return;
            foreach (var d in _file.Diagnostics)
            {
                if (d == null || d.Range.Start.Line >= doc.LineCount) continue;
                var brush = d.Severity == DiagnosticSeverity.Error ? Brushes.Red : d.Severity == DiagnosticSeverity.Warning ? Brushes.Orange : Brushes.DodgerBlue;
                var pen = new Pen(brush, 1.5);
                var start = Offset(doc, d.Range.Start);
                var end = Math.Max(Offset(doc, d.Range.End), start + 1);
                if (end > doc.TextLength) end = doc.TextLength;
                if (start >= end) continue;
                foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, new TextSegment { StartOffset = start, EndOffset = end }))
                    drawingContext.DrawLine(pen, rect.BottomLeft, rect.BottomRight);
            }
        }

    }
}
