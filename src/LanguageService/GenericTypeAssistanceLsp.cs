/*
 * Sets up an editor for a language served through a generic language service, with indentation and
 * folding driven by that service and syntax highlighting that follows the theme selected for the
 * given highlighting name. The theme subscription stays live until Close disposes it.
 */
using System;
using AvaloniaEdit;
using ReactiveUI;
using MelroFen.Data;
using MelroFen.EditorExtensions;
using MelroFen.Models.ProjectFiles;
using MelroFen.ViewModels.DockViews;

namespace MelroFen.LanguageService;

internal class GenericTypeAssistanceLsp : TypeAssistanceLsp, ITypeAssistance
{
    private readonly IDisposable _theme;

    public GenericTypeAssistanceLsp(TextEditor editor, ProjectFile file, EditViewModel evm, GenericLanguageService languageServicec, string highlightingName) : base(editor, file, evm, languageServicec)
    {
        CodeBox.TextArea.IndentationStrategy = new LspIndentationStrategy(CodeBox.Options, languageServicec, file);
        // WhenAnyValue emits the current SelectedTheme at once and again on each change, so
        // highlighting is set here and reloaded on every theme switch. The highlight manager is
        // rebuilt each time because it is made from the newly loaded highlighting.
        _theme = EditorThemeManager.Instance.Languages[highlightingName].WhenAnyValue(x => x.SelectedTheme).Subscribe(theme =>
        {
            CodeBox.SyntaxHighlighting = theme.Load();
            CustomHighlightManager = new CustomHighlightManager(CodeBox.SyntaxHighlighting);
        });
            
        FoldingStrategy = new LspFoldingStrategy(languageServicec, file);
    }

    public override void Close()
    {
        base.Close();
        // Disposing the subscription stops later theme changes from touching an editor that has
        // been closed.
        _theme.Dispose();
    }

    /// <summary>
    /// For example, a "vhdl" language id gives "--", "python" gives "#", and any other id gives
    /// "//".
    /// </summary>
    public string LineCommentSequence => LanguageService.LanguageId switch { "vhdl" => "--", "python" => "#", _ => "//" };
}
