/*
 * Editor tab model for one project file.
 */
namespace MelroFen.ViewModels.DockViews;

using System.Collections.Generic;
using Analyze;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using Data;
using DiffPlex;
using DiffPlex.DiffBuilder;
using Models.ProjectFiles;

public class EditViewModel : EditViewModelBase
{
    public EditViewModel(ProjectFile projectFile)
    {
        // The tab's id is the file's full path, and its title is the file's header.
        Id = projectFile.FullPath;
        Title = projectFile.Header;
        CurrentFile = projectFile;

        if (projectFile is ProjectFileHdp projectFileHdp)
        {
            // An analysis is set up only for HDP files, so other files leave Analyze null.
            Analyze = new Analyze(projectFileHdp);
        }
    }

    /// <summary>
    /// This constructor leaves the file, id and analysis unset.
    /// </summary>
    public EditViewModel()
    {
    }

    public Analyze? Analyze { get; set; }
    public List<Attribute> CurrentAttributes = new();
}
