using System;
using System.Collections.Generic;
using System.Linq;
using MelroFen.Analyzer.Elements;
using MelroFen.Models;

namespace MelroFen.Analyzer;

/// <summary>
/// The passes of the analysis. Structure parses the text again; Symbols also indexes the
/// components a file declares; Dependencies resolves what a file uses from the other files;
/// React (after an edit) does all of it.
/// </summary>
[Flags]
public enum AnalyzerMode
{
    None = 0,
    Structure = 1,
    Indexing = 2,
    Quick = 4,
    Code = 8,
    Symbols = Structure | Indexing | Code | 16,
    Dependencies = 32,
    React = Symbols | Dependencies | 64
}

/// <summary>
/// A finding of the analysis. Lines and columns count from 0.
/// </summary>
public class AnalyzerDiagnostic(string message, ErrorType level, int startLine, int startCol, int endLine, int endCol)
{
    public string Message { get; } = message;
    public ErrorType Level { get; } = level;
    public int StartLine { get; } = startLine;
    public int StartCol { get; } = startCol;
    public int EndLine { get; } = endLine;
    public int EndCol { get; } = endCol;
}

/// <summary>
/// The analysis of one file: its segment tree, the components it declares and its diagnostics.
/// </summary>
public class AnalyzerContext
{
    public static AnalyzerContext Empty => new("", "");

    public AnalyzerContext(string path, string code)
    {
        Path = path;
        Code = code;
        TopSegment = new Segment(this, null, "", SegmentType.Code, DataType.Unknown, 0, "", code.Length);
    }

    public string Path { get; }
    public string Code { get; }
    public Segment TopSegment { get; }
    public Dictionary<string, Segment> LocalComponents { get; } = new();
    public List<Elements.Object> Instances { get; } = new();
    public ProjectContext? ProjectContext { get; private set; }

    /// <summary>
    /// Syntax findings of the parser; they stay while later passes renew Diagnostics.
    /// </summary>
    public List<AnalyzerDiagnostic> ParserDiagnostics { get; } = new();

    public List<AnalyzerDiagnostic> Diagnostics { get; } = new();

    public void AddLocalComponent(string name, Segment segment) => LocalComponents[name] = segment;

    public void AddProjectContext(ProjectContext context) => ProjectContext = context;

    /// <summary>
    /// A component of this file or, failing that, of another file of the project.
    /// </summary>
    public Segment? FindComponent(string name)
    {
        name = name.ToLower();
        if (LocalComponents.TryGetValue(name, out var local)) return local;
        foreach (var file in ProjectContext?.Files ?? [])
            if (file.LocalComponents.TryGetValue(name, out var found)) return found;
        return null;
    }

    public AnalyzerDiagnostic CreateDiagnostic(string message, ErrorType level, int start, int end)
    {
        var (line, col) = Position(start);
        var (endLine, endCol) = Position(Math.Max(start, end));
        return new AnalyzerDiagnostic(message, level, line, col, endLine, endCol);
    }

    private (int, int) Position(int offset)
    {
        offset = Math.Clamp(offset, 0, Code.Length);
        int line = 0, lineStart = 0;
        for (int i = 0; i < offset; i++)
            if (Code[i] == '\n') { line++; lineStart = i + 1; }
        return (line, offset - lineStart);
    }
}

public class ProjectContext
{
    /// <summary>
    /// The project's name, which is the name of its Main entity.
    /// </summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// The contexts of the other files of the project.
    /// </summary>
    public List<AnalyzerContext> Files { get; } = new();
}
