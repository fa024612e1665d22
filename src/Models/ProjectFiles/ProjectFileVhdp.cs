using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelroFen.Analyzer;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.ViewModels.DockViews;

namespace MelroFen.Models.ProjectFiles;

/// <summary>
/// A .vhdp file. Its structure pass runs the VHDP parser (Analyze.Analyze), which fills
/// SectionList, Attributes and the outline; the dependency pass runs the checks of ErrorCheck,
/// whose findings go to the Error List with the segment analysis of the base class.
/// </summary>
public class ProjectFileVhdp : ProjectFileHdp
{
    public ProjectFileVhdp(string file, ProjectFolder? top) : base(file, top)
    {
    }

    public override async Task AnalyzeAsync(AnalyzerMode mode)
    {
        if (!LoadingFailed && (mode.HasFlag(AnalyzerMode.Structure) || mode.HasFlag(AnalyzerMode.Dependencies)))
        {
            try
            {
                var text = (MainDock.OpenDocuments.ContainsKey(this) ? MainDock.OpenDocuments[this].CurrentDocument.Text : null)
                           ?? await File.ReadAllTextAsync(FullPath, Encoding.UTF8);
                var check = mode.HasFlag(AnalyzerMode.Dependencies) && HasRoot && IsValid();
                var analyze = new Analyze.Analyze(this);
                var sections = await Task.Run(() =>
                {
                    analyze.ReadFile(text);
                    return analyze.GetSectionList(check);
                });
                SectionList = sections;
                Attributes = analyze.AllSignals;
                Sections = SectionsViewModel.Convert(sections);
                if (check) CheckErrors = analyze.ErrorList.ToList();
            }
            catch (Exception ex)
            {
                Tools.ThrowError(ex.Message, ex);
            }
        }
        await base.AnalyzeAsync(mode);
    }
}
