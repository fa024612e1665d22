/*
 * Reads a GHDP testbench back into timing data for a waveform view. The constructor fixes
 * PeriodTime from the period_time constant, and GetSimLines then uses it to turn durations written
 * in periods into absolute times. GetSimLines walks the section list: a section with id 6 whose
 * name contains Sim_ names a signal, and the While or ParWhile sections after it are scanned for
 * assignments to that signal and their waits. Each such section yields one SignalModel of timed
 * SignalParts. GetSimTime separately reads the delay of the Sim_finished process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MelroFen.Analyze;
using MelroFen.Converters;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;
using MelroFen.ViewModels;

namespace MelroFen.LanguageService.VHDP.GHDP
{
    internal class GhdpTimingAnalyzer
    {
        /// <summary>
        /// Defaults to 2 when no period_time constant is found; otherwise ConvertToFs scales the
        /// constant to femtoseconds, e.g. "20 ns" gives 20,000,000.
        /// </summary>
        public long PeriodTime = 2;

        public GhdpTimingAnalyzer(ProjectFile currentFile)
        {
            CurrentFile = currentFile;
            SetPeriodTime();
        }

        public ProjectFile CurrentFile { get; }

        /// <summary>
        ///     Set Periode Time from ProjectFileGHDP.
        /// </summary>
        public void SetPeriodTime()
        {
            foreach (var attributeList in ((ProjectFileGhdp)CurrentFile).Attributes)
                foreach (var attribute in attributeList.SignalList)
                {
                    // Only a constant (Prefix 3) named period_time counts, and if several exist
                    // the last one wins. Its default is cut at the first ';'.
                    if (attribute.Name != "period_time" || attribute.Prefix != 3) continue;
                    var value = attribute.Default;
                    var i = 0;
                    for (; i < value.Length && value[i] != ';'; i++)
                    {
                    }

                    var period = value.Substring(0, i);
                    PeriodTime = ConvertToFs(period);
                }
        }

        /// <summary>
        ///     Gets SimLines from ProjectFileGHDP.
        /// </summary>
        public List<SignalModel> GetSimLines(ISignalViewModel vm)
        {
            var simLines = new List<SignalModel>();

            // constantLine, dataList, timeCounter and name carry state from a Sim_ section to the
            // While section after it, and are reset once each SignalModel is built.
            var constantLine = true;
            var inSection = false;
            var name = "";
            var dataList = new List<SignalPart>();
            long timeCounter = 0;

            // Any section that is neither a Sim_ section nor a While following one clears
            // inSection, so only While sections directly after a Sim_ section are read.
            foreach (var section in ((ProjectFileGhdp)CurrentFile).SectionList)
            {
                // A section id 6 whose name contains "Sim_" starts a signal; the name after "Sim_"
                // is the signal to look for in the While (id 32, or ParWhile 33) sections that follow.
                if (section.SectionId == 6 && section.InstanceName.Contains("Sim_"))
                {
                    // Keeps the text after the first "Sim_", e.g. "Sim_reset" gives "reset".
                    name = section.InstanceName[(section.InstanceName.IndexOf("Sim_") + "Sim_".Length)..];
                    inSection = true;
                }
                else if ((section.SectionId == 32 || section.SectionId == 33) & inSection)
                {
                    var i = 0;
                    var equal = 0;
                    var isInPeriod = false;

                    // Each pass finds the next mention of the signal, reads the value assigned
                    // after "<=" and then the duration of the wait that follows it. Any step that
                    // cannot be parsed ends the scan of this section.
                    for (; i > -1 && i < section.Content.Length; i++)
                    {
                        i = section.Content.IndexOf(name, i, StringComparison.Ordinal);
                        if (i == -1)
                        {
                            // With no further mention, a "wait" at or after the last parsed
                            // semicolon, or anywhere if nothing was parsed, marks the line as not
                            // constant.
                            if (equal > -1 && section.Content.IndexOf("wait", equal, StringComparison.OrdinalIgnoreCase) > -1)
                                constantLine = false;
                            break;
                        }

                        i = section.Content.IndexOf("<=", i, StringComparison.Ordinal) + "<=".Length;
                        // When IndexOf returns -1, adding 2 gives 1; the same test for "wait for"
                        // below compares with 7.
                        if (i == "<=".Length - 1)
                            break;
                        // Characters below '!' are spaces and control characters, so this skips
                        // whitespace.
                        for (; i < section.Content.Length && section.Content[i] < '!'; i++)
                        {
                        }

                        if (i == section.Content.Length)
                            break;
                        equal = section.Content.IndexOf(';', i);
                        if (equal == -1)
                            break;
                        var data = section.Content[i..equal];

                        i = section.Content.IndexOf("wait for", equal, StringComparison.OrdinalIgnoreCase) + "wait for".Length;
                        // With no "wait for", a bare wait after the assignment adds one part at
                        // time 1 and ends the section as non-constant.
                        if (i == "wait for".Length - 1)
                        {
                            i = section.Content.IndexOf("wait", equal, StringComparison.OrdinalIgnoreCase) +
                                "wait".Length;
                            isInPeriod = GetType(data, out data);
                            if (i <= -1)
                                break;
                            dataList.Add(new SignalPart(1, data));
                            constantLine = false;
                            break;
                        }

                        for (; i < section.Content.Length && section.Content[i] < '!'; i++)
                        {
                        }

                        if (i == section.Content.Length)
                            break;
                        long time = 0;
                        equal = i;
                        //Check if nothing or something
                        for (; equal < section.Content.Length && char.IsDigit(section.Content[equal]); equal++)
                        {
                        }
                        // No digits means the duration must be written as period_time followed by
                        // '/' and a divisor, e.g. period_time/2 is half of PeriodTime.
                        if (equal - i < 1)
                        {
                            // Requires "period_time" to start right at i. With PeriodTime
                            // 20,000,000, period_time/2 yields 10,000,000, while a missing or zero
                            // divisor gives the full PeriodTime.
                            if (equal != section.Content.IndexOf("period_time", equal))
                                break;
                            i += "period_time".Length;
                            for (; i < section.Content.Length && section.Content[i] < '!'; i++)
                            {
                            }

                            if (i == section.Content.Length || section.Content[i] != '/')
                                break;
                            var divisor = Regex.Match(section.Content[(i + 1)..], @"^\s*(\d+)");
                            time = divisor.Success && long.Parse(divisor.Groups[1].Value) > 0 ? PeriodTime / long.Parse(divisor.Groups[1].Value) : PeriodTime;
                        }
                        else
                        {
                            var num = section.Content[i..equal];
                            time = 0;
                            // A failed parse, e.g. on overflow, leaves 0 and ends the scan.
                            long.TryParse(num, out time);
                            if (time == 0)
                                break;
                            i = equal;
                            for (; i < section.Content.Length && section.Content[i] < '!'; i++)
                            {
                            }

                            if (i == section.Content.Length)
                                break;
                            // "n * period_time" is n periods.
                            if (section.Content[i] == '*')
                            {
                                i++;
                                for (; i < section.Content.Length && section.Content[i] < '!'; i++)
                                {
                                }

                                if (i == section.Content.Length)
                                    break;
                                if (i != section.Content.IndexOf("period_time", i, StringComparison.OrdinalIgnoreCase)
                                )
                                    break;
                                // After "* period_time", i stays on the 'p' of "period_time", so
                                // none of the unit checks below match and the product is kept as
                                // is.
                                time *= PeriodTime;
                            }

                            for (; i < section.Content.Length && section.Content[i] < '!'; i++)
                            {
                            }

                            if (i == section.Content.Length)
                                break;
                            // Scales by the unit right after the number, checking ps first so "ps"
                            // is not read as "s". For example, "wait for 10 ns;" gives 10 ×
                            // 1,000,000 = 10,000,000, and a number with none of these units stays
                            // unscaled.
                            if (i == section.Content.IndexOf("ps", i, StringComparison.OrdinalIgnoreCase))
                                time *= 1000;
                            else if (i == section.Content.IndexOf("ns", i, StringComparison.OrdinalIgnoreCase))
                                time *= 1000000;
                            else if (i == section.Content.IndexOf("us", i, StringComparison.OrdinalIgnoreCase))
                                time *= 1000000000;
                            else if (i == section.Content.IndexOf("ms", i, StringComparison.OrdinalIgnoreCase))
                                time *= 1000000000000;
                            else if (i == section.Content.IndexOf("s", i, StringComparison.OrdinalIgnoreCase))
                                time *= 1000000000000000;
                        }

                        // Each part starts at the time reached so far, and its wait pushes the
                        // next part later: '1' for 10 ns followed by '0' gives parts at 0 and
                        // 10,000,000.
                        isInPeriod = GetType(data, out data);
                        dataList.Add(new SignalPart(timeCounter, data));
                        timeCounter += time;
                        equal = section.Content.IndexOf(';', i);
                        if (equal == -1)
                            break;
                        // Stops when a line break lies between the duration and its semicolon.
                        if (section.Content.IndexOf('\n', i) < equal && section.Content.IndexOf('\n', i) > -1)
                            break;
                        i = equal;
                        equal = i;
                    }

                    // A closing part at the end time repeats the last value, so the final segment
                    // has a length. The line is typed Signal when the last value read was one
                    // GetType recognizes, otherwise Bool.
                    if (dataList.Any())
                        dataList.Add(new SignalPart(timeCounter, dataList[^1].Data));
                    simLines.Add(new SignalModel(vm, name, "", dataList.ToArray(),
                        isInPeriod ? SignalLineType.Signal : SignalLineType.Bool, constantLine));
                    constantLine = true;
                    dataList.Clear();
                    name = "";
                    timeCounter = 0;
                }
                else
                    inSection = false;
            }

            return simLines;
        }

        /// <summary>
        ///     Convert time to femtoseconds.
        /// </summary>
        private long ConvertToFs(string timeString)
        {
            // Strips every non-digit before parsing, then the first unit found among ps, ns, us,
            // ms and s scales the result. For example, "10 ns" gives 10,000,000. Text without
            // digits returns 0, and text without a unit keeps the number unscaled.
            long result;
            if (!long.TryParse(Regex.Replace(timeString, "[^0-9]", ""), out result))
                return 0;
            if (timeString.Contains("ps"))
                result *= 1000;
            else if (timeString.Contains("ns"))
                result *= 1000000;
            else if (timeString.Contains("us"))
                result *= 1000000000;
            else if (timeString.Contains("ms"))
                result *= 1000000000000;
            else if (timeString.Contains('s'))
                result *= 1000000000000000;

            return result;
        }

        /// <summary>
        /// Maps '0', '1', 'Z' and 'X' to the bare character and true/false to 1/0, returning true
        /// for these; any other value passes through unchanged with false.
        /// </summary>
        private bool GetType(string data, out string dataOut)
        {
            var isInPeriod = false;
            if (data == "'0'")
            {
                data = "0";
                isInPeriod = true;
            }
            else if (data == "'1'")
            {
                data = "1";
                isInPeriod = true;
            }
            else if (data == "'Z'")
            {
                data = "Z";
                isInPeriod = true;
            }
            else if (data == "'X'")
            {
                data = "X";
                isInPeriod = true;
            }
            else if (data == "true")
            {
                data = "1";
                isInPeriod = true;
            }
            else if (data == "false")
            {
                data = "0";
                isInPeriod = true;
            }

            dataOut = data;
            return isInPeriod;
        }

        /// <summary>
        /// Gets SimTime from ProjectFileGHDP.
        /// </summary>
        public long GetSimTime()
        {
            foreach (var section in ((ProjectFileGhdp)CurrentFile).SectionList)
                if (section.SectionId == 6 && section.InstanceName.Contains("Sim_finished"))
                {
                    var i = 0;
                    // The duration is the rest of the line after "wait for", with leading
                    // whitespace skipped, passed unchanged (with any trailing ';') to
                    // TimeUnitConverter.ConvertBack. The method returns 0 when there is no
                    // Sim_finished section or no usable delay.
                    i = section.Content.IndexOf("wait for", StringComparison.OrdinalIgnoreCase) +
                        "wait for".Length;
                    if (i == "wait for".Length - 1)
                        return 0;
                    for (; i < section.Content.Length && section.Content[i] < '!'; i++)
                    {
                    }

                    if (i == section.Content.Length)
                        return 0;
                    var ii = i;
                    for (; ii < section.Content.Length && section.Content[ii] != '\n'; ii++)
                    {
                    }

                    if (ii - i < 1)
                        return 0;
                    var timeString = section.Content[i..ii];
                    var time = (long)TimeUnitConverter.Instance.ConvertBack(timeString, null, null, CultureInfo.CurrentCulture);
                    return time;
                }

            return 0;
        }
    }
}
