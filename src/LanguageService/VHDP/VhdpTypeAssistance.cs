using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Folding;
using ReactiveUI;
using MelroFen.Analyze;
using MelroFen.Analyzer;
using MelroFen.Data;
using MelroFen.EditorExtensions;
using MelroFen.LanguageService.VHDP.Autocorrect;
using MelroFen.LanguageService.VHDP.Hover;
using MelroFen.Models.ProjectFiles;
using MelroFen.ViewModels.DockViews;

namespace MelroFen.LanguageService.VHDP;

/// <summary>
/// Language help for VHDP files: highlighting, folding of bracket blocks, indentation, the
/// declaration of the word under the pointer (VhdpHover), the short declarations rewritten when
/// ';' is typed (VhdpAutocorrection), other occurrences of the word at the caret highlighted, and
/// the sections outline kept up to date while typing.
/// </summary>
public class VhdpTypeAssistance : TypeAssistance, ITypeAssistance
{
    private readonly EditViewModel _evm;
    private readonly ProjectFileHdp _file;
    private readonly WordHighlightRenderer _wordHighlight;
    private readonly IDisposable _theme;
    private CancellationTokenSource? _analyzeDelay;

    public VhdpTypeAssistance(TextEditor editor, ProjectFileHdp file, EditViewModel evm) : base(editor, file, evm)
    {
        _evm = evm;
        _file = file;
        _theme = EditorThemeManager.Instance.Languages["VHDP"].WhenAnyValue(x => x.SelectedTheme)
            .Subscribe(theme => { if (theme != null) CodeBox.SyntaxHighlighting = theme.Load(); });
        editor.TextArea.IndentationStrategy = new LspIndentationStrategy(editor.Options, "vhdp");
        _wordHighlight = new WordHighlightRenderer(editor.TextArea.TextView);
        editor.TextArea.Caret.PositionChanged += OnCaretPositionChanged;
        editor.TextArea.TextEntered += OnTextEntered;
        editor.Document.TextChanged += OnTextChanged;
        UpdateFoldings();
    }

    public string LineCommentSequence => "--";

    /// <summary>
    /// Folds every (...) and {...} block that spans more than one line; comments are skipped.
    /// </summary>
    public override void UpdateFoldings()
    {
        if (FoldingManager == null) return;
        var text = CodeBox.Document.Text;
        var foldings = new List<NewFolding>();
        var open = new Stack<int>();
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '-' && i + 1 < text.Length && text[i + 1] == '-')
                i = text.IndexOf('\n', i) is var n && n < 0 ? text.Length : n;
            else if (text[i] == '/' && i + 1 < text.Length && text[i + 1] == '*')
                i = text.IndexOf("*/", i + 2, StringComparison.Ordinal) is var n && n < 0 ? text.Length : n + 1;
            else if (text[i] is '{' or '(') open.Push(i);
            else if (text[i] is '}' or ')' && open.Count > 0)
            {
                var start = open.Pop();
                if (text.IndexOf('\n', start, i - start) > -1) foldings.Add(new NewFolding(start, i + 1));
            }
        }
        FoldingManager.UpdateFoldings(foldings.OrderBy(x => x.StartOffset), -1);
    }

    public override void Format()
    {
        CodeBox.TextArea.IndentationStrategy?.IndentLines(CodeBox.Document, 1, CodeBox.Document.LineCount);
    }

    public override void Close()
    {
        base.Close();
        _theme.Dispose();
        CodeBox.TextArea.Caret.PositionChanged -= OnCaretPositionChanged;
        CodeBox.TextArea.TextEntered -= OnTextEntered;
        CodeBox.Document.TextChanged -= OnTextChanged;
        CodeBox.TextArea.TextView.BackgroundRenderers.Remove(_wordHighlight);
    }

    protected override Task<string?> GetHoverTextAsync(int offset, PointerEventArgs e)
    {
        // Only the identifier is looked up: punctuation around it ("led;", "(a,") is cut off.
        var start = offset;
        while (start > 0 && IsWordChar(CodeBox.Document.GetCharAt(start - 1))) start--;
        var end = offset;
        while (end < CodeBox.Document.TextLength && IsWordChar(CodeBox.Document.GetCharAt(end))) end++;
        var word = CodeBox.Document.GetText(start, end - start);
        if (word == "" || _evm.Analyze == null) return Task.FromResult<string?>(null);
        _evm.Analyze.ReadFile(CodeBox.Document.Text);
        return Task.FromResult<string?>(new VhdpHover(CodeBox, _file, _evm).GetTypeInfo(word, offset));
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    private void OnCaretPositionChanged(object? sender, EventArgs e)
    {
        _wordHighlight.SetHighlight(VhdpHelpers.SearchSelectedWord(CodeBox.Document, CodeBox.CaretOffset));
    }

    private void OnTextEntered(object? sender, TextInputEventArgs e)
    {
        if (e.Text != ";" || !Global.Options.AutoCorrect) return;
        var caret = CodeBox.CaretOffset;
        var qc = new QuickCheck(CodeBox.Document.Text);
        var section = qc.Prev_section(caret - 1);
        if (section[0] < 0) return;
        var sectionId = section[0];
        var parameter = VhdpHelpers.IsParameter(_file, -1, caret, 0, qc, (int[])section.Clone(), caret);
        VhdpAutocorrection.SignalDeclarationReplacer(DeclarationType(sectionId, parameter), sectionId, CodeBox, _file);
    }

    /// <summary>
    /// What a declaration at this place is: 0 variable (in a process or function body), 1 signal
    /// or constant (in the body of Main, a Component or a Package), 2 port (in the brackets of Main
    /// or a Component), 3 parameter or generic (in the brackets of a function or Generic), -1 none.
    /// </summary>
    public static int DeclarationType(int sectionId, bool parameter) => sectionId switch
    {
        3 or 8 => parameter ? 2 : 1,            // Main, Component
        4 or 5 => 1,                            // Package, AttributeDeclaration
        6 or 26 => parameter ? -1 : 0,          // Process, Thread
        7 or 27 => parameter ? 3 : 0,           // SeqFunction, Function
        25 => 3,                                // Generic
        _ => -1
    };

    /// <summary>
    /// Analyzes the text 500 ms after the last change.
    /// </summary>
    private async void OnTextChanged(object? sender, EventArgs e)
    {
        _analyzeDelay?.Cancel();
        var cts = _analyzeDelay = new CancellationTokenSource();
        try
        {
            await Task.Delay(500, cts.Token);
        }
        catch (TaskCanceledException)
        {
            return;
        }
        UpdateFoldings();
        await AnalyzeAsync();
    }

    /// <summary>
    /// Analyzes the file again from the editor's text: its sections and signals, which hover,
    /// autocorrection and the outline use, and its errors.
    /// </summary>
    private Task AnalyzeAsync() => _file.HasRoot ? _file.AnalyzeAsync(AnalyzerMode.React) : Task.CompletedTask;
}
