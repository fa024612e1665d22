/*
 * Parses a value printed by gdb into a tree of nodes a view can expand. ParseValue trims the text
 * and makes a leaf unless it is wrapped in braces. Otherwise SplitTopLevel cuts the inside into
 * items, and FindTopLevel looks for a top-level " = " to split each item into a name and a value.
 * ParseValue then recurses on each value. Only IsExpanded changes after construction, and it
 * raises change notifications for the bound tree.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using ReactiveUI;

namespace MelroFen.Models;

/// <summary>
/// A variable as gdb prints it, as a tree: "{a = 1, b = {c = 2}}" has the children a and b,
/// "{1, 2}" the children [0] and [1]; a plain value is a leaf with Value set.
/// </summary>
public class ObjectValueModel : ReactiveObject
{
    private bool _isExpanded;

    public ObjectValueModel(string displayName, string? value, string? typeName = null)
    {
        DisplayName = displayName;
        Value = value;
        TypeName = typeName;
    }

    public string DisplayName { get; }

    public string? Value { get; }

    public string? TypeName { get; }

    public ObservableCollection<ObjectValueModel> Children { get; } = new();

    public bool IsExpanded
    {
        get => _isExpanded;
        set => this.RaiseAndSetIfChanged(ref _isExpanded, value);
    }

    public static ObjectValueModel ParseValue(string name, string value)
    {
        value = value.Trim();
        // A lone "{" is a leaf, while "{}" becomes a node with no children, because SplitTopLevel
        // of "" returns an empty list.
        if (value.Length < 2 || value[0] != '{' || value[^1] != '}') return new ObjectValueModel(name, value);

        var model = new ObjectValueModel(name, null);
        var items = SplitTopLevel(value.Substring(1, value.Length - 2));
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // For "a = {c = 2}", eq is 1, so the child is named "a" and "{c = 2}" is parsed again.
            int eq = FindTopLevel(item, " = ");
            model.Children.Add(eq > 0
                ? ParseValue(item.Substring(0, eq).Trim(), item.Substring(eq + 3))
                : ParseValue("[" + i + "]", item));
        }
        return model;
    }

    /// <summary>
    /// Splits at the commas that are not inside braces, brackets or quotes.
    /// </summary>
    private static List<string> SplitTopLevel(string text)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        int depth = 0;
        char quote = '\0';
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quote != '\0')
            {
                // The escaped character is copied together with its backslash, so an escaped quote
                // does not end the quoted text.
                if (c == '\\' && i + 1 < text.Length) current.Append(c).Append(text[++i]);
                else
                {
                    if (c == quote) quote = '\0';
                    current.Append(c);
                }
                continue;
            }
            // Here '<' and '>' also change the depth, so a comma inside "map<int, int>" does not
            // split. FindTopLevel does not count them.
            if (c is '"' or '\'') quote = c;
            else if (c is '{' or '[' or '(' or '<') depth++;
            else if (c is '}' or ']' or ')' or '>') depth--;
            else if (c == ',' && depth == 0)
            {
                result.Add(current.ToString().Trim());
                current.Clear();
                continue;
            }
            current.Append(c);
        }
        // A trailing empty item is dropped: "1, 2," gives "1" and "2".
        if (current.ToString().Trim() is { Length: > 0 } last) result.Add(last);
        return result;
    }

    private static int FindTopLevel(string text, string search)
    {
        int depth = 0;
        char quote = '\0';
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quote != '\0')
            {
                // Skips the escaped character so it cannot close the quote.
                if (c == '\\') i++;
                else if (c == quote) quote = '\0';
            }
            else if (c is '"' or '\'') quote = c;
            else if (c is '{' or '[' or '(') depth++;
            else if (c is '}' or ']' or ')') depth--;
            else if (depth == 0 && string.CompareOrdinal(text, i, search, 0, search.Length) == 0) return i;
        }
        return -1;
    }
}
