/*
 * Finds structural positions in source text read through Analyze: the nearest section keyword
 * before a position, and the bounds of a bracket pair. The constructor reads the code once and
 * copies the analyzer's WholeText, and every search scans that copy. Caller positions are
 * converted with AnalyzerTools.TextIndex before searching, and results are converted back with
 * RealIndex. Prev_section uses SkipBracket to walk backward out of bracketed groups before
 * matching keywords, while BracketIndex scans forward and counts nesting depth.
 */
using System;
using MelroFen.Create.Sections;
using Sections = MelroFen.Create.Sections.Sections;

namespace MelroFen.Analyze;

public class QuickCheck
{
    #region Variables

    private readonly Analyze _qcAnalyze;

    /// <summary>
    /// Set once, from the analyzer, after ReadFile. Every search here indexes this string, but
    /// index conversion goes through _qcAnalyze, so both must describe the same text.
    /// </summary>
    public string WholeText = "";

    #endregion

    #region Constructor

    public QuickCheck(string code)
    {
        _qcAnalyze = new Analyze();
        // ReadFile must run before WholeText is copied, or the copy would be the analyzer's value
        // from before reading.
        _qcAnalyze.ReadFile(code);
        WholeText = _qcAnalyze.WholeText;
    }

    #endregion
    
    #region Functions
    
    /// <summary>
    /// Get index of previous section
    /// </summary>
    /// <param name="startIndex">First search result</param>
    /// <returns>Format: section number, section index</returns>
    public int[] Prev_section(int startIndex)
    {
        // Both stay -1 when no keyword is found, so the caller gets section number -1 and
        // RealIndex(-1).
        var sectionNumber = -1;
        var sectionIndex = -1;
        startIndex = _qcAnalyze.AnalyzerTools.TextIndex(startIndex);
        if (startIndex > -1)
        {
            // SkipBracket lands on the opening bracket of the enclosing group, and the minus one
            // steps in front of it.
            startIndex = SkipBracket(startIndex) - 1;
            // Stops at index 0 rather than -1, so a text made only of whitespace still leaves a
            // valid index.
            while (startIndex > 0 && char.IsWhiteSpace((WholeText)[startIndex]))
            {
                startIndex--;
            }

            // A parameter list such as "name (x) {" sits between a keyword and its block, so the
            // parentheses are skipped as well to get back to the keyword.
            if (startIndex > -1 && (WholeText)[startIndex] == ')')
            {
                startIndex = SkipBracket(startIndex - 1);
            }

            // Each keyword is searched backward from the same position, and the closest match
            // wins.
            for (var i = 0; startIndex > -1 && i < Sections.VhdpSections.Length; i++)
            {
                var newindex = (WholeText).LastIndexOf(Sections.VhdpSections[i], startIndex,
                    StringComparison.OrdinalIgnoreCase);
                // Rejects a match that is part of a longer word: one preceded by a letter, digit
                // or underscore, or followed by a visible character other than '(' or '{'. A match
                // at index 0 skips both checks.
                while ((newindex > 0 && (char.IsLetterOrDigit((WholeText)[newindex - 1]) ||
                                         (WholeText)[newindex - 1] == '_'))
                       || (newindex > 0 && (WholeText).Length > newindex + Sections.VhdpSections[i].Length &&
                                            (WholeText)[newindex + Sections.VhdpSections[i].Length] > ' ' &&
                                            (WholeText)[newindex + Sections.VhdpSections[i].Length] != '(' &&
                                            (WholeText)[newindex + Sections.VhdpSections[i].Length] != '{'))
                    newindex = (WholeText).LastIndexOf(Sections.VhdpSections[i], newindex - 1,
                        StringComparison.OrdinalIgnoreCase);

                if (newindex > -1)
                {
                    // When two keywords start at the same index, the longer one is kept, so a
                    // keyword that is a prefix of another cannot win.
                    if (newindex > sectionIndex ||
                        (newindex == sectionIndex && Sections.VhdpSections[i].Length >
                         Sections.VhdpSections[sectionNumber].Length))
                    {
                        sectionIndex = newindex;
                        sectionNumber = i;
                    }
                }
            }

            if (sectionIndex == WholeText.Length)
            {
                sectionIndex = -1;
            }
        }


        // Only the index is mapped back. The section number indexes Sections.VhdpSections.
        return new[] { sectionNumber, _qcAnalyze.RealIndex(sectionIndex) };
    }

    /// <summary>
    /// Skips Bracket for Prev_section
    /// </summary>
    /// <param name="startIndex">Search start</param>
    /// <returns>Search result</returns>
    private int SkipBracket(int startIndex)
    {
        // Each pass jumps over one closed group before the current position. The loop ends when
        // the nearest bracket is an opener or there is none, which leaves repeat false.
        bool repeat = true;
        while (repeat && startIndex > -1)
        {
            repeat = false;
            int normalCloseBracket = (WholeText).LastIndexOf(')', startIndex);
            int normalOpenBracket = (WholeText).LastIndexOf('(', startIndex);
            int curlyCloseBracket = (WholeText).LastIndexOf('}', startIndex);
            int curlyOpenBracket = (WholeText).LastIndexOf('{', startIndex);

            // The nearest bracket is ')', so the matching '(' is found by counting depth backward.
            if (normalCloseBracket > normalOpenBracket &&
                normalCloseBracket > curlyCloseBracket &&
                normalCloseBracket > curlyOpenBracket && normalCloseBracket > -1)
            {
                startIndex = normalCloseBracket;
                var lastOpenCurlyBracket = normalOpenBracket;
                if (startIndex > -1 && lastOpenCurlyBracket > -1)
                {
                    int nextCloseBracket = (WholeText).LastIndexOf(')', startIndex - 1);
                    int nextOpenBracket = (WholeText).LastIndexOf('(', startIndex - 1);
                    // Tracing "a(b(c))d" from index 7: ')' at 6 gives counter 2 at the ')' at 5,
                    // then the '(' at 3 and the '(' at 1 bring it to 0. The search then continues
                    // from index 0.
                    var bracketcounter = 1;
                    while (nextOpenBracket > -1 && bracketcounter > 0)
                    {
                        if (nextCloseBracket > -1 && nextCloseBracket > nextOpenBracket)
                        {
                            nextCloseBracket = (WholeText).LastIndexOf(')', nextCloseBracket - 1);
                            bracketcounter++;
                        }
                        else
                        {
                            lastOpenCurlyBracket = nextOpenBracket;
                            nextOpenBracket = (WholeText).LastIndexOf('(', nextOpenBracket - 1);
                            bracketcounter--;
                        }
                    }

                    // Restarts just before the matched opener so that the next closed group to the
                    // left can be skipped too.
                    startIndex = lastOpenCurlyBracket - 1;
                    repeat = true;
                }
            }
            else if (curlyCloseBracket > curlyOpenBracket &&
                     curlyCloseBracket > normalOpenBracket &&
                     curlyCloseBracket > normalCloseBracket && curlyCloseBracket > -1)
            {
                startIndex = curlyCloseBracket;
                var   lastOpenCurlyBracket = curlyOpenBracket;
                if (startIndex > -1 && lastOpenCurlyBracket > -1)
                {
                    int nextCloseBracket = (WholeText).LastIndexOf('}', startIndex - 1);
                    int nextOpenBracket = (WholeText).LastIndexOf('{', startIndex - 1);
                    var bracketcounter = 1;
                    while (nextOpenBracket > -1 && bracketcounter > 0)
                    {
                        if (nextCloseBracket > -1 && nextCloseBracket > nextOpenBracket)
                        {
                            nextCloseBracket = (WholeText).LastIndexOf('}', nextCloseBracket - 1);
                            bracketcounter++;
                        }
                        else
                        {
                            lastOpenCurlyBracket = nextOpenBracket;
                            nextOpenBracket = (WholeText).LastIndexOf('{', nextOpenBracket - 1);
                            bracketcounter--;
                        }
                    }

                    startIndex = lastOpenCurlyBracket - 1;
                    repeat = true;
                }
            }
        }

        // Moves onto the closest unclosed '(' or '{' to the left, which is the opener of the group
        // that contains the start. If there is none, the index is left unchanged.
        if (!repeat)
        {
            int normalOpenBracket = (WholeText).LastIndexOf('(', startIndex);
            int curlyOpenBracket = (WholeText).LastIndexOf('{', startIndex);
            if (normalOpenBracket > curlyOpenBracket && normalOpenBracket > -1)
            {
                startIndex = normalOpenBracket;
            }
            else if (curlyOpenBracket > normalOpenBracket && curlyOpenBracket > -1)
            {
                startIndex = curlyOpenBracket;
            }
        }

        return startIndex;
    }


    /// <summary>
    /// Check for start and end indexes of brackets
    /// </summary>
    /// <param name="startIndex">Inside of Bracket</param>
    /// <param name="type">false = Normal, true = Curly</param>
    /// <param name="hasComment">Pre process comments</param>
    /// <returns>Format: open index, close index</returns>
    public int[] BracketIndex(int startIndex, bool type, bool hasComment)
    {
        try
        {
            // Only callers whose index needs converting pass true; otherwise startIndex is already
            // a WholeText index.
            if (hasComment)
                startIndex = _qcAnalyze.AnalyzerTools.TextIndex(startIndex);
            var openBracket = '(';
            var closeBracket = ')';
            if (type)
            {
                openBracket = '{';
                closeBracket = '}';
            }

            // The pair found is the first opener at or after startIndex, not necessarily one
            // enclosing it.
            var nextOpenBracket = (WholeText).IndexOf(openBracket, startIndex);
            var nextCloseBracket = (WholeText).IndexOf(closeBracket, startIndex);
            // Without both an opener and a closer there is no pair to match, and the raw search
            // results are returned.
            if (nextOpenBracket > -1 && nextCloseBracket > -1)
            {
                var nextBracket = (WholeText).IndexOf(openBracket, nextOpenBracket + 1);
                var nextEnd = (WholeText).IndexOf(closeBracket, nextOpenBracket + 1);
                // Tracing "(a(b))" from 0: the '(' at 2 raises the counter to 2, then the ')' at 4
                // and the ')' at 5 bring it to 0, which gives [0, 5]. If the closers run out
                // first, the last closer seen is returned.
                var bracketcounter = 1;
                while (nextEnd > -1 && bracketcounter > 0)
                {
                    if (nextBracket > -1 && nextBracket < nextEnd)
                    {
                        nextBracket = (WholeText).IndexOf(openBracket, nextBracket + 1);
                        bracketcounter++;
                    }
                    else
                    {
                        nextCloseBracket = nextEnd;
                        nextEnd = (WholeText).IndexOf(closeBracket, nextEnd + 1);
                        bracketcounter--;
                    }
                }
            }

            return new[] { _qcAnalyze.RealIndex(nextOpenBracket), _qcAnalyze.RealIndex(nextCloseBracket) };
        }
        catch (Exception)
        {
            // Any exception, including one from the index conversion, becomes the same result as
            // "not found".
            return new[] { -1, -1 };
        }
    }

    #endregion
}
