using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MelroFen.Data;
using MelroFen.Simulator;

namespace MelroFen.LogicAnalyzer
{
    /// <summary>
    /// Turns a capture of the OLS/SUMP device into signal lines and writes them as a VCD file. The
    /// device sends the samples newest first; each sample is one byte per enabled channel group
    /// (group 0 first), bit n of a group's byte is channel 8 * group + n.
    /// </summary>
    public static class OlsDecoder
    {
        private const string Scope = "LogicAnalyzer";

        /// <summary>
        /// One line per enabled channel (OlsInterface.UseChannel), with a change at time 0 and at
        /// each sample whose level differs; times are in femtoseconds (sample index × periodFs).
        /// </summary>
        public static List<VcdDynamicLine> ConvertToVcdLines(byte[] data, long periodFs)
        {
            var groups = Enumerable.Range(0, 4).Where(g => OlsInterface.UseGroup[g]).ToList();
            var lines = new List<VcdDynamicLine>();
            if (groups.Count == 0) return lines;
            var samples = data.Length / groups.Count;

            for (var channel = 0; channel < 32; channel++)
            {
                var slot = groups.IndexOf(channel / 8);
                if (slot < 0 || !OlsInterface.UseChannel[channel]) continue;

                var line = new VcdDynamicLine
                {
                    Path = "/" + Scope,
                    Ident = (char)('A' + channel),
                    Name = "Channel_" + (channel + 1),
                    Type = "reg",
                    Clock = false
                };
                for (var i = 0; i < samples; i++)
                {
                    var b = data[(samples - 1 - i) * groups.Count + slot];
                    var value = ((b >> (channel % 8)) & 1) == 1 ? "1" : "0";
                    if (line.Values.Count > 0 && line.Values[^1] == value) continue;
                    line.Times.Add(i * periodFs);
                    line.Values.Add(value);
                }
                lines.Add(line);
            }

            return lines;
        }

        /// <summary>
        /// Writes the lines as a VCD file with a 1 fs time scale.
        /// </summary>
        public static void ConvertToVcdFile(List<VcdDynamicLine> lines, string path)
        {
            var text = new StringBuilder();
            text.Append("$date\n  ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("\n$end\n");
            text.Append("$version\n  MelroFen Logic Analyzer\n$end\n");
            text.Append("$timescale\n  1 fs\n$end\n");
            text.Append("$scope module ").Append(Scope).Append(" $end\n");
            foreach (var line in lines)
                text.Append("$var ").Append(line.Type).Append(" 1 ").Append(line.Ident).Append(' ').Append(line.Name).Append(" $end\n");
            text.Append("$upscope $end\n$enddefinitions $end\n");

            var changes = lines.SelectMany(l => l.Times.Select((t, i) => (Time: t, Change: l.Values[i] + l.Ident)))
                .GroupBy(x => x.Time).OrderBy(x => x.Key);
            foreach (var group in changes)
            {
                text.Append('#').Append(group.Key).Append('\n');
                foreach (var change in group) text.Append(change.Change).Append('\n');
            }

            Tools.WriteTextFile(path, text.ToString());
        }
    }
}
