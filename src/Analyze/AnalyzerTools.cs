/*
 * Gives the analyzer its text-search and symbol-lookup helpers, all working on the Analyze
 * instance held in the Analyze property. Next_section, FindStringSequence, NextWord and
 * NextWordAllChars find text at word boundaries and return -1 when nothing qualifies, and
 * CreateWordList splits text into identifier tokens. RealIndex, TextIndex and LineFromIndex
 * translate positions using the sorted offset tables kept on Analyze. The lookup methods walk
 * Analyze.CurrentFile.Root.AnalyzableFiles, read each file's Attributes list of SignalCollection
 * entries, and filter them by SectionId or Prefix. Most of them accept an ownAList that is used in
 * place of the current file's Attributes.
 */
using MelroFen.Analyze;
using MelroFen.Create.Sections;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;
using DynamicData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelroFen.Analyze
{
    public class AnalyzerTools
    {
        public AnalyzerTools(Analyze analyze)
        {
            Analyze = analyze;
        }

        /// <summary>
        /// Creates a separate Analyze, so every lookup reads that instance's WholeText, CurrentFile
        /// and offset tables.
        /// </summary>
        public AnalyzerTools()
        {
            Analyze = new Analyze();
        }

        public Analyze Analyze { get; set; }

        /// <summary>
        /// Returns a pair [index into Sections.VhdpSections, position in Analyze.WholeText] for the
        /// earliest keyword at or after startIndex, matched ignoring case. With startIndex below
        /// zero it returns [-1, WholeText.Length]; when no keyword qualifies it returns [-1, -1].
        /// On equal positions the keyword earlier in the array wins, because only a strictly
        /// smaller position replaces the best one.
        /// </summary>
        public int[] Next_section(int startIndex)
        {
            var returns = new int[2];
            returns[0] = -1;
            returns[1] = Analyze.WholeText.Length;
            if (startIndex > -1)
            {
                int temp;
                for (int i = 0; i < Sections.VhdpSections.Length; i++)
                {
                    temp = Analyze.WholeText.IndexOf(Sections.VhdpSections[i], startIndex, System.StringComparison.OrdinalIgnoreCase);
                    // A hit is searched again one character later when the character before it is
                    // a letter, digit or underscore, or when the character after it is visible and
                    // is neither '(' nor '{'. For keyword process, "x process(" and "process "
                    // match, while "processA" and "myprocess" do not; a hit at position 0 has no
                    // left side to check.
                    while ((temp > 0 && (char.IsLetterOrDigit(Analyze.WholeText[temp - 1]) ||
                                        Analyze.WholeText[temp - 1] == '_')) ||
                           (temp > -1 && ((Analyze.WholeText.Length > 
                                           temp + Sections.VhdpSections[i].Length && 
                                           Analyze.WholeText[temp + Sections.VhdpSections[i].Length] > ' ') && 
                                           Analyze.WholeText[temp + Sections.VhdpSections[i].Length] != '(' && Analyze.WholeText[temp + Sections.VhdpSections[i].Length] != '{')))
                    {
                        temp = Analyze.WholeText.IndexOf(Sections.VhdpSections[i], temp + 1, System.StringComparison.OrdinalIgnoreCase);
                    }
                    if (temp > -1)
                    {
                        if (temp < returns[1] || (temp < returns[1] && Sections.VhdpSections[i].Length > Sections.VhdpSections[returns[0]].Length))
                        {
                            returns[1] = temp;
                            returns[0] = i;
                        }
                    }
                }
                // Length still in place means no keyword was found, so the position becomes -1.
                if (returns[1] == Analyze.WholeText.Length)
                {
                    returns[1] = -1;
                }
            }
            return returns;
        }

        /// <summary>
        /// Finds find1 followed, after only whitespace or control characters, by find2, both
        /// ignoring case, and returns the index just past find2, or -1. find1 must start the code
        /// or follow a character below '!'. Example: code "end  process;" with find1 end and find2
        /// process gives temp 0 and endIndex 5, j skips both spaces to reach 5, so the result is
        /// 12.
        /// </summary>
        public int FindStringSequence(string code, int start, string find1, string find2)
        {
            int _start = start;
            while (_start < code.Length && _start > -1)
            {
                var temp = code.IndexOf(find1, _start, System.StringComparison.OrdinalIgnoreCase);
                var endIndex = -1;
                if (temp > -1)
                {
                    // Only the first find2 at or after this find1 is tested against it.
                    endIndex = code.IndexOf(find2, temp, System.StringComparison.OrdinalIgnoreCase);
                }

                // Adjacent case, where find2 starts right where find1 ends. The character before
                // find1 must be whitespace or a control character, unless find1 starts the code.
                if ((temp + find1.Length == endIndex) && (temp == 0 || code[temp - 1] < '!'))
                {
                    return endIndex + find2.Length;
                }

                if (temp > -1 && endIndex > -1)
                {
                    int j = temp + find1.Length;
                    while (code[j] < '!') { j++; }
                    if (j == endIndex && (temp == 0 || code[temp - 1] < '!'))
                    {
                        return endIndex + find2.Length;
                    }
                    else
                    {
                        // This find1 did not qualify, so the next search for find1 starts right
                        // after it and find2 is looked up again from the new hit.
                        _start = temp + find1.Length;
                    }
                }
                else
                {
                    // No further find1, or no find2 after it, ends the search.
                    return -1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Whole-word search that returns the first index at or after startIndex where word has no
        /// letter, digit or underscore directly before or after it, or -1. A startIndex at or past
        /// the end returns -1 without searching, and any exception, such as a negative startIndex
        /// or null content, is caught and turned into -1.
        /// </summary>
        public static int NextWord(string content, string word, int startIndex = 0, bool caseSensitive = false)
        {
            try
            {
                if (startIndex >= content.Length)
                {
                    return -1;
                }


                int index;
                if (caseSensitive)
                {
                    index = content.IndexOf(word, startIndex, StringComparison.Ordinal);
                }
                else
                {
                    index = content.IndexOf(word, startIndex, StringComparison.OrdinalIgnoreCase);
                }

                if (index == -1)
                {
                    return -1;
                }

                while (true)
                {
                    if ((index > 0 && (char.IsLetterOrDigit(content[index - 1]) ||
                                       content[index - 1] == '_')) ||
                        index + word.Length < content.Length && (char.IsLetterOrDigit(content[index + word.Length]) ||
                                                                 content[index + word.Length] == '_'))
                    {
                        // Restarting one character past the rejected hit lets overlapping
                        // occurrences be tried: word aa in "aaa " tries 0, then 1, then returns
                        // -1.
                        index = content.IndexOf(word, index + 1, StringComparison.OrdinalIgnoreCase);
                        if (index == -1)
                        {
                            return -1;
                        }
                    }
                    else
                    {
                        break;
                    }
                }

                return index;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Like NextWord with the neighbour test inverted: a hit is rejected only when a
        /// neighbouring character is visible and not a letter or digit, so letters, digits,
        /// whitespace and control characters are accepted. For word clk, "myclk " matches at 2
        /// while "a.clk" and "clk_1" do not. startIndex must lie within content, because it goes
        /// straight to IndexOf.
        /// </summary>
        public int NextWordAllChars(string content, string word, int startIndex)
        {
            var index = content.IndexOf(word, startIndex, StringComparison.OrdinalIgnoreCase);
            if (index == -1)
            {
                return -1;
            }

            while (true)
            {
                if ((index > 0 && content[index-1] > ' ' && !char.IsLetterOrDigit(content[index - 1])) ||
                    index + word.Length < content.Length &&
                    (content[index + word.Length] > ' ' && !char.IsLetterOrDigit(content[index + word.Length])))
                {
                    index = content.IndexOf(word, index + 1, StringComparison.OrdinalIgnoreCase);
                    if (index == -1)
                    {
                        return -1;
                    }
                }
                else
                {
                    break;
                }
            }

            return index;
        }

        /// <summary>
        /// True for a fixed set of section ids; every other id, negative ones included, gives
        /// false.
        /// </summary>
        public bool IsProcedureSection(int sectionId)
        {
            return sectionId switch
            {
                0 or
                15 or
                16 or
                18 or
                19 or
                20 or
                21 or
                22 or
                26 or 
                29 => true,
                _ => false
            };
        }

        /// <summary>
        /// True as soon as one character is not whitespace; an empty string gives false and s must
        /// not be null.
        /// </summary>
        public bool HasContent(string s)
        {
            foreach (char c in s)
            {
                if (!char.IsWhiteSpace(c))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Copies text from startIndex through endIndex inclusive, dropping every character up to
        /// and including a space that comes before the first visible character of each line. Each
        /// newline after visible text is kept, but blank lines vanish: "a\n\n  b" becomes "a\nb",
        /// because the second newline arrives while copying is off. endIndex must be below
        /// text.Length.
        /// </summary>
        public string RemoveTextFormat(string text, int startIndex, int endIndex)
        {
            string returnS = "";
            bool canAdd = false;
            for (int i = startIndex; i < endIndex + 1; i++)
            {
                char c = text.ToCharArray()[i];

                if (!canAdd && c > ' ')
                {
                    canAdd = true;
                }

                if (canAdd)
                {
                    returnS += text.Substring(i, 1);
                }

                if (canAdd && c == '\n')
                {
                    canAdd = false;
                }
            }

            return returnS;
        }

        /// <summary>
        /// Matches when test is a substring of any entry, not only an equal one; an empty list
        /// gives false.
        /// </summary>
        public bool ContainsString(List<string> list, string test)
        {
            foreach (var comparer in list)
            {
                if (comparer.Contains(test))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Two errors count as the same when Description, File and StartLine are equal; other
        /// fields are not compared.
        /// </summary>
        public bool ContainsError(List<ErrorListItemModel> list, ErrorListItemModel test)
        {
            foreach (var comparer in list)
            {
                if (comparer.Description == test.Description && comparer.File == test.File && comparer.StartLine == test.StartLine)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Splits text into identifier-like words: a word starts at a letter or underscore and
        /// continues through letters, digits and underscores, so leading digits are skipped. Unless
        /// ignoreString is set, quoted text is left out. Example: a_1 := 2x + "y z"; yields a_1 and
        /// x.
        /// </summary>
        public static List<string> CreateWordList(string text, bool ignoreString = false)
        {
            var list = new List<string>();
            int startIndex = 0;
            bool inWord = false;
            bool inString = false;
            for (int i = 0; i < text.Length; i++)
            {
                // For an s" prefix, i jumps to the nearer of the closing quote and the end of the
                // line. When neither follows, the rest of the text is skipped.
                if (!ignoreString && text[i] == 's' && i < text.Length - 1 && text[i + 1] == '"')
                {
                    int index = text.IndexOf('"', i + 2);
                    if (index == -1 || index < text.IndexOf('\n', i + 2))
                    {
                        index = text.IndexOf('\n', i + 2);
                    }

                    if (index == -1)
                    {
                        index = text.Length;
                    }

                    i = index;
                    continue;
                }

                if (!ignoreString)
                {
                    if (text[i] == '\'' || text[i] == '\"')
                    {
                        // An opening quote starts quoted text only if a quote of either kind
                        // follows it somewhere; a lone quote with none after it is treated as an
                        // ordinary character. Either quote kind closes the text.
                        bool strIgnore = true;
                        if (!inString)
                        {
                            for (int j = i + 1; j < text.Length && (text[j] != '\'' && text[j] != '\"'); j++)
                            {
                                if (j == text.Length - 1)
                                {
                                    strIgnore = false;
                                }
                            }
                        }

                        if (strIgnore)
                        {
                            inString = !inString;
                            // Entering quoted text ends a word in progress at the quote.
                            if (inString && inWord)
                            {
                                list.Add(text.Substring(startIndex, i - startIndex));
                                inWord = false;
                            }
                        }
                    }
                }

                if (inString)
                {
                    continue;
                }

                if (char.IsLetterOrDigit(text[i]) || text[i] == '_')
                {
                    if (!inWord && !char.IsDigit(text[i]))
                    {
                        startIndex = i;
                        inWord = true;
                    }
                }
                else
                {
                    if (inWord)
                    {
                        list.Add(text.Substring(startIndex, i - startIndex));
                        inWord = false;
                    }
                }
            }

            // A word running to the end of text is added here, since no following character closed
            // it.
            if (!inString && inWord)
            {
                list.Add(text.Substring(startIndex, text.Length - startIndex));
            }
            return list;
        }

        /// <summary>
        /// Extracts words from a's Type: when the type ends in ')' only the part from the first '('
        /// is tokenized, and when it contains ':' the whole type is tokenized, replacing the first
        /// result. For "vec(7 downto 0)" this gives downto; with neither feature the list is empty.
        /// A type ending in ')' must contain '('.
        /// </summary>
        public static List<string> GetTypeWords(Attribute a)
        {
            var wordList = new List<string>();
            var type = a.Type;
            if (type.IndexOf(')') > -1 && type.IndexOf(')') == type.Length - 1)
            {
                wordList = CreateWordList(type.Substring(type.IndexOf('(')));
            }
            if (type.IndexOf(':') > -1)
            {
                wordList = CreateWordList(type);
            }
            return wordList;
        }

        /// <summary>
        /// Returns the line of index within text, counted as the '\n' characters before it, which
        /// is zero-based when addCommentLine is false. With addCommentLine, each
        /// Analyze.CommentLine entry [line, count] whose line is at or before that value adds
        /// count, the last such entry is taken off again when its line equals the value exactly,
        /// and one is added. Example: two newlines and entries [1,2] and [2,1] give 2+2+1-1+1 = 5.
        /// A null text or out-of-range index returns 0.
        /// </summary>
        public int LineFromIndex(int index, string? text, bool addCommentLine)
        {
            if (text != null && index < text.Length && index > -1)
            {
                var changeableLine = System.Text.RegularExpressions.Regex.Matches(text.Substring(0, index), "\n").Count;
                if (addCommentLine)
                {
                    int oldIndex = changeableLine;
                    int i = 0;
                    for (; i < Analyze.CommentLine.Count() && Analyze.CommentLine[i][0] <= oldIndex; i++)
                    {
                        changeableLine += Analyze.CommentLine[i][1];
                    }
                    if (i > 0)
                    {
                        i--;
                    }

                    if (i > -1 && Analyze.CommentLine.Count > 0 && Analyze.CommentLine[i][0] == oldIndex)
                    {
                        changeableLine -= Analyze.CommentLine[i][1];
                    }

                    changeableLine++;
                }
                return changeableLine;
            }
            return 0;
        }

        /// <summary>
        /// Maps a position in text without the spans listed in Analyze.CommentIndexAndLength to the
        /// full text by adding the length [1] of every entry whose start [0] lies before index.
        /// With one entry [10, 5], index 12 becomes 17 and index 8 stays 8. A negative index is
        /// returned as is.
        /// </summary>
        public int RealIndex(int index)
        {
            if (index > -1)
            {
                int counter = 0;
                //Possible because it is sorted
                for (int i = 0; i < Analyze.CommentIndexAndLength.Count && Analyze.CommentIndexAndLength[i][0] < index; i++)
                {
                    counter += Analyze.CommentIndexAndLength[i][1];
                }
                return index + counter;
            }

            return index;
        }

        /// <summary>
        /// Inverse of RealIndex: walks the entries while their start, shifted by the lengths
        /// already passed, lies before index, and subtracts those lengths. With one entry [10, 5],
        /// 17 gives 12, and an index inside the span such as 13 gives 8.
        /// </summary>
        public int TextIndex(int index)
        {
            if (index > -1)
            {
                int counter = 0;
                //Possible because it is sorted
                for (int i = 0; i < Analyze.CommentIndexAndLength.Count && Analyze.CommentIndexAndLength[i][0] + counter < index; counter += Analyze.CommentIndexAndLength[i][1] ,i++)
                {
                }
                return index - counter;
            }

            return index;
        }

        /// <summary>
        /// Locates in wholeText the line of subText that holds subIndex, trimmed of leading and
        /// trailing characters below '!', by an ordinal search for its first occurrence. Returns
        /// alternative when wholeText is null, subIndex is past subText, the trimmed line is empty,
        /// or it is not found. Example: subText "ab\n  cd\n" with subIndex 5 searches for "cd".
        /// </summary>
        public int GetWholeTextIndex(string wholeText, string subText, int subIndex, int alternative)
        {
            if (wholeText != null)
            {
                if (subText.Length <= subIndex)
                {
                    return alternative;
                }
                // A subIndex on a newline moves one back so the line that newline ends is used;
                // only at position 0 does it move forward instead.
                if (subText[subIndex] == '\n')
                {
                    if (subIndex > 0)
                    {
                        subIndex--;
                    }
                    else if (subIndex < subText.Length - 1)
                    {
                        subIndex++;
                    }
                }
                var startindex = subText.LastIndexOf('\n', subIndex);
                if (startindex == -1)
                {
                    startindex = 0;
                }
                // Without a visible character between startindex and the end of subText this stops
                // at the end.
                while (startindex < subText.Length && subText[startindex] < '!') { startindex++; }

                var endindex = subText.IndexOf('\n', subIndex);
                if (endindex == -1)
                {
                    endindex = subText.Length - 1;
                }
                // endindex steps back over the newline and trailing blanks onto the last visible
                // character, and the increment makes it an exclusive end.
                while (endindex > -1 && subText[endindex] < '!') { endindex--; }
                endindex++;

                if (endindex - startindex > 0 && startindex > -1 && startindex < subText.Length)
                {
                    var temp = wholeText.IndexOf(subText.Substring(startindex, endindex - startindex), StringComparison.Ordinal);
                    if (temp == -1)
                    {
                        return alternative;
                    }
                    return temp;
                }
            }
            return alternative;
        }

        /// <summary>
        /// Counts recursive lookups in GetFunctionCollection; AddFunctionVariables resets it, and
        /// after 100 lookups further calls return null, which also ends chains of functions that
        /// name each other.
        /// </summary>
        private int _addVariableCounter;
        /// <summary>
        /// Finds the entry with Id processId in the current file and returns a new SignalCollection
        /// built from it. With searchVariables, the AdditionalList items of each function named in
        /// its Functions, resolved by GetFunctionCollection, are appended to its SignalList unless
        /// their Prefix is 1. Returns null when the current file is not in Root.AnalyzableFiles or
        /// no entry has that Id; ownAList replaces the current file's Attributes.
        /// </summary>
        public SignalCollection? AddFunctionVariables(int processId, bool searchVariables, List<SignalCollection>? ownAList = null)
        {
            _addVariableCounter = 0;
            var currentFileNumber = Analyze.CurrentFile.Root.AnalyzableFiles.IndexOf(Analyze.CurrentFile);
            if (currentFileNumber > -1)
            {
                var mySignalCollections = new List<List<SignalCollection>>();
                // Files are walked last to first and each list filled back to front, and both are
                // reversed afterwards, so mySignalCollections[i][j] lines up with entry j of file
                // i.
                for (int i = Analyze.CurrentFile.Root.AnalyzableFiles.Count-1; i >= 0; i--)
                {
                    var sectionList = new List<SignalCollection>();
                    List<SignalCollection> content;
                    if (i == currentFileNumber)
                    {
                        if (ownAList == null)
                        {
                            content = Analyze.CurrentFile.Root.AnalyzableFiles[i].Attributes;
                        }
                        else
                        {
                            content = ownAList;
                        }
                    }
                    else
                    {
                        content = Analyze.CurrentFile.Root.AnalyzableFiles[i].Attributes;
                    }

                    for (int j = content.Count - 1; j >= 0; j--)
                    {
                        sectionList.Add(new SignalCollection(content[j]));
                    }
                    sectionList.Reverse();
                    mySignalCollections.Add(sectionList);
                }

                mySignalCollections.Reverse();
                for (int i = 0; i < mySignalCollections[currentFileNumber].Count; i++)
                {
                    if (mySignalCollections[currentFileNumber][i].Id == processId)
                    {
                        SignalCollection temp_attributes = new SignalCollection(mySignalCollections[currentFileNumber][i]);
                        if (searchVariables)
                        {
                            for (int j = 0; j < temp_attributes.Functions.Count; j++)
                            {
                                var collection = GetFunctionCollection(mySignalCollections, temp_attributes.Functions[j]);
                                if (collection != null)
                                {
                                    foreach (var variableitem in collection.AdditionalList)
                                    {
                                        if (variableitem.Prefix != 1)
                                        {
                                            temp_attributes.SignalList.Add(variableitem);
                                        }
                                    }
                                }
                            }
                        }
                        return temp_attributes;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a new SignalCollection for the first entry, across all files in order, whose
        /// InstanceName equals name, with the AdditionalList of every function it names appended
        /// recursively to its SignalList and no Prefix filter applied. Null when nothing matches or
        /// the counter has reached 100.
        /// </summary>
        private SignalCollection? GetFunctionCollection(List<List<SignalCollection>> mySignalCollections, string name)
        {
            if (_addVariableCounter < 100)
            {
                for (int i = 0; i < mySignalCollections.Count; i++)
                {
                    for (int j = 0; j < mySignalCollections[i].Count; j++)
                    {
                        if (mySignalCollections[i][j].InstanceName == name)
                        {
                            var temp = new SignalCollection(mySignalCollections[i][j]);
                            for (int k = 0; k < temp.Functions.Count; k++)
                            {
                                _addVariableCounter++;
                                var collection = GetFunctionCollection(mySignalCollections, temp.Functions[k]);
                                if (collection != null)
                                {
                                    temp.SignalList.AddRange(collection.AdditionalList);
                                }
                            }

                            return temp;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gathers every SectionId 8 entry across all analyzable files, using ownAList for the
        /// current file, then reverses the result so the last file's last entry comes first. When
        /// CurrentFile is not a ProjectFileVhdp the as-cast yields null, and every file uses its
        /// own Attributes.
        /// </summary>
        public List<SignalCollection> GetComponentList(List<SignalCollection>? ownAList = null)
        {
            var returnVariable = new List<SignalCollection>();
            if (ownAList == null)
            {
                ownAList = Analyze.CurrentFile.Attributes;
            }

            foreach (var file in Analyze.CurrentFile.Root.AnalyzableFiles)
            {
                List<SignalCollection> collection;
                if (file == Analyze.CurrentFile as ProjectFileVhdp)
                {
                    collection = ownAList;
                }
                else
                {
                    collection = file.Attributes;
                }
                returnVariable.AddRange(collection.Where(x => x.SectionId == 8));
            }

            returnVariable.Reverse();
            return returnVariable;
        }

        /// <summary>
        /// Same walk as GetComponentList for SectionId 7 entries, kept in file order without
        /// reversal.
        /// </summary>
        public List<SignalCollection> GetFunctionList(List<SignalCollection>? ownAList = null)
        {
            var returnVariable = new List<SignalCollection>();
            if (ownAList == null)
            {
                ownAList = Analyze.CurrentFile.Attributes;
            }

            foreach (var file in Analyze.CurrentFile.Root.AnalyzableFiles)
            {
                List<SignalCollection> collection;
                if (file == Analyze.CurrentFile as ProjectFileVhdp)
                {
                    collection = ownAList;
                }
                else
                {
                    collection = file.Attributes;
                }
                returnVariable.AddRange(collection.Where(x => x.SectionId == 7));
            }
            return returnVariable;
        }

        

        /// <summary>
        /// Uses the current file with packages and function variables included and no package-only
        /// filter.
        /// </summary>
        public SignalCollection GetSignalList(int processId)
        {
            return GetSignalList(processId, true, false, true, Analyze.CurrentFile, Analyze.CurrentFile.SectionList);
        }

        /// <summary>
        /// Builds a fresh SignalCollection whose SignalList gathers, in order, the process's
        /// signals when processId is not negative and onlyPackages is false, package signals when
        /// includePackage is set, and unless onlyPackages, the signals of the current file's
        /// SectionId 5, 8, 3 and 7 entries plus the AdditionalList of SectionId 7 entries. Every
        /// item is added as a new Attribute; ownList and ownAList default to currentFile's
        /// SectionList and Attributes.
        /// </summary>
        public SignalCollection GetSignalList(int processId, bool includePackage, bool onlyPackages, bool includeFunctions, ProjectFileHdp currentFile, List<Section>? ownList = null, List<SignalCollection>? ownAList = null)
        {
            var returnVariable = new SignalCollection();
            if (ownList == null)
            {
                ownList = currentFile.SectionList;
            }

            if (ownAList == null)
            {
                ownAList = currentFile.Attributes;
            }

            returnVariable = new SignalCollection(0, 0, "", new List<string>(), new List<Attribute>(), 0, 0 , 0);

            if (processId > -1 && !onlyPackages)
            {
                // This lookup reads Analyze.CurrentFile and its own Attributes, whatever
                // currentFile or ownAList was passed in.
                var variables = AddFunctionVariables(processId, includeFunctions);
                if (variables?.SignalList != null)
                {
                    // Reading back to front and then reversing keeps the original order.
                    for (int i = variables.SignalList.Count - 1; i >= 0; i--)
                    {
                        returnVariable.SignalList.Add(new Attribute(variables.SignalList[i]));
                    }
                }
                returnVariable.SignalList.Reverse();
            }
            if (returnVariable.SignalList != null)
            {
                if (includePackage)
                {
                    // The words of each SectionId 30 section's Parameter form the accepted
                    // InstanceNames; with no such section, every SectionId 4 entry is accepted.
                    var packageNames = new List<string>();
                    bool packageAvailable = false;
                    foreach (var section in ownList)
                    {
                        if (section.SectionId == 30)
                        {
                            packageAvailable = true;
                            packageNames.AddRange(CreateWordList(section.Parameter));
                        }
                    }

                    foreach (var file in currentFile.Root.AnalyzableFiles)
                    {
                        var hasAtArchitecture = false;
                        var hasAtPackage = false;
                        List<SignalCollection> collection;
                        if (file == currentFile as ProjectFileVhdp)
                        {
                            collection = ownAList;
                        }
                        else
                        {
                            collection = file.Attributes;
                        }
                        // Flags reset per file. A qualifying entry in first position only switches
                        // on hasAtPackage without contributing, after which every later entry of
                        // that file contributes; a qualifying entry elsewhere contributes alone.
                        // Example: entries [4 accepted, 5, 6] add the signals of 5 and 6, while
                        // [3, 4 accepted, 5] add only those of the 4 entry.
                        foreach (var item in collection)
                        {
                            if (hasAtPackage || (item.SectionId == 4 && (!packageAvailable || packageNames.Contains(item.InstanceName))))
                            {
                                if (hasAtArchitecture)
                                {
                                    foreach (var variableitem in item.SignalList)
                                    {
                                        returnVariable.SignalList.Add(new Attribute(variableitem));
                                    }
                                    continue;
                                }
                                hasAtPackage = true;
                            }
                            hasAtArchitecture = true;
                        }
                    }
                }


                if (!onlyPackages)
                {
                    for (int i = 0; i < ownAList.Count; i++)
                    {
                        if (ownAList[i].SectionId == 5 || ownAList[i].SectionId == 8 || ownAList[i].SectionId == 3 || ownAList[i].SectionId == 7)
                        {
                            foreach (var variableitem in ownAList[i].SignalList)
                            {
                                returnVariable.SignalList.Add(new Attribute(variableitem));
                            }
                        }
                        if (ownAList[i].SectionId == 7)
                        {
                            foreach (var variableitem in ownAList[i].AdditionalList)
                            {
                                returnVariable.SignalList.Add(new Attribute(variableitem));
                            }
                        }
                    }
                }
            }

            // Final guard so callers get a non-null SignalList.
            if (returnVariable.SignalList == null)
            {
                returnVariable.SignalList = new List<Attribute>();
            }

            return returnVariable;
        }

        /// <summary>
        /// Collects only Prefix 4 items: first those of the process found by AddFunctionVariables
        /// with function variables, then, file by file, those of SectionId 4 entries in any file
        /// and of SectionId 5 or 7 entries or the entry with Id processId in the current file.
        /// ownAList replaces the current file's Attributes in the second part only.
        /// </summary>
        public SignalCollection GetTypeList(int processId, List<SignalCollection>? ownAList = null)
        {
            var returnVariable = new SignalCollection();
            returnVariable = new SignalCollection(0, 0, "", new List<string>(), new List<Attribute>(), 0, 0, 0);
            if (processId > -1)
            {
                var currentlist = AddFunctionVariables(processId, true);
                if (currentlist?.SignalList != null)
                {
                    for (int i = currentlist.SignalList.Count - 1; i >= 0; i--)
                    {
                        if (currentlist.SignalList[i].Prefix == 4)
                        {
                            returnVariable.SignalList.Add(new Attribute(currentlist.SignalList[i]));
                        }
                    }
                }
                returnVariable.SignalList.Reverse();
            }
            if (returnVariable.SignalList != null)
            {
                for (int i = 0; i < Analyze.CurrentFile.Root.AnalyzableFiles.Count; i++)
                {
                    List<SignalCollection> content;
                    if (Analyze.CurrentFile.Root.AnalyzableFiles[i] == Analyze.CurrentFile)
                    {
                        if (ownAList != null)
                        {
                            content = ownAList;
                        }
                        else
                        {
                            content = Analyze.CurrentFile.Attributes;
                        }
                    }
                    else
                    {
                        content = Analyze.CurrentFile.Root.AnalyzableFiles[i].Attributes;
                    }

                    for (int j = 0; j < content.Count; j++)
                    {
                        if ((Analyze.CurrentFile.Root.AnalyzableFiles[i] == Analyze.CurrentFile && content[j].SectionId == 5) || content[j].SectionId == 4 || (Analyze.CurrentFile.Root.AnalyzableFiles[i] == Analyze.CurrentFile && content[j].SectionId == 7) || (Analyze.CurrentFile.Root.AnalyzableFiles[i] == Analyze.CurrentFile && content[j].Id == processId))
                        {
                            foreach (var variableitem in content[j].SignalList)
                            {
                                if (variableitem.Prefix == 4)
                                {
                                    returnVariable.SignalList.Add(new Attribute(variableitem));
                                }
                            }
                        }
                    }
                }
            }

            return returnVariable;
        }

        /// <summary>
        /// Returns the SectionId 3 and 8 signals of one file from an already built per-file list,
        /// adding the same Attribute objects rather than new ones. A null list or an out-of-range
        /// fileNumber gives an empty collection.
        /// </summary>
        public SignalCollection GetPinList(int fileNumber, List<List<SignalCollection>> signalCollections)
        {
            var returnVariable = new SignalCollection(0, 0, "", new List<string>(), new List<Attribute>(), 0, 0, 0);
            if (signalCollections != null)
            {
                if (signalCollections.Count > fileNumber && fileNumber > -1)
                {
                    for (int j = 0; j < signalCollections[fileNumber].Count; j++)
                    {
                        if (signalCollections[fileNumber][j].SectionId == 3 || signalCollections[fileNumber][j].SectionId == 8)
                        {
                            foreach (var variableitem in signalCollections[fileNumber][j].SignalList)
                            {
                                returnVariable.SignalList.Add(variableitem);
                            }
                        }
                    }
                }
            }
            return returnVariable;
        }

        /// <summary>
        /// Flattens every SectionId 6 entry of every file, in file then entry order.
        /// </summary>
        public List<SignalCollection> GetAllProcesss(List<List<SignalCollection>> signalCollections)
        {
            var returnVariable = new List<SignalCollection>();
            if (signalCollections != null)
            {
                for (int i = 0; i < signalCollections.Count; i++)
                {
                    for (int j = 0; j < signalCollections[i].Count; j++)
                    {
                        if (signalCollections[i][j].SectionId == 6)
                        {
                            returnVariable.Add(signalCollections[i][j]);
                        }
                    }
                }
            }
            return returnVariable;
        }

        /// <summary>
        /// Returns signal names of the first file whose first entry is named name, or whose first
        /// entry has SectionId 3 when name equals Root.Header. Names from that first entry come
        /// first, then those of the file's first SectionId 25 entry; later files are not searched,
        /// and no match gives an empty list.
        /// </summary>
        public List<string> GetComponentIOs(string name)
        {
            var returnVariable = new List<string>();
            foreach (var file in Analyze.CurrentFile.Root.AnalyzableFiles)
            {
                if (file.Attributes.Count > 0)
                {
                    if (file.Attributes[0].InstanceName == name || (file.Attributes[0].SectionId == 3 && name == Analyze.CurrentFile.Root.Header))
                    {
                        foreach (var variableitem in file.Attributes[0].SignalList)
                        {
                            returnVariable.Add(variableitem.Name);
                        }

                        foreach (var collection in file.Attributes)
                        {
                            if (collection.SectionId == 25)
                            {
                                foreach (var variableitem in collection.SignalList)
                                {
                                    returnVariable.Add(variableitem.Name);
                                }
                                return returnVariable;
                            }
                        }
                        return returnVariable;
                    }
                }
            }
            return returnVariable;
        }

        /// <summary>
        /// Names of the signals of the first SectionId 7 entry called name, searching files in
        /// order; empty when none matches.
        /// </summary>
        public List<string> GetFunctionIOs(string name)
        {
            var returnVariables = new List<string>();
            foreach (var file in Analyze.CurrentFile.Root.AnalyzableFiles)
            {
                foreach (var collection in file.Attributes)
                {
                    if (collection.SectionId == 7 && collection.InstanceName == name)
                    {
                        foreach (var variableitem in collection.SignalList)
                        {
                            returnVariables.Add(variableitem.Name);
                        }
                        return returnVariables;
                    }
                }
            }
            return returnVariables;
        }
    }
}
