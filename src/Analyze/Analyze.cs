using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelroFen.Create.Sections;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.Analyze
{
    /// <summary>
    /// The VHDP parser. ReadFile strips the comments (WholeText) and keeps where they were, so
    /// positions map back to the file (RealIndex, LineFromIndex). GetSectionList turns WholeText
    /// into the flat, document-ordered Section list: Id is the list position, SectionId the index
    /// in Sections.VhdpSections, Layer the nesting depth (top level 0), Index the position just
    /// after the keyword, BracketIndex the '{' and EndIndex the closing '}' (or ';'), Parameter
    /// the text in the round brackets and Content the text in the braces, in which every nested
    /// section is one "[%$InnerNext$%]" line (Else/Elsif continue the If's line; Package, Generic
    /// and Include leave none). It also fills AllSignals and, if asked, runs ErrorCheck.
    /// </summary>
    public class Analyze
    {
        public const string NextMarker = "[%$InnerNext$%]";

        /// <summary>
        /// Section text with the nested sections blanked out, by section id; positions match
        /// WholeText, so declarations found in it keep their place.
        /// </summary>
        internal readonly Dictionary<int, (string Text, int Offset)> OwnText = new();

        public Analyze()
        {
            AnalyzerTools = new AnalyzerTools(this);
            SignalAnalyzer = new SignalAnalyzer(this);
            ErrorCheck = new ErrorCheck(this);
        }

        public Analyze(ProjectFileHdp? file) : this()
        {
            CurrentFile = file!;
        }

        public string WholeText { get; set; } = "";
        public ProjectFileHdp CurrentFile { get; set; } = null!;
        public List<ErrorListItemModel> ErrorList { get; set; } = new();
        public List<string> MissingComponents { get; set; } = new();
        public List<Section> SectionList { get; set; } = new();
        public List<SignalCollection> AllSignals { get; set; } = new();

        /// <summary>
        /// {line in WholeText, line breaks removed there} for every comment that spanned lines.
        /// </summary>
        public List<int[]> CommentLine { get; set; } = new();

        /// <summary>
        /// {index in WholeText, removed length} for every comment, sorted.
        /// </summary>
        public List<int[]> CommentIndexAndLength { get; set; } = new();

        public AnalyzerTools AnalyzerTools { get; set; }
        public SignalAnalyzer SignalAnalyzer { get; set; }
        public ErrorCheck ErrorCheck { get; set; }

        public void ReadFile(string text)
        {
            CommentLine = new List<int[]>();
            CommentIndexAndLength = new List<int[]>();
            WholeText = StripComments(text, false, true);
        }

        /// <summary>
        /// Removes "--" (Verilog: "//") line comments and "/* */" comments; line breaks stay
        /// unless they were inside a block comment. Text in double quotes is kept as it is.
        /// </summary>
        public string RemoveComment(string text, bool verilog = false) => StripComments(text, verilog, false);

        private string StripComments(string text, bool verilog, bool track)
        {
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                char next = i + 1 < text.Length ? text[i + 1] : '\0';
                int end = -1;
                if (c == '"')
                {
                    int close = text.IndexOf('"', i + 1);
                    if (close < 0) close = text.Length - 1;
                    result.Append(text, i, close - i + 1);
                    i = close;
                    continue;
                }
                if ((verilog ? c == '/' && next == '/' : c == '-' && next == '-'))
                {
                    end = text.IndexOf('\n', i);
                    if (end < 0) end = text.Length;
                }
                else if (c == '/' && next == '*')
                {
                    end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    end = end < 0 ? text.Length : end + 2;
                }
                if (end < 0)
                {
                    result.Append(c);
                    continue;
                }
                if (track)
                {
                    CommentIndexAndLength.Add(new[] { result.Length, end - i });
                    int lines = text.AsSpan(i, end - i).Count('\n');
                    if (lines > 0)
                    {
                        int line = 0;
                        for (int j = 0; j < result.Length; j++) if (result[j] == '\n') line++;
                        CommentLine.Add(new[] { line, lines });
                    }
                }
                i = end - 1;
            }
            return result.ToString();
        }

        /// <summary>
        /// Removes Verilog compiler directives (`define, `include, `timescale, ...); the lines stay.
        /// </summary>
        public string RemoveDefines(string text)
        {
            var lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
                if (lines[i].TrimStart().StartsWith('`')) lines[i] = lines[i].EndsWith('\r') ? "\r" : "";
            return string.Join('\n', lines);
        }

        public int RealIndex(int index) => AnalyzerTools.RealIndex(index);

        /// <summary>
        /// The line of an index; with addCommentLine the line in the file, counted from 1.
        /// </summary>
        public int LineFromIndex(int index, string? text, bool addCommentLine = true) =>
            AnalyzerTools.LineFromIndex(index, text, addCommentLine);

        public bool ContainsError(List<ErrorListItemModel> list, ErrorListItemModel item) => AnalyzerTools.ContainsError(list, item);

        public int GetWholeTextIndex(string wholeText, string subText, int subIndex, int alternative) =>
            AnalyzerTools.GetWholeTextIndex(wholeText, subText, subIndex, alternative);

        /// <summary>
        /// Parses WholeText into SectionList and AllSignals. With errorCheck (and a file in a
        /// project) the checks of ErrorCheck add their findings to ErrorList.
        /// </summary>
        public List<Section> GetSectionList(bool errorCheck)
        {
            SectionList = new List<Section>();
            OwnText.Clear();
            ParseRange(0, WholeText.Length, 0);
            AllSignals = SignalAnalyzer.CreateSignalList();

            if (CurrentFile is { HasRoot: true } && CurrentFile.IsValid())
            {
                var components = AnalyzerTools.GetComponentList(AllSignals).Select(x => x.InstanceName).ToList();
                foreach (var section in SectionList.Where(x => x.SectionId == 2 && x.InstanceName != ""))
                    if (!components.Contains(section.InstanceName) && !MissingComponents.Contains(section.InstanceName))
                        MissingComponents.Add(section.InstanceName);

                if (errorCheck)
                {
                    ErrorCheck.CheckSectionStructure(SectionList);
                    ErrorCheck.ElseElsifCheck(SectionList);
                    ErrorCheck.CheckNewFunctions(SectionList);
                    ErrorCheck.CheckSignalNames(SectionList, AllSignals);
                }
            }
            return SectionList;
        }

        private static readonly HashSet<int> Chained = new() { 11, 12, 19, 20 };
        private static readonly HashSet<int> NoMarker = new() { 4, 25, 30 };

        /// <summary>
        /// Adds the sections found in [start, end) at the given layer and returns the text of the
        /// range with each of them replaced as the class summary says.
        /// </summary>
        private string ParseRange(int start, int end, int layer, bool parameterOnly = false)
        {
            var content = new StringBuilder();
            int pos = start;
            for (int search = start; search < end;)
            {
                var next = AnalyzerTools.Next_section(search);
                if (next[0] < 0 || next[1] >= end) break;
                int keyword = next[1];
                if (!AtStatementStart(keyword, start))
                {
                    search = keyword + 1;
                    continue;
                }

                if (parameterOnly && !NoMarker.Contains(next[0]) || ParseSection(next[0], keyword, end, layer) is not { } section)
                {
                    search = keyword + 1;
                    continue;
                }
                content.Append(WholeText, pos, keyword - pos);
                if (!NoMarker.Contains(section.SectionId) && !Chained.Contains(section.SectionId))
                    content.Append('\n').Append(NextMarker).Append('\n');
                pos = Math.Min(end, section.EndIndex + 1);
                search = pos;
            }
            content.Append(WholeText, pos, Math.Max(0, end - pos));
            return content.ToString();
        }

        /// <summary>
        /// A keyword starts a section only at the start of a statement: after '{', '}', ';', '(' or
        /// ',' (Package, Generic and Include inside brackets), or at the start of the range.
        /// </summary>
        private bool AtStatementStart(int index, int start)
        {
            int i = index - 1;
            while (i >= start && char.IsWhiteSpace(WholeText[i])) i--;
            return i < start || WholeText[i] is '{' or '}' or ';' or '(' or ',';
        }

        /// <summary>
        /// The section whose keyword is at keyword, or null when no '(', '{' or ';' follows the
        /// keyword and its optional name (then the word is code, e.g. a signal named step).
        /// </summary>
        private Section? ParseSection(int sectionId, int keyword, int end, int layer)
        {
            var name = Sections.VhdpSections[sectionId];
            int i = SkipSpace(keyword + name.Length, end);
            int nameEnd = i;
            while (nameEnd < end && (char.IsLetterOrDigit(WholeText[nameEnd]) || WholeText[nameEnd] == '_')) nameEnd++;
            int after = SkipSpace(nameEnd, end);
            string instanceName = "";
            if (nameEnd > i && after < end && WholeText[after] is '(' or '{' or ';')
            {
                instanceName = WholeText.Substring(i, nameEnd - i);
                i = after;
            }
            if (i >= end || WholeText[i] is not ('(' or '{' or ';')) return null;

            var section = new Section(SectionList.Count, sectionId, name, keyword + name.Length, end - 1, -1, layer, "", "", instanceName);
            SectionList.Add(section);

            if (i < end && WholeText[i] == '(')
            {
                int close = Matching(i, end, '(', ')');
                // Package, Generic and Include in the brackets are sections of their own.
                var parameter = ParseParameter(i + 1, close, layer + 1, sectionId);
                section.Parameter = sectionId == 24 ? parameter : Format(parameter);
                i = SkipSpace(close + 1, end);
                section.EndIndex = Math.Min(close, end - 1);
            }

            if (i < end && WholeText[i] == '{')
            {
                int close = Matching(i, end, '{', '}');
                section.BracketIndex = i;
                section.EndIndex = Math.Min(close, end - 1);
                string inner;
                if (sectionId == 24)
                    inner = WholeText.Substring(i + 1, Math.Max(0, close - i - 1));
                else
                {
                    int first = SectionList.Count;
                    inner = ParseRange(i + 1, close, layer + 1);
                    var own = new StringBuilder(WholeText.Substring(i + 1, Math.Max(0, close - i - 1)));
                    foreach (var child in SectionList.Skip(first).Where(x => x.Layer == layer + 1))
                    {
                        int from = WholeText.LastIndexOf(child.Name, child.Index, StringComparison.OrdinalIgnoreCase) - i - 1;
                        for (int k = Math.Max(0, from); k <= child.EndIndex - i - 1 && k < own.Length; k++)
                            if (own[k] != '\n') own[k] = ' ';
                    }
                    OwnText[section.Id] = (own.ToString(), i + 1);
                }
                section.Content = sectionId == 24 ? inner.Trim() : Format(inner);
            }
            else if (i < end && WholeText[i] == ';')
            {
                section.EndIndex = i;
            }
            return section;
        }

        private string ParseParameter(int start, int end, int layer, int parentId)
        {
            if (parentId is not (3 or 8)) return WholeText.Substring(start, Math.Max(0, end - start));
            return ParseRange(start, end, layer, true).Replace("\n" + NextMarker + "\n", "");
        }

        private int SkipSpace(int i, int end)
        {
            while (i < end && char.IsWhiteSpace(WholeText[i])) i++;
            return i;
        }

        /// <summary>
        /// The bracket that closes the one at open, skipping text in double quotes; end - 1 if it
        /// is missing.
        /// </summary>
        private int Matching(int open, int end, char openChar, char closeChar)
        {
            int depth = 0;
            for (int i = open; i < end; i++)
            {
                char c = WholeText[i];
                if (c == '"')
                {
                    int close = WholeText.IndexOf('"', i + 1);
                    if (close < 0 || close >= end) break;
                    i = close;
                }
                else if (c == openChar) depth++;
                else if (c == closeChar && --depth == 0) return i;
            }
            return end - 1 >= open ? end - 1 : open;
        }

        /// <summary>
        /// Removes the indentation of every line and the blank lines at both ends.
        /// </summary>
        private static string Format(string text)
        {
            var lines = text.Replace("\r", "").Split('\n').Select(x => x.Trim()).ToList();
            for (int i = lines.Count - 1; i > 0; i--)
                if (lines[i].Length == 0 && lines[i - 1].Length == 0) lines.RemoveAt(i);
            return string.Join("\n", lines).Trim('\n', ' ');
        }
    }
}
