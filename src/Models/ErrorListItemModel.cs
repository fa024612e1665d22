using System.IO;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.Models;

/// <summary>
/// One entry of the Error List. Lines and columns count from 1; a column of 0 means the whole
/// line. AbsIndex and Length, when known, mark the text in the file.
/// </summary>
public class ErrorListItemModel
{
    public ErrorListItemModel(string description, ErrorType type, ErrorSource source, ProjectFile? file, int line)
    {
        Description = description;
        Type = type;
        Source = source;
        File = file;
        StartLine = line;
        EndLine = line;
    }

    public ErrorListItemModel(string description, ErrorType type, ErrorSource source, ProjectFile? file, int line,
        int absIndex, int length) : this(description, type, source, file, line)
    {
        AbsIndex = absIndex;
        Length = length;
    }

    public ErrorListItemModel(string description, ErrorType type, ErrorSource source, ProjectFile? file,
        int startLine, int startColumn, int endLine, int endColumn) : this(description, type, source, file, startLine)
    {
        StartColumn = startColumn;
        EndLine = endLine;
        EndColumn = endColumn;
    }

    public string Description { get; }
    public ErrorType Type { get; }
    public ErrorSource Source { get; }
    public ProjectFile? File { get; }
    public int StartLine { get; }
    public int StartColumn { get; }
    public int EndLine { get; }
    public int EndColumn { get; }
    public int AbsIndex { get; } = -1;
    public int Length { get; }

    public string FileName => File?.Header ?? "";
    public string ProjectName => File is { HasRoot: true } f && f.IsValid() ? f.Root!.Header : "";
}
