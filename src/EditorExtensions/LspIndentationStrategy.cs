using System;
using System.Linq;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Indentation;
using MelroFen.LanguageService;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.EditorExtensions;

/// <summary>
/// Indents a new line like the line above, one level deeper after an opening bracket (after ':'
/// in Python, after begin/then/is/loop/else/generate in VHDL and begin in Verilog), and one level
/// shallower on a line that starts with a closing bracket or "end".
/// </summary>
public class LspIndentationStrategy : IIndentationStrategy
{
    private static readonly string[] VhdlOpeners = { "begin", "then", "is", "loop", "else", "generate" };
    private readonly TextEditorOptions _options;
    private readonly string _languageId;

    public LspIndentationStrategy(TextEditorOptions options, GenericLanguageService languageService, ProjectFile file)
        : this(options, languageService.LanguageId)
    {
    }

    /// <summary>
    /// For a language without a server, e.g. "vhdp" (brackets only).
    /// </summary>
    public LspIndentationStrategy(TextEditorOptions options, string languageId)
    {
        _options = options;
        _languageId = languageId;
    }

    public void IndentLine(TextDocument document, DocumentLine line)
    {
        var previous = line.PreviousLine;
        while (previous != null && string.IsNullOrWhiteSpace(document.GetText(previous))) previous = previous.PreviousLine;
        var indentation = "";
        if (previous != null)
        {
            var prevText = document.GetText(previous);
            indentation = prevText[..(prevText.Length - prevText.TrimStart().Length)];
            if (Opens(prevText.Trim())) indentation += _options.IndentationString;
        }
        var current = document.GetText(line);
        var trimmed = current.TrimStart();
        if (Closes(trimmed) && indentation.Length > 0)
            indentation = indentation[..Math.Max(0, indentation.Length - _options.IndentationString.Length)];
        document.Replace(line.Offset, current.Length - trimmed.Length, indentation);
    }

    public void IndentLines(TextDocument document, int beginLine, int endLine)
    {
        document.BeginUpdate();
        for (var i = beginLine; i <= endLine; i++)
        {
            // Blank lines are left empty rather than indented.
            var line = document.GetLineByNumber(i);
            if (document.GetText(line).Trim().Length == 0) document.Remove(line.Offset, line.Length);
            else IndentLine(document, line);
        }
        document.EndUpdate();
    }

    private bool Opens(string line)
    {
        if (line.EndsWith('{') || line.EndsWith('(') || line.EndsWith('[')) return true;
        var last = line.Split(' ', '\t').Last().ToLowerInvariant();
        return _languageId switch
        {
            "python" => line.EndsWith(':'),
            "vhdl" => VhdlOpeners.Contains(last),
            "verilog" or "systemverilog" => last == "begin",
            _ => false
        };
    }

    private bool Closes(string line)
    {
        if (line.StartsWith('}') || line.StartsWith(')') || line.StartsWith(']')) return true;
        return _languageId is "vhdl" or "verilog" or "systemverilog" &&
               (line.StartsWith("end", StringComparison.OrdinalIgnoreCase) || line.StartsWith("else", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("elsif", StringComparison.OrdinalIgnoreCase));
    }
}
