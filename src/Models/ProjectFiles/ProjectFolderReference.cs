/*
 * Holds project file entries that point at absolute paths, adding each one to both this entry's
 * items and the project root.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using ReactiveUI;
using MelroFen.Dock;
using MelroFen.Data;

namespace MelroFen.Models.ProjectFiles;

public class ProjectFolderReference : ProjectEntry
{
    private ObservableCollection<ProjectFile> _items = new ObservableCollection<ProjectFile>();

    public ProjectFolderReference(string file, ProjectFolder top) : base(file, top) { }
    public ProjectFolderReference() { }

    /// <summary>
    /// The entry is created from the file name alone, then AbsolutePath is set to the full path
    /// given.
    /// </summary>
    public void AddReference(string path)
    {
        var newRef = ProjectFolder.CreateFile(Path.GetFileName(path), TopFolder);
        newRef.AbsolutePath = path;

        Items.Add(newRef);
        Root.AddFile(newRef);

        IsExpanded = true;
    }

    /// <summary>
    /// Clearing IsDirty before closing lets the open document close as if unchanged; once the last
    /// item is gone, the reference removes itself from its top folder.
    /// </summary>
    public void RemoveReference(ProjectFile reference)
    {
        Items.Remove(reference);
        MainDock.ErrorList.Clear(reference);
        if (MainDock.OpenDocuments.ContainsKey(reference))
        {
            MainDock.OpenDocuments[reference].IsDirty = false;
            Global.Factory.CloseDockable(MainDock.OpenDocuments[reference]);
        }
        if (TopFolder != null)
        {
            if (Items.Count == 0)
                TopFolder.Remove(this);
        }
    }
}
