/*
 * Represents a loaded project: the project file, its folder tree, the per-language file lists, the
 * shared reference paths and a watcher on the project directory. Files enter and leave the lists
 * through AddFile and RemoveFile. AnalyzeAllAsync runs every analyzable file through three ordered
 * analysis passes and then sets IsProjectPreloaded, after which each newly added file is analyzed
 * on its own. File system events are handed to the UI thread, where the shared _watcherHandle list
 * suppresses duplicate events for the same name. The changes then go through
 * HandleModifyChangeAsync, which may reload the affected entry.
 */
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelroFen.Analyze;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.LanguageService;
using MelroFen.Project;
using MelroFen.ViewModels.Windows;
using MelroFen.Views.Windows;

namespace MelroFen.Models.ProjectFiles
{
    public class ProjectRoot : ProjectFolder
    {
        /// <summary>
        /// Null until SetupFileWatcher finds the project folder, and set back to null by
        /// DisposeFileWatcher; the event handlers test it to ignore late events.
        /// </summary>
        private FileSystemWatcher? _fileWatcher;
        public string ProjectFilePath { get; }
        /// <summary>
        /// The project folder is the directory holding the project file, or an empty string when
        /// the path has no directory part.
        /// </summary>
        public override string ProjectPath { get => Path.GetDirectoryName(ProjectFilePath) ?? ""; }
        public override string FullPath { get => ProjectFilePath; }
        public override string Header { get => Path.GetFileNameWithoutExtension(ProjectFilePath); }
        public override FileType Type => FileType.Vhdpproj;
        public override string FolderPath { get => ProjectPath; }
        public override string FileName { get => Path.GetFileName(ProjectFilePath); }
        public string? TopEntity { get; set; }

        public List<ProjectFileVhdp> VhdpFiles { get; private set; } = new List<ProjectFileVhdp>();
        public List<ProjectFileVhdl> VhdlFiles { get; private set; } = new List<ProjectFileVhdl>();
        public List<ProjectFileVerilog> VerilogFiles { get; private set; } = new List<ProjectFileVerilog>();
        public List<ProjectFileGhdp> GhdpFiles { get; private set; } = new List<ProjectFileGhdp>();
        public List<IAnalyzable> AnalyzableFiles { get; private set; } = new List<IAnalyzable>();
        public List<string> ReferencePaths { get; } = new List<string>();
        public ProjectProperties Properties { get; } = new ProjectProperties();
        public List<string> Pins = new List<string>();
        /// <summary>
        /// The root is its own Root, so lookups that walk up from any entry end here.
        /// </summary>
        public override ProjectRoot Root => this;
        /// <summary>
        /// Stays false until AnalyzeAllAsync completes; AddFile reads it to decide whether to
        /// analyze a new file at once.
        /// </summary>
        public bool IsProjectPreloaded { get; private set; }
        private readonly Dictionary<string, ProjectEntry> _files = new Dictionary<string, ProjectEntry>();
        /// <summary>
        /// Names of files whose watcher events are being handled on the UI thread; a second event
        /// for a listed name is dropped.
        /// </summary>
        private readonly List<string> _watcherHandle = new List<string>();

        public ProjectRoot(string path, bool isLoaded)
        {
            ProjectFilePath = path;
            IsProjectPreloaded = isLoaded;
        }

        public override void CleanResources()
        {
            base.CleanResources();
            LanguageServiceManager.RemoveProject(this);
            DisposeFileWatcher();
        }

        internal void AddFile(ProjectEntry entry)
        {
            // Entries whose relative path starts with the generated folder, compared without case,
            // are never listed; for example "Generated\top.vhd" is skipped.
            if (entry.RelativePath.StartsWith("generated" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return;
            switch (entry)
            {
                case ProjectFileVhdp file:
                    VhdpFiles.Add(file);
                    // Each insert rebuilds the list sorted by Header and replaces the property
                    // value, so a reference to the old list no longer sees later additions.
                    VhdpFiles = VhdpFiles.OrderBy(x => x.Header).ToList();
                    break;
                case ProjectFileVhdl file:
                    VhdlFiles.Add(file);
                    VhdlFiles = VhdlFiles.OrderBy(x => x.Header).ToList();
                    break;
                case ProjectFileVerilog file:
                    VerilogFiles.Add(file);
                    VerilogFiles = VerilogFiles.OrderBy(x => x.Header).ToList();
                    break;
                case ProjectFileGhdp file:
                    GhdpFiles.Add(file);
                    GhdpFiles = GhdpFiles.OrderBy(x => x.Header).ToList();
                    break;
            }
            if (entry is IAnalyzable analyzable)
            {
                AnalyzableFiles.Add(analyzable);
                AnalyzableFiles = AnalyzableFiles.OrderBy(x => x.Header).ToList();
                // Before preloading, AnalyzeAllAsync covers every file, so only files added
                // afterwards are analyzed here; the task is not awaited, so AddFile returns before
                // analysis ends.
                if (IsProjectPreloaded)
                    analyzable.AnalyzeAsync(Analyzer.AnalyzerMode.React);
            }
        }

        internal void RemoveFile(ProjectEntry entry)
        {
            // Removal keeps the remaining order, so the lists need no re-sorting here.
            switch (entry)
            {
                case ProjectFileVhdp file:
                    VhdpFiles.Remove(file);
                    break;
                case ProjectFileVhdl file:
                    VhdlFiles.Remove(file);
                    break;
                case ProjectFileVerilog file:
                    VerilogFiles.Remove(file);
                    break;
                case ProjectFileGhdp file:
                    GhdpFiles.Remove(file);
                    break;
            }
            if (entry is IAnalyzable analyzable)
            {
                AnalyzableFiles.Remove(analyzable);
            }
        }

        public virtual async Task SaveProjectAsync()
        {
            await ProjectManager.SaveAsync(this);
            // Records when the project was saved; HandleModifyChangeAsync compares an entry's
            // LastSaveTime with the file's write time to skip changes the program made itself.
            LastSaveTime = DateTime.Now;
            Tools.WriteLine(Tools.CurrentTimeString() + " Project " + Header + " saved!", ConsoleColor.Green);
            await Task.Delay(10);
            // The source control refresh is started without being awaited.
            MainDock.SourceControl!.RefreshAsync();
        }

        /// <summary>
        /// Tries to remove all vhdl files from the given folder and all its subfolders
        /// </summary>
        public bool RemoveVhdl()
        {
            if (Search("Generated", false) is ProjectFolder folder)
            {
                // Each removal shifts the later items down one slot, so i is stepped back to read
                // the same index again; with three items, removing index 0 sets i to -1 and the
                // loop continues at 0.
                for (int i = 0; i < folder.Items.Count; i++)
                {
                    ProjectEntry project = folder.Items[i];
                    try
                    {
                        if (File.Exists(project.FullPath))
                        {
                            File.Delete(project.FullPath);
                        }
                        folder.Remove(project);
                        i--;
                    }
                    catch (Exception e)
                    {
                        Tools.ThrowError("Error removing VHDL File " + project.Header, e, true);
                        // Stops at the first failure, so the items after it stay in the folder.
                        return false;
                    }
                }
            }
            return true;
        }

        public async Task AddReferenceDialogAsync()
        {
            if (MainDock.ProjectFiles!.ActiveProject == null)
                return;
            // The file dialog opens in the active project's folder; a null result means the dialog
            // was cancelled.
            string[]? paths = await Tools.SelectFilesAsync(App.MainWindow, "Add Shared Files", MainDock.ProjectFiles!.ActiveProject!.FolderPath);
            if (paths == null)
                return;
            foreach (string path in paths)
            {
                AddReference(path);
            }
            // Saves once after all chosen paths have been added, not once per path.
            await SaveProjectAsync();
        }

        public void AddReference(string path)
        {
            // Duplicates are reported through an error message and leave the project unchanged.
            if (ReferencePaths.Contains(path))
            {
                Tools.ThrowError("Shared file path already added");
                return;
            }
            // The shared-files folder is kept at the first position in Items and is created the
            // first time a reference is added.
            if (Items.Count == 0 || Items[0] is not ProjectFolderReference)
                Items.Insert(0, new ProjectFolderReference("Shared", this));
            // Stored paths are absolute, so relative input is resolved against the current
            // directory before it is stored.
            path = Path.GetFullPath(path);
            if (Items[0] is ProjectFolderReference reference)
            {
                reference.AddReference(path);
            }
            ReferencePaths.Add(path);
        }

        /// <summary>
        /// Tries to remove all files with are housed in this folder and its subfolders from the reference folder
        /// </summary>
        public void RemoveReference(string path)
        {
            try
            {
                // Only the first item is looked at, because AddReference keeps the shared folder
                // in that position.
                if (Items.Any() == true)
                {
                    if (Items[0] is ProjectFolderReference reference)
                    {
                        // The matches are copied to an array first, because RemoveReference
                        // changes reference.Items while the loop runs.
                        foreach (ProjectFile file in reference.Items.Where(x => x.FullPath.EqualPaths(path) && x is ProjectFile).Cast<ProjectFile>().ToArray())
                        {
                            reference.RemoveReference(file);
                            ReferencePaths!.Remove(Path.GetFullPath(path));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are reported to the user instead of being passed up to the caller.
                Tools.ThrowError(e.Message, e, true);
            }
        }

        public async Task AnalyzeAllAsync()
        {
            Stopwatch? stopWatch = new();
            stopWatch.Start();
            // Shows a loading state for the project until analysis has finished; the key removes
            // that state again.
            var key = Active.AddState("Loading " + Header, AppState.Loading);
            await ResolveAsync();
            stopWatch.Stop();
            Active.RemoveState(key, "Done");
            IsProjectPreloaded = true;
            MainDock.Output!.WriteLine($"All files in {Header} analyzed in {stopWatch.ElapsedMilliseconds}ms", Brushes.CornflowerBlue);
        }
        internal async Task ResolveAsync()
        {
            // Each pass awaits every file before the next one starts, so no file begins its
            // Dependencies pass until all files have finished the Symbols pass, and React runs
            // only after all dependencies are done.
            await Task.WhenAll(AnalyzableFiles.Select(x => x.AnalyzeAsync(Analyzer.AnalyzerMode.Symbols)));
            await Task.WhenAll(AnalyzableFiles.Select(x => x.AnalyzeAsync(Analyzer.AnalyzerMode.Dependencies)));
            await Task.WhenAll(AnalyzableFiles.Select(x => x.AnalyzeAsync(Analyzer.AnalyzerMode.React)));
        }

        #region FileWatcher
        /// <summary>
        /// Creates a new FileSystemWatcher and sets the necessary event handlers
        /// </summary>
        public void SetupFileWatcher()
        {
            // The previous watcher is only stopped from raising events before a new one replaces
            // it.
            if (_fileWatcher != null)
                _fileWatcher.EnableRaisingEvents = false;
            // When the folder does not exist, no new watcher is created and any earlier one stays
            // disabled.
            if (Directory.Exists(FolderPath))
            {
                _fileWatcher = new FileSystemWatcher(FolderPath)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                    IncludeSubdirectories = true
                };
                _fileWatcher.Changed += OnExtFileChanged;
                _fileWatcher.Deleted += OnExtFileDeleted;
                _fileWatcher.Renamed += OnExtFileRenamed;
                _fileWatcher.Created += OnExtFileCreated;
                try
                {
                    _fileWatcher.EnableRaisingEvents = true;
                }
                catch (Exception e)
                {
                    // Failures to start watching are reported with the project path instead of
                    // being thrown.
                    Tools.ThrowError(RelativePath + ": " + e.Message, e, true);
                }
            }
        }

        /// <summary>
        /// Disables the FileSystemWatcher
        /// </summary>
        public void DisposeFileWatcher()
        {
            if (_fileWatcher != null)
            {
                _fileWatcher.EnableRaisingEvents = false;
                _fileWatcher?.Dispose();
                // Clearing the field makes any event that is still queued return early in its
                // handler.
                _fileWatcher = null;
            }
        }

        private void OnExtFileChanged(object? source, FileSystemEventArgs e)
        {
            // Paths containing ".git" are ignored, so activity inside the repository folder does
            // not cause reloads.
            if (!Global.Options.DetectExternalFileChange || e.FullPath.Contains(".git"))
                return;
            if (_fileWatcher == null || e.Name == null)
                return;

            // The watcher raises events on a worker thread; the work is posted to the UI thread at
            // background priority, and _watcherHandle is only read or changed there.
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                //Handle 2 raised events for 1 change, not sure if windows or the framework is providing this behavior, but it happens surprisingly often
                if (_watcherHandle.Contains(e.Name) || !IsValid())
                    return;
                _watcherHandle.Add(e.Name);
                // The name stays in _watcherHandle while the await runs, so a duplicate event
                // arriving during this time is dropped.
                await HandleModifyChangeAsync(e.FullPath);
                _watcherHandle.Remove(e.Name);
            }, DispatcherPriority.Background);
        }

        private void OnExtFileDeleted(object? source, FileSystemEventArgs e)
        {
            if (!Global.Options.DetectExternalFileChange || _fileWatcher == null || e.Name == null)
                return;
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_watcherHandle.Contains(e.Name) || !IsValid())
                    return;
                _watcherHandle.Add(e.Name);
                // e.Name is relative to the watched folder, and that relative name is what Search
                // is given here.
                var entry = Search(e.Name, true);
                if (entry != null)
                {
                    // A deleted file is not removed from the tree; it is only marked as failed, so
                    // a later create or rename can restore it.
                    entry.LoadingFailed = true;
                }
                _watcherHandle.Remove(e.Name);
            }, DispatcherPriority.Background);
        }

        private void OnExtFileCreated(object? source, FileSystemEventArgs e)
        {
            if (!Global.Options.DetectExternalFileChange || _fileWatcher == null || !IsValid() || e.Name == null)
                return;
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_watcherHandle.Contains(e.Name) || !IsValid())
                    return;
                _watcherHandle.Add(e.Name);
                var entry = Search(e.Name, true);
                if (entry != null)
                {
                    // A file that appears again under a known name loses its failed mark.
                    if (entry.LoadingFailed)
                        entry.LoadingFailed = false;
                }
                _watcherHandle.Remove(e.Name);
            }, DispatcherPriority.Background);
        }

        private void OnExtFileRenamed(object? source, RenamedEventArgs e)
        {
            if (!Global.Options.DetectExternalFileChange || _fileWatcher == null || !IsValid() || e.Name == null)
                return;
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // The entry is found by its old name, and it is reloaded from the new path only
                // when it is already marked as failed, for example after a delete.
                var entry = Search(e.OldName, true);
                if (entry != null)
                {
                    if (_watcherHandle.Contains(e.Name) || !IsValid())//Handle 2 raised events for 1 change
                        return;
                    if (entry.LoadingFailed)
                    {
                        _watcherHandle.Add(e.Name);
                        await HandleModifyChangeAsync(e.FullPath);
                        _watcherHandle.Remove(e.Name);
                    }
                }
            }, DispatcherPriority.Background);
        }

        private async Task HandleModifyChangeAsync(string fullPath)
        {
            try
            {
                // The short delay gives the writing program a moment to finish before the file is
                // read.
                await Task.Delay(10);
                //very dirty fix for checking changing branches
                await MainDock.SourceControl!.WaitUntilFreeAsync();

                // An open comparison view of the changed file is refreshed whether or not the
                // entry is reloaded afterwards.
                if (MainDock.OpenComparisons!.ContainsKey(fullPath))
                {
                    MainDock.SourceControl.Compare(fullPath);
                }

                var entry = Search(fullPath, true);
                // The project file itself is never reloaded here, and invalid entries are skipped.
                if (entry != null && entry.IsValid() && entry.Type != FileType.Vhdpproj)
                {
                    var lastWriteTime = File.GetLastWriteTime(fullPath);
                    // A write time no later than the entry's own last save means the change came
                    // from this program, so nothing is done.
                    if (entry.LastSaveTime >= lastWriteTime)
                        return;
                    if (entry is ProjectFile file)
                    {
                        bool isOpen = MainDock.OpenDocuments.ContainsKey(file);
                        // A file that is closed and not analyzable has no state in memory that a
                        // reload would update, so it is left alone.
                        if (!isOpen && entry is not IAnalyzable)
                            return;
                        // Only open documents prompt the user, and only when notification is
                        // enabled; a closed analyzable file is reloaded after a short wait without
                        // asking.
                        if (isOpen && Global.Options.NotifyExternalFileChange)
                        {
                            MessageBoxWindow mssg = new MessageBoxWindow("Warning", entry.RelativePath + " has been modified by another program. Would you like to reload it?", MessageBoxMode.NoCancel, MessageBoxIcon.Warning);
                            await mssg.ShowDialog(App.MainWindow!);
                            // Any answer other than Yes, including closing the dialog, keeps the
                            // current contents.
                            if (mssg.BoxStatus != MessageBoxStatus.Yes)
                                return;
                        }
                        else
                        {
                            await Task.Delay(100);
                        }
                        // The reload task is started without being awaited.
                        MainDock.ProjectFiles!.ReloadAsync(entry);
                    }
                    else
                    {
                        // Entries that are not project files prompt whenever notification is
                        // enabled, without checking whether they are open.
                        if (Global.Options.NotifyExternalFileChange)
                        {
                            MessageBoxWindow mssg = new MessageBoxWindow("Warning", entry.RelativePath + " has been modified by another program. Would you like to reload it?", MessageBoxMode.NoCancel, MessageBoxIcon.Warning);
                            await mssg.ShowDialog(App.MainWindow!);
                            if (mssg.BoxStatus != MessageBoxStatus.Yes)
                                return;
                        }
                        else
                        {
                            await Task.Delay(100);
                        }
                        MainDock.ProjectFiles!.ReloadAsync(entry);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors while handling a change are reported rather than thrown, because this
                // method runs from a posted UI-thread callback.
                Tools.ThrowError(e.Message, e, true);
            }
        }
        #endregion
    }
}
