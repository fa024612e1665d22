using System.Collections.Generic;
using System.Linq;
using Avalonia.Input;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using MelroFen.Analyze;
using MelroFen.Create.Sections;
using MelroFen.EditorExtensions;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.LanguageService.VHDP;

public static class VhdpHelpers
{
    /// <summary>
    /// Starts true when the layer section has a bracket and the caret is not past bracketLine. A
    /// first bracket pair enclosing caretOffset - 1 then forces true; otherwise a second pair
    /// enclosing it forces false.
    /// </summary>
    public static bool IsParameter(ProjectFileHdp vhdpfile, int layerId, int carret, int bracketLine, QuickCheck qc,
        int[] qcSection, int caretOffset)
    {
        var parameter = false;
        if (layerId > -1)
            if (layerId < vhdpfile.SectionList.Count && vhdpfile.SectionList[layerId].BracketIndex > 0 &&
                !(carret > bracketLine))
                parameter = true;

        var temp = qc.BracketIndex(qcSection[1], false, true);
        if (temp[0] > -1 && temp[0] < caretOffset - 1 && temp[1] >= caretOffset - 1)
        {
            parameter = true;
        }
        else
        {
            // For section kinds outside this list, qcSection[1] is moved to the closing bracket,
            // and the caller's array sees the change.
            if (temp[1] > -1 && qcSection[0] != (int)SectionDeclaration.VariableInstance &&
                qcSection[0] != (int)SectionDeclaration.GenericInstance &&
                qcSection[0] != (int)SectionDeclaration.PortInstance &&
                qcSection[0] != (int)SectionDeclaration.GenericMapInstance &&
                qcSection[0] != (int)SectionDeclaration.PortMapInstance &&
                qcSection[0] != (int)SectionDeclaration.FunctionArgument &&
                qcSection[0] != (int)SectionDeclaration.ProcedureArgument &&
                qcSection[0] != (int)SectionDeclaration.GenericMapFunction &&
                qcSection[0] != (int)SectionDeclaration.GenericMapComponentArg)
                qcSection[1] = temp[1];

            temp = qc.BracketIndex(qcSection[1], true, true);
            if (temp[0] > -1 && temp[0] < caretOffset - 1 && temp[1] >= caretOffset - 1) parameter = false;
        }

        return parameter;
    }

    public static bool IsComment(IDocument doc, int offset)
    {
        var min = doc.Text.LastIndexOf("/*", offset);
        var max = -1;
        if (min > -1) max = doc.Text.IndexOf("*/", min);

        if (min > -1)
            if (max == -1 || offset < max)
                return true;

        // Then checks for a -- line comment, running from the nearest -- before the offset to the
        // next newline.
        min = doc.Text.LastIndexOf("--", offset);
        if (min > -1) max = doc.Text.IndexOf('\n', min);

        if (min > -1)
            if (max == -1 || offset < max)
                return true;

        return false;
    }
    
    /// <summary>
    /// The word is the run of letters, digits and '_' around caretOffset - 1. A match must be that
    /// exact run with no word character on either side, so in "a_b + a_bc" only the first counts.
    /// Words of one character or less return no offsets, and the two lists stay parallel.
    /// </summary>
    public static WordSearchResult SearchSelectedWord(IDocument doc, int caretOffset)
    {
        if (caretOffset > -1 && doc != null)
        {
            var selWord = "";
            var i = caretOffset - 1;
            for (; i > -1 && i < doc.TextLength &&
                   (char.IsLetterOrDigit(doc.Text.ElementAt(i)) || doc.Text.ElementAt(i) == '_'); i--)
            {
            }

            i++;
            var t = caretOffset - 1;
            for (; t > -1 && t < doc.TextLength &&
                   (char.IsLetterOrDigit(doc.Text.ElementAt(t)) || doc.Text.ElementAt(t) == '_'); t++)
            {
            }

            if (i > -1 && t < doc.TextLength && i < t)
                selWord = doc.Text[i..t];

            var word = selWord;
            var offsets = new List<int>();
            var lenghts = new List<int>();
            var selWordIndex = doc.Text.IndexOf(word);
            if (word.Length > 1)
                while (selWordIndex > -1 && selWordIndex < doc.TextLength)
                {
                    var inComment = IsComment(doc, selWordIndex);
                    if (!inComment)
                        if (selWordIndex == 0 || (!char.IsLetterOrDigit(doc.Text[selWordIndex - 1]) &&
                                                  doc.Text[selWordIndex - 1] != '_'))
                            if (selWordIndex + word.Length >= doc.Text.Length ||
                                (!char.IsLetterOrDigit(doc.Text[selWordIndex + word.Length]) &&
                                 doc.Text[selWordIndex + word.Length] != '_'))
                            {
                                offsets.Add(selWordIndex);
                                lenghts.Add(word.Length);
                            }

                    selWordIndex = doc.Text.IndexOf(word, selWordIndex + 1);
                }

            return new WordSearchResult(offsets, lenghts);
        }

        return new WordSearchResult(new List<int>(), new List<int>());
    }

    /// <summary>
    /// Unlike SearchSelectedWord, this splits only on whitespace, so "foo(bar)," comes back whole.
    /// With the pointer on whitespace, start ends past end and "" is returned.
    /// </summary>
    public static string GetWordAtMousePos(this TextEditor editor, PointerEventArgs e)
    {
        var position = editor.GetPositionFromPoint(e.GetPosition(editor));
        if (position.HasValue)
        {
            var word = "";
            var start = editor.Document.GetOffset(position.Value.Location);
            for (; start > -1 && start < editor.Text.Length && !char.IsWhiteSpace(editor.Text.ElementAt(start)); start--)
            {
            }

            start++;
            var end = editor.Document.GetOffset(position.Value.Location);
            for (; end < editor.Text.Length && !char.IsWhiteSpace(editor.Text.ElementAt(end)); end++)
            {
            }

            if (start > -1 && end < editor.Text.Length && start < end)
                word = editor.Text[start..end];

            return word;
        }

        return "";
    }
}
