using System.Collections.Generic;
using System.Text;

namespace MelroFen.Models.ProjectFiles;

/// <summary>
/// One element of a Quartus block diagram (.bdf): "(name ... )" with its quoted value and inner
/// elements, e.g. (pin (input) (text "INPUT") (text "clk")) or (symbol (text "counter") ...).
/// </summary>
public class BlockFileElement
{
    public enum Types
    {
        Pin,
        Input,
        Output,
        Bidir,
        Text,
        Block,
        Other
    }

    public BlockFileElement(string name)
    {
        Name = name;
        Type = name switch
        {
            "pin" => Types.Pin,
            "input" => Types.Input,
            "output" => Types.Output,
            "bidir" => Types.Bidir,
            "text" => Types.Text,
            "symbol" or "block" => Types.Block,
            _ => Types.Other
        };
    }

    public string Name { get; }
    public Types Type { get; }

    /// <summary>
    /// The first quoted string of the element, e.g. the text of (text "clk").
    /// </summary>
    public string Value { get; set; } = "";

    public List<BlockFileElement> Elements { get; } = new();
}

public static class BlockFileAnalyze
{
    /// <summary>
    /// The top-level elements of a block diagram file.
    /// </summary>
    public static List<BlockFileElement> LoadBlock(string content)
    {
        var top = new List<BlockFileElement>();
        var stack = new Stack<BlockFileElement>();
        for (int i = 0; i < content.Length; i++)
        {
            char c = content[i];
            if (c == '(')
            {
                int start = ++i;
                while (i < content.Length && !char.IsWhiteSpace(content[i]) && content[i] is not ('(' or ')' or '"')) i++;
                var element = new BlockFileElement(content[start..i]);
                (stack.Count > 0 ? stack.Peek().Elements : top).Add(element);
                stack.Push(element);
                i--;
            }
            else if (c == ')')
            {
                if (stack.Count > 0) stack.Pop();
            }
            else if (c == '"')
            {
                var value = new StringBuilder();
                for (i++; i < content.Length && content[i] != '"'; i++)
                {
                    if (content[i] == '\\' && i + 1 < content.Length) i++;
                    value.Append(content[i]);
                }
                if (stack.Count > 0 && stack.Peek().Value.Length == 0) stack.Peek().Value = value.ToString();
            }
        }
        return top;
    }
}
