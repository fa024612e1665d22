using AvaloniaEdit;

namespace MelroFen.LanguageService;

/// <summary>
/// The language help attached to one editor.
/// </summary>
public interface ITypeAssistance
{
    TextEditor CodeBox { get; }

    /// <summary>
    /// What starts a line comment; Ctrl+K comments the selected lines out, Ctrl+U back in.
    /// </summary>
    string LineCommentSequence { get; }

    void UpdateFoldings();

    /// <summary>
    /// Detaches from the editor and the language server.
    /// </summary>
    void Close();
}
