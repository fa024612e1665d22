using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Dock.Model.ReactiveUI.Controls;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models.ProjectFiles;
using ReactiveUI;

namespace MelroFen.ViewModels.DockViews;

/// <summary>
/// A pane with a tree of project entries (Project Files, Libraries): selection, the context menu
/// built on request, opening files and searching over all roots.
/// </summary>
public class ProjectViewModelBase : Tool
{
    private ProjectEntry? _selectedItem;
    private ContextMenu? _currentContextMenu;

    public ObservableCollection<ProjectEntry> ProjectEntries { get; } = new();

    public ObservableCollection<ProjectEntry> SelectedItems { get; } = new();

    public ProjectEntry? SelectedItem
    {
        get => _selectedItem;
        set => this.RaiseAndSetIfChanged(ref _selectedItem, value);
    }

    /// <summary>
    /// Entries may be dragged onto folders to move them.
    /// </summary>
    public bool EnableDragDrop { get; set; } = true;

    public ContextMenu? CurrentContextMenu
    {
        get => _currentContextMenu;
        set => this.RaiseAndSetIfChanged(ref _currentContextMenu, value);
    }

    public ContextMenu? ContextMenu
    {
        get => CurrentContextMenu;
        set => CurrentContextMenu = value;
    }

    /// <summary>
    /// Builds CurrentContextMenu for the selection; the view opens it.
    /// </summary>
    public virtual void RequestContextMenu()
    {
    }

    public virtual async Task OpenFileAsync(ProjectFile file)
    {
        if (file.LoadingFailed) return;
        await MainDock.AddTabAsync(file);
    }

    /// <summary>
    /// A project is listed once: a listed root of the same path gives way to this one. Opening a
    /// listed project again (LoadProjectAsync) selects the listed one and loads nothing.
    /// </summary>
    public void Insert(ProjectRoot root)
    {
        var existing = ProjectEntries.OfType<ProjectRoot>().FirstOrDefault(x => Platform.IsSamePathAs(x.FullPath, root.FullPath));
        if (existing != null) ProjectEntries.Remove(existing);
        ProjectEntries.Add(root);
    }

    /// <summary>
    /// An entry of any listed tree, by a full path or a path relative to a root.
    /// </summary>
    public ProjectEntry? Search(string path, bool recursive = false)
    {
        foreach (var entry in ProjectEntries)
        {
            if (Path.IsPathRooted(path) && Platform.IsSamePathAs(entry.FullPath, path)) return entry;
            if (entry is ProjectFolder folder && folder.Search(path, recursive) is { } found) return found;
        }
        return null;
    }

    /// <summary>
    /// The entry of a full path in any listed tree.
    /// </summary>
    public ProjectEntry? DeepSearch(string path) => Search(Path.GetFullPath(path), true);

    /// <summary>
    /// Expands every folder above the entry and selects it.
    /// </summary>
    public void ExpandToRoot(ProjectEntry entry)
    {
        for (var folder = entry.TopFolder; folder != null; folder = folder.TopFolder)
            folder.IsExpanded = true;
        SelectedItem = entry;
    }
}
