using System;
using System.IO;
using System.Linq;
using MelroFen.Data;
using MelroFen.Dock;

namespace MelroFen.Models.ProjectFiles;

/// <summary>
/// A folder of the project tree; its children are in Items, folders first, each group sorted by
/// name. Relative paths given to AddFile/AddFolder/Search may hold several levels ("a/b/c.vhdp").
/// </summary>
public class ProjectFolder : ProjectEntry
{
    public ProjectFolder(string file, ProjectFolder? top) : base(file, top)
    {
    }

    /// <summary>
    /// A folder outside any project (e.g. a library folder), given by its full path.
    /// </summary>
    public ProjectFolder(string fullPath)
    {
        AbsolutePath = fullPath;
        HasRoot = false;
        Header = Path.GetFileName(fullPath.TrimEnd(Path.DirectorySeparatorChar, '/'));
    }

    protected ProjectFolder()
    {
    }

    public virtual string FolderPath => FullPath;

    /// <summary>
    /// Creates the entry type that fits the file's extension.
    /// </summary>
    public static ProjectFile CreateFile(string name, ProjectFolder top)
    {
        return ProjectEntry.GetFileTypeFromPath(name) switch
        {
            FileType.Vhdp => new ProjectFileVhdp(name, top),
            FileType.Ghdp => new ProjectFileGhdp(name, top),
            FileType.Vhdl => new ProjectFileVhdl(name, top),
            FileType.Verilog => new ProjectFileVerilog(name, top),
            FileType.Systemverilog => new ProjectFileSystemVerilog(name, top),
            FileType.Bdf => new ProjectFileBdf(name, top),
            _ => new ProjectFile(name, top)
        };
    }

    /// <summary>
    /// Adds a file below this folder, creating missing folders of the path; with create the file
    /// is also created on disk. An entry that already exists is returned as it is.
    /// </summary>
    public ProjectFile AddFile(string relativePath, bool create = false)
    {
        var (folder, name) = SplitPath(relativePath);
        if (folder.Items.FirstOrDefault(x => x is ProjectFile && x.Header == name) is ProjectFile existing)
            return existing;
        var file = CreateFile(name, folder);
        if (create && !File.Exists(file.FullPath)) Tools.CreateFile(file.FullPath);
        folder.Insert(file);
        if (file.HasRoot && file.IsValid()) file.Root!.AddFile(file);
        return file;
    }

    public ProjectFolder AddFolder(string relativePath, bool create = true)
    {
        var (folder, name) = SplitPath(relativePath);
        if (folder.Items.FirstOrDefault(x => x is ProjectFolder and not ProjectRoot && x.Header == name) is ProjectFolder existing)
            return existing;
        var newFolder = new ProjectFolder(name, folder);
        if (create) Directory.CreateDirectory(newFolder.FullPath);
        folder.Insert(newFolder);
        return newFolder;
    }

    /// <summary>
    /// The folder that holds the last part of the path (created in the tree when missing) and
    /// that part's name.
    /// </summary>
    private (ProjectFolder, string) SplitPath(string relativePath)
    {
        var parts = relativePath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        ProjectFolder folder = this;
        for (int i = 0; i < parts.Length - 1; i++)
            folder = folder.AddFolder(parts[i], false);
        return (folder, parts.Length > 0 ? parts[^1] : relativePath);
    }

    /// <summary>
    /// The shared-files folder stays first, then folders, then files, each sorted by name.
    /// </summary>
    private void Insert(ProjectEntry entry)
    {
        int i = 0;
        while (i < Items.Count && Compare(Items[i], entry) <= 0) i++;
        Items.Insert(i, entry);
    }

    private static int Compare(ProjectEntry a, ProjectEntry b)
    {
        int Rank(ProjectEntry e) => e is ProjectFolderReference ? 0 : e is ProjectFolder ? 1 : 2;
        var rank = Rank(a).CompareTo(Rank(b));
        return rank != 0 ? rank : string.Compare(a.Header, b.Header, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Finds an entry by a path relative to this folder or by a full path; recursive also looks
    /// for a bare name in every subfolder.
    /// </summary>
    public ProjectEntry? Search(string path, bool recursive = false)
    {
        if (string.IsNullOrEmpty(path)) return null;
        if (Path.IsPathRooted(path))
        {
            foreach (var entry in Items)
            {
                if (Platform.IsSamePathAs(entry.FullPath, path)) return entry;
                if (entry is ProjectFolder sub && path.ContainsSubPath(sub.FolderPath) && sub.Search(path, true) is { } found)
                    return found;
                if (entry is ProjectFolderReference reference &&
                    reference.Items.FirstOrDefault(x => Platform.IsSamePathAs(x.FullPath, path)) is { } shared)
                    return shared;
            }
            return null;
        }

        var parts = path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        ProjectEntry? current = this;
        foreach (var part in parts)
        {
            current = current?.Items.FirstOrDefault(x => x.Header == part);
            if (current == null) break;
        }
        if (current != null) return current;
        if (!recursive) return null;
        foreach (var sub in Items.OfType<ProjectFolder>())
            if (sub.Search(path, true) is { } found)
                return found;
        return null;
    }

    /// <summary>
    /// Removes an entry and everything below it from the tree, the project lists, the error list
    /// and the open tabs. The disk is not touched.
    /// </summary>
    public void Remove(ProjectEntry entry)
    {
        Items.Remove(entry);
        Forget(entry);
    }

    private static void Forget(ProjectEntry entry)
    {
        foreach (var child in entry.Items.ToList()) Forget(child);
        if (entry.HasRoot && entry.TopFolder != null && entry.IsValid()) entry.Root!.RemoveFile(entry);
        if (entry is ProjectFile file)
        {
            MainDock.ErrorList?.Clear(file);
            if (MainDock.OpenDocuments.ContainsKey(file)) MainDock.RemoveTab(file);
        }
    }

    public virtual void CleanResources()
    {
    }
}
