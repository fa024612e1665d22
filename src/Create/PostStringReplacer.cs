/*
 * Rewrites each s"..." string literal in a text into a hex literal x"..." that holds two
 * lower-case hex digits per character, after resolving backslash escapes. ConvertStrings finds
 * each literal and its closing quote, skipping quotes preceded by a backslash. StringToHex
 * produces the replacement text. Example: a <= s"Hi"; becomes a <= x"4869";.
 */
using System;

namespace MelroFen.Create;

internal class PostStringReplacer
{
    /// <summary>
    /// Each pass replaces the span from the s through the closing quote. The loop stops once no
    /// further opening or closing quote is found.
    /// </summary>
    public string ConvertStrings(string wholeText)
    {
        var startIndex = FindLiteralStart(wholeText, 0);
        var endIndex = wholeText.IndexOf("\"", startIndex + 2);

        // A quote preceded by a backslash does not end the literal. In s"a\"b", the end is the
        // final quote.
        while (endIndex > 0 && wholeText[endIndex - 1] == '\\') //Ignore string when escaped (\")
            endIndex = wholeText.IndexOf("\"", endIndex + 1);

        while (startIndex > -1 && endIndex > 0)
        {
            var subString = wholeText.Substring(startIndex + 2, endIndex - startIndex - 2);
            var converted = StringToHex(subString);
            wholeText = wholeText.Remove(startIndex, endIndex - startIndex + 1);
            wholeText = wholeText.Insert(startIndex, converted);

            // The search resumes just past the old closing-quote position. The inserted hex
            // contains only digits and a to f, so it never holds an s".
            startIndex = FindLiteralStart(wholeText, endIndex + 1);
            endIndex = wholeText.IndexOf("\"", startIndex + 2);

            while (endIndex > 0 && wholeText[endIndex - 1] == '\\') //Ignore string when escaped (\")
                endIndex = wholeText.IndexOf("\"", endIndex + 1);
        }

        return wholeText;
    }

    // An s" only starts a literal when the s is not the tail of a word or the content of a quote.
    private static int FindLiteralStart(string text, int fromIndex)
    {
        // Index 0 is accepted without a check. Later matches are rejected when preceded by a
        // letter, digit, underscore or quote, so names" and "s" are not treated as literal starts.
        var index = text.IndexOf("s\"", fromIndex);
        while (index > 0 && (char.IsLetterOrDigit(text[index - 1]) || text[index - 1] == '_' || text[index - 1] == '"'))
            index = text.IndexOf("s\"", index + 1);
        return index;
    }

    //Convert String To GHDL Hex-String
    //Example: s"Test" => x"54657374"
    public string StringToHex(string stringText)
    {
        string hexOutput = "x\"";
        char[] stringCharArray = stringText.ToCharArray();
        var escapeFlag = false;

        foreach (var c in stringCharArray)
            if (c == '\\')
                escapeFlag = true;
            else
            {
                var stringChar = c;
                if (escapeFlag)
                {
                    escapeFlag = false;
                    switch (c)
                    {
                        case '0': stringChar = '\x00'; break; // NULL
                        case 'a': stringChar = '\x07'; break; // Bell
                        case 'b': stringChar = '\x08'; break; // Backspace
                        case 'f': stringChar = '\x0C'; break; // Formfeed
                        case 'n': stringChar = '\x0A'; break; // Newline
                        case 'r': stringChar = '\x0D'; break; // Carriage Return
                        case 't': stringChar = '\x09'; break; // Horizontal Tab
                        case 'v': stringChar = '\x0B'; break; // Vertical Tab
                    }
                }

                // Convert.ToByte throws OverflowException for characters above U+00FF, so only
                // single-byte characters can be converted.
                hexOutput += Convert.ToByte(stringChar).ToString("x2"); //Convert to HexString
            }

        hexOutput += "\"";

        return hexOutput;
    }
}
