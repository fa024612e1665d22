/*
 * Works out the order in which a project's HDL files are simulated, deepest dependencies first.
 * GetSimulationOrder copies the VHDP, GHDP, VHDL and Verilog files that have sections into
 * AllFiles via FindHdlFiles, keeps their section lists in _sectionLists, and walks from the file
 * declaring the top entity through GetSubFiles. Each visit records the file with its depth, while
 * _onPath, the _timeout counter and FindFile limit repeat visits. The result keeps the deepest
 * entry per file path, sorted by descending depth. GetVhdlComponents and GetVerilogComponents are
 * static scanners that list component names found in source text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelroFen.Analyze;
using MelroFen.Create.Sections;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.Simulator
{
    internal class SimulationOrderAnalyzer
    {
        /// <summary>
        /// Holds the section list of each AllFiles entry in the same order; FindHdlFiles only adds
        /// files with at least one section, which the [0] lookups in GetSubFiles rely on.
        /// </summary>
        private readonly List<List<Section>> _sectionLists = new List<List<Section>>();

        /// <summary>
        /// Files on the current chain of GetSubFiles calls.
        /// </summary>
        private readonly HashSet<ProjectFileVhdl> _onPath = new HashSet<ProjectFileVhdl>();

        /// <summary>
        /// Set from root.Header before FindHdlFiles runs, because FindHdlFiles writes it into VHDP
        /// files whose first section has SectionId 3.
        /// </summary>
        public string ProjectName;
        public List<ProjectFileVhdl> AllFiles = new List<ProjectFileVhdl>();

        /// <summary>
        /// Counts GetSubFiles calls within one run; above 1000 every further call returns at once,
        /// so the walk ends even when dependencies loop back on each other.
        /// </summary>
        private int _timeout;

        public List<ProjectFileVhdl> GetSimulationOrder(ProjectRoot root, string topEntity)
        {
            ProjectName = root.Header;

            // Find all HDL files and store them as VHDL files by converting VHDP files
            var files = root.AnalyzableFiles.Where(x => x is ProjectEntry).Cast<ProjectEntry>();
            FindHdlFiles(files);

            foreach (var item in AllFiles)
            {
                _sectionLists.Add(item.SectionList);
            }

            // _sectionLists starts out holding the very list objects of AllFiles; GetSubFiles
            // reads sections from _sectionLists after this step, while FindEntity still searches
            // AllFiles.
            new Create.Create_2._0.SectionPreprocessing(new List<string>(), new List<Create.Create_2._0.UsedFunction>(),
                    new ProjectRoot("", true))
                .IncludeFunctions(_sectionLists);

            _timeout = 0;
            _onPath.Clear();
            var list = new List<AnaylzeOrderModel>();
            var file = FindEntity(AllFiles, topEntity);

            if (!(file is null))
                GetSubFiles(list, file, 1);

            // Keeps one entry per FullPath: an entry is dropped while another for the same path
            // sits at the same or a deeper layer, and the count includes the entry itself.
            // Example: B at layers 2 and 3 keeps only layer 3; two B entries at layer 2 lose the
            // first.
            for (var i = 0; i < list.Count; i++)
            {
                var item = list[i];
                var count = list.Where(x => x.File.FullPath == item.File.FullPath && x.Layer >= item.Layer).Count();
                if (count > 1)
                {
                    list.RemoveAt(i);
                    i--;
                }
            }

            // Deepest first, so each file precedes the files that pulled it in; OrderByDescending
            // is stable, so ties keep their listing order.
            list = list.OrderByDescending(x => x.Layer).ToList();
            var fileList = new List<ProjectFileVhdl>();

            foreach (var item in list)
            {
                fileList.Add(item.File);
            }

            return fileList;
        }

        /// <summary>
        /// Returns the first file holding a SectionId 3 or 8 section named name, ignoring case, or
        /// null when none does.
        /// </summary>
        private ProjectFileVhdl FindEntity(List<ProjectFileVhdl> files, string name)
        {
            name = name.ToLower();
            foreach (var file in files)
            {
                if (file.SectionList.Where(x => x.InstanceName.ToLower() == name && (x.SectionId == 3 || x.SectionId == 8)).ToList().Any())
                    return file;
            }

            return null;
        }

        /// <summary>
        /// Only entries listed deeper than layer count, so a file already listed at this layer or
        /// above is visited again one layer down; the deduplication in GetSimulationOrder then
        /// keeps its deepest entry.
        /// </summary>
        private AnaylzeOrderModel FindFile(List<AnaylzeOrderModel> files, string name, int layer)
        {
            name = name.ToLower();
            foreach (var file in files)
            {
                if (file.Layer >= layer + 1 && file.File.SectionList.Where(x => x.InstanceName.ToLower() == name && (x.SectionId == 3 || x.SectionId == 8)).ToList().Any())
                    return file;
            }

            return null;
        }

        /// <summary>
        /// Appends to AllFiles and returns it, recursing into folders in item order; files without
        /// sections and .qsys.vhdp files, matched ignoring case, are left out.
        /// </summary>
        public List<ProjectFileVhdl> FindHdlFiles(IEnumerable<ProjectEntry> items)
        {
            foreach (var item in items)
            {
                if (item.Type == FileType.Vhdp && (item as ProjectFileVhdp).SectionList.Count > 0 && !item.FileName.EndsWith(".qsys.vhdp", StringComparison.OrdinalIgnoreCase))
                {
                    // Each file becomes a ProjectFileVhdl with a new list built through the
                    // Section constructor; a leading SectionId 3 section is renamed to ProjectName
                    // so FindEntity and FindFile match it under that name.
                    AllFiles.Add(new ProjectFileVhdl(item.FullPath) { SectionList = (item as ProjectFileVhdp).SectionList.ConvertAll(x => new Section(x)) });
                    if (AllFiles.Last().SectionList[0].SectionId == 3) AllFiles.Last().SectionList[0].InstanceName = ProjectName;
                }
                else if (item.Type == FileType.Ghdp && (item as ProjectFileGhdp).SectionList.Count > 0)
                    AllFiles.Add(new ProjectFileVhdl(item.FullPath) { SectionList = (item as ProjectFileGhdp).SectionList.ConvertAll(x => new Section(x)) });
                else if (item.Type == FileType.Vhdl && (item as ProjectFileVhdl).SectionList.Count > 0)
                    AllFiles.Add(new ProjectFileVhdl(item.FullPath) { SectionList = (item as ProjectFileVhdl).SectionList.ConvertAll(x => new Section(x)) });
                else if (item.Type == FileType.Verilog && (item as ProjectFileVerilog).SectionList.Count > 0)
                    AllFiles.Add(new ProjectFileVhdl(item.FullPath) { SectionList = (item as ProjectFileVerilog).SectionList.ConvertAll(x => new Section(x)) });
                else if (item.Type == FileType.Folder)
                    FindHdlFiles((item as ProjectFolder).Items);
            }

            return AllFiles;
        }

        /// <summary>
        /// Adds file at layer before visiting anything it depends on at layer + 1, so a file's
        /// entry precedes its subtree in fileList.
        /// </summary>
        private void GetSubFiles(List<AnaylzeOrderModel> fileList, ProjectFileVhdl file, int layer)
        {
            if (fileList is null || file is null || _timeout > 1000) return;
            _timeout++;
            Data.Tools.WriteLine("Check " + file.Header, ConsoleColor.White);
            fileList.Add(new AnaylzeOrderModel(file, layer));
            // _onPath tracks the open call chain only; the file leaves it at the end, so other
            // branches can visit it again.
            _onPath.Add(file);
            // Matches first section names exactly, unlike the case-insensitive lookups elsewhere
            // in this method.
            var sectionList = _sectionLists.Where(x => x[0].InstanceName == file.SectionList[0].InstanceName).First();

            // If this file has SectionId 30 sections, only SectionId 4 sections named by a word
            // from their Parameter pull in their file; with none, every SectionId 4 section does.
            var relevantForSensitivity = sectionList.Where(x => x.SectionId == 30);
            var sensitivityWords = new List<string>();
            foreach (var item in relevantForSensitivity)
            {
                sensitivityWords.AddRange(Analyze.AnalyzerTools.CreateWordList(item.Parameter, false));
            }
            var only_sensitive_components = relevantForSensitivity.Count() > 0;

            // Scans every file, not just this one. The file owning a matching SectionId 4 section
            // is visited one layer down, unless it is already listed deeper or is on the current
            // chain of visits. The file itself is
            // skipped by comparing FileName.
            foreach (var sl in _sectionLists)
            {
                foreach (var section in sl)
                {
                    if (section.SectionId == 4)
                    {
                        if (!only_sensitive_components || sensitivityWords.Contains(section.InstanceName))
                        {
                            if (fileList.Where(x => x.File.SectionList[0].InstanceName.ToLower() == sl[0].InstanceName.ToLower() && x.Layer >= layer + 1).Count() == 0)
                            {
                                var subFile = AllFiles.Where(x => x.SectionList[0].InstanceName.ToLower() == sl[0].InstanceName.ToLower()).First();
                                if (subFile.FileName != file.FileName && !_onPath.Contains(subFile)) GetSubFiles(fileList, subFile, layer + 1);
                            }
                        }
                    }
                }
            }

            foreach (var component in sectionList)
            {
                // A SectionId 2 section's InstanceName is looked up as an entity, unless this
                // file's own first section is SectionId 4 or a deeper entry already declares that
                // name.
                if (component.SectionId == 2 && sectionList[0].SectionId != 4 && FindFile(fileList, component.InstanceName, layer) is null)
                {
                    var subFile = FindEntity(AllFiles, component.InstanceName);
                    if (!(subFile is null))
                        GetSubFiles(fileList, subFile, layer + 1);
                }

                // Names that GetVhdlComponents finds in a SectionId 24 section's Content are
                // resolved the same way.
                if (component.SectionId == 24)
                {
                    foreach (var comp in GetVhdlComponents(component.Content))
                    {
                        if (FindFile(fileList, comp, layer) is null)
                        {
                            var subFile = FindEntity(AllFiles, comp);
                            if (!(subFile is null))
                                GetSubFiles(fileList, subFile, layer + 1);
                        }
                    }
                }
            }

            _onPath.Remove(file);
        }

        /// <summary>
        /// Finds each whole word 'component', reads the identifier of letters, digits and
        /// underscores after it, and keeps it when the next word starts with 'port' or 'is';
        /// 'component adder is' yields adder. With allComponents, each name occurring as the word
        /// 'work.&lt;name&gt;' is added once too.
        /// </summary>
        public static string[] GetVhdlComponents(string code, List<string> allComponents = null)
        {
            var result = new List<string>();
            var startIndex = 0;

            while (startIndex > -1 && startIndex < code.Length)
            {
                startIndex = AnalyzerTools.NextWord(code, "component", startIndex);
                if (startIndex > -1)
                {
                    startIndex += "component".Length;
                    // Characters below '!' are the space and control characters, so this skips
                    // whitespace including tabs and line breaks.
                    for (; startIndex < code.Length && code[startIndex] < '!'; startIndex++) ;
                    if (startIndex < code.Length)
                    {
                        var index = startIndex;
                        for (; index < code.Length && (char.IsLetterOrDigit(code[index]) || code[index] == '_'); index++) ;

                        var name = code[startIndex..index];

                        for (; index < code.Length && code[index] < '!'; index++) ;
                        if (code.IndexOf("port", index, StringComparison.OrdinalIgnoreCase) == index || code.IndexOf("is", index, StringComparison.OrdinalIgnoreCase) == index) // Is a component declaration
                            result.Add(name);

                        startIndex = index;
                    }
                }
            }

            if (allComponents != null)
                foreach (var item in allComponents)
                {
                    if (AnalyzerTools.NextWord(code, "work." + item, 0) > -1 && !result.Contains(item))
                        result.Add(item);
                }
            return result.ToArray();
        }

        /// <summary>
        /// For each known name, searches from start to the next 'endmodule' word and counts an
        /// occurrence followed by '(' before the next ';': 'adder u1 (.a(x));' counts for adder,
        /// 'wire adder;' does not. Without an 'endmodule' after start, endModule is -1 and nothing
        /// is found.
        /// </summary>
        public static string[] GetVerilogComponents(string code, List<string> allComponents, int start)
        {
            var result = new List<string>();
            var endModule = AnalyzerTools.NextWord(code, "endmodule", start);

            foreach (var item in allComponents)
            {
                var isComponent = false;
                var startIndex = start;

                while (!isComponent && startIndex > -1 && startIndex < endModule)
                {
                    startIndex = AnalyzerTools.NextWord(code, item, startIndex);

                    if (startIndex > -1 && startIndex < endModule)
                    {
                        var semicolon = code.IndexOf(';', startIndex);
                        var brace = code.IndexOf('(', startIndex);

                        if (semicolon > brace && brace > -1)
                        {
                            result.Add(item); // Could generate a lot of false positives, since all declared components will be added. E.g. SEM_3 could be a component of SEM_35
                            isComponent = true;
                        }
                        else
                        {
                            startIndex++;
                        }
                    }
                }
            }
            return result.ToArray();
        }
    }

    /// <summary>
    /// Pairs a visited file with its layer: 1 for the top entity's file, one more for each
    /// dependency step.
    /// </summary>
    internal class AnaylzeOrderModel
    {
        public AnaylzeOrderModel()
        {
        }

        public AnaylzeOrderModel(ProjectFileVhdl file, int layer)
        {
            Layer = layer;
            File = file;
        }

        public int Layer { get; set; }
        public ProjectFileVhdl File { get; set; }
    }
}
