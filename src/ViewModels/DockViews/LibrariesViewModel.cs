/*
 * Shows the libraries directory as a browsable tree and lets the user copy or link its entries
 * into the active project. LoadDefaultLibsAsync rebuilds ProjectEntries from disk, and
 * RequestContextMenu builds a menu whose commands lead to the AddSelection methods. Copies go
 * through CopyLibAsync, which asks before overwriting. When related files are checked, it scans
 * VHDP and VHDL sources for instantiated components, resolves them through FindLibrary and offers
 * to copy the matching library files as well. Component names read from files are cached on each
 * ProjectFile by FindNameNextTo, so later searches reuse them.
 */
using Avalonia.Controls;
using Avalonia.Controls.Mixins;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Dock.Avalonia.Controls;
using Dock.Model;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.ReactiveUI;
using Dock.Model.ReactiveUI.Controls;
using ReactiveUI;
using System.Collections.Generic;
using System.Linq;
using System;
using MelroFen.Data;
using MelroFen.Models.ProjectFiles;
using MelroFen.ViewModels.Controls;
using System.Threading.Tasks;
using System.IO;
using Avalonia;
using Newtonsoft.Json;
using MelroFen.Analyze;
using MelroFen.Views.Windows;
using MelroFen.ViewModels.Windows;
using SearchOption = System.IO.SearchOption;
using MelroFen.Dock;

namespace MelroFen.ViewModels.DockViews
{
    public class LibrariesViewModel : ProjectViewModelBase
    {
        public LibrariesViewModel() 
        {
            // Turns off drag and drop for this tree; entries reach a project through the menu
            // commands instead.
            EnableDragDrop = false;
        }
        /// <summary>
        /// Builds the menu from the current selection and stores it in ContextMenu; Refresh is
        /// added whenever a menu is built.
        /// </summary>
        public override void RequestContextMenu()
        {
            List<object> items = new List<object>();
            if (SelectedItems.Count > 1)
            {
                // A multi-selection returns before ContextMenu is assigned, so the menu from the
                // previous request stays in place.
                return;
            }

            // With nothing selected, the only action besides Refresh opens the libraries root
            // folder.
            if (SelectedItem is null)
            {
                items.Add(new MenuItemViewModel
                {
                    Header = "Open library folder",
                    Icon = Application.Current.FindResource("VsImageLib.OpenFolder16Xc") as IImage,
                    Command = ReactiveCommand.Create<string>(Tools.OpenExplorerPath),
                    CommandParameter = Global.LibrariesDirectory,
                });
            }
            else
            {
                // Enabled only for an entry that loaded and when the active project has a software
                // start path; AddSelectionSoftwareAsync checks the last two conditions again when
                // it runs.
                MenuItemViewModel addToSoftware = new MenuItemViewModel
                {
                    Header = "Add to active NIOS software project",
                    Icon = Application.Current.FindResource("VsImageLib.Cpp16X") as IImage,
                    Command = ReactiveCommand.CreateFromTask<ProjectEntry>(AddSelectionSoftwareAsync),
                    CommandParameter = SelectedItem,
                    Enabled = (!SelectedItem.LoadingFailed) && MainDock.ProjectFiles.ActiveProject != null && MainDock.ProjectFiles.ActiveProject.Properties.SoftwareStartPath != null
                };
                // Copies the selection into the project's "Libraries" folder, with the
                // related-file check on.
                MenuItemViewModel addActive = new MenuItemViewModel
                {
                    Header = "Add to active project",
                    Icon = Application.Current.FindResource("BoxIcons.RegularImport") as IImage,
                    Command = ReactiveCommand.CreateFromTask<ProjectEntry>(AddSelectionAsync),
                    CommandParameter = SelectedItem,
                    Enabled = (!SelectedItem.LoadingFailed)
                };
                // Adds references to the original files instead of copies; this item has no icon.
                MenuItemViewModel addActiveShared = new MenuItemViewModel
                {
                    Header = "Add to active project as shared",
                    Command = ReactiveCommand.CreateFromTask<ProjectEntry>(AddSelectionSharedAsync),
                    CommandParameter = SelectedItem,
                    Enabled = (!SelectedItem.LoadingFailed)
                };

                // C, C++ and header files get the software option first and no shared option. All
                // other types list the project copy first, then the shared reference, then
                // software.
                if (SelectedItem.Type == FileType.Cpp || SelectedItem.Type == FileType.C || SelectedItem.Type == FileType.H || SelectedItem.Type == FileType.Hpp)
                {
                    items.Add(addToSoftware);
                    items.Add(addActive);
                }
                else
                {
                    items.Add(addActive);
                    items.Add(addActiveShared);
                    items.Add(addToSoftware);
                }
                items.Add(new Separator());

                // Preview is offered only for files, not folders, because OpenFileAsync needs a
                // ProjectFile.
                if (SelectedItem is ProjectFile f)
                {
                    items.Add(new MenuItemViewModel
                    {
                        Header = "Preview library",
                        Icon = Application.Current.FindResource("FontAwesome.EyeSolid") as IImage,
                        Command = ReactiveCommand.CreateFromTask<ProjectFile>(OpenFileAsync),
                        CommandParameter = f,
                        Enabled = (!SelectedItem.LoadingFailed)
                    });
                    items.Add(new Separator());
                }
                items.Add(new MenuItemViewModel
                {
                    Header = "Open in file explorer",
                    Icon = Application.Current.FindResource("VsImageLib.OpenFolder16Xc") as IImage,
                    Command = ReactiveCommand.Create<string>(Tools.OpenExplorerPath),
                    CommandParameter = SelectedItem.FullPath,
                    Enabled = (!SelectedItem.LoadingFailed)
                });
            }
            items.Add(new MenuItemViewModel
            {
                Header = "Refresh",
                Icon = Application.Current.FindResource("VSImageLib.Refresh_grey_16x") as IImage,
                Command = ReactiveCommand.Create(Refresh),
            });
            // The item list becomes the menu's ItemsSource, replacing any menu built earlier.
            ContextMenu = new ContextMenu
            {
                ItemsSource = items,
                Classes = { "BindMenu" }
            };
        }

        /// <summary>
        /// Opens the library in a normal tab, then retitles it with a PREVIEW_ prefix and makes it
        /// read-only. This keeps edits away from the shared library copy.
        /// </summary>
        public async override Task OpenFileAsync(ProjectFile pf)
        {
            if (pf is null)
                return;
            var tab = await MainDock.AddTabAsync(pf);
            tab.Title = "PREVIEW_"+pf.Header;
            tab.IsReadOnly = true;
        }

        public void Refresh()
        {
            // The task is discarded, so Refresh returns before the tree has been rebuilt.
            _ = LoadDefaultLibsAsync();
        }
        /// <summary>
        /// Copies into the active project, then saves it. ResolveAsync runs after the save, so it
        /// sees the project file that includes the new entries.
        /// </summary>
        public async Task AddSelectionAsync(ProjectEntry selection)
        {
            if (MainDock.ProjectFiles.ActiveProject == null)
            {
                Tools.ThrowError("No active project!");
                return;
            }
            await AddLibraryAsync(MainDock.ProjectFiles.ActiveProject, selection);
            await MainDock.ProjectFiles.ActiveProject.SaveProjectAsync();
            await MainDock.ProjectFiles.ActiveProject.ResolveAsync();
        }
        /// <summary>
        /// Same sequence as AddSelectionAsync, but the project only gains references to paths
        /// inside the libraries directory.
        /// </summary>
        public async Task AddSelectionSharedAsync(ProjectEntry selection)
        {
            if (MainDock.ProjectFiles.ActiveProject == null)
            {
                Tools.ThrowError("No active project!");
                return;
            }
            AddLibraryShared(MainDock.ProjectFiles.ActiveProject, selection);
            await MainDock.ProjectFiles.ActiveProject.SaveProjectAsync();
            await MainDock.ProjectFiles.ActiveProject.ResolveAsync();
        }
        /// <summary>
        /// Both preconditions report an error and stop. Unlike the other two add commands, this one
        /// saves without resolving the project.
        /// </summary>
        public async Task AddSelectionSoftwareAsync(ProjectEntry selection)
        {
            if (MainDock.ProjectFiles.ActiveProject == null)
            {
                Tools.ThrowError("No active project!");
                return;
            }
            if(MainDock.ProjectFiles.ActiveProject.Properties.SoftwareStartPath == null)
            {
                Tools.ThrowError("No active software project!");
                return;
            }
            await AddSoftwareLibraryAsync(MainDock.ProjectFiles.ActiveProject, selection);
            await MainDock.ProjectFiles.ActiveProject.SaveProjectAsync();
        }

        /// <summary>
        /// Files land in rootFolder when one is given, otherwise in a "Libraries" folder of the
        /// root. checkRelated only affects a single file: folders are always copied with the
        /// related-file check off.
        /// </summary>
        public async Task AddLibraryAsync(ProjectRoot root, ProjectEntry selection, bool checkRelated = true, ProjectFolder rootFolder = null)
        {
            var entry = rootFolder ?? root.AddFolder("Libraries", false);
            if (selection is ProjectFile file)
            {
                await CopyLibAsync(file, entry, checkRelated);
            }
            else if (selection is ProjectFolder folder)
            {
                var dir = entry.AddFolder(folder.Header, false);
                await CopyFolderRecusivlyAsync(folder, dir, false);
            }
        }
        /// <summary>
        /// Walks a folder recursively and adds one reference per file, so the folder layout is
        /// flattened. For example, a folder holding a/b.vhdp yields a single reference to b's full
        /// path.
        /// </summary>
        public void AddLibraryShared(ProjectRoot root, ProjectEntry selection)
        {
            if (selection is ProjectFile file)
                root.AddReference(file.FullPath);
            else if (selection is ProjectFolder folder)
            {
                foreach (ProjectEntry entry in folder.Items)
                {
                    AddLibraryShared(root, entry);
                }
            }
        }

        /// <summary>
        /// The target is "lib" under the software start path; a start path of "Software" gives
        /// "Software/lib". Related files are never checked here.
        /// </summary>
        public async Task AddSoftwareLibraryAsync(ProjectRoot root, ProjectEntry selection)
        {
            var entry = root.AddFolder(System.IO.Path.Combine(root.Properties.SoftwareStartPath, "lib"), false);
            if (selection is ProjectFile file)
            {
                await CopyLibAsync(file, entry, false);
            }
            else if (selection is ProjectFolder folder)
            {
                var dir = entry.AddFolder(folder.Header, false);
                await CopyFolderRecusivlyAsync(folder, dir, false);
            }
        }

        //copy
        private async Task CopyFolderRecusivlyAsync(ProjectFolder source, ProjectFolder destination, bool checkRelated = true)
        {
            // Recreates each subfolder under destination before filling it, so the copy mirrors
            // the source tree level by level.
            foreach (ProjectEntry entry in source.Items)
            {
                if (entry is ProjectFolder folder)
                {
                    var dir = destination.AddFolder(folder.Header, false);
                    await CopyFolderRecusivlyAsync(folder, dir, checkRelated);
                }
                else if (entry is ProjectFile file)
                {
                    //create copy
                    await CopyLibAsync(file, destination, checkRelated);
                }
            }
        }

        /// <summary>
        /// Copies one file into destination and registers it in the project tree. Any exception is
        /// reported through Tools.ThrowError instead of rethrown, so a folder copy continues with
        /// the next file.
        /// </summary>
        public async Task CopyLibAsync(ProjectFile file, ProjectFolder destination, bool checkRelated = true)
        {
            try
            {
                bool copy = true;
                // The copy keeps the library file's own name (its Header) inside the destination
                // folder's path.
                string newPath = System.IO.Path.Combine(destination.FolderPath, file.Header);
                if (File.Exists(newPath))
                {
                    // The dialog result is compared only with Yes, so any other answer skips this
                    // file.
                    MessageBoxWindow mssg = new MessageBoxWindow("Warning", $"Library {file.Header} does already exist. Do you want to overwrite?", MessageBoxMode.NoCancel, MessageBoxIcon.Warning);
                    await mssg.ShowDialog(App.MainWindow);
                    copy = mssg.BoxStatus == MessageBoxStatus.Yes;
                }

                if (copy)
                {
                    // Overwriting is allowed because either no file existed or the user has just
                    // agreed to replace it.
                    Tools.CopyFile(file.FullPath, newPath, true);
                    var f = destination.AddFile(file.Header, false);
                    // Expands the folder holding the new file so it is visible right away.
                    f.TopFolder.IsExpanded = true;
                    // Drops the library's source file from the open documents list once the copy
                    // is in the project.
                    MainDock.OpenDocuments.Remove(file);

                    MainDock.Output.WriteLine($"Added library {file.Header} to active project", Brushes.Green);
                    // Only the top-level call checks related files. The nested copies in
                    // IncludeUsedLibrariesAsync pass false, since FindComponents has already
                    // followed dependencies recursively.
                    if (checkRelated)
                    {
                        Tools.WriteLine("Check if " + f.Header + " has component", ConsoleColor.White);
                        await IncludeUsedLibrariesAsync(f, destination);
                    }
                }
            }catch(Exception ex)
            {
                Tools.ThrowError($"Could not copy lib {file.Header}\n{ex}", null, true, false);
            }
        }
        //used libs
        public async Task IncludeUsedLibrariesAsync(ProjectFile file, ProjectFolder destination)
        {
            // components receives every instantiated name found. files receives the library files
            // to offer, and also serves as FindComponents' visited set.
            List<string> components = new List<string>();
            List<ProjectFile> files = new List<ProjectFile>();

            FindComponents(file, components, files);
            if (files.Count > 0)
            {
                // Builds a natural-language list. For A, B and C: A is neither last nor second to
                // last, so it gets ", "; B is second to last, so it gets " and "; the result is
                // "A, B and C". A single file gets no separator.
                string list = "Do you want to add ";
                foreach (ProjectFile pf in files)
                {
                    list += pf.Header;
                    if (pf != files.Last())
                    {
                        if (pf == files[files.Count - 2]) { list += " and "; }
                        else { list += ", "; }
                    }
                }
                list += " to your project?";
                MessageBoxWindow mssg = new MessageBoxWindow("Include related files", list, MessageBoxMode.NoCancel, MessageBoxIcon.Warning);
                await mssg.ShowDialog(App.MainWindow);
                if (mssg.BoxStatus == MessageBoxStatus.Yes)
                {
                    foreach (ProjectFile pf in files)
                    {
                        // Each offered file is copied with checkRelated false, because its
                        // dependencies are already in files.
                        await CopyLibAsync(pf, destination, false);
                    }
                }
            }
        }
        /// <summary>
        /// Runs two scans. For VHDP files, it reads the identifier after each NewComponent keyword.
        /// For VHDP and VHDL files, it reads the identifier before each PORT MAP. Each name is
        /// looked for in the active project first; only names missing there are searched in the
        /// libraries, and any new hit is added and scanned recursively.
        /// </summary>
        private void FindComponents(ProjectFile file, List<string> components, List<ProjectFile> files)
        {
            // Stays empty for non-VHDP files, which tells the second scan to read the file itself.
            string content = "";
            if (file is ProjectFileVhdp)
            {
                content = File.ReadAllText(file.FullPath);
                // Comments are stripped first, so commented-out instantiations are not picked up.
                content = new Analyze.Analyze().RemoveComment(content, false);

                int index = 0;
                while (index > -1 && index < content.Length)
                {
                    index = AnalyzerTools.NextWord(content, "NewComponent", index, false);
                    if (index > -1)
                    {
                        // Skips the keyword and any whitespace, then takes letters, digits and
                        // underscores. "NewComponent  Uart_Tx (" yields "Uart_Tx".
                        index += "NewComponent".Length;
                        while (index < content.Length && char.IsWhiteSpace(content[index])) index++;
                        int end = index;
                        while (end < content.Length && (char.IsLetterOrDigit(content[end]) || content[end] == '_')) end++;
                        // If no identifier follows, index already points past the keyword, so the
                        // loop moves on to the next occurrence.
                        if (end > index)
                        {
                            string name = content.Substring(index, end - index);
                            components.Add(name);
                            // Lowercased because FindLibrary compares against the lowercased
                            // cached component name.
                            name = name.ToLower();
                            ProjectFile component_file = null;
                            // The project search gets a throwaway list, so .qsys or .qip
                            // companions inside the project are not collected for copying.
                            component_file = FindLibrary(name, MainDock.ProjectFiles.ActiveProject, new List<ProjectFile>(), true);
                            if (component_file is null)
                            {
                                foreach (ProjectEntry entry in MainDock.Libraries.ProjectEntries)
                                {
                                    // The shared files list is passed here, so FindLibrary can add
                                    // companion files for a library match.
                                    component_file = FindLibrary(name, entry, files);
                                    if (component_file != null)
                                        break;
                                }
                                // The Contains check stops recursion when components instantiate
                                // each other.
                                if (component_file != null && !files.Contains(component_file))
                                {
                                    files.Add(component_file);
                                    FindComponents(component_file, components, files);
                                }
                            }
                        }
                    }
                }
            }

            if ((file is ProjectFileVhdp || file is ProjectFileVhdl)) 
            {
                // A VHDP file reuses the text already read and stripped in the first scan.
                if (content == "")
                {
                    content = File.ReadAllText(file.FullPath);
                    content = new Analyze.Analyze().RemoveComment(content, false);
                }

                int position = 0;
                while (position > -1 && position < content.Length)
                {
                    position = AnalyzerTools.NextWord(content, "PORT MAP", position, false);
                    // Saves where PORT MAP starts, so the scan can resume after the backwards
                    // walk.
                    int mapIndex = position;
                    if (position > -1)
                    {
                        // Walks backwards over whitespace and then over identifier characters. In
                        // "u1: entity work.Counter PORT MAP", the dot stops the walk, so the name
                        // read is "Counter".
                        position--;
                        while (position > 0 && char.IsWhiteSpace(content[position])) position--;
                        int nameEnd = position + 1;
                        while (position > 0 && (char.IsLetterOrDigit(content[position]) || content[position] == '_')) position--;
                        // The walk stops one character before the identifier, so this step moves
                        // forward onto its first letter.
                        position++;
                        if (nameEnd > position)
                        {
                            string name = content.Substring(position, nameEnd - position);
                            components.Add(name);
                            name = name.ToLower();
                            ProjectFile component_file = null;
                            component_file = FindLibrary(name, MainDock.ProjectFiles.ActiveProject, new List<ProjectFile>(), true);
                            if (component_file is null)
                            {
                                foreach (ProjectEntry entry in MainDock.Libraries.ProjectEntries)
                                {
                                    component_file = FindLibrary(name, entry, files);
                                    if (component_file != null)
                                        break;
                                }
                                if (component_file != null && !files.Contains(component_file))
                                {
                                    files.Add(component_file);
                                    FindComponents(component_file, components, files);
                                }
                            }
                            // Resumes one character past this PORT MAP so the same match is not
                            // found again.
                            position = mapIndex + 1;
                        }
                        else
                        {
                            // A PORT MAP with no name in front of it ends the scan for this file.
                            position = -1;
                        }
                    }
                }
            }
        }
        //find recurisv
        private ProjectFile FindLibrary(string component, ProjectEntry e,  List<ProjectFile> files, bool activeProject = false)
        {
            // Depth-first search that returns the first match. Inside the active project, folders
            // whose relative path is "Generated" are skipped.
            if (e is ProjectFolder && 
                (!activeProject || ((e as ProjectFolder).RelativePath != "Generated")))
            {
                foreach (ProjectEntry entry in (e as ProjectFolder).Items)
                {
                    ProjectEntry result = FindLibrary(component, entry, files, activeProject);
                    if (result != null)
                    {
                        // Each folder on the way back up from a match looks at its own items for a
                        // companion file with the same base name: .qsys for a VHDP match, .qip for
                        // a VHDL match. For example, Counter.vhdl pulls in Counter.qip.
                        if(result is ProjectFileVhdp)
                        {
                            foreach (ProjectEntry entryS in (e as ProjectFolder).Items)
                            {
                                if (entryS.Header == Path.GetFileNameWithoutExtension(result.FileName) + ".qsys" && !files.Contains(entryS as ProjectFile))
                                {
                                    files.Add((entryS as ProjectFile));
                                }
                            }
                        }
                        else if (result is ProjectFileVhdl)
                        {
                            foreach (ProjectEntry entryS in (e as ProjectFolder).Items)
                            {
                                if (entryS.Header == Path.GetFileNameWithoutExtension(result.FileName) + ".qip" && !files.Contains(entryS as ProjectFile))
                                {
                                    files.Add((entryS as ProjectFile));
                                }
                            }
                        }
                        return result as ProjectFile;
                    }
                }
            }
            else if(e is ProjectFileVhdp)
            {
                // VHDP files are named by the word after "component", VHDL files by the word after
                // "entity", and Verilog files by the word after "module".
                ProjectFile p = e as ProjectFile;
                FindNameNextTo(p, "component");
                // The cached name is lowercased so it matches the lowercased search name in any
                // letter case.
                if (p.ComponentName.ToLower() == component)
                {   
                    return p;
                }
            }
            else if (e is ProjectFileVhdl)
            {
                ProjectFile p = e as ProjectFile;
                FindNameNextTo(p, "entity");
                if (p.ComponentName.ToLower() == component)
                {
                    return p;
                }
            }
            else if (e is ProjectFileVerilog)
            {
                ProjectFile p = e as ProjectFile;
                FindNameNextTo(p, "module");
                if (p.ComponentName.ToLower() == component)
                {
                    return p;
                }
            }
            return null;
        }

        private void FindNameNextTo(ProjectFile f, string identifier)
        {
            // Parses only while the name is still uncached. HasComponentName is cleared first, so
            // a file with no name is not parsed again on later searches.
            if (f.HasComponentName && f.ComponentName == "")
            {
                f.HasComponentName = false;
                string content = File.ReadAllText(f.FullPath);
                // Verilog files use their own comment syntax, hence the flag passed to
                // RemoveComment.
                content = new Analyze.Analyze().RemoveComment(content, f is ProjectFileVerilog);
                int start = AnalyzerTools.NextWord(content, identifier, 0, false);
                if (start > -1)
                {
                    start += identifier.Length;
                    while (start < content.Length && char.IsWhiteSpace(content[start])) start++;
                    int end = start;
                    while (end < content.Length && (char.IsLetterOrDigit(content[end]) || content[end] == '_')) end++;
                    if (end > start)
                    {
                        // For "entity Blink is" with identifier "entity", start lands on B and end
                        // stops at the space, giving "Blink".
                        f.ComponentName = content.Substring(start, end - start);
                        f.HasComponentName = true;
                    }
                }
            }
        }

        //default libs
        internal async Task LoadDefaultLibsAsync()
        {
            // The tree is cleared before reloading, so a missing libraries directory leaves it
            // empty.
            ProjectEntries.Clear();
            string libPath = Global.LibrariesDirectory;
            await LoadLibsFromFolderAsync(libPath);

            // Expands only the top-level folders; nested folders keep their default state.
            foreach (ProjectEntry entry in ProjectEntries)
            {
                if (entry is ProjectFolder)
                {
                    entry.IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// Recursively mirrors a directory into the tree. With top null it works at the root level,
        /// where each directory becomes a new top entry built from its full path. Nested
        /// directories are added by name under their parent.
        /// </summary>
        internal async Task LoadLibsFromFolderAsync(string path, ProjectFolder top = null)
        {
            DirectoryInfo DirInfos = new DirectoryInfo(path);

            if (!DirInfos.Exists)
                return;

            DirectoryInfo[] folders = DirInfos.GetDirectories();
            FileInfo[] files = DirInfos.GetFiles();

            foreach (FileInfo file in files)
            {
                // Files directly in the libraries root are skipped, because they have no parent
                // folder to hold them.
                if (top != null)
                {
                    _ = top.AddFile(file.Name, false);
                }
            }


            foreach (DirectoryInfo di in folders)
            {
                if (top == null)
                {
                    ProjectFolder folder = new ProjectFolder(di.FullName);
                    ProjectEntries.Add(folder);
                    await LoadLibsFromFolderAsync(di.FullName, folder);
                }
                else
                {
                    ProjectFolder folder = top.AddFolder(di.Name, false);
                    await LoadLibsFromFolderAsync(di.FullName, folder);
                }
            }
        }
    }
}
