/*
 * Keeps the list of open projects in the project tree and which one is active, and also tracks
 * loose files opened outside any project. It turns tree actions into changes on disk and in the
 * project model. A session XML in the app-data folder records the open projects, the active one
 * and the open tabs, and restoring it reloads, analyzes and watches them again. Import, move and
 * batch remove save and resolve each affected project root once after all their entries are
 * handled, while rename and the menu toggles save without awaiting. RequestContextMenu builds a
 * menu for the current selection whose commands call back into the methods here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using LibGit2Sharp;
using ReactiveUI;
using MelroFen.Analyze;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.LanguageService.Python;
using MelroFen.LanguageService.VHDL;
using MelroFen.Models.ProjectFiles;
using MelroFen.NIOS;
using MelroFen.Project;
using MelroFen.Simulator;
using MelroFen.ViewModels.Controls;
using MelroFen.ViewModels.Windows;
using MelroFen.Views.Windows;


namespace MelroFen.ViewModels.DockViews;

public class ProjectFilesViewModel : ProjectViewModelBase
{
    /// <summary>
    /// Current active project; it is assigned only through the ActiveProject setter, so the bold
    /// font weight, the error-list filter and the source-control refresh always follow a change.
    /// </summary>
    private ProjectRoot? _activeProject = null;
    /// <summary>
    /// Full path of the session XML that SaveLastProjectData writes and LoadLastProjectDataAsync
    /// reads back.
    /// </summary>
    private readonly string _lastProjectDataPath;
    /// <summary>
    /// Backs IsLoading, which is set true only while CreateProjectFromQuartusAsync builds a project
    /// and reset in its finally block.
    /// </summary>
    private bool _isLoading;

    /// <summary>
    /// Files opened without belonging to a project, keyed by the exact path string they were opened
    /// with; GetTemporaryFile adds to it and RemoveTemporaryFile drops from it.
    /// </summary>
    public readonly Dictionary<string, ProjectFile> TemporaryFiles = new();
    
    public ProjectFilesViewModel()
    {
        // The file name is appended after the platform separator, so the session file always sits
        // directly in the app-data directory.
        _lastProjectDataPath = Global.AppdataDirectory + Path.DirectorySeparatorChar + "lastProjectData.xml";
    }

    /// <summary>
    /// Returns the first free file path by appending a counter to the original base name: if a.vhd
    /// exists it tries a1.vhd, then a2.vhd and so on, always built from the base a, never a11.vhd.
    /// A path that does not exist yet is returned unchanged.
    /// </summary>
    public static string CheckNameFile(string fullPath)
    {
        string basePath = Path.GetDirectoryName(fullPath) ?? "";
        string fileName = Path.GetFileNameWithoutExtension(fullPath) ?? "unknown";
        string extension = Path.GetExtension(fullPath) ?? "";
        int i = 1;
        while (File.Exists(fullPath))
        {
            fullPath = Path.Combine(basePath, fileName + i + extension);
            i++;
        }

        return fullPath;
    }

    /// <summary>
    /// Directory counterpart of CheckNameFile. The base comes from GetFileNameWithoutExtension, so
    /// for an existing folder named lib.v1 the candidates are lib1, lib2 and so on, with the part
    /// after the last dot dropped.
    /// </summary>
    public static string CheckNameDirectory(string fullPath)
    {
        string basePath = Path.GetDirectoryName(fullPath) ?? "";
        string fileName = Path.GetFileNameWithoutExtension(fullPath) ?? "unknown";
        int i = 1;
        while (Directory.Exists(fullPath))
        {
            fullPath = Path.Combine(basePath, fileName + i);
            i++;
        }

        return fullPath;
    }

    /// <summary>
    /// Lookup-or-create: the first call for a path builds a ProjectFile and stores it, and later
    /// calls with the identical string return that stored instance. Keys are compared as plain
    /// strings, so two different spellings of one file's path get two separate entries.
    /// </summary>
    public ProjectFile GetTemporaryFile(string path)
    {
        if (TemporaryFiles.ContainsKey(path)) return TemporaryFiles[path];
        var file = new ProjectFile(path);
        TemporaryFiles.Add(path, file);
        return file;
    }

    /// <summary>
    /// Prefers the active project's own entry for the path, found by Search, and falls back to a
    /// loose temporary file. A line of 0 or more jumps there once the tab is added; the default of
    /// -1 opens the file without jumping.
    /// </summary>
    public async Task OpenFromPathAsync(string path, int line = -1)
    {
        if (MainDock.ProjectFiles.ActiveProject?.Search(path, true) is not ProjectFile file)
            file = MainDock.ProjectFiles.GetTemporaryFile(path);
        var tab = await MainDock.AddTabAsync(file);
        if (line >= 0)
            tab.JumpToLine(line);
    }


    /// <summary>
    /// Removes a loose file by its FullPath; a file that is not in the dictionary is ignored.
    /// </summary>
    public void RemoveTemporaryFile(ProjectFile file)
    {
        if (TemporaryFiles.ContainsKey(file.FullPath))
            TemporaryFiles.Remove(file.FullPath);
    }

    /// <summary>
    /// Assigning a project moves the bold font to it, refilters the error list and starts a
    /// source-control refresh. Assigning null while ProjectEntries is not empty leaves the field as
    /// it is and only raises a property-changed notification, so a project stays active as long as
    /// any entry is listed.
    /// </summary>
    public ProjectRoot? ActiveProject
    {
        get => _activeProject;
        set
        {
            if (_activeProject != null) _activeProject.FontWeight = FontWeight.Normal;
            // Null is taken over only once no entries remain, for example after the last project
            // was closed by RemoveAsync.
            if(value is null && ProjectEntries.Count > 0)
                this.RaisePropertyChanged();
            else
            {
                
                // RaiseAndSetIfChanged notifies only when the value differs; the bold weight and
                // the error filter below are applied either way.
                this.RaiseAndSetIfChanged(ref _activeProject, value);
                if (_activeProject != null) _activeProject.FontWeight = FontWeight.Bold;
                MainDock.ErrorList?.Filter();
            }

            // Runs on every assignment, including the null case, and is not awaited, so the setter
            // returns before the refresh finishes.
            _ = MainDock.SourceControl.RefreshAsync();
        }
    }

    
    /// <summary>
    /// Restores the previous session: each listed project is loaded according to its type, added to
    /// the welcome list and the tree, and given back its expanded state. Any exception, including
    /// an unknown project type, ends the whole restore and is reported through Tools.ThrowError;
    /// projects already inserted by then stay in the tree.
    /// </summary>
    public async Task LoadLastProjectDataAsync()
    {
        // No saved session yet means there is nothing to restore.
        if (!File.Exists(_lastProjectDataPath)) return;
        var projects = new List<ProjectRoot>();
        try
        {
            // The serializer reads the same XmlProjectData shape that SaveLastProjectData writes.
            var tmp = new System.Xml.Serialization.XmlSerializer(typeof(XmlProjectData));
            await using var sr = File.OpenRead(_lastProjectDataPath);
            var lastData = (XmlProjectData)tmp.Deserialize(sr)!;
            sr.Close();
            foreach (var entry in lastData.OpenEntities)
            {
                // Only Vhdl and Arduino entries can be loaded; any other type throws
                // ArgumentOutOfRangeException, which the catch below turns into one error message
                // for the whole restore.
                ProjectRoot? project = entry.Type switch
                {
                    ProjectType.Vhdl => await ProjectManager.LoadAsync(entry.ProjectPath),
                    ProjectType.Arduino => await ProjectRootArduino.LoadSketchAsync(entry.ProjectPath),
                    _ => throw new ArgumentOutOfRangeException()
                };
                // A project that fails to load comes back as null and is skipped without affecting
                // the others.
                if (project == null) continue;
                project.IsExpanded = entry.Expanded;
                projects.Add(project);
                MainDock.Welcome.Add(project);
                Insert(project);
                // The entry saved as Active becomes active again; if several entries carry the
                // flag, the last one processed wins because each assignment replaces the previous
                // one.
                if (ProjectEntries.Count > 0 && entry.Active)
                    ActiveProject = project;
            }

            // Fallback when the loop left no active project: the first ProjectRoot in the tree
            // becomes active.
            if (ActiveProject == null && ProjectEntries.Count > 0)
            {
                foreach (var entry in ProjectEntries)
                {
                    if (entry is not ProjectRoot root) continue;
                    ActiveProject = root;
                    break;
                }
            }

            // A saved tab is reopened only if DeepSearch finds its path as a ProjectFile inside
            // the loaded projects; paths that are not found are dropped without a message.
            foreach (var path in lastData.OpenTabPaths)
            {
                if (DeepSearch(path) is ProjectFile pf)
                    await MainDock.AddTabAsync(pf);
            }

            // All restored projects are analyzed at the same time, and the file watchers start
            // only after every analysis has finished.
            await Task.WhenAll(projects.Select(x => x.AnalyzeAllAsync()));
            foreach (var projectRoot in projects)
            {
                projectRoot.SetupFileWatcher();
            }
        }
        catch (Exception ex)
        {
            Tools.ThrowError("Failed loading last projects!\n" + ex.Message, ex);
        }
    }

    /// <summary>
    /// Records every open ProjectRoot with its project file path, expanded state, whether it is the
    /// active one and its type (Arduino, otherwise Vhdl), plus the paths of open tabs whose
    /// document key is valid. Nothing is written when Global.SaveLastProjects is off.
    /// </summary>
    public void SaveLastProjectData()
    {
        if (!Global.SaveLastProjects) return;
        // On the first save the app-data directory is created, so the writes below have a folder
        // to go into.
        if (!File.Exists(_lastProjectDataPath))
            Directory.CreateDirectory(Path.GetDirectoryName(_lastProjectDataPath) ?? "");
        var openEntities = new List<XmlProjectEntry>();
        foreach (var entry in ProjectEntries)
        {
            // Only roots are recorded; any other kind of entry in ProjectEntries is skipped.
            if (entry is ProjectRoot project)
                openEntities.Add(new XmlProjectEntry(project.ProjectFilePath, project.IsExpanded,
                    project == MainDock.ProjectFiles.ActiveProject,
                    project is ProjectRootArduino ? ProjectType.Arduino : ProjectType.Vhdl));
        }

        var openTabPaths = new List<string>();
        foreach (var doc in MainDock.OpenDocuments)
            if (doc.Key.IsValid())
                openTabPaths.Add(doc.Key.FullPath);

        var lastData = new XmlProjectData()
        {
            OpenTabPaths = openTabPaths,
            OpenEntities = openEntities
        };
        // File.OpenWrite does not truncate an existing file, so the file is emptied first; without
        // this a shorter XML would leave the tail of the previous one behind it.
        Tools.WriteTextFile(_lastProjectDataPath, string.Empty);
        var tmp = new System.Xml.Serialization.XmlSerializer(typeof(XmlProjectData));
        using var sw = File.OpenWrite(_lastProjectDataPath);
        tmp.Serialize(sw, lastData);
        sw.Close();
        Tools.WriteLine("Saved last projects", ConsoleColor.Gray);
    }

    /// <summary>
    /// Loads a project file into the tree and makes it active, or only activates it when it is
    /// already listed. A fresh project is inserted, the session is saved at once, analysis starts
    /// without being awaited and the file watcher is set up while that analysis may still be
    /// running.
    /// </summary>
    public async Task<ProjectRoot?> LoadProjectAsync(string path)
    {
        // Normalized so that Search always receives an absolute path, even when a relative one was
        // passed in.
        path = Path.GetFullPath(path);
        // An open project is not loaded again: the listed one is selected and made active.
        if (Search(path) is ProjectRoot open)
        {
            ExpandToRoot(open);
            ActiveProject = open;
            return open;
        }
        var project = await ProjectManager.LoadAsync(path);

        // A failed load returns null and leaves the tree and the session file unchanged.
        if (project == null)
            return null;

        MainDock.Welcome?.Add(project);
        project.IsExpanded = true;

        Insert(project);
        ActiveProject = project;
        SaveLastProjectData();
        _ = project.AnalyzeAllAsync();
        project.SetupFileWatcher();
        return project;
    }

    /// <summary>
    /// Takes entries out of the tree without touching their files, then saves and resolves each
    /// distinct project root involved. Each entry goes through the single-entry overload in order;
    /// a declined save prompt there stops only that entry's removal and the loop goes on to the
    /// next.
    /// </summary>
    private async Task RemoveAsync(params ProjectEntry[] entries)
    {
        //Save roots, to save only once.
        var roots = entries.Where(x => x.HasRoot).Select(x => x.Root).Distinct().ToList();
        
        foreach (var entry in entries) await RemoveAsync(entry);
        // Roots that were themselves closed in the loop are dropped, so a closed project is
        // neither saved nor resolved.
        roots.RemoveAll(x => !ProjectEntries.Contains(x));
        
        // Every save completes before any resolve starts.
        await Task.WhenAll(roots.Select(x => x.SaveProjectAsync()));
        await Task.WhenAll(roots.Select(x => x.ResolveAsync()));
    }

    /// <summary>
    /// Removes one entry from the tree. A root is closed: its tabs are closed, its errors cleared,
    /// its resources released and the session saved. Any other entry is detached from its parent
    /// folder or, when it is an external file, dropped from the root's reference list.
    /// </summary>
    private async Task RemoveAsync(ProjectEntry entry)
    {
        if (entry is ProjectRoot proj)
        {
            // Materialized with ToList because RemoveTab changes OpenDocuments while this loop is
            // running.
            var files = MainDock.OpenDocuments
                .Where(x => x.Key.HasRoot && x.Key.Root == proj)
                .ToList();
            foreach (var pair in files)
            {
                // A dirty tab asks whether to save. When AskSaveAsync returns true the loop moves
                // on to the next tab without calling RemoveTab for this one; when it returns false
                // the method returns at once and the project stays open with its errors and
                // resources untouched.
                if (pair.Value.IsDirty)
                {
                    if(await pair.Value.AskSaveAsync()) continue;
                    return;
                }
                MainDock.RemoveTab(pair.Key);
            }
            MainDock.ErrorList!.Clear(proj);
            proj.CleanResources();
            
            var wasActive = proj == ActiveProject;
            ProjectEntries.Remove(proj);
            // Once the tree is empty, no selected items are kept.
            if (ProjectEntries.Count == 0)
                SelectedItems.Clear();
            // If the closed project was active, the first remaining entry takes over; when none
            // remain, the setter accepts null because ProjectEntries is empty by then.
            if (wasActive)
                ActiveProject = ProjectEntries.Count > 0 ? ProjectEntries[0] as ProjectRoot : null;

            SaveLastProjectData();
            return;
        }

        // Every non-root entry must sit in a folder; a missing TopFolder throws a
        // NullReferenceException naming the entry's header.
        if (entry.TopFolder == null)
            throw new NullReferenceException(entry.Header + " has no TopFolder");
       

        // External files are removed through the root's reference list by their full path, while
        // all other entries are removed from their parent folder's items.
        if(entry is ProjectFile {IsExternal: true})
            entry.Root.RemoveReference(entry.FullPath);
        else
            entry.TopFolder.Remove(entry);
    }

    /// <summary>
    /// Asks for confirmation with wording that fits the selection, then deletes the entries from
    /// disk and from the tree. Only a No answer cancels the deletion.
    /// </summary>
    public async Task DeleteDialogAsync(params ProjectEntry[] entries)
    {
        var message = "Are you sure you want to delete this file permanently?";
        // A single root, a single folder and a single file each get their own text; any other
        // count of entries uses the generic text about selected files.
        if(entries.Length == 1)
        {
            if(entries[0] is ProjectRoot)
                message = "Are you sure you want to delete this project permanently? This will also delete all included files and folders";
            else if (entries[0] is ProjectFolder)
                message = "Are you sure you want to delete this folder permanently?";
        }
        else
        {
            message = "Are you sure you want to delete selected files?";
        }
        var msg = new MessageBoxWindow("Warning", message, MessageBoxMode.NoCancel, MessageBoxIcon.Warning);
        await msg.ShowDialog(App.MainWindow);
        if (msg.BoxStatus == MessageBoxStatus.No) return;
        await DeleteAsync(entries);
    }
    
    /// <summary>
    /// Deletes one entry at a time, awaiting each before starting the next.
    /// </summary>
    public async Task DeleteAsync(params ProjectEntry[] entries)
    {
        foreach (var entry in entries) await DeleteAsync(entry);
    }

    /// <summary>
    /// Deletes one entry from disk and then removes it from the tree. A disk failure is reported,
    /// but the tree removal below still runs, so the entry leaves the tree even if its file or
    /// folder is still on disk.
    /// </summary>
    private async Task DeleteAsync(ProjectEntry entry)
    {
        try
        {
            switch (entry)
            {
                case ProjectRoot root:
                {
                    // The root's file watcher is disposed before any child is deleted. ToList
                    // snapshots Items because each child's removal takes it out of that collection
                    // while the loop is running.
                    root.DisposeFileWatcher();
                    foreach (var child in root.Items.ToList())
                        await DeleteAsync(child);
                    // Only a root of type Vhdpproj also deletes its project file; for other roots
                    // only the listed children are deleted.
                    if (entry.Type == FileType.Vhdpproj)
                        File.Delete(root.ProjectFilePath);
                    break;
                }
                case ProjectFolder folder:
                    // The delete is recursive, so everything inside the folder on disk goes,
                    // including files that were never part of the project.
                    Directory.Delete(folder.FullPath, true);
                    break;
                default:
                    File.Delete(entry.FullPath);
                    break;
            }
        }
        catch (Exception ex)
        {
            Tools.ThrowError("File / Directory could not be deleted from storage!" + ex);
        }

        // Roots come here too: after their children were deleted one by one, this closes the
        // project itself.
        await RemoveAsync(new[] { entry });
    }
    
    /// <summary>
    /// Lets the user pick folders and imports each one as a new subfolder of the destination, which
    /// defaults to the active project; with neither, an error is shown and nothing changes. The
    /// root is saved and resolved once after all picked folders are imported.
    /// </summary>
    public async Task ImportFolderDialogAsync(ProjectFolder? destination = null)
    {
        destination ??= MainDock.ProjectFiles.ActiveProject;
        if (destination == null)
        {
            Tools.ThrowError("Can't import folder if there is no active project selected. Please select an active project first",null,true,true);
            return;
        }
        var folders = await Tools.SelectFoldersAsync(App.MainWindow, "Import Folders to " + destination.Header, destination.FolderPath);
        foreach (var folder in folders)
        {
            // The new subfolder takes the name of the picked folder; picking /work/ip/pll, for
            // example, adds a folder named pll under the destination.
            var folder2 = destination.AddFolder(Path.GetFileName(folder), false);
            ImportFolderRecursive(folder, folder2);
        }
        await destination.Root!.SaveProjectAsync();
        await destination.Root.ResolveAsync();
    }

    /// <summary>
    /// Mirrors a folder on disk into the project tree, recursing into subdirectories and passing
    /// each file to ImportFile, which copies it into the matching project folder unless it already
    /// sits at that path.
    /// </summary>
    public void ImportFolderRecursive(string source, ProjectFolder destination, params string[] exclude)
    {
        foreach (var child in Directory.GetFileSystemEntries(source))
        {
            var attr = File.GetAttributes(child);
            // Hidden entries are skipped, and so are names or full paths listed in exclude; the
            // exclude list applies only at this level because the recursive calls pass none.
            if (attr.HasFlag(FileAttributes.Hidden) || exclude.Contains(Path.GetFileName(child)) || exclude.Contains(child))
                continue;
            if (attr.HasFlag(FileAttributes.Directory))
            {
                // The subdirectory that is the destination's own disk folder is skipped, so a
                // destination lying inside the source is not imported into itself over and over.
                if (child.EqualPaths(destination.FolderPath))
                    continue;
                var newFolder = destination.AddFolder(Path.GetFileName(child), false);
                ImportFolderRecursive(child, newFolder);
            }
            else ImportFile(child, destination);
        }
    }

    /// <summary>
    /// Same flow as ImportFolderDialogAsync, but for files: a cancelled dialog returns null and
    /// ends the method before any change; otherwise each picked file is imported and the root is
    /// saved and resolved once.
    /// </summary>
    public async Task ImportFileDialogAsync(ProjectFolder? destination = null)
    {
        destination ??= MainDock.ProjectFiles.ActiveProject;
        
        if (destination == null)
        {
            Tools.ThrowError("Can't import files if there is no active project selected. Please select an active project first",null,true,true);
            return;
        }
        
        var files = await Tools.SelectFilesAsync(App.MainWindow, "Import Files to " + destination.Header, destination.FolderPath);
        if (files == null) return;
        foreach (var file in files)
        {
            ImportFile(file, destination);
        }
        
        await destination.Root!.SaveProjectAsync();
        await destination.Root.ResolveAsync();
    }


    /// <summary>
    /// Copies a file into a project folder and adds it to the tree, returning the new entry. A
    /// missing source returns null with a warning, and any failure during copy or add returns null
    /// with an error. The target keeps the source's file name, so /tmp/uart.vhd imported into a
    /// folder src becomes src/uart.vhd.
    /// </summary>
    public ProjectFile? ImportFile(string source, ProjectFolder top, bool overwrite = false)
    {
        source = Path.GetFullPath(source);
        var dest = Path.Combine(top.FolderPath, Path.GetFileName(source));
        if (!File.Exists(source))
        {
            Tools.ThrowWarning("Cannot import " + source + ". File does not exist");
            return null;
        }

        try
        {
            // A file that is already at the target location is not copied again, only added to the
            // tree.
            if (!Platform.IsSamePathAs(source, dest))
            {
                Tools.CopyFile(source, dest, overwrite);
            }

            return top.AddFile(Path.GetFileName(dest), false);
        }
        catch (Exception ex)
        {
            Tools.ThrowError(ex.Message, ex);
            return null;
        }
    }

    /// <summary>
    /// Completes an inline rename: entry.Header already holds the typed name and oldName the
    /// previous one. The name is checked, made unique, then the file or folder is moved on disk and
    /// the project saved without awaiting. The result is the entry itself, or a rebuilt one when a
    /// file's extension changed.
    /// </summary>
    public async Task<ProjectEntry?> RenameAsync(ProjectEntry entry, string oldName)
    {
        entry.Header = entry.Header.Trim();
        // Folders may not carry an extension, so renaming a folder to src.old is refused and the
        // old name restored.
        if (!Tools.IsValidFileName(entry.Header) || entry is ProjectFolder folder && Path.HasExtension(folder.Header))
        {
            Tools.ThrowError("Can't rename " + oldName + "! Invalid name " + entry.Header);
            entry.Header = oldName; // cancel rename
        }

        if (entry.Header == oldName) return entry; //Is faster to break here when the input was wrong e.g.(input = old name)

        // Both paths come from FullPath by swapping Header: first with the new name, then with the
        // old one to get back the original path.
        string newPath = entry.FullPath;
        entry.Header = oldName;
        string oldPath = entry.FullPath;
        
        // A name that is already taken gets a counter; renaming a.vhd to b.vhd while b.vhd exists
        // moves it to b1.vhd, and b1.vhd becomes the header.
        newPath = entry is ProjectFolder ? CheckNameDirectory(newPath) : CheckNameFile(newPath);
        entry.Header = Path.GetFileName(newPath);
        try
        {
            if (entry is ProjectFile) File.Move(oldPath, newPath);
            else if (entry is ProjectFolder) Directory.Move(oldPath, newPath);

            // The save time is updated only after a successful move.
            entry.LastSaveTime = DateTime.Now;
        }
        catch (Exception ex) //If something went wrong, these calls will make sure the live files are untouched
        {
            Tools.ThrowError(ex.Message, ex);
            entry.Header = oldName; // cancel rename
        }

        // A changed extension can mean a different file type, so the entry is rebuilt by
        // ReloadAsync, for example when a.vhd becomes a.v. The check compares with oldName, so a
        // failed move, which restored the old header, does not trigger a reload.
        if (entry is ProjectFile && Path.GetExtension(entry.Header) != Path.GetExtension(oldName))
            entry = (await ReloadAsync(entry))!;

        // Not awaited: the method returns while the project file may still be saving.
        if(entry.HasRoot) entry.Root.SaveProjectAsync();
        return entry;
    }

    /// <summary>
    /// Moves entries into a folder after a confirmation prompt. The roots of the entries and of the
    /// destination are gathered first, so both the source and the target project are saved and then
    /// resolved once.
    /// </summary>
    public async Task MoveDialogAsync(ProjectFolder destination, params ProjectEntry[] entries)
    {
        if(entries.Length == 0) return;
        var roots = entries.Append(destination)
            .Where(x => x.HasRoot)
            .Select(x => x.Root)
            .Distinct().ToList();
        // If every entry already sits directly in the destination nothing happens; a mixed
        // selection still prompts, and Move then skips the entries that are already there.
        if(entries.All(x => destination.Items.Contains(x))) return;
        
        var mbMessage = entries.Length == 1 ? $"Do you want to move {entries[0].Header} to {destination.Header}?" : $"Do you want to move {entries.Length} entries to {destination.Header}?";
        var win = new MessageBoxWindow("Warning", mbMessage, MessageBoxMode.NoCancel, MessageBoxIcon.Warning);
        await win.ShowDialog(App.MainWindow);
        // Any answer other than Yes cancels, whereas DeleteDialogAsync cancels only on No.
        if (win.BoxStatus != MessageBoxStatus.Yes) return;
        foreach (var entry in entries)
            Move(destination, entry);
        await Task.WhenAll(roots.Select(x => x!.SaveProjectAsync()));
        await Task.WhenAll(roots.Select(x => x!.ResolveAsync()));
    }
    
    /// <summary>
    /// Moves one entry on disk and rebuilds it under the destination. Roots, a null destination and
    /// moves into the entry's current parent are ignored, and any IO error is reported as an error
    /// message.
    /// </summary>
    private void Move(ProjectFolder? destination, ProjectEntry entry)
    {
        if (entry == null)
            return;
        
        //Illegal moves
        if (entry is ProjectRoot || destination == null || entry.TopFolder == destination)
            return;
        
        try
        {
            //Move via IO API
            if (entry is ProjectFolder folder)
            {
                // A folder is rebuilt from disk after the move: a new folder entry is filled by
                // ImportFolderRecursive from the moved directory, so it lists every non-hidden
                // item now there, and only then is the old entry detached.
                var oldPath = entry.FullPath;
                var newPath = Path.Combine(destination.FolderPath, entry.Header);
                Directory.Move(oldPath, newPath);
                var newFolder = destination.AddFolder(entry.Header, false);
                ImportFolderRecursive(newPath, newFolder);
                entry.TopFolder!.Remove(entry);
                entry = newFolder;
            }
            else if (entry is ProjectFile)
            {
                // A file keeps its name, so moving top.vhd into a folder at /p/rtl puts it at
                // /p/rtl/top.vhd; the old entry is detached and a fresh one added under the
                // destination.
                File.Move(entry.FullPath, Path.Combine(destination.FolderPath, entry.Header));
                entry.TopFolder!.Remove(entry);
                entry = destination.AddFile(entry.Header, false);
            }

            // The destination is expanded so the moved entry becomes visible.
            destination.IsExpanded = true;
        }
        catch (Exception ex)
        {
            Tools.ThrowError(ex.Message, ex);
        }
    }

    /// <summary>
    /// Builds a project from a Quartus project: it reads the .qsf, collects the file path of each
    /// global assignment of the listed kinds and passes them, still relative as written, to
    /// CreateProjectFromQuartusAsync with the .qsf's folder as the location.
    /// </summary>
    public async Task ImportQuartusAsync()
    {
        var file = await Tools.SelectFileAsync(App.MainWindow, "Select Quartus File", Global.ProjectsDirectory, Global.QuartusFile);
        if(file is null) return;
        // A .qpf holds no file assignments; they are in the .qsf of the same name.
        if (file.EndsWith(".qpf")) file = Path.ChangeExtension(file, ".qsf");
        string text = await File.ReadAllTextAsync(file);
        string projectName = Path.GetFileNameWithoutExtension(file);
        string projectPath = Path.GetDirectoryName(file);
        // Each tag becomes the key set_global_assignment -name TAG_FILE; since the key includes
        // -name and a space before the tag, VERILOG does not match inside SYSTEMVERILOG_FILE.
        string[] tags = { "QIP", "VHDL", "VERILOG", "SYSTEMVERILOG", "TCL_SCRIPT", "QSYS", "BDF" };

        var files = new List<string>();

        foreach (string tag in tags)
        {
            // The first IndexOf only decides whether the tag occurs at all; the loop searches
            // again from that same index, so the first match is found twice but read only once.
            int startIndex = text.IndexOf("set_global_assignment -name " + tag + "_FILE", StringComparison.Ordinal);
            while (startIndex < text.Length && startIndex > -1)
            {
                startIndex = text.IndexOf("set_global_assignment -name " + tag + "_FILE", startIndex, StringComparison.Ordinal);
                if (startIndex <= -1) break;
                // Skips the key and the whitespace after it; the value then runs to the next
                // newline, or to the end of the text on the last line.
                startIndex += ("set_global_assignment -name " + tag + "_FILE").Length;
                while (startIndex < text.Length && startIndex > -1 && char.IsWhiteSpace(text[startIndex])) startIndex++;
                int end = text.IndexOf("\n", startIndex, StringComparison.Ordinal);
                if (end == -1) end = text.Length;
                if (end - startIndex > 0)
                {
                    // The value is cleaned: a trailing carriage return from CRLF files is cut,
                    // both slash kinds become the platform separator and quotes are removed, so
                    // the value "ip/pll.qip" becomes ip\pll.qip on Windows and ip/pll.qip
                    // elsewhere.
                    string substring = text.Substring(startIndex, end - startIndex).TrimEnd('\r', '\n').Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar).Replace("\"", string.Empty);
                    files.Add(substring);
                    // Continuing from the line end, plus the increment below, starts the next
                    // search after this line; an empty value only moves the search on by one
                    // character.
                    startIndex = end;
                }

                startIndex++;
            }
        }

        await CreateProjectFromQuartusAsync(projectName, projectPath, files.ToArray());
    }

    public bool IsLoading
    {
        get => this._isLoading;
        set => this.RaiseAndSetIfChanged(ref this._isLoading, value);
    }

    /// <summary>
    /// Creates a new project named projectName in projectLocation from an existing list of files.
    /// Invalid input or an existing project file shows an error to ProjectEditorWindow.LastInstance
    /// and stops before anything is created. IsLoading stays true from the first disk change to the
    /// end, including when an exception is reported.
    /// </summary>
    public async Task CreateProjectFromQuartusAsync(string projectName, string projectLocation, string[] files)
    {
        if (!Tools.IsValidFileName(projectName))
        {
            Tools.ThrowError("Invalid project name!",null,true,true,ProjectEditorWindow.LastInstance);
            return;
        }

        if (!Tools.IsValidDirectory(projectLocation))
        {
            Tools.ThrowError("Invalid project location!",null,true,true,ProjectEditorWindow.LastInstance);
            return;
        }

        // The project file is named after the project inside the location; the name blink in
        // /work/blink gives /work/blink/blink.vhdpproj.
        string path = projectLocation;
        path = Path.Combine(path, projectName + ".vhdpproj");
        if (File.Exists(path))
        {
            Tools.ThrowError("Project already exists!",null,true,true,ProjectEditorWindow.LastInstance);
            return;
        }

        try
        {
            IsLoading = true;
            var project = new ProjectRoot(path, false);
            Directory.CreateDirectory(project.FolderPath);
            Tools.CreateFile(project.ProjectFilePath);
            // A .gitignore is copied from the bundled Assets/Default/.gitignore.txt only when the
            // folder has none, so an existing one is kept.
            string gitIgnoreFile = Path.Combine(project.FolderPath, ".gitignore");
            if (!File.Exists(gitIgnoreFile))
                Tools.CopyFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Default", ".gitignore.txt"),
                    gitIgnoreFile, false);
            // Each path is handed to AddFile as given, for example the relative ip/pll.qip read
            // from a .qsf.
            foreach (var file in files)
            {
                project.AddFile(file, false);
            }

            // The TOML refresh runs after all files are added, so it is given the complete
            // project.
            TomlCreator.RefreshToml(project);

            project.IsExpanded = true;

            // SaveLastProjectData records only roots listed in ProjectEntries, so it has to follow
            // Insert; analysis is awaited last.
            MainDock.ProjectFiles!.Insert(project);
            MainDock.ProjectFiles!.ActiveProject = project;
            project.SetupFileWatcher();
            await project.SaveProjectAsync();
            MainDock.ProjectFiles!.SaveLastProjectData();
            await project.AnalyzeAllAsync();
        }
        catch (Exception e)
        {
            Tools.ThrowError("Something went wrong: " + e.Message, e, true, true);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Adds a new file or folder to the selected folder, or to the active project when no folder is
    /// selected, and then starts an inline rename. A new project instead opens the
    /// ProjectEditorWindow dialog and returns when it closes.
    /// </summary>
    public async Task CreateNewAsync(FileType type)
    {
        Global.Factory.ShowDockable(MainDock.ProjectFiles);
        await Task.Delay(20);
        var selectedFolder = SelectedItem as ProjectFolder;
        if (type == FileType.Vhdpproj)
        {
            var win = new ProjectEditorWindow
            {
                DataContext = new ProjectEditorViewModel()
            };
            await win.ShowDialog(App.MainWindow!);
            return;
        }

        // Default name for each type, so Vhdl gives newfile.vhd; Unknown and any type not listed
        // keep newfile with no extension, and Folder uses NewFolder below.
        string newName = "newfile";
        if (type == FileType.Vhdp) newName += ".vhdp";
        else if (type == FileType.Do) newName += ".do";
        else if (type == FileType.Vhdl) newName += ".vhd";
        else if (type == FileType.Verilog) newName += ".v";
        else if (type == FileType.Systemverilog) newName += ".sv";
        else if (type == FileType.Ghdp) newName += ".ghdp";
        else if (type == FileType.Ino) newName += ".ino";

        // A selected file is not a folder, so it counts as no selection and the new item goes into
        // the active project.
        if (selectedFolder == null)
        {
            selectedFolder = MainDock.ProjectFiles.ActiveProject;
            if (selectedFolder == null)
            {
                Tools.ThrowError("Can't create file! No active project selected!");
                return;
            }
        }

        
        ProjectEntry pe;
        if(type == FileType.Folder)
            pe = selectedFolder.AddFolder("NewFolder",true);
        else
            pe = selectedFolder.AddFile(newName,true);
        selectedFolder.IsExpanded = true;
            
        // After the short delay the rename starts only if the new entry already has a
        // RenamingTextBox; while it is null, no rename begins.
        await Task.Delay(10);
        pe.RenamingTextBox?.StartRename(pe);
    }

    /// <summary>
    /// Handles only Vhdpproj and Unknown; any other type does nothing.
    /// </summary>
    public async Task OpenFileDialogAsync(FileType type)
    {
        switch (type)
        {
            case FileType.Vhdpproj:
                var path = await Tools.SelectFileAsync(App.MainWindow, "Select Project File", Global.ProjectsDirectory,
                    Global.VhdpProjFile);
                if (path != null)
                {
                    Tools.WriteLine("Project Load: " + path, ConsoleColor.White);
                    // The extension check is an exact string comparison, so only a file ending in
                    // .vhdpproj, written in lower case, is loaded.
                    if (File.Exists(path) && Path.GetExtension(path) == ".vhdpproj")
                    {
                        Global.Factory.ShowDockable(MainDock.ProjectFiles);
                        await MainDock.ProjectFiles.LoadProjectAsync(path);
                    }
                }

                break;
            case FileType.Unknown:
                path = await Tools.SelectFileAsync(App.MainWindow, "Select File", Global.DocumentsDirectory,
                    Global.AllFiles);
                if (path != null)
                {
                    Global.Factory.ShowDockable(MainDock.ProjectFiles);
                    // The file opens as a loose temporary file even when it belongs to an open
                    // project, and the tab is not awaited.
                    MainDock.AddTabAsync(GetTemporaryFile(path));
                }

                break;
        }
    }

    /// <summary>
    /// Builds CurrentContextMenu for the current selection. A multi-selection gets only Remove and
    /// Delete for all selected entries; otherwise the items depend on whether nothing, a folder or
    /// root, a file or a folder reference is selected, followed by Git and explorer items. Most
    /// actions are disabled when the selected entry failed to load.
    /// </summary>
    public override void RequestContextMenu()
    {
        var items = new List<object>();
        // CommandParameter is an array snapshot of SelectedItems taken now, so later changes to
        // the selection do not change what the command acts on.
        if (SelectedItems.Count > 1)
        {
            items.Add(new MenuItemViewModel()
            {
                Header = "Remove selected Items",
                Icon = Application.Current.FindResource("MaterialDesign.Delete") as IImage,
                Command = ReactiveCommand.CreateFromTask<ProjectEntry[]>(RemoveAsync),
                CommandParameter = SelectedItems.ToArray()
            });
            
            // The enabled state is taken from SelectedItem alone, not from every selected entry.
            items.Add(new MenuItemViewModel()
            {
                Header = "Delete selected Items",
                Icon = Application.Current.FindResource("MaterialDesign.DeleteForever") as IImage,
                Command = ReactiveCommand.CreateFromTask<ProjectEntry[]>(DeleteDialogAsync),
                CommandParameter = SelectedItems.ToArray(),
                Enabled = !SelectedItem!.LoadingFailed
            });
        }
        else
        {
            // Shared New submenu, added further down only for folders and roots.
            IList<object> newFileItems = new List<object>()
            {
                new MenuItemViewModel
                    { Header = "New Folder", Icon = Application.Current.FindResource("VsImageLib.NewSolutionFolder16X") as IImage, Command = ReactiveCommand.CreateFromTask<FileType>(CreateNewAsync), CommandParameter = FileType.Folder },
                new MenuItemViewModel
                    { Header = "New File (*)", Icon = Application.Current.FindResource("VsImageLib.NewFile16X") as IImage, Command = ReactiveCommand.CreateFromTask<FileType>(CreateNewAsync), CommandParameter = FileType.Unknown },
            };
            
            
            // No selection, or an entry that is not valid, gets only New Project and Open Project.
            if (SelectedItem is null || !SelectedItem.IsValid())
            {
                items.Add(new MenuItemViewModel
                {
                    Header = "New Project",
                    Icon = Application.Current.FindResource("VsImageLib.NewFileCollection16X") as IImage,
                    Command = ReactiveCommand.CreateFromTask<FileType>(CreateNewAsync),
                    CommandParameter = FileType.Vhdpproj
                });
                items.Add(new MenuItemViewModel
                {
                    Header = "Open Project",
                    Icon = Application.Current.FindResource("VsImageLib.OpenFolder16Xc") as IImage,
                    Command = ReactiveCommand.CreateFromTask<FileType>(OpenFileDialogAsync),
                    CommandParameter = FileType.Vhdpproj
                });
            }
            else
            {
                // A failed entry offers Reload; a root that loaded fine gets Reload project
                // further down instead.
                if (SelectedItem.LoadingFailed)
                {
                    items.Add(new MenuItemViewModel()
                    {
                        Header = "Reload",
                        Icon = Application.Current.FindResource("VsImageLib.RefreshGrey16X") as IImage,
                        Command = ReactiveCommand.CreateFromTask<ProjectEntry>(ReloadAsync),
                        CommandParameter = SelectedItem
                    });
                }
                if (SelectedItem is ProjectFolder projFol)
                {
                    if (SelectedItem is ProjectRoot projRoot)
                    {
                        // Disabled for the project that is already active, and while compiling or
                        // debugging.
                        items.Add(new MenuItemViewModel()
                        {
                            Header = "Set as Active Project",
                            Icon = Application.Current.FindResource("VsImageLib.StartWithoutDebug16X") as IImage,
                            Command = ReactiveCommand.Create<ProjectRoot>(MakeActiveProject),
                            CommandParameter = projRoot,
                            Enabled = !SelectedItem.LoadingFailed && projRoot != MainDock.ProjectFiles.ActiveProject && !Global.MainWindowViewModel.IsCompiling && !MainDock.Debugger.IsDebugging
                        });
                        // Arduino roots get neither Add Reference nor Reanalyze VHDL, and
                        // Reanalyze VHDL is only enabled with the VHDL language server option
                        // turned on.
                        if (SelectedItem is not ProjectRootArduino)
                        {
                            items.Add(new MenuItemViewModel
                            {
                                Header = "Add Reference",
                                Icon = Application.Current.FindResource("Reference") as IImage,
                                Command = ReactiveCommand.Create(projRoot.AddReferenceDialogAsync),
                                Enabled = !SelectedItem.LoadingFailed
                            });
                            items.Add(new MenuItemViewModel
                            {
                                Header = "Reanalyze VHDL",
                                Icon = Application.Current.FindResource("VsImageLib.RefreshGrey16X") as IImage,
                                Command = ReactiveCommand.Create<ProjectRoot>(TomlCreator.RefreshToml),
                                CommandParameter = projRoot,
                                Enabled = !SelectedItem.LoadingFailed && Global.Options.VhdlLspActivated
                                
                            });
                        }

                        items.Add(new Separator());
                    }

                    
                    
                    // NIOS items appear only for folders where NiosHelper.CanMake holds. The
                    // toggle sets or clears the root's SoftwareStartPath, compared with the
                    // folder's relative path, and saves without awaiting.
                    if (NiosHelper.CanMake(projFol))
                    {
                        
                        if (!Platform.IsSamePathAs(projFol.RelativePath,projFol.Root.Properties.SoftwareStartPath))
                        {
                            items.Add(new MenuItemViewModel()
                            {
                                Header = "Set active NIOS Folder",
                                Icon = Application.Current.FindResource("VsImageLib.StartWithoutDebug16X") as IImage,
                                Command = ReactiveCommand.Create(() =>
                                {
                                    projFol.Root.Properties.SoftwareStartPath = projFol.RelativePath;
                                    projFol.Root.SaveProjectAsync();
                                }),
                            });
                        }
                        else
                        {
                            items.Add(new MenuItemViewModel()
                            {
                                Header = "Unset active NIOS Folder",
                                Icon = Application.Current.FindResource("VsImageLib.RunExclude16X") as IImage,
                                Command = ReactiveCommand.Create(() =>
                                {
                                    projFol.Root.Properties.SoftwareStartPath = null;
                                    projFol.Root.SaveProjectAsync();
                                }),
                            });
                        }
                        
                        
                        // Each NIOS action has its own enable check, and Debug is also disabled
                        // while a debug session is running.
                        IList<object> niosItems = new List<object>()
                        {
                            new MenuItemViewModel()
                            {
                                Enabled = NiosHelper.CanMake(projFol), Header = "Make", Command = ReactiveCommand.Create<ProjectFolder>(NiosHelper.Make), CommandParameter = projFol,
                                Icon = Application.Current.FindResource("VsImageLib.Builder16X") as IImage
                            },
                            new MenuItemViewModel()
                            {
                                Enabled = NiosHelper.CanMake(projFol), Header = "Clean", Command = ReactiveCommand.Create<ProjectFolder>(NiosHelper.Clean), CommandParameter = projFol
                            },
                            new MenuItemViewModel()
                            {
                                Enabled = NiosHelper.CanDownload(projFol), Header = "Download", Command = ReactiveCommand.Create<ProjectFolder>(NiosHelper.Download), CommandParameter = projFol,
                                Icon = Application.Current.FindResource("VsImageLib.Download16X") as IImage
                            },
                            new MenuItemViewModel()
                            {
                                Enabled = NiosHelper.CanDownload(projFol) && !MainDock.Debugger.IsDebugging, Header = "Debug", Command = ReactiveCommand.Create<ProjectFolder>(MainDock.Debugger.DebugNios), CommandParameter = projFol,
                                Icon = Application.Current.FindResource("VsCodeLight.Debug") as IImage
                            },
                            new MenuItemViewModel()
                            {
                                Enabled = NiosHelper.CanDownload(projFol), Header = "Make Targets", Command = ReactiveCommand.Create<ProjectFolder>(NiosHelper.MakeTargets), CommandParameter = projFol
                            },
                            new MenuItemViewModel()
                            {
                                Enabled = NiosHelper.CanBsp(projFol), Header = "Generate BSP", Command = ReactiveCommand.Create<ProjectFolder>(NiosHelper.GenerateBsp), CommandParameter = projFol
                            },
                            new MenuItemViewModel()
                            {
                                Enabled = NiosHelper.CanRefreshCompileCommands(projFol), Header = "Refresh CompileCommands", Command = ReactiveCommand.Create<ProjectFolder>(NiosHelper.RefreshCompileCommands), CommandParameter = projFol
                            },
                            new MenuItemViewModel()
                            {
                                Enabled = NiosHelper.CanRefreshCompileCommands(projFol), Header = "Refresh Makefile", Command = ReactiveCommand.Create<ProjectRoot>(NiosHelper.RefreshMakeFile), CommandParameter = projFol.Root
                            }
                        };
                        items.Add(new MenuItemViewModel{Header = "NIOS", Items = niosItems});
                        items.Add(new Separator());
                    }

                    
                    items.Add(new MenuItemViewModel
                        { Header = "New", Items = newFileItems, Enabled = !SelectedItem.LoadingFailed });
                    items.Add(new Separator());
                    items.Add(new MenuItemViewModel
                    {
                        Header = "Import existing file/s",
                        Icon = Application.Current.FindResource("BoxIcons.RegularImport") as IImage,
                        Command = ReactiveCommand.CreateFromTask<ProjectFolder>(ImportFileDialogAsync),
                        Enabled = !SelectedItem.LoadingFailed,
                        CommandParameter = SelectedItem
                    });
                    items.Add(
                        new MenuItemViewModel
                        {
                            Header = "Import existing folder", Icon = Application.Current.FindResource("BoxIcons.RegularImport") as IImage,
                            Command = ReactiveCommand.CreateFromTask<ProjectFolder>(ImportFolderDialogAsync),
                            Enabled = !SelectedItem.LoadingFailed,
                            CommandParameter = SelectedItem
                        });
                    // Roots cannot be renamed from this menu; only subfolders get Rename.
                    if (projFol is not ProjectRoot)
                    {
                        items.Add(new MenuItemViewModel
                        {
                            Header = "Rename",
                            Icon = Application.Current.FindResource("VsImageLib.Rename16X") as IImage,
                            Command = ReactiveCommand.Create<ProjectEntry>(StartRenaming),
                            CommandParameter = SelectedItem,
                            Enabled = !SelectedItem.LoadingFailed
                        });
                    }
                    
                    // Roots get Reload, Close and Delete project; Close calls RemoveAsync, so it
                    // only takes the project out of the tree and leaves its files on disk.
                    if (projFol is ProjectRoot)
                    {
                        if (!SelectedItem.LoadingFailed)
                        {
                            items.Add(new MenuItemViewModel
                            {
                                Header = "Reload project", Icon = Application.Current.FindResource("VsImageLib.RefreshGrey16X") as IImage,
                                Command = ReactiveCommand.CreateFromTask<ProjectEntry>(ReloadAsync),
                                CommandParameter = SelectedItem
                            });
                            
                        } 
                        items.Add(new MenuItemViewModel
                        {
                            Header = "Close project", Icon = Application.Current.FindResource("Material.WindowClose") as IImage,
                            Command = ReactiveCommand.CreateFromTask<ProjectEntry[]>(RemoveAsync),
                            CommandParameter = new[]{SelectedItem}
                        });
                        items.Add(new MenuItemViewModel
                        {
                            Header = "Delete project", Icon = Application.Current.FindResource("MaterialDesign.DeleteForever") as IImage,
                            Command = ReactiveCommand.CreateFromTask<ProjectEntry[]>(DeleteDialogAsync),
                            CommandParameter = new[] {SelectedItem},
                            Enabled = !SelectedItem.LoadingFailed
                        });
                    }
                    else
                    {
                        // Subfolders of Arduino projects cannot be excluded, only deleted.
                        if(projFol.Root is not ProjectRootArduino)
                            items.Add(new MenuItemViewModel
                            {
                                Header = "Exclude from project",
                                Icon = Application.Current.FindResource("MaterialDesign.Delete") as IImage,
                                Command = ReactiveCommand.CreateFromTask<ProjectEntry[]>(RemoveAsync),
                                CommandParameter = new[]{SelectedItem}
                            });
                        items.Add(new MenuItemViewModel
                        {
                            Header = "Delete", Icon = Application.Current.FindResource("MaterialDesign.DeleteForever") as IImage,
                            Command = ReactiveCommand.CreateFromTask<ProjectEntry[]>(DeleteDialogAsync),
                            CommandParameter = new[]{SelectedItem},
                            Enabled = !SelectedItem.LoadingFailed
                        });
                    }
                }
                else if (SelectedItem is ProjectFile pf)
                {
                    items.Add(new MenuItemViewModel
                    {
                        Header = "Open", Icon = Application.Current.FindResource("VsImageLib.Open16X") as IImage,
                        Command = ReactiveCommand.CreateFromTask<ProjectFile>(OpenFileAsync),
                        CommandParameter = pf,
                        Enabled = !SelectedItem.LoadingFailed
                    });
                    if (pf.Type == FileType.Python)
                    {
                        items.Add(new MenuItemViewModel
                        {
                            Header = "Run with Python", Icon = Application.Current.FindResource("FontAwesome.PythonBrands") as IImage,
                            Command = ReactiveCommand.Create<ProjectFile>(PythonHelper.RunPython),
                            CommandParameter = pf
                        });
                    }
                    if (pf is ProjectFileGhdp fileGhdp)
                    {
                        items.Add(new MenuItemViewModel
                        {
                            Header = "Open Assistant", Icon = Application.Current.FindResource("Material.SettingsOutline") as IImage,
                            Command = ReactiveCommand.CreateFromTask<ProjectFileGhdp>(OpenSimulatorAssistantAsync),
                            CommandParameter = fileGhdp,
                            Enabled = !SelectedItem.LoadingFailed
                        });
                        items.Add(new MenuItemViewModel
                        {
                            Header = "Run Simulation", Icon = Application.Current.FindResource("Material.Pulse") as IImage,
                            Command = ReactiveCommand.CreateFromTask<ProjectFileGhdp>(RunSimulationAsync),
                            CommandParameter = fileGhdp,
                            Enabled = !SelectedItem.LoadingFailed
                        });
                    }
                    

                    // Offered only for files of a project other than the active one; the file is
                    // added by full path as a reference to the active project, if there is one.
                    if (pf.HasRoot && pf.Root != MainDock.ProjectFiles.ActiveProject)
                    {
                        items.Add(new MenuItemViewModel()
                        {
                            Header = "Add as shared file to active project",
                            Command = ReactiveCommand.Create(() =>
                            {
                                MainDock.ProjectFiles.ActiveProject?.AddReference(pf.FullPath);
                            })
                        });
                    }
                    
                    if (pf is IAnalyzable and not ProjectFileGhdp)
                    {
                        // HardwareStartPath is stored as a full path for external files and as a
                        // relative path otherwise, so both forms are compared to choose between
                        // Set and Unset.
                        if (!Platform.IsSamePathAs(pf.RelativePath, pf.Root.Properties.HardwareStartPath) && 
                            !Platform.IsSamePathAs(pf.FullPath, pf.Root.Properties.HardwareStartPath))
                        {
                            items.Add(new MenuItemViewModel()
                            {
                                Header = "Set top HDL File",
                                Icon = Application.Current.FindResource("VsImageLib.StartWithoutDebug16X") as IImage,
                                Command = ReactiveCommand.Create(() =>
                                {
                                    pf.Root.Properties.HardwareStartPath = pf.IsExternal ? pf.FullPath : pf.RelativePath;
                                    pf.Root.SaveProjectAsync();
                                }),
                            });
                        }
                        else
                        {
                            items.Add(new MenuItemViewModel()
                            {
                                Header = "Unset top HDL File",
                                Icon = Application.Current.FindResource("VsImageLib.RunExclude16X") as IImage,
                                Command = ReactiveCommand.Create(() =>
                                {
                                    pf.Root.Properties.HardwareStartPath = null;
                                    pf.Root.SaveProjectAsync();
                                }),
                            });
                        }
                    }

                    // The compilation toggle covers analyzable files other than GHDP, plus Ino and
                    // Header files; each change saves the root without awaiting.
                    if (pf is IAnalyzable and not ProjectFileGhdp || pf.Type is FileType.Ino or FileType.Header)
                    {
                        if (pf.ExcludeCompilation)
                        {
                            items.Add(new MenuItemViewModel
                            {
                                Header = "Add to Compilation",
                                Command = ReactiveCommand.Create(() =>
                                {
                                    pf.ExcludeCompilation = false;
                                    pf.Root.SaveProjectAsync();
                                })
                            });
                        }
                        else
                        {
                            items.Add(new MenuItemViewModel
                            {
                                Header = "Exclude from Compilation",
                                Command = ReactiveCommand.Create(() =>
                                {
                                    pf.ExcludeCompilation = true;
                                    pf.Root.SaveProjectAsync();
                                })
                            });
                        }
                    }

                    // Simulation items appear only for VHDL or Verilog files with a non-empty
                    // SectionList; View last simulation is enabled only when GhdlHelper finds an
                    // existing waveform.
                    if (pf is ProjectFileVhdl fVhdl && fVhdl.SectionList.Count > 0)
                    {
                        items.Add(new MenuItemViewModel
                        {
                            Header = "Simulate with GHDL", Icon = Application.Current.FindResource("Material.Pulse") as IImage,
                            Command = ReactiveCommand.CreateFromTask<ProjectFileVhdl>(GhdlHelper.SimulateAsync),
                            CommandParameter = fVhdl,
                            Enabled = !SelectedItem.LoadingFailed,
                        });
                        
                        items.Add(new MenuItemViewModel
                        {
                            Header = "View last simulation", Icon = Application.Current.FindResource("Material.Pulse") as IImage,
                            Command = ReactiveCommand.CreateFromTask<ProjectFileVhdl>(GhdlHelper.ShowExistingSimulationAsync),
                            CommandParameter = fVhdl,
                            Enabled = GhdlHelper.SearchExistingWaveForm(fVhdl) != null,
                        });
                        
                        items.Add(new MenuItemViewModel
                        {
                            Header = "Simulate with Modelsim", Icon = Application.Current.FindResource("Material.Pulse") as IImage,
                            Command = ReactiveCommand.CreateFromTask<ProjectFileVhdl>(ModelsimHelper.SimulateAsync),
                            CommandParameter = fVhdl,
                            Enabled = !SelectedItem.LoadingFailed
                        });
                        items.Add(new MenuItemViewModel
                        {
                            Header = "Recompile with Modelsim", Icon = Application.Current.FindResource("Material.Pulse") as IImage,
                            Command = ReactiveCommand.CreateFromTask<ProjectFileVhdl>(ModelsimHelper.CompileAsync),
                            CommandParameter = fVhdl,
                            Enabled = !SelectedItem.LoadingFailed
                        });
                    }
                    else if (pf is ProjectFileVerilog fileVerilog && fileVerilog.SectionList.Count > 0)
                    {
                        items.Add(new MenuItemViewModel
                        {
                            Header = "Simulate with Modelsim", Icon = Application.Current.FindResource("Material.Pulse") as IImage,
                            Command = ReactiveCommand.CreateFromTask<ProjectFileVerilog>(ModelsimHelper.SimulateAsync),
                            CommandParameter = fileVerilog,
                            Enabled = !SelectedItem.LoadingFailed
                        });
                        items.Add(new MenuItemViewModel
                        {
                            Header = "Recompile with Modelsim", Icon = Application.Current.FindResource("Material.Pulse") as IImage,
                            Command = ReactiveCommand.CreateFromTask<ProjectFileVerilog>(ModelsimHelper.CompileAsync),
                            CommandParameter = fileVerilog,
                            Enabled = !SelectedItem.LoadingFailed
                        });
                    }

                    items.Add(new Separator());
                    // External files can only be unreferenced; files inside the project get
                    // Rename, Exclude and Delete.
                    if (pf.IsExternal)
                    {
                        items.Add(new MenuItemViewModel
                        {
                            Header = "Remove Reference", Icon = Application.Current.FindResource("MaterialDesign.Delete") as IImage,
                            Command = ReactiveCommand.CreateFromTask<ProjectEntry[]>(RemoveAsync),
                            CommandParameter = new[]{pf}
                        });
                    }
                    else
                    {
                        items.Add(new MenuItemViewModel
                        {
                            Header = "Rename",
                            Icon = Application.Current.FindResource("VsImageLib.Rename16X") as IImage,
                            Command = ReactiveCommand.Create<ProjectEntry>(StartRenaming),
                            CommandParameter = SelectedItem,
                            Enabled = !SelectedItem.LoadingFailed
                        });
                        items.Add(new MenuItemViewModel
                        {
                            Header = "Exclude from project",
                            Icon = Application.Current.FindResource("MaterialDesign.Delete") as IImage,
                            Command = ReactiveCommand.CreateFromTask<ProjectEntry[]>(RemoveAsync),
                            CommandParameter = new[]{SelectedItem}
                        });
                        items.Add(new MenuItemViewModel
                        {
                            Header = "Delete", Icon = Application.Current.FindResource("MaterialDesign.DeleteForever") as IImage,
                            Command = ReactiveCommand.CreateFromTask<ProjectEntry[]>(DeleteDialogAsync),
                            CommandParameter = new[]{SelectedItem},
                            Enabled = !SelectedItem.LoadingFailed
                        });
                    }
                }
                else if (SelectedItem is ProjectFolderReference folderRef)
                {
                    items.Add(new MenuItemViewModel
                    {
                        Header = "Add Reference",
                        Icon = Application.Current.FindResource("Reference") as IImage,
                        Command = ReactiveCommand.Create(folderRef.Root.AddReferenceDialogAsync),
                        Enabled = !SelectedItem.LoadingFailed
                    });
                }

                // The Git submenu appears for any status other than Unaltered, but Compare and
                // Undo are enabled only for files modified in the index or in the working
                // directory.
                if (SelectedItem.GitChangeStatus != FileStatus.Unaltered)
                {
                    items.Add(new Separator());
                    IList<object> gitItems = new List<object>()
                    {
                        new MenuItemViewModel
                        {
                            Header = "Compare with Unmodified",
                            Icon = Application.Current.FindResource("VsImageLib.Compare16X") as IImage,
                            Command = ReactiveCommand.Create<string>(MainDock.SourceControl.CompareAndSwitch),
                            CommandParameter = SelectedItem.FullPath,
                            Enabled = SelectedItem.GitChangeStatus is FileStatus.ModifiedInIndex or FileStatus.ModifiedInWorkdir
                        },
                        new Separator(),
                        new MenuItemViewModel
                        {
                            Header = "Undo Changes",
                            Icon = Application.Current.FindResource("VsImageLib.Undo16X") as IImage,
                            Command = ReactiveCommand.CreateFromTask<string>(MainDock.SourceControl.DiscardAsync),
                            CommandParameter = SelectedItem.FullPath,
                            Enabled = SelectedItem.GitChangeStatus is FileStatus.ModifiedInIndex or FileStatus.ModifiedInWorkdir
                        },
                    };
                    items.Add(new MenuItemViewModel{Header = "Git", Items = gitItems});
                }

                // Every entry except a folder reference gets an item that opens its FullPath in
                // the file explorer.
                if (SelectedItem is not ProjectFolderReference)
                {
                    items.Add(new Separator());
                    items.Add(new MenuItemViewModel
                    {
                        Header = "Open in file explorer",
                        Icon = Application.Current.FindResource("VsImageLib.OpenFolder16Xc") as IImage,
                        Command = ReactiveCommand.Create<string>(Tools.OpenExplorerPath),
                        CommandParameter = SelectedItem.FullPath,
                        Enabled = !SelectedItem.LoadingFailed
                    });
                }
            }
        }

        // A new ContextMenu is built on every request, and the BindMenu class is added after it is
        // created.
        CurrentContextMenu = new ContextMenu()
        {
            ItemsSource = items
        };
        CurrentContextMenu.Classes.Add("BindMenu");
    }

    /// <summary>
    /// Rebuilds an entry from disk. A root is closed and loaded again from its path, and the loaded
    /// instance is returned; a file is removed and added again under the same parent with its tab
    /// reopened; a folder is returned unchanged; an entry without a parent gives null.
    /// </summary>
    public async Task<ProjectEntry?> ReloadAsync(ProjectEntry entry)
    {
        // An entry that is not valid is only logged and returned as it is.
        if (!entry.IsValid())
        {
            Tools.WriteLine("Tried to reload invalid entry (no root) " + entry.Header, ConsoleColor.White);
            return entry;
        }
        
        if (entry is ProjectRoot)
        {
            // The single-entry RemoveAsync is used here, so no root save follows, and a declined
            // save prompt leaves the project in the tree before the load runs.
            await RemoveAsync(entry);
            return await LoadProjectAsync(entry.FullPath);
        }


        if (entry.TopFolder == null) return null;
        if (entry is ProjectFolder) return entry;
        if (entry is ProjectFile pIo)
        {
            // Tab and expansion state are read before the remove and add, so both can be restored
            // on the new entry.
            bool openTab = MainDock.OpenDocuments.ContainsKey(pIo);
            var topFolder = entry.TopFolder!;
            bool expanded = topFolder.IsExpanded;
            entry.TopFolder!.Remove(entry);
            pIo = topFolder.AddFile(pIo.Header, false)!;
            topFolder.IsExpanded = expanded;
            // Not awaited, so the new entry is returned while its tab may still be opening.
            if (openTab) MainDock.AddTabAsync(pIo);
            return pIo;
        }

        // Any entry that is neither a root, a folder nor a file ends here with an exception.
        throw new Exception("Unknown filetype");
    }

    /// <summary>
    /// Opens the file's tab and, when that tab is a SimulatorViewModel, starts its assistant
    /// without awaiting; any other kind of tab gets nothing more.
    /// </summary>
    public async Task OpenSimulatorAssistantAsync(ProjectFile file)
    {
        var model = await MainDock.AddTabAsync(file) as SimulatorViewModel;
        model?.OpenAssistantAsync();
    }
    
    /// <summary>
    /// Same as OpenSimulatorAssistantAsync, but starts a simulation run without awaiting it.
    /// </summary>
    public async Task RunSimulationAsync(ProjectFile file)
    {
        var model = await MainDock.AddTabAsync(file) as SimulatorViewModel;
        model?.RunAsync();
    }

    public void StartRenaming(ProjectEntry entry)
    {
        entry.RenamingTextBox?.StartRename(entry);
    }

    /// <summary>
    /// Goes through the ActiveProject setter on MainDock.ProjectFiles, with its bold font, error
    /// filter and source-control refresh.
    /// </summary>
    public void MakeActiveProject(ProjectRoot root)
    {
        MainDock.ProjectFiles.ActiveProject = root;
    }

    /// <summary>
    /// Opens a file by its type: Qip, Qsys and Bdf files start an external Quartus tool in the
    /// file's folder, and every other type opens in an editor tab. The tools are started without a
    /// shell or a window and are not waited for; files that failed to load are ignored.
    /// </summary>
    public override async Task OpenFileAsync(ProjectFile pf)
    {
        if (pf.LoadingFailed) return;
        if (pf.Type == FileType.Qip)
        {
            // The tool is given the VHDL file next to the .qip, found by replacing everything
            // after the last dot, so ip/pll.qip leads to ip/pll.vhd; if that file does not exist
            // nothing happens.
            string vhdf = pf.FullPath.Remove(pf.FullPath.LastIndexOf('.')) + ".vhd";
            if (File.Exists(vhdf))
            {
                var proc = new Process();
                var info = new ProcessStartInfo();
                // A null result means the tool was not found; an error is shown and no process
                // starts.
                string? tool = Tools.GetQuartusTool(Global.Options.QuartusPath, "qmegawiz");
                if (tool == null)
                {
                    Tools.ThrowError("qmegawiz not found!");
                    return;
                }
                    info.FileName = tool;
                info.WorkingDirectory = Path.GetDirectoryName(vhdf);
                info.ArgumentList.Add(Path.GetFileName(vhdf));
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                proc.StartInfo = info;
                Tools.WriteLine("start", ConsoleColor.White);
                proc.Start();
            }
        }
        else if (pf.Type == FileType.Qsys)
        {
            // Qsys files open only if the file exists on disk.
            if (File.Exists(pf.FullPath))
            {
                var proc = new Process();
                var info = new ProcessStartInfo();
                // The qsys-edit path is built directly under QuartusPath, with an .exe suffix on
                // Windows; unlike the other two tools it is not looked up through GetQuartusTool.
                if(OperatingSystem.IsWindows())
                    info.FileName = Path.Combine(Global.Options.QuartusPath, "sopc_builder", "bin", "qsys-edit.exe");
                else
                    info.FileName = Path.Combine(Global.Options.QuartusPath, "sopc_builder", "bin", "qsys-edit");
                info.WorkingDirectory = Path.GetDirectoryName(pf.FullPath);
                info.ArgumentList.Add(Path.GetFileName(pf.FullPath));
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                proc.StartInfo = info;
                proc.Start();
            }
        }
        else if (pf.Type == FileType.Bdf)
        {
            var proc = new Process();
            var info = new ProcessStartInfo();
            // The Quartus tool is looked up in the same way as qmegawiz; if it is missing, an
            // error is shown and nothing starts.
            string? tool = Tools.GetQuartusTool(Global.Options.QuartusPath, "quartus");
            if (tool == null)
            {
                Tools.ThrowError("Quartus not found");
                return;
            }
            info.FileName = tool;
            info.WorkingDirectory = Path.GetDirectoryName(pf.FullPath);
            info.ArgumentList.Add(Path.GetFileName(pf.FullPath));
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            proc.StartInfo = info;
            proc.Start();
        }
        else
        {
            // All remaining types, including plain source files, open in an editor tab.
            await MainDock.AddTabAsync(pf);
        }
    }
}
