using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelroFen.Analyze;
using MelroFen.Create.Create_2._0;
using MelroFen.Create.Sections;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.Create
{
    /// <summary>
    /// Converts every VHDP file of a project to VHDL: Main files become Generated/&lt;project&gt;.vhd,
    /// Components and Packages Generated/&lt;name&gt;.vhd, added to the project's Generated folder.
    /// Conversion errors go to the Error List at the line of the .vhdp file they name, and the compile
    /// window learns whether creation succeeded. Nothing else (no Quartus step) runs here, whatever
    /// createVhdpOnly says.
    /// </summary>
    public static class CompileHelper
    {
        /// <summary>The converter of the last conversion; maps generated lines back to VHDP.</summary>
        public static ICreate? Creator { get; private set; }

        public static async Task CompileVhdlAsync(ProjectRoot? project, bool createVhdpOnly = false)
        {
            if (project == null)
            {
                Tools.ThrowError("No active project!");
                return;
            }

            var files = project.VhdpFiles.Where(x => !x.ExcludeCompilation).ToList();
            var analyzers = new List<Analyze.Analyze>();
            foreach (var file in files)
            {
                var analyze = new Analyze.Analyze(file);
                analyze.ReadFile(MainDock.OpenDocuments.TryGetValue(file, out var open) ? open.CurrentDocument.Text : await File.ReadAllTextAsync(file.FullPath));
                file.SectionList = await Task.Run(() => analyze.GetSectionList(false));
                analyzers.Add(analyze);
            }

            // VHDL files take part with their entities (marked Qsys: placed, but not created).
            var creator = new Create2(project.Header, project)
            {
                SectionLists = files.Cast<IAnalyzable>().Concat(project.VhdlFiles.Where(x => !x.ExcludeCompilation))
                    .Where(x => x.SectionList.Count > 0).Select(x => x.SectionList.Select(s => new Section(s)).ToList()).ToList()
            };
            List<string> output;
            try
            {
                output = await Task.Run(() => creator.Create());
            }
            catch (Exception e)
            {
                Tools.ThrowError("Creating VHDL failed: " + e.Message, e);
                await Global.CompilationViewModel.VhdlCreatedAsync(project, false);
                return;
            }

            Creator = creator;
            Directory.CreateDirectory(Path.Combine(project.ProjectPath, "Generated"));
            for (var i = 0; i < output.Count; i++)
            {
                var relativePath = Path.Combine("Generated", creator.VhdlFileNames[i] + ".vhd");
                await Tools.WriteTextFileAsync(Path.Combine(project.ProjectPath, relativePath), output[i]);
                project.AddFile(relativePath).LastSaveTime = DateTime.Now;
                MainDock.Output.WriteLine("Created " + relativePath);
            }

            foreach (var error in creator.ErrorList)
            {
                var (file, line) = Locate(error, files, analyzers);
                var item = new ErrorListItemModel(error, ErrorType.Error, ErrorSource.Vhdpls, file ?? files.FirstOrDefault(), line);
                if (!MainDock.ErrorList.AllErrors.Any(x => x.Description == error && x.File == item.File && x.StartLine == line))
                    MainDock.ErrorList.Add(item);
                MainDock.Output.WriteLine("VHDL creation: " + error);
            }

            await Global.CompilationViewModel.VhdlCreatedAsync(project, creator.ErrorList.Count == 0);
        }

        /// <summary>
        /// The file and line (from 1) where the name an error message is about ("... Name" or
        /// "... Name - File") first appears as a word; line 1 of no file when none does.
        /// </summary>
        private static (ProjectFileVhdp?, int) Locate(string error, List<ProjectFileVhdp> files, List<Analyze.Analyze> analyzers)
        {
            var word = Regex.Matches(error.Split(" - ")[0], @"[A-Za-z_]\w*").LastOrDefault()?.Value;
            if (word != null)
                for (var i = 0; i < files.Count; i++)
                {
                    var match = Regex.Match(analyzers[i].WholeText, @"(?<![\w])" + Regex.Escape(word) + @"(?![\w])");
                    if (match.Success)
                        return (files[i], analyzers[i].LineFromIndex(match.Index, analyzers[i].WholeText, true));
                }

            return (null, 1);
        }
    }
}
