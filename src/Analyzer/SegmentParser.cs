/*
 * Builds the segment tree of one file in a single pass over its text. Parse walks the characters
 * with a stack of open blocks and a stack of open brackets, and asks SkipLiteral where each
 * comment or literal ends. It hangs statements, blocks and brackets under the context's
 * TopSegment, with offsets into the same code string so CreateDiagnostic can turn them into lines
 * and columns. ParserHelper maps a declared type's text to a DataType.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelroFen.Analyzer.Elements;
using MelroFen.Models;

namespace MelroFen.Analyzer;

/// <summary>
/// Splits code into segments: statements end at ';', a '{' makes the statement a block whose
/// statements are its Children, and a '(' opens a bracket that goes into Parameter (brackets
/// nest). Comments (--, //, /* */) and string and character literals are skipped. Unbalanced
/// brackets become parser diagnostics.
/// </summary>
public static class SegmentParser
{
    public static AnalyzerContext Parse(string path, string code)
    {
        var context = new AnalyzerContext(path, code);
        // The bottom of blocks is TopSegment, which is never popped; brackets is non-empty only
        // while inside parentheses.
        var blocks = new Stack<Segment>();
        blocks.Push(context.TopSegment);
        var brackets = new Stack<Segment>();
        Segment? statement = null;
        var name = new StringBuilder();

        // Ends the open statement at end: its Name becomes the collected text, trimmed, and the
        // builder is reset; with no open statement it does nothing.
        void Close(int end)
        {
            if (statement == null) return;
            statement.Name = name.ToString().Trim();
            statement.EndOffset = end;
            statement = null;
            name.Clear();
        }

        for (int i = 0; i < code.Length; i++)
        {
            char c = code[i];
            int skip = SkipLiteral(code, i);
            if (skip > i)
            {
                // Literal text joins the name only inside a statement and outside brackets;
                // comments never do, and a literal before any statement starts none.
                if (c is '"' or '\'' && statement != null && brackets.Count == 0) name.Append(code, i, skip - i);
                // Minus one because the loop adds one; after a line comment the newline itself is
                // read next.
                i = skip - 1;
                continue;
            }

            // Inside brackets only nesting counts, so ';', '{' and '}' there are part of the
            // bracket text.
            if (brackets.Count > 0)
            {
                if (c == '(')
                {
                    var inner = new Segment(context, brackets.Peek(), "", SegmentType.Code, DataType.Unknown, i + 1);
                    brackets.Peek().Parameter.Add(inner);
                    brackets.Push(inner);
                }
                else if (c == ')')
                {
                    var closed = brackets.Pop();
                    closed.EndOffset = i;
                    // For "(a : in bit)" the bracket starts after '(' and its Name is the raw text
                    // between the brackets, "a : in bit".
                    closed.Name = code.Substring(closed.Offset, i - closed.Offset).Trim();
                }
                continue;
            }

            // Leading whitespace is skipped so a statement's Offset is its first visible
            // character.
            if (char.IsWhiteSpace(c) && statement == null) continue;
            switch (c)
            {
                case ';':
                    if (statement == null) continue;
                    Close(i);
                    continue;
                case '}':
                    // A '}' also ends a statement that lacks its ';'; the block's EndOffset moves
                    // from its '{' to the '}'.
                    Close(i);
                    if (blocks.Count > 1) blocks.Pop().EndOffset = i;
                    else context.ParserDiagnostics.Add(context.CreateDiagnostic("Unexpected '}'", ErrorType.Error, i, i + 1));
                    continue;
                case ')':
                    context.ParserDiagnostics.Add(context.CreateDiagnostic("Unexpected ')'", ErrorType.Error, i, i + 1));
                    continue;
            }

            if (statement == null)
            {
                statement = new Segment(context, blocks.Peek(), "", SegmentType.Code, DataType.Unknown, i);
                blocks.Peek().Children.Add(statement);
            }

            // Text after the first bracket no longer joins the name: "port (a : in bit) is" gives
            // "port". Each whitespace character becomes one space.
            if (c == '(')
            {
                var bracket = new Segment(context, statement, "", SegmentType.Code, DataType.Unknown, i + 1);
                statement.Parameter.Add(bracket);
                brackets.Push(bracket);
            }
            else if (c == '{')
            {
                // The statement turns into a block: its name and EndOffset are fixed at the '{',
                // then it takes the following statements as Children.
                var block = statement;
                Close(i);
                blocks.Push(block);
            }
            else if (statement.Parameter.Count == 0) name.Append(char.IsWhiteSpace(c) ? ' ' : c);
        }

        if (statement != null) Close(code.Length);
        // Each bracket still open is reported at its '(', one character before its Offset.
        foreach (var open in brackets)
            context.ParserDiagnostics.Add(context.CreateDiagnostic("')' expected", ErrorType.Error, open.Offset - 1, open.Offset));
        while (blocks.Count > 1)
        {
            var open = blocks.Pop();
            context.ParserDiagnostics.Add(context.CreateDiagnostic("'}' expected for " + open.Keyword, ErrorType.Error, open.Offset, open.Offset + open.Keyword.Length));
        }
        return context;
    }

    /// <summary>
    /// The index after a comment or literal that starts at i, or i when none starts there. A '
    /// counts as a character literal only as 'x' (so attributes like a'length stay code).
    /// </summary>
    public static int SkipLiteral(string code, int i)
    {
        char c = code[i];
        char next = i + 1 < code.Length ? code[i + 1] : '\0';
        if ((c == '-' && next == '-') || (c == '/' && next == '/'))
        {
            int end = code.IndexOf('\n', i);
            return end < 0 ? code.Length : end;
        }
        if (c == '/' && next == '*')
        {
            int end = code.IndexOf("*/", i + 2, System.StringComparison.Ordinal);
            // An unclosed block comment or string runs to the end of the code.
            return end < 0 ? code.Length : end + 2;
        }
        if (c == '"')
        {
            int end = code.IndexOf('"', i + 1);
            return end < 0 ? code.Length : end + 1;
        }
        if (c == '\'' && i + 2 < code.Length && code[i + 2] == '\'') return i + 3;
        return i;
    }
}

public static class ParserHelper
{
    private static readonly Dictionary<string, DataType> KnownTypes = new()
    {
        { "std_logic", DataType.StdLogic }, { "std_ulogic", DataType.StdLogic }, { "wire", DataType.StdLogic },
        { "reg", DataType.StdLogic }, { "logic", DataType.StdLogic },
        { "std_logic_vector", DataType.StdLogicVector }, { "std_ulogic_vector", DataType.StdLogicVector },
        { "bit", DataType.Bit }, { "bit_vector", DataType.BitVector }, { "boolean", DataType.Boolean },
        { "integer", DataType.Integer }, { "natural", DataType.Natural }, { "positive", DataType.Positive },
        { "real", DataType.Real }, { "unsigned", DataType.Unsigned }, { "signed", DataType.Signed },
        { "string", DataType.String }, { "character", DataType.Character }
    };

    /// <summary>
    /// The data type a declaration names, e.g. "STD_LOGIC_VECTOR(7 downto 0)" gives
    /// StdLogicVector; a type declared in the file (TYPE x IS ...) gives Custom.
    /// </summary>
    public static DataType GetDeclaredDataType(AnalyzerContext context, string type)
    {
        // Only the leading identifier counts, lowercased; null or empty text gives an empty word
        // and so Unknown.
        var word = new string((type ?? "").Trim().TakeWhile(x => char.IsLetterOrDigit(x) || x == '_').ToArray()).ToLower();
        if (KnownTypes.TryGetValue(word, out var known)) return known;
        // Otherwise the word is Custom when NextWord gives a position above -1 for "type " + word
        // in the file's code.
        if (word.Length > 0 && Analyze.AnalyzerTools.NextWord(context.Code, "type " + word, 0) > -1) return DataType.Custom;
        return DataType.Unknown;
    }
}
