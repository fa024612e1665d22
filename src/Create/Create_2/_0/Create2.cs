using System;
using System.Collections.Generic;
using MelroFen.Create.Sections;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.Create.Create_2._0;

/// <summary>
/// The VHDP to VHDL converter: sorts and preprocesses the files' section lists, turns threads into
/// state machines and every other section into its VHDL template, one text per emitted file.
/// </summary>
public class Create2 : ICreate
{
    private readonly string _fileName = "";
    private readonly ProjectRoot? _root;

    public Create2(string fileName, ProjectRoot? root)
    {
        _fileName = fileName;
        _root = root;
    }

    public Create2()
    {
    }

    public List<List<Section>> SectionLists { get; set; } = new();
    public List<string> ErrorList { get; set; } = new();

    public List<string> Create(ProjectFileHdp? thisFile = null) => throw new NotImplementedException("area C");

    public (int, UsedFunction) GetVhdlFileIndex(int vhdlLine, string createString, ProjectFileVhdp vhdpFile, bool findFunction) =>
        throw new NotImplementedException("area C");

    /// <summary>
    /// Removes the first "[%$...$%]" marker of content with the blanks in front of it; false when
    /// there is none left.
    /// </summary>
    public bool RemovePointer(string content, out string result) => throw new NotImplementedException("area C");
}
