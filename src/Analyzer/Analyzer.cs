using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelroFen.Analyze;
using MelroFen.Analyzer.Elements;
using MelroFen.Models;

namespace MelroFen.Analyzer;

/// <summary>
/// The segment analysis of VHDP code: the structure pass parses the text (SegmentParser), the
/// symbol pass registers the components the file declares with their ports, and the dependency
/// pass resolves every NewComponent against this file and the other files of the project.
/// </summary>
public static class Analyzer
{
    public static AnalyzerContext Analyze(string path, string text, AnalyzerMode mode, ProjectContext project)
    {
        return Analyze(SegmentParser.Parse(path, text), mode | AnalyzerMode.Indexing, project);
    }

    public static AnalyzerContext Analyze(AnalyzerContext context, AnalyzerMode mode, ProjectContext project)
    {
        context.AddProjectContext(project);
        if (mode.HasFlag(AnalyzerMode.Indexing)) Index(context);
        context.Diagnostics.Clear();
        context.Diagnostics.AddRange(context.ParserDiagnostics);
        if (mode.HasFlag(AnalyzerMode.Dependencies)) Resolve(context);
        return context;
    }

    private static IEnumerable<Segment> All(Segment segment)
    {
        foreach (var child in segment.Children)
        {
            yield return child;
            foreach (var inner in All(child)) yield return inner;
        }
    }

    /// <summary>
    /// "Component Name (ports) { }" becomes a component named Name; Main is the component named
    /// after the project, as the converter names its entity. The ports are read from the bracket.
    /// </summary>
    private static void Index(AnalyzerContext context)
    {
        context.LocalComponents.Clear();
        context.Instances.Clear();
        foreach (var segment in All(context.TopSegment))
        {
            var words = segment.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            if (words[0].Equals("Component", StringComparison.OrdinalIgnoreCase) && words.Length > 1 || words[0].Equals("Main", StringComparison.OrdinalIgnoreCase) && segment.Parent == context.TopSegment)
            {
                segment.SegmentType = SegmentType.Component;
                var name = words.Length > 1 ? words[1] : context.ProjectContext is { Name.Length: > 0 } project ? project.Name : Path.GetFileNameWithoutExtension(context.Path);
                if (segment.Parameter.Count > 0) AddPorts(context, segment, segment.Parameter[0]);
                context.AddLocalComponent(name.ToLower(), segment);
            }
            else if (words[0].Equals("NewComponent", StringComparison.OrdinalIgnoreCase) && words.Length > 1)
            {
                segment.SegmentType = SegmentType.Object;
                context.Instances.Add(new Elements.Object(segment, words[1]));
            }
        }
    }

    /// <summary>
    /// The ports, the generics of a "Generic (...)" bracket among them, and the CLK port that the
    /// converter gives every VHDP Main and Component.
    /// </summary>
    private static void AddPorts(AnalyzerContext context, Segment component, Segment ports)
    {
        component.Variables.Clear();
        var generics = ports.Parameter.Where(x => context.Code.AsSpan(0, x.Offset - 1).TrimEnd().EndsWith("generic", StringComparison.OrdinalIgnoreCase))
            .SelectMany(x => new SignalAnalyzer().GetSignalList(x.Name).Select(g => (g, VariableType.Constant)));
        foreach (var (port, type) in new SignalAnalyzer().GetSignalList(ports.Name, true).Select(p => (p, VariableType.Port)).Concat(generics)
                     .Append((new Analyze.Attribute("CLK", "STD_LOGIC", "IN", "", "", 0, -1), VariableType.Port)))
        {
            var key = port.Name.ToLower();
            if (!component.Variables.ContainsKey(key))
                component.Variables.Add(key, new DefinedIo(component, port.Name, ParserHelper.GetDeclaredDataType(context, port.Type),
                    type, port.IoType, port.Index));
        }
    }

    /// <summary>
    /// Every instance must name a known component, and the names left of "=>" in its bracket
    /// must be ports (or generics) of that component.
    /// </summary>
    private static void Resolve(AnalyzerContext context)
    {
        foreach (var instance in context.Instances)
        {
            var segment = instance.Segment;
            int nameStart = context.Code.IndexOf(instance.ComponentName, segment.Offset, StringComparison.Ordinal);
            instance.Component = context.FindComponent(instance.ComponentName);
            if (instance.Component == null)
            {
                context.Diagnostics.Add(context.CreateDiagnostic($"Component {instance.ComponentName} not found in the project",
                    ErrorType.Error, nameStart, nameStart + instance.ComponentName.Length));
                continue;
            }

            if (segment.Parameter.Count == 0 || instance.Component.Variables.Count == 0) continue;
            var connections = segment.Parameter[0];
            foreach (var part in SplitTopLevel(context.Code, connections.Offset, connections.EndOffset))
            {
                int arrow = context.Code.IndexOf("=>", part.Start, part.End - part.Start, StringComparison.Ordinal);
                if (arrow < 0) continue;
                var port = context.Code.Substring(part.Start, arrow - part.Start).Trim();
                if (port.Length == 0 || instance.Component.Variables.ContainsKey(port.ToLower()) ||
                    instance.Component.Variables.ContainsKey(port)) continue;
                int start = context.Code.IndexOf(port, part.Start, StringComparison.Ordinal);
                context.Diagnostics.Add(context.CreateDiagnostic($"{instance.ComponentName} has no port {port}",
                    ErrorType.Error, start, start + port.Length));
            }
        }
    }

    private static IEnumerable<(int Start, int End)> SplitTopLevel(string code, int start, int end)
    {
        int depth = 0, partStart = start;
        for (int i = start; i < end; i++)
        {
            int skip = SegmentParser.SkipLiteral(code, i);
            if (skip > i) { i = skip - 1; continue; }
            if (code[i] == '(') depth++;
            else if (code[i] == ')') depth--;
            else if (code[i] == ',' && depth == 0)
            {
                yield return (partStart, i);
                partStart = i + 1;
            }
        }
        yield return (partStart, end);
    }
}
