/*
 * Reads Value Change Dump (VCD) files into signal descriptors and their value histories.
 * GetSimLinesStream and GetSimLineNames parse the header the same way, building a slash-separated
 * scope path from $scope and $upscope lines, setting TimeScale from $timescale, and creating a
 * VcdDynamicLine for each $var, identified by one character. GetSimLineNames stops after the
 * header; GetSelectedSimLines takes such descriptors back, appends each timestamped change to them
 * and sets EndTime; GetSimLinesStream does both in one pass for all signals. A signal whose
 * changes keep alternating between two values and two fixed intervals keeps its Clock flag and is
 * then cut to its first few samples.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelroFen.Data;

namespace MelroFen.Simulator
{
    internal class VcdAnalyzer
    {
        public VcdAnalyzer()
        {
            // TimeScale stays "fs" when no $timescale block has been read; GetSelectedSimLines
            // never changes it.
            TimeScale = "fs";
        }

        public string TimeScale { get; private set; }

        /// <summary>
        /// The last timestamp read by GetSelectedSimLines: where the dump ends.
        /// </summary>
        public long EndTime { get; private set; }

        /// <summary>
        /// Parses the header and then every value change in one pass; a missing file gives an empty
        /// list, and any exception goes to Tools.ThrowError, after which, if that returns, an empty
        /// list follows. EndTime is not set here.
        /// </summary>
        public List<VcdLine> GetSimLinesStream(string vcdPath)
        {
            try
            {
                if (File.Exists(vcdPath))
                {
                    using (var sr = new StreamReader(vcdPath))
                    {
                        // Skip header
                        var header = true;
                        // Keyed by one identifier character, so a second $var with the same
                        // character makes Add throw, which ends up in the catch below.
                        var allSignals = new Dictionary<char, VcdDynamicLine>();

                        var currentPath = "";
                        while (header)
                        {
                            var line = sr.ReadLine();
                            if (line == null || !header)
                            {
                                break;
                            }

                            // With invert set, SkipWhiteSpace finds the first whitespace, so tag
                            // is the first word; a line without whitespace is taken whole, and one
                            // starting with whitespace yields an empty tag and is ignored.
                            var lastNonWhite = SkipWhiteSpace(line, 0, true);
                            var index = 0;

                            if (lastNonWhite == -1) lastNonWhite = line.Length;
                            var tag = line.Substring(0, lastNonWhite);

                            switch (tag)
                            {
                                case "$timescale":
                                    // The value is read from the next line: its last
                                    // whitespace-separated token becomes TimeScale, so '1 ns'
                                    // gives 'ns', and a line with no whitespace is taken whole.
                                    line = sr.ReadLine();
                                    index = SkipWhiteSpaceBackwards(line, line.Length - 1, true);
                                    TimeScale = line.Substring(index + 1);
                                    break;
                                case "$scope":
                                    // Assumes the line reads '$scope module <name> $end' with $end
                                    // as its last four characters; '$scope module top $end'
                                    // appends '/top' to the path.
                                    index = "$scope module".Length;
                                    currentPath += "/" + line.Substring(index, line.Length - "$end".Length - index).Trim();
                                    break;
                                case "$upscope":
                                    // Drops the last path segment: '/top/sub' becomes '/top', and
                                    // '/top', whose only slash is at 0, becomes empty.
                                    var lastIndex = currentPath.LastIndexOf("/", StringComparison.Ordinal);

                                    if (lastIndex > 0)
                                        currentPath = currentPath.Substring(0, lastIndex);
                                    else
                                        currentPath = "";
                                    break;
                                case "$var":
                                    var type = "";
                                    var ident = ' ';
                                    var name = "";

                                    // Walks the fields of '$var <type> <size> <ident> <name> $end'
                                    // by alternating SkipWhiteSpace calls, stepping over the size
                                    // without keeping it. For '$var wire 1 ! clk $end' this gives
                                    // type 'wire', ident '!' and name 'clk'. A -1 from any step
                                    // carries through the later calls, which return -1 for a
                                    // negative start.
                                    index = "$var".Length;
                                    index = SkipWhiteSpace(line, index);
                                    var typeStart = index;
                                    index = SkipWhiteSpace(line, index, true);
                                    if (index > -1)
                                        type = line.Substring(typeStart, index - typeStart).Trim();
                                    index = SkipWhiteSpace(line, index);
                                    index = SkipWhiteSpace(line, index, true);
                                    index = SkipWhiteSpace(line, index);
                                    if (index > -1)
                                        ident = line[index];
                                    index = SkipWhiteSpace(line, index, true);
                                    index = SkipWhiteSpace(line, index);

                                    // A $var line that ends before the name adds no signal.
                                    if (index <= -1)
                                        break;

                                    // The name is everything up to the next $end, trimmed, so a
                                    // name with a bit range such as 'data [7:0]' keeps the range.
                                    lastNonWhite = line.IndexOf("$end", index, StringComparison.Ordinal);
                                    name = line.Substring(index, lastNonWhite - index).Trim();
                                    var newDynLine = new VcdDynamicLine();
                                    newDynLine.Path = currentPath;
                                    newDynLine.Ident = ident; //index in list is equal to the ident
                                    newDynLine.Name = name;
                                    newDynLine.Type = type;
                                    newDynLine.Times = new List<long>();
                                    newDynLine.Values = new List<string>();
                                    allSignals.Add(ident, newDynLine);
                                    break;
                                // Leaves the header loop; every later line is read as a timestamp
                                // or a value change.
                                case "$enddefinitions":
                                    header = false;
                                    break;
                            }
                        }

                        // Time of the latest '#' line; changes before any such line are stamped 0.
                        var lastTime = 0L;

                        while (true)
                        {
                            var line = sr.ReadLine();
                            if (line == null)
                            {
                                break;
                            }

                            // An empty line is skipped. A '#' line
                            // sets the current time, and a time that fails to parse becomes 0.
                            if (line.Length == 0)
                                continue;
                            if (line[0] == '#')
                                long.TryParse(line.Substring(1).Trim(), out lastTime);
                            else
                            {
                                // The last character of a change line is taken as the identifier
                                // and the rest, trimmed, as the value: '1!' gives value '1' and
                                // 'b1010 !' gives 'b1010'. Lines whose last character matches no
                                // identifier are skipped.
                                if (allSignals.TryGetValue(line[line.Length - 1], out VcdDynamicLine vcdLine))
                                {
                                    var value = line.Substring(0, line.Length - 1).Trim();

                                    // Clock detection runs only while Clock is set and can only
                                    // clear it. The second change records FirstTime and both
                                    // values, the third records SecondTime and must return to
                                    // FirstValue, and later changes must alternate between
                                    // SecondTime with FirstValue and FirstTime with SecondValue as
                                    // First flips. Example: values 0, 1, 0 keep Clock, while 0, 1,
                                    // 1 clear it at the third change.
                                    if (vcdLine.Clock)
                                    {
                                        if (vcdLine.Ready)
                                        {
                                            if (vcdLine.First)
                                            {
                                                if (lastTime - vcdLine.LastTime != vcdLine.SecondTime)
                                                    vcdLine.Clock = false;

                                                if (vcdLine.FirstValue != value)
                                                    vcdLine.Clock = false;
                                            }
                                            else
                                            {
                                                if (lastTime - vcdLine.LastTime != vcdLine.FirstTime)
                                                    vcdLine.Clock = false;

                                                if (vcdLine.SecondValue != value)
                                                    vcdLine.Clock = false;
                                            }
                                        }
                                        else
                                        {
                                            if (vcdLine.Times.Count < 2)
                                            {
                                                if (vcdLine.Times.Count == 1)
                                                {
                                                    vcdLine.FirstTime = lastTime - vcdLine.LastTime;
                                                    vcdLine.FirstValue = vcdLine.Values[0];
                                                    vcdLine.SecondValue = value;
                                                }
                                            }
                                            else
                                            {
                                                vcdLine.SecondTime = lastTime - vcdLine.LastTime;

                                                if (vcdLine.FirstValue != value)
                                                    vcdLine.Clock = false;

                                                vcdLine.Ready = true;
                                            }
                                        }

                                        vcdLine.First = !vcdLine.First;
                                    }

                                    // Every change is recorded, whether or not the signal is still
                                    // a clock candidate.
                                    vcdLine.Times.Add(lastTime);
                                    vcdLine.Values.Add(value);
                                }
                            }
                        }

                        foreach (var item in allSignals.Values)
                        {
                            // A clock needs at least four recorded changes, which also guarantees
                            // the RemoveRange calls below have the samples they keep.
                            if (item.Times.Count < 4)
                                item.Clock = false;
                        }

                        foreach (var item in allSignals.Values)
                        {
                            if (item.Clock)
                            {
                                // A detected clock keeps only its first two changes, enough to
                                // show both levels and the spacing between them.
                                item.Times.RemoveRange(2, item.Times.Count - 2);
                                item.Values.RemoveRange(2, item.Values.Count - 2);
                            }
                        }

                        foreach (var item in allSignals.Values)
                        {
                            // Prints path, name, type, identifier and change count for each
                            // signal, each followed by a blank line.
                            Tools.WriteLine(item.Path + " " + item.Name + " " + item.Type + " " + item.Ident + " " +
                                item.Values.Count, ConsoleColor.White);

                            Tools.WriteLine("\n", ConsoleColor.White);
                        }

                        var list = new List<VcdLine>();

                        foreach (var item in allSignals.Values)
                        {
                            // One VcdLine is built from each descriptor, in the dictionary's
                            // enumeration order.
                            list.Add(new VcdLine(item));
                        }

                        return list;
                    }
                }

            }
            catch (Exception e)
            {
                // Errors, such as a duplicate identifier or a header line too short for its
                // substring, are reported through Tools.ThrowError; if that returns, execution
                // falls through to the empty list.
                Tools.ThrowError(e.Message, e, true);
            }

            return new List<VcdLine>();
        }

        /// <summary>
        /// Reads only the header and returns one descriptor per $var, with empty Times and Values
        /// lists ready for GetSelectedSimLines. Unlike GetSimLinesStream it keeps them in a list,
        /// so descriptors sharing an identifier character all stay; it also updates TimeScale.
        /// </summary>
        public List<VcdDynamicLine> GetSimLineNames(string vcdPath)
        {
            try
            {
                if (File.Exists(vcdPath))
                {
                    using (var sr = new StreamReader(vcdPath))
                    {
                        var allSignals = new List<VcdDynamicLine>();

                        // Skip header
                        var header = true;

                        var currentPath = "";
                        while (true)
                        {
                            var line = sr.ReadLine();
                            // After $enddefinitions clears header, the next line read ends the
                            // loop, so one line past the header is consumed and ignored.
                            if (line == null || !header)
                            {
                                break;
                            }

                            var lastNonWhite = SkipWhiteSpace(line, 0, true);
                            var index = 0;

                            if (lastNonWhite == -1) lastNonWhite = line.Length;
                            var tag = line.Substring(0, lastNonWhite);

                            switch (tag)
                            {
                                case "$timescale":
                                    line = sr.ReadLine();
                                    index = SkipWhiteSpaceBackwards(line, line.Length - 1, true);
                                    TimeScale = line.Substring(index + 1);
                                    break;
                                case "$scope":
                                    index = "$scope module".Length;
                                    currentPath += "/" + line.Substring(index, line.Length - "$end".Length - index).Trim();
                                    break;
                                case "$upscope":
                                    var lastIndex = currentPath.LastIndexOf("/", StringComparison.Ordinal);

                                    if (lastIndex > 0)
                                        currentPath = currentPath.Substring(0, lastIndex);
                                    else
                                        currentPath = "";
                                    break;
                                case "$var":
                                    var type = "";
                                    var ident = ' ';
                                    var name = "";

                                    index = "$var".Length;
                                    index = SkipWhiteSpace(line, index);
                                    var typeStart = index;
                                    index = SkipWhiteSpace(line, index, true);
                                    if (index > -1)
                                        type = line.Substring(typeStart, index - typeStart).Trim();
                                    index = SkipWhiteSpace(line, index);
                                    index = SkipWhiteSpace(line, index, true);
                                    index = SkipWhiteSpace(line, index);
                                    if (index > -1)
                                        ident = line[index];
                                    index = SkipWhiteSpace(line, index, true);
                                    index = SkipWhiteSpace(line, index);

                                    if (index <= -1)
                                        break;

                                    lastNonWhite = line.IndexOf("$end", index, StringComparison.Ordinal);
                                    name = line.Substring(index, lastNonWhite - index).Trim();
                                    var newDynLine = new VcdDynamicLine();
                                    newDynLine.Path = currentPath;
                                    newDynLine.Ident = ident; //index in list is equal to the ident
                                    newDynLine.Name = name;
                                    newDynLine.Type = type;
                                    newDynLine.Times = new List<long>();
                                    newDynLine.Values = new List<string>();
                                    allSignals.Add(newDynLine);
                                    break;
                                case "$enddefinitions":
                                    header = false;
                                    break;
                            }
                        }

                        return allSignals;
                    }
                }
            }
            catch (Exception e)
            {
                Tools.ThrowError(e.Message, e, true);
            }

            return new List<VcdDynamicLine>();
        }

        /// <summary>
        /// Reads the changes for the given descriptors only, matched by Ident, and appends to their
        /// own Times and Values lists, so anything already in them stays in front and the lists
        /// must not be null. Two descriptors with the same Ident make Add throw, which the catch
        /// reports.
        /// </summary>
        public List<VcdLine> GetSelectedSimLines(string vcdPath, List<VcdDynamicLine> lines)
        {
            try
            {
                if (File.Exists(vcdPath))
                {
                    using (var sr = new StreamReader(vcdPath))
                    {
                        // Skip header
                        var header = true;
                        var allSignals = new Dictionary<char, VcdDynamicLine>();

                        foreach (var item in lines)
                        {
                            allSignals.Add(item.Ident, item);
                        }

                        // The header is scanned only for $enddefinitions; scope, variable and
                        // timescale lines are passed over.
                        while (header)
                        {
                            var line = sr.ReadLine();
                            if (line == null || !header)
                            {
                                break;
                            }

                            var lastNonWhite = SkipWhiteSpace(line, 0, true);

                            if (lastNonWhite == -1) lastNonWhite = line.Length;
                            var tag = line.Substring(0, lastNonWhite);

                            switch (tag)
                            {
                                case "$enddefinitions":
                                    header = false;
                                    break;
                            }
                        }

                        var lastTime = 0L;

                        while (true)
                        {
                            var line = sr.ReadLine();
                            if (line == null)
                            {
                                break;
                            }

                            // Same change parsing and clock checks as GetSimLinesStream, applied
                            // only to the selected identifiers; changes of other signals are
                            // dropped.
                            if (line.Length == 0)
                                continue;
                            if (line[0] == '#')
                                long.TryParse(line.Substring(1).Trim(), out lastTime);
                            else
                            {
                                if (allSignals.TryGetValue(line[line.Length - 1], out VcdDynamicLine vcdLine))
                                {
                                    var value = line.Substring(0, line.Length - 1).Trim();

                                    if (vcdLine.Clock)
                                    {
                                        if (vcdLine.Ready)
                                        {
                                            if (vcdLine.First)
                                            {
                                                if (lastTime - vcdLine.LastTime != vcdLine.SecondTime)
                                                    vcdLine.Clock = false;

                                                if (vcdLine.FirstValue != value)
                                                    vcdLine.Clock = false;
                                            }
                                            else
                                            {
                                                if (lastTime - vcdLine.LastTime != vcdLine.FirstTime)
                                                    vcdLine.Clock = false;

                                                if (vcdLine.SecondValue != value)
                                                    vcdLine.Clock = false;
                                            }
                                        }
                                        else
                                        {
                                            if (vcdLine.Times.Count < 2)
                                            {
                                                if (vcdLine.Times.Count == 1)
                                                {
                                                    vcdLine.FirstTime = lastTime - vcdLine.LastTime;
                                                    vcdLine.FirstValue = vcdLine.Values[0];
                                                    vcdLine.SecondValue = value;
                                                }
                                            }
                                            else
                                            {
                                                vcdLine.SecondTime = lastTime - vcdLine.LastTime;

                                                if (vcdLine.FirstValue != value)
                                                    vcdLine.Clock = false;

                                                vcdLine.Ready = true;
                                            }
                                        }

                                        vcdLine.First = !vcdLine.First;
                                    }

                                    vcdLine.Times.Add(lastTime);
                                    vcdLine.Values.Add(value);
                                }
                            }
                        }

                        // When the final '#' line fails to parse, or there is none, EndTime is 0.
                        EndTime = lastTime;

                        foreach (var item in allSignals.Values)
                        {
                            if (item.Times.Count < 4)
                                item.Clock = false;
                        }

                        foreach (var item in allSignals.Values)
                        {
                            if (item.Clock)
                            {
                                // Here a clock keeps three changes and its third value is
                                // overwritten with the second: values 0, 1, 0 become 0, 1, 1 while
                                // the three times stay.
                                item.Times.RemoveRange(3, item.Times.Count - 3);
                                item.Values.RemoveRange(3, item.Values.Count - 3);
                                item.Values[item.Values.Count - 1] = item.Values[item.Values.Count - 2];
                            }
                        }

                        var list = new List<VcdLine>();

                        foreach (var item in allSignals.Values)
                        {
                            list.Add(new VcdLine(item));
                        }

                        return list;
                    }
                }

            }
            catch (Exception e)
            {
                Tools.ThrowError(e.Message, e, true);
            }

            return new List<VcdLine>();
        }

        /// <summary>
        /// Moves right from startIndex over whitespace, or with invert over non-whitespace, and
        /// returns the first index that stops it; reaching the end of text, or starting at -1,
        /// returns -1. Example: in 'ab cd', start 0 with invert gives 2, and start 2 without invert
        /// gives 3.
        /// </summary>
        private static int SkipWhiteSpace(string text, int startIndex, bool invert = false)
        {
            while (startIndex < text.Length && startIndex > -1 && char.IsWhiteSpace(text[startIndex]) != invert)
                startIndex++;
            if (startIndex == text.Length) startIndex = -1;
            return startIndex;
        }

        /// <summary>
        /// Same scan moving left; it returns -1 when it runs past the start, as '1ns' from 2 with
        /// invert does, while '1 ns' from 3 with invert stops at the space, 1.
        /// </summary>
        private static int SkipWhiteSpaceBackwards(string text, int startIndex, bool invert = false)
        {
            while (startIndex < text.Length && startIndex > -1 && char.IsWhiteSpace(text[startIndex]) != invert)
                startIndex--;
            if (startIndex == text.Length) startIndex = -1;
            return startIndex;
        }
    }
}
