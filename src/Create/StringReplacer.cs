/*
 * Turns C-style logical and comparison operators into their textual forms. It uses plain substring
 * replacement applied in array order: "&&" to AND, "||" to OR, "==" to "=" and "!=" to "/=".
 */
namespace MelroFen.Create;

internal class StringReplacer
{
    public static string ReplaceCOperators(string input)
    {
        foreach (var boolOperator in BooleanOperators)
        {
            input = input.Replace(boolOperator.OldString, boolOperator.NewString);
        }

        return input;
    }

    private static readonly StringReplacement[] BooleanOperators = new StringReplacement[]
    {
        new StringReplacement("&&", "AND"),
        new StringReplacement("||", "OR"),
        new StringReplacement("==", "="),
        new StringReplacement("!=", "/=")
    };
}

/// <summary>
/// Immutable pair of search text and its replacement.
/// </summary>
internal class StringReplacement
{
    public StringReplacement(string oldString, string newString)
    {
        OldString = oldString;
        NewString = newString;
    }
    
    public string OldString { get; }

    public string NewString { get; }
}
