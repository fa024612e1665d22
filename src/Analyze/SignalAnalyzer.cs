/*
 * Extracts VHDL-style declarations from text and groups them into one SignalCollection per scope
 * of the owning Analyze's SectionList. GetSignalList splits text into ';' statements with
 * Statements, classifies each one by its leading keyword and returns one Attribute per declared
 * name, with Index pointing back into WholeText through the offset it is given. CreateSignalList
 * walks SectionList in document order and keeps a stack of enclosing scopes, so each section's
 * declarations land in its own collection or in the nearest enclosing one. Own and ParameterOffset
 * supply the positions, and both depend on Analyze.GetSectionList having filled OwnText and
 * SectionList first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelroFen.Create.Sections;

namespace MelroFen.Analyze
{
    /// <summary>
    /// Reads declarations into Attributes and gathers them per section (CreateSignalList).
    /// Prefix: 0 port, 1 signal, 2 variable, 3 constant, 4 type.
    /// </summary>
    public class SignalAnalyzer
    {
        /// <summary>
        /// Creates a fresh Analyze whose SectionList is empty, so this instance is only useful for
        /// GetSignalList on text it is handed.
        /// </summary>
        public SignalAnalyzer()
        {
            Analyze = new Analyze();
        }

        public SignalAnalyzer(Analyze analyze)
        {
            Analyze = analyze;
        }

        public Analyze Analyze { get; set; }

        /// <summary>
        /// Maps a leading keyword to its prefix. Both "alias" and "file" count as signals, and
        /// "shared" counts as a variable.
        /// </summary>
        private static readonly Dictionary<string, int> Keywords = new(StringComparer.OrdinalIgnoreCase)
        {
            { "signal", 1 }, { "variable", 2 }, { "shared", 2 }, { "constant", 3 }, { "type", 4 }, { "subtype", 4 },
            { "alias", 1 }, { "file", 1 }
        };

        private static readonly string[] Directions = { "IN", "OUT", "INOUT", "BUFFER" };

        /// <summary>
        /// The declarations in text, separated by ';': "a, b : IN STD_LOGIC := '0'" (ports),
        /// "SIGNAL x : T", "VARIABLE v : T", "CONSTANT c : T := 1", "TYPE t IS (...)". A declaration
        /// keyword sets the prefix, otherwise prefix is used. With onlyDeclarations (e.g. a VHDL
        /// package) statements without such a keyword are skipped. Type is the type's name and Range
        /// what follows it ("(3 downto 0)", "range 0 to 3"). Index is the name's position in
        /// text plus indexOffset.
        /// </summary>
        public List<Attribute> GetSignalList(string text, bool ports = false, int prefix = 1, int indexOffset = 0,
            bool onlyDeclarations = false)
        {
            var list = new List<Attribute>();
            // Each statement is read on its own, and start is its position in text, which is why
            // Index adds start.
            foreach (var (start, length) in Statements(text))
            {
                var statement = text.Substring(start, length);
                int i = 0;
                while (i < statement.Length && char.IsWhiteSpace(statement[i])) i++;
                var word = Word(statement, i);
                int itemPrefix = prefix;
                if (Keywords.TryGetValue(word, out var keywordPrefix))
                {
                    itemPrefix = keywordPrefix;
                    i += word.Length;
                    // In "shared variable x : T" the word after "shared" is skipped as well, so i
                    // lands on the name.
                    if (word.Equals("shared", StringComparison.OrdinalIgnoreCase))
                    {
                        while (i < statement.Length && char.IsWhiteSpace(statement[i])) i++;
                        i += Word(statement, i).Length;
                    }
                }
                else if (onlyDeclarations && !ports) continue;

                // Type declarations need no colon: "TYPE t IS (a, b)" gives Name t, Type "(a, b)"
                // and Index at t.
                if (itemPrefix == 4)
                {
                    while (i < statement.Length && char.IsWhiteSpace(statement[i])) i++;
                    var typeName = Word(statement, i);
                    int isIndex = AnalyzerTools.NextWord(statement, "is", i + typeName.Length);
                    if (typeName.Length > 0)
                        list.Add(new Attribute(typeName, isIndex < 0 ? "" : statement[(isIndex + 2)..].Trim(), "", "", "", 4, start + i + indexOffset));
                    continue;
                }

                int colon = statement.IndexOf(':', i);
                // Statements with no colon, and statements whose first colon begins ":=" (plain
                // assignments), declare nothing.
                if (colon < 0 || (colon + 1 < statement.Length && statement[colon + 1] == '=')) continue;
                var rest = statement[(colon + 1)..];
                string def = "";
                // For "a, b : IN STD_LOGIC := '0'" the default becomes "'0'" and rest becomes "IN
                // STD_LOGIC". The direction test then gives io "IN", type "STD_LOGIC" and an empty
                // range.
                int assign = rest.IndexOf(":=", StringComparison.Ordinal);
                if (assign > -1)
                {
                    def = rest[(assign + 2)..].Trim();
                    rest = rest[..assign];
                }
                rest = rest.Trim();
                string io = "";
                var first = Word(rest, 0);
                // Directions are only read for ports, and they are stored upper-case whatever the
                // source case was.
                if (ports && Directions.Contains(first, StringComparer.OrdinalIgnoreCase))
                {
                    io = first.ToUpper();
                    rest = rest[first.Length..].Trim();
                }

                var type = Word(rest, 0);
                int nameIndex = i;
                // Names come from between the keyword and the colon, split on ','. Each later name
                // is searched from the end of the one before, so repeated text does not resolve to
                // an earlier position.
                foreach (var part in statement[i..colon].Split(','))
                {
                    var name = part.Trim();
                    int at = statement.IndexOf(name, nameIndex, StringComparison.Ordinal);
                    // Only identifiers are kept, which means a letter or '_' followed by letters,
                    // digits or '_'. A blank part from "a,,b" is dropped.
                    if (name.Length > 0 && (char.IsLetter(name[0]) || name[0] == '_') && name.All(x => char.IsLetterOrDigit(x) || x == '_'))
                        list.Add(new Attribute(name, type, io, rest[type.Length..].Trim(), def, itemPrefix, start + Math.Max(at, 0) + indexOffset));
                    nameIndex = Math.Max(nameIndex, at + name.Length);
                }
            }
            return list;
        }

        /// <summary>
        /// The ranges of the ';'-separated statements of text, brackets and quotes respected.
        /// </summary>
        private static IEnumerable<(int, int)> Statements(string text)
        {
            // Depth counts round brackets so that ';' inside "(a : T; b : T)" does not end the
            // statement, and it is clamped so a stray ')' cannot drive it negative.
            int depth = 0, start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A quoted string is skipped whole; an unclosed quote runs to the end of the text.
                if (c == '"')
                {
                    int close = text.IndexOf('"', i + 1);
                    i = close < 0 ? text.Length - 1 : close;
                }
                else if (c == '(') depth++;
                else if (c == ')') depth = Math.Max(0, depth - 1);
                else if (c == ';' && depth == 0)
                {
                    yield return (start, i - start);
                    start = i + 1;
                }
            }
            // The text after the last ';' counts as a statement only if it is not blank. Empty
            // statements such as ";;" are yielded with length 0 and then skipped by GetSignalList.
            if (start < text.Length && text[start..].Trim().Length > 0) yield return (start, text.Length - start);
        }

        /// <summary>
        /// Returns the run of letters, digits and '_' starting at i, or "" when text[i] is not one
        /// of them.
        /// </summary>
        private static string Word(string text, int i)
        {
            int end = i;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            return text[i..end];
        }

        /// <summary>
        /// One collection per scope of Analyze.SectionList: Main (3) and Component (8) hold their
        /// ports and generics and are followed by a collection (5) with the declarations of their
        /// body; a Package (4) is followed by a collection (5) with its declarations; a Process (6)
        /// holds its variables, also those of nested sections (and a SeqFor's), and the
        /// SeqFunctions it calls; a SeqFunction (7) holds its parameters and keeps what it declares
        /// in AdditionalList; a Function (27) gives a collection (5) with its parameters and
        /// variables. Declarations of other sections go to the enclosing scope.
        /// </summary>
        public List<SignalCollection> CreateSignalList()
        {
            var result = new List<SignalCollection>();
            var scopes = new List<(Section Section, SignalCollection Collection)>();
            foreach (var section in Analyze.SectionList)
            {
                while (scopes.Count > 0 && scopes[^1].Section.Layer >= section.Layer) scopes.RemoveAt(scopes.Count - 1);
                var own = Own(section);
                SignalCollection? collection = null;
                switch (section.SectionId)
                {
                    case 3:
                    case 8:
                        // Main and Component push two collections for the same section, the ports
                        // and then the body at Layer + 1. The body collection is on top of the
                        // stack, so plain declarations in nested sections go to the body.
                        collection = New(section, section.SectionId, GetSignalList(section.Parameter, true, 0, ParameterOffset(section)));
                        result.Add(collection);
                        scopes.Add((section, collection));
                        collection = New(section, 5, Declarations(own, 1));
                        collection.Layer = section.Layer + 1;
                        break;
                    case 25:
                        // A Generic bracket becomes constants at the front of the nearest Main or
                        // Component collection, or of the first collection if there is none.
                        // Because of the continue it is never pushed as a scope.
                        var generics = GetSignalList(section.Parameter, false, 3, ParameterOffset(section));
                        (scopes.LastOrDefault(x => x.Collection.SectionId is 3 or 8).Collection ?? result.FirstOrDefault())?.SignalList.InsertRange(0, generics);
                        continue;
                    case 4:
                        result.Add(New(section, 4, new List<Attribute>()));
                        // A package with no braces takes its declarations from its bracket text
                        // instead.
                        var body = section.Content.Length > 0 ? own : (section.Parameter, ParameterOffset(section));
                        collection = New(section, 5, Declarations(body, 1));
                        collection.InstanceName = "";
                        break;
                    case 6:
                        collection = New(section, 6, GetSignalList(section.Parameter, false, 2, ParameterOffset(section)));
                        collection.SignalList.AddRange(Declarations(own, 2));
                        break;
                    case 7:
                        collection = New(section, 7, Parameters(section));
                        collection.AdditionalList.AddRange(Declarations(own, 2));
                        break;
                    case 27:
                        var parameter = section.Parameter;
                        // When the bracket contains "return", everything up to and including its
                        // first ';' is dropped before parsing, and the offset is shifted by that
                        // length. With no ';' nothing is dropped, because IndexOf gives -1 and
                        // returnEnd is 0.
                        int returnEnd = AnalyzerTools.NextWord(parameter, "return") > -1 ? parameter.IndexOf(';') + 1 : 0;
                        collection = New(section, 5, GetSignalList(parameter[returnEnd..], false, 2, ParameterOffset(section) + returnEnd));
                        collection.Layer = section.Layer + 1;
                        collection.SignalList.AddRange(Declarations(own, 2));
                        break;
                    default:
                        var scope = scopes.Count > 0 ? scopes[^1].Collection : null;
                        if (scope == null) break;
                        // Inside a Process the declarations count as variables; everywhere else
                        // they count as signals. A SeqFunction scope keeps them in AdditionalList.
                        var declared = Declarations(own, scope.SectionId == 6 ? 2 : 1);
                        if (section.SectionId == 29) declared.AddRange(Declarations((section.Parameter, ParameterOffset(section)), 2));
                        (scope.SectionId == 7 ? scope.AdditionalList : scope.SignalList).AddRange(declared);
                        // A named section 1 is recorded once in the Functions of every enclosing
                        // Process and SeqFunction, not only the innermost one.
                        if (section.SectionId == 1 && section.InstanceName != "")
                            foreach (var s in scopes.Where(x => x.Collection.SectionId is 6 or 7))
                                if (!s.Collection.Functions.Contains(section.InstanceName)) s.Collection.Functions.Add(section.InstanceName);
                        break;
                }
                if (collection == null) continue;
                result.Add(collection);
                scopes.Add((section, collection));
            }
            return result;
        }

        /// <summary>
        /// The names a SeqFunction is connected with, "(a, b)"; declarations "a : T" count too.
        /// </summary>
        private List<Attribute> Parameters(Section section)
        {
            // Declarations such as "a : T" are parsed first. Then every bare single-word part of
            // "a, b" that is not yet listed is added as a signal.
            var list = GetSignalList(section.Parameter, false, 1, ParameterOffset(section));
            int offset = ParameterOffset(section), i = 0;
            foreach (var part in section.Parameter.Split(',', ';'))
            {
                var name = part.Trim();
                if (!name.Contains(':') && name.Length > 0 && Word(name, 0) == name && list.All(x => x.Name != name))
                    list.Add(new Attribute(name, "", "", "", "", 1, offset + section.Parameter.IndexOf(name, i, StringComparison.Ordinal)));
                // i follows the start of each part, so IndexOf finds the name inside its own part:
                // for "a, b" it searches "b" from 2 and finds it at 3.
                i += part.Length + 1;
            }
            return list;
        }

        private static SignalCollection New(Section s, int sectionId, List<Attribute> signals) =>
            new(s.Id, sectionId, s.InstanceName, new List<string>(), signals, s.Index, s.EndIndex, s.Layer);

        /// <summary>
        /// Uses the blanked OwnText with its WholeText offset when one exists. Otherwise it uses
        /// Content with offset -1, which Declarations turns into 0, so indices are then relative to
        /// Content.
        /// </summary>
        private (string Text, int Offset) Own(Section section) =>
            Analyze.OwnText.TryGetValue(section.Id, out var own) ? own : (section.Content, -1);

        private List<Attribute> Declarations((string Text, int Offset) own, int prefix) =>
            GetSignalList(own.Text, false, prefix, Math.Max(own.Offset, 0), true);

        /// <summary>
        /// Gives the position just after the first '(' at or after the keyword, or 0 when there is
        /// none. The clamp keeps IndexOf in range if Index is negative or past the end of the text.
        /// </summary>
        private int ParameterOffset(Section section)
        {
            int open = Analyze.WholeText.IndexOf('(', Math.Clamp(section.Index, 0, Analyze.WholeText.Length));
            return open < 0 ? 0 : open + 1;
        }
    }
}
