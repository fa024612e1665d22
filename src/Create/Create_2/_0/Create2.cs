using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MelroFen.Create.Sections;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.Create.Create_2._0;

/// <summary>
/// The VHDP to VHDL converter: sorts the files' section lists, inlines SeqFunction calls, moves
/// declarations, turns threads into state machines (ProcedureSectionsToVhdl) and every other
/// section into its template (SectionsToVhdl). Create returns one VHDL text per Main, Component and
/// Package file; VhdlFileNames holds their names (a Main file takes the name given here).
/// </summary>
public class Create2 : ICreate
{
    private readonly string _fileName = "";
    private readonly ProjectRoot? _root;
    private readonly List<UsedFunction> _usedFunctions = new();

    /// <summary>Per emitted file: {offset in the text, position in the section list} of every section start.</summary>
    private readonly List<List<int[]>> _vhdlFileIndex = new();

    private List<int[]> _currentIndex = new();

    public Create2(string fileName, ProjectRoot? root)
    {
        _fileName = Path.GetFileNameWithoutExtension(fileName);
        _root = root;
    }

    public Create2()
    {
    }

    public List<List<Section>> SectionLists { get; set; } = new();
    public List<string> ErrorList { get; set; } = new();
    public List<string> CreateString { get; private set; } = new();
    public List<string> VhdlFileNames { get; } = new();

    public List<string> Create(ProjectFileHdp? thisFile = null)
    {
        CreateString = new List<string>();
        VhdlFileNames.Clear();
        _vhdlFileIndex.Clear();
        _usedFunctions.Clear();
        var preprocessing = new SectionPreprocessing(ErrorList, _usedFunctions, _root ?? new ProjectRoot("", true));
        SectionLists = preprocessing.SortSectionLists(SectionLists);
        var names = SectionLists.Select(x => x[0].SectionId == 3 ? _fileName : x[0].InstanceName).ToList();
        SectionLists = preprocessing.IncludeFunctions(SectionLists);
        foreach (var function in _usedFunctions.Where(x => x.FuncFileIndex > -1 && x.FuncFileIndex < names.Count))
            function.VhdlFileName = names[function.FuncFileIndex] + ".vhd";

        for (var i = 0; i < SectionLists.Count; i++)
        {
            var first = SectionLists[i][0];
            if (first.SectionId is not (3 or 8 or 4) || first.Qsys)
                continue;
            var analyze = new Analyze.Analyze();
            var list = new ThreadConverter().ConvertThread(SectionLists[i]);
            list = new SeqForConverter(thisFile, analyze).ConvertSeqForSections(list);
            list = new ThreadConverter().ConvertThread(new SignalFinder(analyze).IncludeSignals(list, thisFile));
            foreach (var error in analyze.ErrorList.Where(x => !ErrorList.Contains(x.Description)))
                ErrorList.Add(error.Description);
            SectionLists[i] = list;

            var text = "";
            var testbench = thisFile is ProjectFileGhdp;
            var toVhdl = new SectionsToVhdl
            {
                // A testbench places the components and the Main of its project.
                SectionLists = testbench && _root != null ? SectionLists.Concat(_root.AnalyzableFiles.Select(x => x.SectionList)).ToList() : SectionLists,
                ErrorList = ErrorList, FileName = names[i], Testbench = testbench, MainName = _root?.Header ?? ""
            };
            for (var f = 0; f < list.Count; f++)
            {
                if (list[f].SectionId == 26)
                {
                    text = new ProcedureSectionsToVhdl().InsertVhdpSection(text, list, f, out var end, out _);
                    f = end - 1;
                }
                else if (list[f].SectionId == 7)
                {
                    // SeqFunctions are inlined where they are called.
                    while (f + 1 < list.Count && list[f + 1].Layer > list[f].Layer)
                        f++;
                }
                else
                    text = toVhdl.InsertVhdlSection(text, list, f, 0);
            }

            text = toVhdl.InsertPart(text, preprocessing.IncludeString ?? "", VhdlInputType.Include, false);
            _currentIndex = new List<int[]>();
            while (RemovePointer(text, out text))
            {
            }

            _vhdlFileIndex.Add(_currentIndex);
            CreateString.Add(new PostStringReplacer().ConvertStrings(StringReplacer.ReplaceCOperators(text)));
            VhdlFileNames.Add(names[i]);
        }

        return CreateString;
    }

    public (int, UsedFunction) GetVhdlFileIndex(int vhdlLine, string createString, ProjectFileVhdp vhdpFile, bool findFunction)
    {
        var none = new UsedFunction("", new List<int>(), -1, -1, -1, new List<string>(), new List<string>(), "");
        var first = vhdpFile.SectionList.FirstOrDefault();
        var file = first == null ? -1 : VhdlFileNames.IndexOf(first.SectionId == 3 ? _fileName : first.InstanceName);
        if (file == -1)
            file = CreateString.IndexOf(createString);
        if (file == -1)
            return (-1, none);

        var lists = SectionLists.Where(x => x[0].SectionId is 3 or 8 or 4 && !x[0].Qsys).ToList();
        var lineStart = 0;
        for (var line = 1; line < vhdlLine && lineStart > -1; line++)
            lineStart = createString.IndexOf('\n', lineStart) + 1;
        // The last section starting before the line; steps made from loose text have no Index,
        // so the section before them stands in.
        var position = _vhdlFileIndex[file].LastOrDefault(x => x[0] <= Math.Max(lineStart, 0))?[1] ?? -1;
        while (position > -1 && lists[file][position].Index < 0)
            position--;
        if (position < 0)
            return (-1, none);
        var id = lists[file][position].Id;
        var function = findFunction ? _usedFunctions.LastOrDefault(x => x.Ds.Contains(id) && x.Ds[0] != id) : null;
        return (lists[file][position].Index, function ?? none);
    }

    /// <summary>
    /// Removes the first "[%$...$%]" marker of content with the blanks in front of it; false when
    /// there is none left. The offsets of section starts are recorded for GetVhdlFileIndex.
    /// </summary>
    public bool RemovePointer(string content, out string result)
    {
        result = content;
        var start = content.IndexOf("[%$", StringComparison.Ordinal);
        var end = start < 0 ? -1 : content.IndexOf("$%]", start, StringComparison.Ordinal);
        if (end < 0)
            return false;
        var marker = content.Substring(start, end + 3 - start);
        var blank = start;
        while (blank > 0 && content[blank - 1] < '!')
            blank--;
        result = content.Remove(blank, end + 3 - blank);
        var match = Regex.Match(marker, @"^\[%\$SectionStart(\d+)\$%\]$");
        if (match.Success)
            _currentIndex.Add(new[] { blank, int.Parse(match.Groups[1].Value) });
        return true;
    }
}
