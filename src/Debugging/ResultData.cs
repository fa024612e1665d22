using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MelroFen.Debugging;

public enum CommandStatus
{
    Done,
    Running,
    Connected,
    Error,
    Exit
}

/// <summary>
/// A GDB/MI tuple {a=..,b=..} or list [..]. Items keep their order; an item of a list of results
/// (frame={..},frame={..}) keeps its name.
/// </summary>
public class ResultData
{
    private readonly List<KeyValuePair<string?, object>> _items = new();

    public int Count => _items.Count;

    public void Add(string? name, object value) => _items.Add(new(name, value));

    /// <summary>
    /// Item i: a tuple or list as it is; a named result (frame={..}) as a tuple that holds it.
    /// </summary>
    public ResultData? GetObject(int index)
    {
        if (index < 0 || index >= _items.Count) return null;
        var item = _items[index];
        if (item.Key == null) return item.Value as ResultData;
        var wrapper = new ResultData();
        wrapper.Add(item.Key, item.Value);
        return wrapper;
    }

    public ResultData? GetObject(string name) => Find(name) as ResultData;

    public string? GetValue(string name) => Find(name) as string;

    public int GetInt(string name) => int.TryParse(GetValue(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

    private object? Find(string name)
    {
        foreach (var item in _items)
            if (item.Key == name) return item.Value;
        return null;
    }

    /// <summary>
    /// Reads the results after the record class: ",a=1,b={c="2"},d=[..]".
    /// </summary>
    public static ResultData Parse(string text, ref int pos)
    {
        var data = new ResultData();
        while (pos < text.Length && text[pos] == ',')
        {
            pos++;
            var name = ReadName(text, ref pos);
            pos++; // '='
            data.Add(name, ReadValue(text, ref pos));
        }
        return data;
    }

    private static string ReadName(string text, ref int pos)
    {
        int start = pos;
        while (pos < text.Length && text[pos] != '=' && text[pos] != ',' && text[pos] != '}' && text[pos] != ']') pos++;
        return text.Substring(start, pos - start);
    }

    private static object ReadValue(string text, ref int pos)
    {
        if (pos >= text.Length) return "";
        char c = text[pos];
        if (c == '"') return ReadCString(text, ref pos);
        if (c != '{' && c != '[') return ReadName(text, ref pos);

        char close = c == '{' ? '}' : ']';
        pos++;
        var data = new ResultData();
        while (pos < text.Length && text[pos] != close)
        {
            if (text[pos] == ',') pos++;
            if (text[pos] == '"' || text[pos] == '{' || text[pos] == '[')
            {
                data.Add(null, ReadValue(text, ref pos));
            }
            else
            {
                var name = ReadName(text, ref pos);
                if (pos < text.Length && text[pos] == '=')
                {
                    pos++;
                    data.Add(name, ReadValue(text, ref pos));
                }
                else data.Add(null, name);
            }
        }
        pos++;
        return data;
    }

    /// <summary>
    /// Reads a C string at pos (which holds the opening quote) and undoes its escapes.
    /// </summary>
    public static string ReadCString(string text, ref int pos)
    {
        var sb = new StringBuilder();
        pos++;
        while (pos < text.Length && text[pos] != '"')
        {
            if (text[pos] == '\\' && pos + 1 < text.Length)
            {
                pos++;
                sb.Append(text[pos] switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => text[pos] });
            }
            else sb.Append(text[pos]);
            pos++;
        }
        pos++;
        return sb.ToString();
    }
}
