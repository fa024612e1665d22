/*
 * Runs a set of independent diagnostic passes over the parsed sections and signal collections held
 * by the shared Analyze instance, and appends warnings and errors to Analyze.ErrorList instead of
 * returning results. Each pass finds a position in Analyze.WholeText, turns it into a line with
 * LineFromIndex and a column with RealIndex, and adds the ErrorListItemModel only when
 * ContainsError does not already report an equal entry. The passes check section nesting against
 * the _innerCheck table, Else/Elsif placement, names that are unknown or declared twice, signals
 * that appear only where they are declared, and C-style operators. They read CurrentFile,
 * SectionList, AllSignals and WholeText from Analyze, so these must be filled before any check
 * runs; CheckSectionStructure also calls CheckThreadInThread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelroFen.Create.Sections;
using MelroFen.Models;

namespace MelroFen.Analyze
{
    /// <summary>
    /// Holds no analysis state apart from the Analyze reference and three lookup tables, so one
    /// instance can run any of its checks in any order against whatever Analyze currently holds.
    /// </summary>
    public class ErrorCheck
    {
        /// <summary>
        /// Shared analysis context: every section list, signal collection, text position and the
        /// error list come from here, so swapping it between checks changes what later checks read
        /// and where they write.
        /// </summary>
        public Analyze Analyze { get; set; }
        /// <summary>
        /// Built-in type names exposed publicly; each entry also appears in _vhdlNames, which is
        /// the list CheckSignalNames filters against.
        /// </summary>
        public string[] VhdlTypes = new[] {"std_logic_vector", "std_ulogic_vector", "std_logic", "bit_vector", "bit", "boolean", "natural", "positive", "integer", "real", "character", "string", "unsigned", "signed" };


        /// <summary>
        /// The ordinal of each member is both the SectionId value compared throughout this class
        /// and the row index into _innerCheck. The order must therefore stay fixed: NewFunction is
        /// 1, If 10, Else 11, Elsif 12, StepIf 18, StepElsif 19 and StepElse 20, which matches the
        /// literal ids used in CheckNewFunctions and ElseElsifCheck.
        /// </summary>
        public enum Se
        {
            Wait,
            NewFunction,
            NewComponent,
            Main,
            Package,
            AttributeDeclaration,
            Process,
            SeqFunction,
            Component,
            FunctionContent,
            If,
            Else,
            Elsif,
            Case,
            When,
            Step,
            SeqWhile,
            Class,
            StepIf,
            StepElsif,
            StepElse,
            StepCase,
            StepWhen,
            For,
            Vhdl,
            Generic,
            Thread,
            Function,
            Connections,
            SeqFor,
            Include,
            Generate,
            While,
            ParWhile,
            ParFor,
            /// <summary>
            /// Numbered 35, one past the last row of _innerCheck, so it never indexes a row; inside
            /// rows it only fills the slots after the allowed parents.
            /// </summary>
            None
        }

        /// <summary>
        /// Words that CheckSignalNames accepts in any section without a declaration: language
        /// keywords, attributes, units, library and package names, functions of the standard
        /// packages, and a few short words such as x, s, b, o and clk. Matching uses
        /// ordinal-ignore-case comparison, so the casing here does not matter. Repeated entries
        /// such as "open" and "delayed" change nothing, because the list only feeds an Except
        /// filter.
        /// </summary>
        readonly string[] _vhdlNames =
        {
            "in", "out", "inout", "buffer", "return", "exit", "null", "not", "rising_edge", "falling_edge", "and", "nand", "or", "nor", "xor", "xnor", "length", "to_integer", "abs", "resize","to_bit", "to_bitvector", "to_stdlogicvector", "to_unsigned", "to_signed", "to", "downto", "signal", "constant", "variable", "range", "others", "type", "record", "array", "generate", "begin", "with", "select", "port", "map", "end", "name", "entity", "is", "library", "use", "of", "architecture", "function", "do", "then", "loop", "break", "default", "std_logic_vector", "std_ulogic_vector", "std_logic", "std_ulogic", "bit_vector", "bit", "boolean", "natural", "positive", "integer", "real", "character", "string", "unsigned", "signed", "clk", "signals", "innernext", "x", "s", "b", "o", "reverse_range", "alias", "true", "false", "open", "ieee", "work", "all", "std_logic_1164", "std_logic_textio", "std_logic_arith", "std_logic_misc", "strength", "minomax", "strength_map", "drive", "sense", "STD_LOGIC_VECTORtoBIT_VECTOR", "STD_ULOGIC_VECTORtoBIT_VECTOR", "STD_ULOGICtoBIT", "AND_REDUCE", "NAND_REDUCE", "OR_REDUCE", "NOR_REDUCE", "XOR_REDUCE", "XNOR_REDUCE", "fun_BUF3S", "fun_BUF3SL", "fun_MUX2x1", "fun_MAJ23", "fun_WiredX", "numeric_bit", "numeric_std", "std_logic_signed", "std_logic_unsigned", "math_real", "math_complex", "SMALL_INT", "SHL", "SHR", "CONV_INTEGER", "CONV_UNSIGNED", "CONV_SIGNED", "CONV_STD_LOGIC_VECTOR", "EXT", "SXT", "MATH_E", "MATH_1_E", "MATH_PI", "MATH_1_PI", "MATH_LOG_OF_2", "MATH_LOG_OF_10", "MATH_LOG2_OF_E", "MATH_LOG10_OF_E", "MATH_SQRT2", "MATH_SQRT1_2", "MATH_SQRT_PI", "MATH_DEG_TO_RAD", "MATH_RAD_TO_DEG", "FOREIGN", "subtype", "attribute", "SIGN", "CEIL", "FLOOR", "ROUND", "FMAX", "FMIN", "UNIFORM", "procedure", "SRAND", "RAND", "GET_RAND_MAX", "SQRT", "CBRT", "EXP", "LOG", "LOG2", "LOG10", "SIN", "COS", "TAN", "ASIN", "ACOS", "ATAN", "ATAN2", "SINH", "COSH", "TANH", "ASINH", "ACOSH", "ATANH", "assert", "severity", "base", "left", "right", "high", "low", "ascending", "image", "value", "pos", "val", "succ", "pred", "leftof", "rightof", "delayed", "stable", "quiet", "transaction", "event", "active", "last_event", "last_active", "last_value", "driving", "driving_value", "simple_name", "instance_name", "path_name", "block", "label", "file", "text", "write_mode", "read_mode", "open", "write", "line", "writeline", "STD", "textio", "next", "endfile", "sll", "srl", "sla", "sra", "rol", "ror", "shift_right", "shift_left", "time", "units", "until", "mod", "rem", "report", "read_file", "after", "read", "readline", "file_open", "file_close", "fs", "ps", "ns", "us", "ms", "sec", "min", "hr", "transport", "inertial", "reject", "delayed", "hwrite", "on"
        };


        /// <summary>
        /// Row r lists the section kinds that may directly enclose a section whose SectionId is r;
        /// the trailing comment gives r and the kind. Each row has 20 slots and is read left to
        /// right up to the first Se.None, so allowed parents must sit at the front. Rows that begin
        /// with Se.None (Main, Component, Class) place no restriction, because
        /// CheckSectionStructure reports only when at least one parent was listed. A new member of
        /// Se needs a new row at the matching index. Example: row 14 (When) allows only Case.
        /// </summary>
        private readonly Se[,] _innerCheck = {
            { Se.Process, Se.Thread, Se.FunctionContent, Se.If, Se.Else, Se.Elsif, Se.When, Se.Step, Se.SeqWhile, Se.StepIf, Se.StepElsif, Se.StepElse, Se.StepWhen, Se.SeqFunction, Se.SeqFor, Se.While, Se.ParFor, Se.ParWhile, Se.None, Se.None }, //0  Wait
            { Se.Process, Se.Thread, Se.Function, Se.FunctionContent, Se.If, Se.Else, Se.Elsif, Se.When, Se.Step, Se.SeqWhile, Se.StepIf, Se.StepElsif, Se.StepElse, Se.StepWhen, Se.For, Se.ParFor, Se.ParWhile, Se.SeqFunction, Se.SeqFor, Se.While }, //1  NewFunction
            { Se.Main, Se.Component, Se.SeqFunction, Se.Generate, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None }, //2  NewComponent
            { Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None }, //3  Main
            { Se.Main, Se.Component, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None }, //4  Package
            { Se.Main, Se.Component, Se.SeqFunction, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None }, //5  AttributeDeclaration
            { Se.Main, Se.Component, Se.SeqFunction, Se.Generate, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None }, //6  Process
            { Se.Main, Se.Component, Se.Class, Se.Package, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None }, //7  SeqFunction
            { Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None }, //8  Component
            { Se.SeqFunction, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None }, //9  FunctionContent
            { Se.Process, Se.Thread, Se.Function, Se.FunctionContent, Se.If, Se.Else, Se.Elsif, Se.When, Se.Step, Se.SeqWhile, Se.StepIf, Se.StepElsif, Se.StepElse, Se.StepWhen, Se.For, Se.ParFor, Se.ParWhile, Se.SeqFunction, Se.SeqFor, Se.While }, //10  If
            { Se.Process, Se.Thread, Se.Function, Se.FunctionContent, Se.If, Se.Else, Se.Elsif, Se.When, Se.Step, Se.SeqWhile, Se.StepIf, Se.StepElsif, Se.StepElse, Se.StepWhen, Se.For, Se.ParFor, Se.ParWhile, Se.SeqFunction, Se.SeqFor, Se.While }, //11  Else
            { Se.Process, Se.Thread, Se.Function, Se.FunctionContent, Se.If, Se.Else, Se.Elsif, Se.When, Se.Step, Se.SeqWhile, Se.StepIf, Se.StepElsif, Se.StepElse, Se.StepWhen, Se.For, Se.ParFor, Se.ParWhile, Se.SeqFunction, Se.SeqFor, Se.While }, //12  Elsif
            { Se.Process, Se.Thread, Se.Function, Se.FunctionContent, Se.If, Se.Else, Se.Elsif, Se.When, Se.Step, Se.SeqWhile, Se.StepIf, Se.StepElsif, Se.StepElse, Se.StepWhen, Se.For, Se.ParFor, Se.ParWhile, Se.SeqFunction, Se.SeqFor, Se.While }, //13  Case
            { Se.Case, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None }, //14  When
            { Se.Process, Se.Thread, Se.FunctionContent, Se.If, Se.Else, Se.Elsif, Se.When, Se.Step, Se.SeqWhile, Se.StepIf, Se.StepElsif, Se.StepElse, Se.StepWhen, Se.SeqFunction, Se.SeqFor, Se.While, Se.ParFor, Se.ParWhile, Se.None, Se.None }, //15  Step
            { Se.Process, Se.Thread, Se.FunctionContent, Se.If, Se.Else, Se.Elsif, Se.When, Se.Step, Se.SeqWhile, Se.StepIf, Se.StepElsif, Se.StepElse, Se.StepWhen, Se.SeqFunction, Se.SeqFor, Se.While, Se.ParFor, Se.ParWhile, Se.None, Se.None }, //16  SeqWhile
            { Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None }, //17  Class
            { Se.Process, Se.Thread, Se.FunctionContent, Se.If, Se.Else, Se.Elsif, Se.When, Se.Step, Se.SeqWhile, Se.StepIf, Se.StepElsif, Se.StepElse, Se.StepWhen, Se.SeqFunction, Se.SeqFor, Se.While, Se.ParFor, Se.ParWhile, Se.None, Se.None }, //18  StepIf
            { Se.Process, Se.Thread, Se.FunctionContent, Se.If, Se.Else, Se.Elsif, Se.When, Se.Step, Se.SeqWhile, Se.StepIf, Se.StepElsif, Se.StepElse, Se.StepWhen, Se.SeqFunction, Se.SeqFor, Se.While, Se.ParFor, Se.ParWhile, Se.None, Se.None }, //19  StepElsif
            { Se.Process, Se.Thread, Se.FunctionContent, Se.If, Se.Else, Se.Elsif, Se.When, Se.Step, Se.SeqWhile, Se.StepIf, Se.StepElsif, Se.StepElse, Se.StepWhen, Se.SeqFunction, Se.SeqFor, Se.While, Se.ParFor, Se.ParWhile, Se.None, Se.None }, //20  StepElse
            { Se.Process, Se.Thread, Se.FunctionContent, Se.If, Se.Else, Se.Elsif, Se.When, Se.Step, Se.SeqWhile, Se.StepIf, Se.StepElsif, Se.StepElse, Se.StepWhen, Se.SeqFunction, Se.SeqFor, Se.While, Se.ParFor, Se.ParWhile, Se.None, Se.None }, //21  StepCase
            { Se.StepCase, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None }, //22  StepWhen
            { Se.Process, Se.Thread, Se.Function, Se.FunctionContent, Se.If, Se.Else, Se.Elsif, Se.When, Se.Step, Se.SeqWhile, Se.StepIf, Se.StepElsif, Se.StepElse, Se.StepWhen, Se.For, Se.ParFor, Se.ParWhile, Se.SeqFunction, Se.SeqFor, Se.While }, //23  For
            { Se.Main, Se.Component, Se.AttributeDeclaration, Se.SeqFunction, Se.Package, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None }, //24  Vhdl
            { Se.Component, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None }, //25  Generic
            { Se.Process, Se.Thread, Se.FunctionContent, Se.If, Se.Else, Se.Elsif, Se.When, Se.Step, Se.SeqWhile, Se.StepIf, Se.StepElsif, Se.StepElse, Se.StepWhen, Se.SeqFunction, Se.SeqFor, Se.While, Se.ParFor, Se.ParWhile, Se.None, Se.None }, //26  Thread
            { Se.Main, Se.Component, Se.AttributeDeclaration, Se.SeqFunction, Se.Package, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None }, //27  Function
            { Se.Main, Se.Component, Se.SeqFunction, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None }, //28  Connections
            { Se.Process, Se.Thread, Se.FunctionContent, Se.If, Se.Else, Se.Elsif, Se.When, Se.Step, Se.SeqWhile, Se.StepIf, Se.StepElsif, Se.StepElse, Se.StepWhen, Se.SeqFunction, Se.SeqFor, Se.While, Se.ParFor, Se.ParWhile, Se.None, Se.None }, //29  SeqFor
            { Se.Main, Se.Component, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None }, //30  Include
            { Se.Main, Se.Component, Se.Generate, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None, Se.None }, //31  Generate
            { Se.Process, Se.Thread, Se.Function, Se.FunctionContent, Se.If, Se.Else, Se.Elsif, Se.When, Se.Step, Se.SeqWhile, Se.StepIf, Se.StepElsif, Se.StepElse, Se.StepWhen, Se.For, Se.ParFor, Se.ParWhile, Se.SeqFunction, Se.SeqFor, Se.While }, //32  While
            { Se.Process, Se.Thread, Se.Function, Se.FunctionContent, Se.If, Se.Else, Se.Elsif, Se.When, Se.Step, Se.SeqWhile, Se.StepIf, Se.StepElsif, Se.StepElse, Se.StepWhen, Se.For, Se.ParFor, Se.ParWhile, Se.SeqFunction, Se.SeqFor, Se.While }, //33  ParWhile
            { Se.Process, Se.Thread, Se.Function, Se.FunctionContent, Se.If, Se.Else, Se.Elsif, Se.When, Se.Step, Se.SeqWhile, Se.StepIf, Se.StepElsif, Se.StepElse, Se.StepWhen, Se.For, Se.ParFor, Se.ParWhile, Se.SeqFunction, Se.SeqFor, Se.While }, //34  ParFor
        };


        /// <summary>
        /// Uses the caller's Analyze, so diagnostics land in that instance's ErrorList and
        /// positions refer to its WholeText.
        /// </summary>
        public ErrorCheck(Analyze analyze)
        {
            Analyze = analyze;
        }

        /// <summary>
        /// Starts with its own Analyze; the checks read CurrentFile, SectionList, AllSignals and
        /// WholeText from it, so these need values before any check is called.
        /// </summary>
        public ErrorCheck()
        {
            Analyze = new Analyze();
        }

        /// <summary>
        /// Instance wrapper over the static AnalyzerTools.NextWord. Every search in this class goes
        /// through it, and every caller treats a result of -1 as "no further occurrence" to end its
        /// loop.
        /// </summary>
        public int NextWord(string content, string word, int startIndex)
        {
            return AnalyzerTools.NextWord(content, word, startIndex);
        }

        //seqFunctions can't have expressions as parameter
        public void CheckNewFunctions(List<Section> sList)
        {
            // The names fetched here are the only ones, besides a few literal words, that a
            // standalone SeqFunction argument may be; any other standalone word is reported.
            var signalList = Analyze.AnalyzerTools.GetSignalList(-1, true, false, true, Analyze.CurrentFile, Analyze.SectionList, Analyze.AllSignals);
            // Only NewFunction sections (SectionId 1) are examined, and a parameter that contains
            // "=>" anywhere is skipped entirely.
            foreach (var section in sList)
                if (section.SectionId == 1 && section.Parameter.IndexOf("=>") <= -1)
                {
                    // For each word, look back from its first position in Parameter past
                    // characters below '!' (spaces, tabs, line breaks). The word counts as a
                    // standalone argument only if nothing precedes it or the previous visible
                    // character is a comma. Example: in "a, b + c" the word b follows ',' and is
                    // checked, while c follows '+' and is not, so expressions after the first
                    // operand escape the test.
                    foreach (var word in AnalyzerTools.CreateWordList(section.Parameter))
                    {
                        var index = section.Parameter.IndexOf(word);
                        index--;
                        // The index > -1 test comes first so the look-back stops at the start of
                        // the string instead of reading index -1.
                        while (index > -1 && section.Parameter[index] < '!')
                            index--;
                        if (index == -1 || section.Parameter[index] == ',')
                        {
                            bool found = false;
                            // A word passes if it equals a listed name or is one of x, s, b, o,
                            // true, false or abs. Because that literal test sits inside the loop,
                            // an empty signal list leaves found false, and every standalone word,
                            // literals included, is reported.
                            foreach (var att in signalList.SignalList)
                            {
                                if (att.Name == word || word == "x" || word == "s" || word == "b" || word == "o" || word == "true" || word == "false" || word == "abs")
                                    found = true;
                                if (found)
                                    break;
                            }
                            if (!found)
                            {
                                // The warning is placed at the first whole-word occurrence of the
                                // word in WholeText after section.Index, not at the position that
                                // was found inside Parameter.
                                var i = NextWord(Analyze.WholeText, word, section.Index);
                                var err = new ErrorListItemModel("SeqFunction parameters must not be connected with Variables", ErrorType.Warning, ErrorSource.Vhdpls, Analyze.CurrentFile, Analyze.LineFromIndex(i, Analyze.WholeText), Analyze.RealIndex(i), word.Length);
                                if (!Analyze.ContainsError(Analyze.ErrorList, err))
                                    Analyze.ErrorList.Add(err);
                            }
                        }
                    }
                }
        }


        /// <summary>
        /// Walks the sections in order and keeps, for each branch family, the layers at which an If
        /// (10) or a StepIf (18) can still be continued. An Else or Elsif (11/12) is accepted only
        /// if its own layer is in the If list, and a StepElsif or StepElse (19/20) only if its
        /// layer is in the StepIf list.
        /// </summary>
        public void ElseElsifCheck(List<Section> sList)
        {
            var ifIndexes = new List<int>();
            var stepIfIndexes = new List<int>();
            foreach (var section in sList)
            {
                // Pruning before classification: a layer is dropped when a shallower section
                // appears, because the If's block has ended, or when a sibling at the same layer
                // is not Else/Elsif, because the chain is broken. Deeper sections are the If's
                // body and keep it. Example: If at layer 2, body at layer 3, then Else at layer 2
                // is accepted; with a Process at layer 2 between them, the Else is reported.
                for (var i = 0; i < ifIndexes.Count; i++)
                {
                    var val = ifIndexes[i];
                    if (val > section.Layer)
                        ifIndexes.RemoveAt(i);
                    else if (val == section.Layer && section.SectionId != 11 && section.SectionId != 12)
                        ifIndexes.RemoveAt(i);
                }
                for (var i = 0; i < stepIfIndexes.Count; i++)
                {
                    var val = stepIfIndexes[i];
                    if (val > section.Layer)
                        stepIfIndexes.RemoveAt(i);
                    else if (val == section.Layer && section.SectionId != 19 && section.SectionId != 20)
                        stepIfIndexes.RemoveAt(i);
                }
                // A new If records its layer again even if an earlier chain at that layer is still
                // listed; Contains only needs one entry.
                if (section.SectionId == 10)
                {
                    ifIndexes.Add(section.Layer);
                }
                else if (section.SectionId == 11 || section.SectionId == 12)
                {
                    // Else directly after an Elsif stays accepted, because neither 11 nor 12
                    // removes the layer during pruning.
                    if (!ifIndexes.Contains(section.Layer))
                    {
                        // The highlighted range is section.Name.Length characters long and ends at
                        // section.Index.
                        var err = new ErrorListItemModel("Write If in front of Else and Elsif", ErrorType.Error, ErrorSource.Vhdpls, Analyze.CurrentFile, Analyze.LineFromIndex(section.Index, Analyze.WholeText), Analyze.RealIndex(section.Index - section.Name.Length), section.Name.Length);
                        if (!Analyze.ContainsError(Analyze.ErrorList, err))
                            Analyze.ErrorList.Add(err);
                    }
                }
                // The Step family is tracked in its own list, so an If never licenses a StepElse
                // or StepElsif, and a StepIf never licenses an Else or Elsif.
                if (section.SectionId == 18)
                {
                    stepIfIndexes.Add(section.Layer);
                }
                else if (section.SectionId == 19 || section.SectionId == 20)
                {
                    if (!stepIfIndexes.Contains(section.Layer))
                    {
                        var err = new ErrorListItemModel("Write StepIf in front of StepElse and StepfElsif", ErrorType.Error, ErrorSource.Vhdpls, Analyze.CurrentFile, Analyze.LineFromIndex(section.Index, Analyze.WholeText),Analyze.RealIndex(section.Index - section.Name.Length), section.Name.Length);
                        if (!Analyze.ContainsError(Analyze.ErrorList, err))
                            Analyze.ErrorList.Add(err);
                    }
                }
            }
        }

        /// <summary>
        /// Collects declared names as [name, kind] pairs, sorts them by name and reports each pair
        /// of neighbouring equal names at every whole-word occurrence of the name in WholeText. The
        /// kinds become part of the message. Two entries that are both labelled Function are not
        /// reported. Local variables are compared with the global names but not with the variables
        /// of other scopes.
        /// </summary>
        public void CheckSimilarName()
        {
            // Global names with their kind label: components, the Main project name, package
            // constants and types, functions and signals.
            var nameList = new List<string[]>();
            // One list per Process collection and per declaration collection inside a Function.
            // Each list is checked together with nameList but apart from the others, so two
            // processes may reuse a variable name.
            var attVarList = new List<List<string[]>>();
            //get all names from components, libraries and names of the constants/type statements
            foreach (var file in Analyze.CurrentFile.Root.AnalyzableFiles)
            {
                // The first section of a file decides what it contributes: a Component file gives
                // its InstanceName, and a Main file gives the project file name without path or
                // extension.
                if (file.SectionList.Count > 0 && file.SectionList[0].SectionId == (int)Se.Component)
                    nameList.Add(new[] { file.SectionList[0].InstanceName, "Component" });
                if (file.SectionList.Count > 0 && file.SectionList[0].SectionId == (int)Se.Main)
                    nameList.Add(new[] { Path.GetFileNameWithoutExtension(Analyze.CurrentFile.Root.ProjectFilePath), "Main" });

                // Include sections of the current file name the packages in use. Once any Include
                // exists, only Package collections whose InstanceName is listed there contribute
                // names; without Includes every Package qualifies.
                List<string> usedGenericNames = new List<string>();
                bool generic = false;
                foreach (var section in Analyze.CurrentFile.SectionList)
                {
                    if (section.SectionId == (int)Se.Include)
                    {
                        generic = true;
                        usedGenericNames.AddRange(AnalyzerTools.CreateWordList(section.Parameter));
                    }
                }
                // The first collection in file.Attributes never adds its own names. If it
                // qualifies and the file is not the current one, gg is set so the next collection
                // contributes whatever its SectionId. Every later qualifying collection adds its
                // SignalList as "Constant or Type" and clears gg.
                bool before = false;
                bool gg = false;
                foreach (var attCol in file.Attributes)
                {
                    if (gg || (attCol.SectionId == (int)Se.Package && (!generic || usedGenericNames.Contains(attCol.InstanceName))))
                    {
                        if (before)
                        {
                            foreach (var att in attCol.SignalList)
                            {
                                nameList.Add(new[] { att.Name, "Constant or Type" });
                            }
                            gg = false;
                        }
                        else if (file != Analyze.CurrentFile)
                            gg = true;
                    }
                    before = true;
                }
            }
            //get all names from functions
            foreach (var section in Analyze.SectionList)
            {
                if (section.SectionId == (int)Se.Function)
                    nameList.Add(new[] { section.InstanceName, "Function" });
            }



            //get all names from Signals, Variables and Functions
            Boolean isInFunction = false;
            // lastFuncIndex holds the layer of the most recent Function collection. A collection
            // at that layer or shallower ends the function scope before its own kind is examined.
            // Example: Function at layer 1, declarations at layer 2 become variables; the next
            // collection at layer 1 is back in signal scope.
            int lastFuncIndex = -1;
            foreach (var signalCol in Analyze.AllSignals)
            {
                if (signalCol.Layer <= lastFuncIndex)
                    isInFunction = false;
                if (signalCol.SectionId == (int)Se.Function)
                {
                    lastFuncIndex = signalCol.Layer;
                    isInFunction = true;
                }

                // Outside a function, declaration, Main and Component collections are global
                // signals. Inside a function, each such collection opens its own variable scope in
                // attVarList.
                if (signalCol.SectionId == (int)Se.AttributeDeclaration || signalCol.SectionId == (int)Se.Main || signalCol.SectionId == (int)Se.Component)
                {
                    if (!isInFunction)
                    {
                        foreach (var att in signalCol.SignalList)
                            nameList.Add(new[] { att.Name, "Signal" });
                    }
                    else
                    {
                        attVarList.Add(new List<string[]>());
                        foreach (var att in signalCol.SignalList)
                            attVarList.Last().Add(new[] { att.Name, "Variable" });
                    }

                }
                else if (signalCol.SectionId == (int)Se.Process)
                {
                    attVarList.Add(new List<string[]>());
                    foreach (var att in signalCol.SignalList)
                        attVarList.Last().Add(new[] { att.Name, "Variable" });
                }
            }

            //all variables to a var name list and then check duplicate list 
            if (attVarList.Count > 0)
            {
                foreach (var value in attVarList)
                {
                    var wordsWithoutVars = new List<string[]>();
                    wordsWithoutVars.AddRange(nameList);
                    wordsWithoutVars.AddRange(value);
                    // The ordinal sort puts equal names next to each other, so comparing each
                    // entry only with the previous one finds every duplicate; a name declared
                    // three times gives two matching pairs. The comparison is case-sensitive, so
                    // "Clk" and "clk" are not treated as duplicates here.
                    wordsWithoutVars.Sort((x, y) => string.Compare(x[0], y[0], StringComparison.Ordinal));
                    var lastValue = new[] { "", "" };
                    foreach (var word in wordsWithoutVars)
                    {
                        if (word[0] == lastValue[0] && Analyze.AnalyzerTools.HasContent(word[0]))
                        {
                            // Suppressed only when both entries are Functions. The message names
                            // both kinds, e.g. "A Signal and a Variable are named cnt. Please
                            // change one name".
                            if (word[1] != "Function" || lastValue[1] != "Function")
                            {
                                // Every whole-word occurrence in WholeText is flagged, not only
                                // the declarations. Each search resumes one character after the
                                // previous hit, so the loop ends once NextWord finds no more.
                                var index = NextWord(Analyze.WholeText, word[0], 0); 
                                while (index > -1)
                                {
                                    var err = new ErrorListItemModel("A " + word[1] + " and a " + lastValue[1] + " are named " + word[0] + ". Please change one name", ErrorType.Warning, ErrorSource.Vhdpls, Analyze.CurrentFile, Analyze.LineFromIndex(index, Analyze.WholeText), Analyze.RealIndex(index), word[0].Length);
                                    if (!Analyze.ContainsError(Analyze.ErrorList, err))
                                        Analyze.ErrorList.Add(err);
                                    index = NextWord(Analyze.WholeText, word[0], index + 1);
                                }
                            }
                        }
                        // lastValue follows the sorted order, so each entry is compared only with
                        // the one directly before it.
                        lastValue = word;
                    }
                }
            }
            else //nameList check duplicate
            {
                // Without any local scope, the global names are checked once on their own, using
                // the same neighbour comparison.
                nameList.Sort((x, y) => string.Compare(x[0], y[0], StringComparison.Ordinal));
                var lastValue = new[] { "", "" };
                foreach (var word in nameList)
                {
                    if (word[0] == lastValue[0] && Analyze.AnalyzerTools.HasContent(word[0]))
                    {
                        if (word[1] != "Function" || lastValue[1] != "Function")
                        {
                            var index = NextWord(Analyze.WholeText, word[0], 0);
                            while (index > -1)
                            {
                                var err = new ErrorListItemModel("A " + word[1] + " and a " + lastValue[1] + " are named " + word[0] + ". Please change one name", ErrorType.Warning, ErrorSource.Vhdpls, Analyze.CurrentFile, Analyze.LineFromIndex(index, Analyze.WholeText), Analyze.RealIndex(index), word[0].Length);
                                if (!Analyze.ContainsError(Analyze.ErrorList, err))
                                    Analyze.ErrorList.Add(err);
                                index = NextWord(Analyze.WholeText, word[0], index + 1);
                            }
                        }
                    }
                    lastValue = word;
                }
            }
        }

        /// <summary>
        /// Skipped for an empty section list and for any file whose FullPath contains ".qsys.vhdp".
        /// In Main and Component files, the listed signals are checked against the whole current
        /// text, and each Process's entries with Prefix 2 are checked against that process's text
        /// only. A second signal list is then checked against text pooled from all analyzable
        /// files.
        /// </summary>
        public void CheckSignalsUsed(List<Section> sList)
        {
            if (sList.Count > 0 && !Analyze.CurrentFile.FullPath.Contains(".qsys.vhdp"))
            {
                if (sList[0].SectionId == (int)Se.Main || sList[0].SectionId == (int)Se.Component)
                {
                    var signalList = Analyze.AnalyzerTools.GetSignalList(-1, false, false, false, Analyze.CurrentFile, Analyze.SectionList, Analyze.AllSignals);
                
                    foreach (var att in signalList.SignalList)
                        CheckIfUsed(att.Name, Analyze.WholeText);
                    foreach (var section in sList)
                    {
                        if (section.SectionId == (int)Se.Process)
                        {
                            var l = Analyze.AnalyzerTools.AddFunctionVariables(section.Id, false);
                            if (l != null)
                                foreach (var att in l.SignalList)
                                    if (att.Prefix == 2)
                                        CheckIfUsed(att.Name, Analyze.WholeText.Substring(section.Index, section.EndIndex - section.Index), section.Index);
                        }
                    }
                }
                // text joins Parameter and Content of every section of every analyzable file, so a
                // signal from this list counts as used if it appears anywhere in the project.
                var signalListA  = Analyze.AnalyzerTools.GetSignalList(-1, true, true, false, Analyze.CurrentFile, Analyze.SectionList, Analyze.AllSignals);
                var text = "";
                foreach (var file in Analyze.CurrentFile.Root.AnalyzableFiles)
                {
                    foreach (var section in file.SectionList)
                        text = text + section.Parameter + section.Content;
                }

                foreach (var att in signalListA.SignalList)
                    CheckIfUsed(att.Name, text);
            }
        }

        /// <summary>
        /// Counts whole-word occurrences of name and notes whether any occurrence is followed,
        /// after whitespace, by a ':' whose next character is not '='. That is the "name : type"
        /// declaration form, as opposed to "name := value". A warning is raised only when such a
        /// declaration exists and the name occurs just once. Example: "signal a : std_logic;" alone
        /// gives count 1 and scExists true, so a warning; adding "a &lt;= '1';" makes count 2 and
        /// suppresses it.
        /// </summary>
        private void CheckIfUsed(string name, string wholeText, int startIndexErr = 0)
        {
            var count = 0;
            var index = NextWord(wholeText, name, 0);
            bool scExists = false;
            while (index > -1)
            {
                count++;
                index = index + name.Length;
                // Whitespace and control characters between the name and the next symbol are
                // skipped, so both "a:" and "a :" are treated as declarations.
                while (index < wholeText.Length && wholeText[index] < '!')
                    index++;
                // If the next visible character is the last one of the text or beyond, the scan
                // ends; the occurrence is still counted but cannot mark a declaration.
                if (index < wholeText.Length - 1)
                {
                    if (wholeText[index + 1] != '=' && wholeText[index] == ':')
                        scExists = true;
                    index = NextWord(wholeText, name, index + 1);
                }
                else
                    index = -1;
            }
            // The non-short-circuit & evaluates both sides, which gives the same result here
            // because both operands are plain values.
            if (count < 2 & scExists)
            {
                // The warning goes to the first occurrence in Analyze.WholeText at or after
                // startIndexErr, even when wholeText was a pooled or partial text; if none is
                // found, nothing is reported.
                var i = NextWord(Analyze.WholeText, name, startIndexErr);
                if (i > -1)
                {
                    var err = new ErrorListItemModel("Signal " + name + " is not used", ErrorType.Warning, ErrorSource.Vhdpls, Analyze.CurrentFile, Analyze.LineFromIndex(i, Analyze.WholeText), Analyze.RealIndex(i), name.Length);
                    if (!Analyze.ContainsError(Analyze.ErrorList, err))
                        Analyze.ErrorList.Add(err); // signal "name" is not used
                }
            }
        }

        /// <summary>
        /// Builds a whitelist of known words and reports each word of a section's Parameter or
        /// Content that is not on it, comparing case-insensitively. The operator checks also run
        /// from here, once per section. Vhdl and Connections sections skip all of this.
        /// </summary>
        public void CheckSignalNames(List<Section> sList, List<SignalCollection> sCol)
        {
            var signalList = Analyze.AnalyzerTools.GetSignalList(-1, true, false, true, Analyze.CurrentFile, sList, sCol);
            var instances = Analyze.AnalyzerTools.GetComponentList(sCol);
            var subprogs = Analyze.AnalyzerTools.GetFunctionList(sCol);
            var varTypes = Analyze.AnalyzerTools.GetTypeList(-1, sCol);
            var validNames = new List<string>();
            // Order does not matter: the whitelist only feeds Except, so duplicates and overlaps
            // between sources are harmless.
            validNames.AddRange(_vhdlNames);
            validNames.AddRange(Sections.VhdpSections);
            if (signalList.SignalList != null)
                foreach (var att in signalList.SignalList)
                    validNames.Add(att.Name);
            foreach (var c in instances)
                validNames.Add(c.InstanceName);
            foreach (var sub in subprogs)
                validNames.Add(sub.InstanceName);
            // Any section with a non-empty InstanceName adds that name, which covers names used in
            // library and instance headers.
            foreach (var section in sList) //for libraries
                if (section.InstanceName != "")
                    validNames.Add(section.InstanceName);

            if (varTypes.SignalList != null)
                foreach (var att in varTypes.SignalList){
                    validNames.Add(att.Name);
                    // Besides the type names themselves, the words of each type's definition (e.g.
                    // names used in its size) become valid.
                    validNames.AddRange(AnalyzerTools.GetTypeWords(att)); //for sizeNames
                }

            var layer = -1;
            bool inFunction = false;
            // A Package section anywhere in the project adds its InstanceName and every word of
            // its Content. Sections nested below it (Layer greater than the package's) add their
            // InstanceName, and the first section at the package's layer or shallower ends that.
            // inFunction is reset for each file, but layer keeps the last package layer seen.
            foreach (var file in Analyze.CurrentFile.Root.AnalyzableFiles)
            {
                inFunction = false;
                foreach (var section in file.SectionList)
                {
                    if (section.Layer <= layer)
                        inFunction = false;
                    if (section.SectionId == (int)Se.Package)
                    {
                        validNames.Add(section.InstanceName);
                        validNames.AddRange(AnalyzerTools.CreateWordList(section.Content));
                        inFunction = true;
                        layer = section.Layer;
                    }
                    else if (inFunction)
                        validNames.Add(section.InstanceName);
                }
            }

            // validNamesA is the whitelist for the current scope: validNames plus the variables of
            // the enclosing Process. It is reset to validNames whenever a section at or above the
            // layer of the last Process appears. Because the reset runs before a new Process adds
            // its variables, a sibling process never sees the previous one's variables.
            var lastFilledLayer = -1;
            var subprogsIO = new List<List<string>>();
            var subprogsIoLayer = new List<int>();
            var validNamesA = new List<string>();
            validNamesA.AddRange(validNames);
            for (var sind = 0; sind < sList.Count; sind++)
            {
                var section = sList[sind];
                if (section.SectionId != (int)Se.Vhdl && section.SectionId != (int)Se.Connections)
                {
                    // The '=' check is skipped for declaration sections, where default values use
                    // ":="; the '!' check covers both Content and Parameter, and the operator
                    // check covers Parameter only.
                    if (section.SectionId != (int) Se.AttributeDeclaration)
                        CheckSingleEqual(section.Content, section.Index);
                    CheckSingleNot(section.Content, section.Index);
                    CheckSingleNot(section.Parameter, section.Index);
                    CheckLogicSymbol(section.Parameter);
                    //check in layers
                    if (lastFilledLayer > -1 && section.Layer <= lastFilledLayer)
                    {
                        validNamesA.Clear();
                        validNamesA.AddRange(validNames);
                    }
                    if (section.SectionId == (int)Se.Process) //Add new Variables for all sections in the process
                    {
                        lastFilledLayer = section.Layer;
                        var functionLayerList = Analyze.AnalyzerTools.AddFunctionVariables(section.Id, true, sCol);
                        if (functionLayerList != null)
                        {
                            foreach (var att in functionLayerList.SignalList)
                            {
                                validNamesA.Add(att.Name);
                            }
                        }
                    }
                    // Names scoped to ParFor, For, Generate or Function (their parameter words and the
                    // function's declared variables) are removed once a section at or above that
                    // layer appears. RemoveAt inside a forward loop can skip the next entry in the
                    // same pass.
                    for (var io = 0;  io < subprogsIoLayer.Count; io++)
                    {
                        if (section.Layer <= subprogsIoLayer[io])
                        {
                            subprogsIoLayer.RemoveAt(io);
                            subprogsIO.RemoveAt(io);
                        }
                    }
                    // For ParFor, For and Generate, every word of the header parameter becomes
                    // valid for this section and for everything nested below it, until a section
                    // at or above its layer removes the entry.
                    if (section.SectionId == (int)Se.ParFor || section.SectionId == (int)Se.For || section.SectionId == (int)Se.Generate)
                    {
                        subprogsIO.Add(AnalyzerTools.CreateWordList(section.Parameter));
                        subprogsIoLayer.Add(section.Layer);
                    }
                    
                    // A Function contributes two scoped entries at its own layer: the words of its
                    // parameter and, when the signal collection with the same Id is a declaration
                    // collection, the names declared there. Both expire together when a section
                    // returns to that layer.
                    if (section.SectionId == (int)Se.Function)
                    {
                        subprogsIO.Add(AnalyzerTools.CreateWordList(section.Parameter));
                        subprogsIoLayer.Add(section.Layer);
                        int index = 0;
                        //add all variables of the function to the validNames array
                        while (index < sCol.Count && sCol[index].Id != section.Id)
                        {
                            index++;
                        }

                        // If no collection shares the function's Id, index ends at sCol.Count and
                        // no variable entry is added.
                        if (index < sCol.Count && sCol[index].SectionId == (int)Se.AttributeDeclaration)
                        {
                            List<string> attNames = new List<string>();
                            foreach (var att in sCol[index].SignalList)
                                attNames.Add(att.Name);
                            subprogsIO.Add(attNames);
                            subprogsIoLayer.Add(section.Layer);
                        }
                    }
                    // Except yields each remaining word only once, so every distinct unknown word
                    // is handled once per section; its occurrences are then found by searching
                    // WholeText.
                    var errorsTemp = AnalyzerTools.CreateWordList(section.Parameter).Except(validNamesA, StringComparer.OrdinalIgnoreCase).ToList();
                    var errorsTemp2 = AnalyzerTools.CreateWordList(section.Content).Except(validNamesA, StringComparer.OrdinalIgnoreCase).ToList();
                    // An instantiated component or function also accepts the IO names of the
                    // component or function named by InstanceName, so its port names are not
                    // reported.
                    if (section.SectionId == (int)Se.NewComponent)
                    {
                        errorsTemp = errorsTemp.Except(Analyze.AnalyzerTools.GetComponentIOs(section.InstanceName), StringComparer.OrdinalIgnoreCase).ToList();
                        errorsTemp2 = errorsTemp2.Except(Analyze.AnalyzerTools.GetComponentIOs(section.InstanceName), StringComparer.OrdinalIgnoreCase).ToList();
                    }
                    if (section.SectionId == (int) Se.NewFunction)
                    {
                        errorsTemp = errorsTemp.Except(Analyze.AnalyzerTools.GetFunctionIOs(section.InstanceName), StringComparer.OrdinalIgnoreCase).ToList();
                        errorsTemp2 = errorsTemp2.Except(Analyze.AnalyzerTools.GetFunctionIOs(section.InstanceName), StringComparer.OrdinalIgnoreCase).ToList();
                    }
                    foreach (var sub in subprogsIO)
                    {
                        errorsTemp = errorsTemp.Except(sub, StringComparer.OrdinalIgnoreCase).ToList();
                        errorsTemp2 = errorsTemp2.Except(sub, StringComparer.OrdinalIgnoreCase).ToList();
                    }
                    //Report Errors
                    foreach (var err in errorsTemp)
                    {
                        // Unknown Parameter words are searched in WholeText from one character
                        // after section.Index and reported at each occurrence before BracketIndex;
                        // starter numbers them 1, 2, ... in the message. Nothing is reported when
                        // Index lies outside WholeText, or when BracketIndex is -1, since no
                        // position is below it.
                        var ind = section.Index;
                        if (section.Index < Analyze.WholeText.Length && section.Index > -1)
                            ind = NextWord(Analyze.WholeText, err, ind + 1);
                        else
                            ind = -1;
                        var starter = 0;
                        while (ind != -1 && ind < section.BracketIndex)
                        {
                            starter++;
                            ErrorListItemModel e;
                            // The constructor without column and length is used only when the word
                            // is empty or the position is negative.
                            if (ind > -1 && err.Length > 0)
                                e = new ErrorListItemModel("In the brackets of " + section.Name + " " + section.InstanceName + " is an unknown word: \"" + err + "\", " + starter, ErrorType.Warning, ErrorSource.Vhdpls, Analyze.CurrentFile, Analyze.LineFromIndex(ind, Analyze.WholeText), Analyze.RealIndex(ind), err.Length);
                            else
                                e = new ErrorListItemModel("In the brackets of " + section.Name + " " + section.InstanceName + " is an unknown word: \"" + err + "\", " + starter, ErrorType.Warning, ErrorSource.Vhdpls, Analyze.CurrentFile, Analyze.LineFromIndex(ind, Analyze.WholeText));
                            if (!Analyze.ContainsError(Analyze.ErrorList, e))
                                Analyze.ErrorList.Add(e);
                            if (section.Index < Analyze.WholeText.Length && section.Index > -1)
                                ind = NextWord(Analyze.WholeText, err, ind + 1);
                            else
                                ind = -1;
                        }
                    }
                    foreach (var err in errorsTemp2)
                    {
                        // Content words are searched after BracketIndex, or after Index when there
                        // is no bracket, and reported up to EndIndex. Example: Index 100,
                        // BracketIndex 120, EndIndex 300 searches from 121 and reports every
                        // occurrence below 300.
                        var ind = section.BracketIndex;
                        if (ind == -1)
                            ind = section.Index;
                        if (section.Index < Analyze.WholeText.Length && section.Index > -1)
                            ind = NextWord(Analyze.WholeText, err, ind + 1);
                        else
                            ind = -1;
                        var starter = 0;
                        while (ind != -1 && ind < section.EndIndex)
                        {
                            starter++;
                            ErrorListItemModel e;
                            if (ind > -1 && err.Length > 0)
                                e = new ErrorListItemModel("In the brace of " + section.Name + " " + section.InstanceName + " is an unknown word: \"" + err + "\", " + starter, ErrorType.Warning, ErrorSource.Vhdpls, Analyze.CurrentFile, Analyze.LineFromIndex(ind, Analyze.WholeText), Analyze.RealIndex(ind), err.Length);
                            else
                                e = new ErrorListItemModel("In the brace of " + section.Name + " " + section.InstanceName + " is an unknown word: \"" + err + "\", " + starter, ErrorType.Warning, ErrorSource.Vhdpls, Analyze.CurrentFile, Analyze.LineFromIndex(ind, Analyze.WholeText));
                            if (!Analyze.ContainsError(Analyze.ErrorList, e))
                                Analyze.ErrorList.Add(e);
                            if (section.Index < Analyze.WholeText.Length && section.Index > -1)
                                ind = NextWord(Analyze.WholeText, err, ind + 1);
                            else
                                ind = -1;
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Warns about each '=' outside string literals that is not part of "&lt;=", ":=", "&gt;="
        /// or "=&gt;", and whose line has no "when" and no "assert" anywhere and no "&lt;=" or ":="
        /// before it. Example: "cnt = 5;" is reported, while "cnt := 5;" and "y &lt;= '1' when a =
        /// b else '0';" are not. An '=' with no line break after it (i &lt;= -1) is never reported.
        /// </summary>
        private void CheckSingleEqual(string content, int startIndex)
        {
            var quoteIndex = content.IndexOf('"');
            var equalIndex = content.IndexOf('=');
            while (equalIndex > -1)
            {
                // When an opening quote comes before the current '=', the closing quote is found,
                // skipping quotes preceded by a backslash. The '=' search then resumes after the
                // closing quote and the next opening quote is looked up. With no closing quote the
                // scan stops, so nothing after an unterminated string is checked.
                if (quoteIndex > -1 && quoteIndex < equalIndex) //for comparisons in strings
                {
                    do
                    {
                        quoteIndex = content.IndexOf('"', quoteIndex + 1);
                    } while (quoteIndex > 0 && content[quoteIndex - 1] == '\\');
                    if (quoteIndex < 0)
                        break;
                    equalIndex = content.IndexOf('=', quoteIndex + 1);
                    quoteIndex = content.IndexOf('"', quoteIndex + 1);
                }
                else
                {
                    // i is the last character before the line break that ends the line, so the
                    // backward searches for "when" and "assert" cover the whole line, including
                    // text after the '='.
                    var i = content.IndexOf('\n', equalIndex) - 1;
                    if (i > -1)
                        if (equalIndex < 1 || (content[equalIndex - 1] != '<' && content[equalIndex - 1] != ':' && content[equalIndex - 1] != '>'))
                            if (equalIndex > content.Length - 2 || content[equalIndex + 1] != '>')
                                if ((content.LastIndexOf('\n', equalIndex) > content.LastIndexOf("when", i, StringComparison.OrdinalIgnoreCase)) || (content.LastIndexOf("when", i, StringComparison.OrdinalIgnoreCase) == -1))
                                    if ((content.LastIndexOf('\n', equalIndex) > content.LastIndexOf("<=", equalIndex, StringComparison.OrdinalIgnoreCase)) || (content.LastIndexOf("<=", equalIndex, StringComparison.OrdinalIgnoreCase) == -1))
                                        if ((content.LastIndexOf('\n', equalIndex) > content.LastIndexOf(":=", equalIndex, StringComparison.OrdinalIgnoreCase)) || (content.LastIndexOf(":=", equalIndex, StringComparison.OrdinalIgnoreCase) == -1))
                                            if ((content.LastIndexOf('\n', equalIndex) > content.LastIndexOf("assert", i, StringComparison.OrdinalIgnoreCase)) || (content.LastIndexOf("assert", i, StringComparison.OrdinalIgnoreCase) == -1))
                                            {
                                                // GetWholeTextIndex maps the position in content
                                                // back to WholeText. The column is taken from the
                                                // next '=' at or after that point, and the
                                                // highlighted length is one character.
                                                int ind = Analyze.GetWholeTextIndex(Analyze.WholeText, content, equalIndex, startIndex);
                                                int ind2 = ind;
                                                if (ind > -1)
                                                    ind2 = Analyze.WholeText.IndexOf('=', ind);
                                                var err = new ErrorListItemModel("Assign values to Signals with <=, to Variables with :=, set defaults with := and use => for e.g. array assignments", ErrorType.Warning, ErrorSource.Vhdpls, Analyze.CurrentFile, Analyze.LineFromIndex(ind, Analyze.WholeText), Analyze.RealIndex(ind2), 1);
                                                if (!Analyze.ContainsError(Analyze.ErrorList, err))
                                                    Analyze.ErrorList.Add(err);
                                            }
                    // The next '=' is searched from one character further, so "==" yields two
                    // checks, the second of which has '=' before it and still passes the '<', ':',
                    // '>' test.
                    equalIndex = content.IndexOf("=", equalIndex + 1);
                }
            }
        }

        /// <summary>
        /// Same quote skipping as CheckSingleEqual, but every '!' outside a string is reported with
        /// no line conditions. A "!=" in a Parameter therefore also draws the warning from
        /// CheckLogicSymbol.
        /// </summary>
        private void CheckSingleNot(string content, int startIndex)
        {
            var quoteIndex = content.IndexOf('"');
            var notIndex = content.IndexOf('!');
            while (notIndex > -1)
            {
                if (quoteIndex > -1 && quoteIndex < notIndex) //for comparisons in strings
                {
                    do
                    {
                        quoteIndex = content.IndexOf('"', quoteIndex + 1);
                    } while (quoteIndex > 0 && content[quoteIndex - 1] == '\\');
                    if (quoteIndex < 0)
                        break;
                    notIndex = content.IndexOf('!', quoteIndex + 1);
                    quoteIndex = content.IndexOf('"', quoteIndex + 1);
                }
                else
                {
                    // The reported column is the first '!' in WholeText at or after the mapped
                    // position, and the highlighted length is one character.
                    int ind = Analyze.GetWholeTextIndex(Analyze.WholeText, content, notIndex, startIndex);
                    int ind2 = ind;
                    if (ind > -1)
                        ind2 = Analyze.WholeText.IndexOf('!', ind);
                    var err = new ErrorListItemModel("Use NOT instead of ! and /= instead of !=", ErrorType.Warning, ErrorSource.Vhdpls, Analyze.CurrentFile, Analyze.LineFromIndex(ind, Analyze.WholeText), Analyze.RealIndex(ind2), 1);
                    if (!Analyze.ContainsError(Analyze.ErrorList, err))
                        Analyze.ErrorList.Add(err);
                    notIndex = content.IndexOf('!', notIndex + 1);
                }
            }
        }
        /// <summary>
        /// symbols and replace are paired by index: "&amp;&amp;" becomes AND, "||" OR, "==" "=" and
        /// "!=" "/=". Every occurrence NextWord finds in the parameter is reported with a fixed
        /// length of 2, and string literals are not excluded here.
        /// </summary>
        private void CheckLogicSymbol(string parameter)
        {
            var symbols = new string[] { "&&", "||", "==", "!=" };
            var replace = new string[] { "AND", "OR", "=", "/=" };
            for (var i = 0; i < symbols.Count(); i++)
            {
                int index = NextWord(parameter, symbols[i], 0);
                while (index > -1)
                {
                    // The mapping to WholeText is given -1 as the start index, unlike the
                    // section-based calls in the other operator checks.
                    int ind = Analyze.GetWholeTextIndex(Analyze.WholeText, parameter, index, -1);
                    int ind2 = ind;
                    if (ind > -1)
                        ind2 = Analyze.WholeText.IndexOf(symbols[i], ind, StringComparison.Ordinal);
                    var err = new ErrorListItemModel("Use " + replace[i] + " instead of " + symbols[i], ErrorType.Warning, ErrorSource.Vhdpls, Analyze.CurrentFile, Analyze.LineFromIndex(ind, Analyze.WholeText), Analyze.RealIndex(ind2), 2);
                    if (!Analyze.ContainsError(Analyze.ErrorList, err))
                        Analyze.ErrorList.Add(err);
                    index = NextWord(parameter, symbols[i], index + 1);
                }
            }
        }


        /// <summary>
        /// sections is a stack indexed by layer: after popping, sections[k] is the most recent open
        /// section at layer k. A section is pushed only when its layer equals the stack size, and
        /// its parent is the entry at Layer-1. Example: Main at 0, Process at 1, If at 2: row 10
        /// lists Process, so no error. A When at layer 2 under that If fails row 14 and reports
        /// "must be in one of these sections: Case".
        /// </summary>
        public void CheckSectionStructure(List<Section> sList)
        {
            List<Section> sections = new List<Section>();
            foreach (var section in sList)
            {
                if (section.SectionId != (int) Se.Package && section.SectionId != (int) Se.Generic && section.SectionId != (int) Se.Include)
                {
                    // Popping until Count is no greater than Layer closes every section at this
                    // layer or deeper, so siblings replace each other on the stack.
                    while (section.Layer < sections.Count)
                        sections.RemoveAt(sections.Count - 1);
                    if (section.Layer == sections.Count)
                        sections.Add(section);
                    // A section whose layer exceeds the stack size by more than one is neither
                    // pushed nor checked.
                    if (section.Layer > 0 && sections.Count > section.Layer - 1)
                    {
                        Section eSec = sections[section.Layer - 1];
                        var errors = "";
                        var errorFound = false;
                        // The scan stops at the first match or at the first Se.None. errors
                        // collects the names tried before a match and is used only when no match
                        // is found, so the message lists all allowed parents of this kind.
                        for (int i = 0; i < _innerCheck.GetLength(1) && !errorFound && _innerCheck[section.SectionId, i] != Se.None; i++)
                        {
                            if ((int)_innerCheck[section.SectionId, i] == eSec.SectionId)
                                errorFound = true;
                            else
                                errors += _innerCheck[section.SectionId, i] + ", ";
                        }
                        if (!errorFound && errors.Length > 0)
                        {
                            // Drops the trailing ", " left by the last appended name.
                            if (errors.Length > 2)
                                errors = errors.Substring(0, errors.Length - 2);
                            // The position is the last occurrence of section.Name, ignoring case,
                            // at or before section.Index.
                            var err = new ErrorListItemModel("The section " + section.Name + " in " + eSec.Name + " must be in one of these sections: " + errors, ErrorType.Error, ErrorSource.Vhdpls, Analyze.CurrentFile, Analyze.LineFromIndex(Analyze.WholeText.LastIndexOf(section.Name, section.Index, StringComparison.OrdinalIgnoreCase), Analyze.WholeText), Analyze.RealIndex(Analyze.WholeText.LastIndexOf(section.Name, section.Index, StringComparison.OrdinalIgnoreCase)), section.Name.Length);
                            if (!Analyze.ContainsError(Analyze.ErrorList, err))
                                Analyze.ErrorList.Add(err);
                        }
                    }
                }
                else
                {
                    // Package, Generic and Include are never pushed. They are checked against the
                    // last entry of the stack, the most recently opened section, rather than
                    // against Layer-1, and an empty stack gives no warning.
                    if (sections.Count > 0 && sections.Last().SectionId != (int)Se.Main && sections.Last().SectionId != (int)Se.Component)
                    {
                        var err = new ErrorListItemModel("Generic and Package have to be in the brackets of Main or Component: Main ( Package (...); )", ErrorType.Warning, ErrorSource.Vhdpls, Analyze.CurrentFile, Analyze.LineFromIndex(Analyze.WholeText.LastIndexOf(section.Name, section.Index, StringComparison.OrdinalIgnoreCase), Analyze.WholeText), Analyze.RealIndex(Analyze.WholeText.LastIndexOf(section.Name, section.Index, StringComparison.OrdinalIgnoreCase)), section.Name.Length);
                        if (!Analyze.ContainsError(Analyze.ErrorList, err))
                            Analyze.ErrorList.Add(err);
                    }
                }
            }
            // Runs on Analyze.SectionList, not on sList, so it checks whatever the shared context
            // holds.
            CheckThreadInThread();
        }

        /// <summary>
        /// lastFilledLayer is the layer of the currently open Thread, or -1. A section at or above
        /// that layer closes it before the Thread test, so sibling Threads at one layer are
        /// allowed. Example: Thread at 1, If at 2, Thread at 3 gives a warning; a later section at
        /// layer 1 closes the outer Thread.
        /// </summary>
        public void CheckThreadInThread()
        {
            int lastFilledLayer = -1;
            foreach (var section in Analyze.SectionList)
            {
                if (section.Layer <= lastFilledLayer)
                    lastFilledLayer = -1;
                if (section.SectionId == (int)Se.Thread)
                {
                    if (lastFilledLayer != -1)
                    {
                        var err = new ErrorListItemModel("Thread must not be in another Thread", ErrorType.Warning, ErrorSource.Vhdpls, Analyze.CurrentFile, Analyze.LineFromIndex(section.Index, Analyze.WholeText), Analyze.RealIndex(Analyze.WholeText.LastIndexOf(section.Name, section.Index, StringComparison.OrdinalIgnoreCase)), section.Name.Length);
                        if (!Analyze.ContainsError(Analyze.ErrorList, err))
                            Analyze.ErrorList.Add(err);
                    }
                    // A nested Thread becomes the open one, so a third Thread inside it is
                    // reported again, and leaving the inner Thread's layer clears the state
                    // entirely even if the outer one is still open.
                    lastFilledLayer = section.Layer;
                }
            }
        }

    }
}
