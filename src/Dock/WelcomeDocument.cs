/*
 * Keeps the recently opened projects for the welcome page, newest first, at most ten, each path
 * once.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Dock.Model.ReactiveUI.Controls;
using MelroFen.Data;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.Dock;

/// <summary>
/// The welcome page; it keeps the projects opened last, newest first.
/// </summary>
public class WelcomeDocument : Document
{
    public ObservableCollection<LastProjectModel> LastProjects { get; } = new();

    public void Add(ProjectRoot project)
    {
        // Entries with the same path, compared the platform's way, are dropped, so reopening a
        // project moves it to the front.
        foreach (var old in LastProjects.Where(x => Platform.IsSamePathAs(x.Path, project.ProjectFilePath)).ToList())
            LastProjects.Remove(old);
        LastProjects.Insert(0, new LastProjectModel { Path = project.ProjectFilePath });
        while (LastProjects.Count > 10) LastProjects.RemoveAt(LastProjects.Count - 1);
    }
}
