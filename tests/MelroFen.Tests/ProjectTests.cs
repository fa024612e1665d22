/*
 * Drives the project jobs against real folders: saving and loading the project file, creating
 * projects from templates, and restoring open projects and tabs. It also covers importing from a
 * Quartus file list, the tree's context-menu commands, running a Python file and filtering the
 * error list. Each test works in a fresh folder from NewFolder. Several act through MainDock's
 * shared project tree, tabs and error list, so their assertions pick out their own project.
 * MenuItem selects one entry and returns a named item of its context menu, and RunAsync executes
 * that item and then waits a fixed time for its work.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;
using MelroFen.Project;
using MelroFen.ViewModels.Controls;
using MelroFen.ViewModels.DockViews;
using MelroFen.ViewModels.Windows;
using MelroFen.Views.Windows;
using Xunit;

namespace MelroFen.Tests;

/// <summary>
/// The project jobs: create, open and restore, import, the tree operations and the project file.
/// </summary>
public class ProjectTests
{
    /// <summary>
    /// Each call creates a new uniquely named folder under TestAppBuilder.Home/projects.
    /// </summary>
    private static string NewFolder()
    {
        var folder = Path.Combine(TestAppBuilder.Home, "projects", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// The selection is set before RequestContextMenu, and the item is taken from that menu. Single
    /// fails the test when the header is missing or appears more than once.
    /// </summary>
    private static MenuItemViewModel MenuItem(ProjectFilesViewModel vm, ProjectEntry entry, string header)
    {
        vm.SelectedItems.Clear();
        vm.SelectedItems.Add(entry);
        vm.SelectedItem = entry;
        vm.RequestContextMenu();
        return vm.CurrentContextMenu!.ItemsSource!.OfType<MenuItemViewModel>().Single(x => x.Header == header);
    }

    /// <summary>
    /// Execute returns nothing to await, so a fixed 200 ms delay gives the command's asynchronous
    /// work time to end before the caller asserts.
    /// </summary>
    private static async Task RunAsync(MenuItemViewModel item)
    {
        item.Command!.Execute(item.CommandParameter);
        await Task.Delay(200);
    }

    [AvaloniaFact]
    public async Task ProjectFileIsSavedAndReadBack()
    {
        var folder = NewFolder();
        // The shared file lives in a second folder outside the project, so it can only come back
        // as a reference.
        var shared = Path.Combine(NewFolder(), "shared.vhd");
        File.WriteAllText(shared, "");
        var root = new ProjectRoot(Path.Combine(folder, "p.vhdpproj"), false);
        root.AddFolder("empty");
        // a.vhdp sits in a src subfolder and is excluded from compilation, so both facts are
        // checked across the round trip.
        root.AddFile(Path.Combine("src", "a.vhdp"), true).ExcludeCompilation = true;
        root.AddFile("top.vhd", true);
        root.AddReference(shared);
        root.Properties.HardwareStartPath = "top.vhd";
        root.Properties.SoftwareStartPath = "Software/app";
        root.Properties.SelectedFpga = "Board";
        root.TopEntity = "top";
        root.Pins.Add("LED");
        await ProjectManager.SaveAsync(root);

        var loaded = await ProjectManager.LoadAsync(root.ProjectFilePath);
        // References load first, grouped under a ProjectFolderReference ahead of the folders and
        // files.
        Assert.IsType<ProjectFolderReference>(loaded.Items[0]);
        Assert.Equal(shared, Assert.Single(loaded.Items[0].Items).FullPath);
        // Shared is the reference group. The empty folder comes back even with no content, and src
        // came from the file's path.
        Assert.Equal(new[] { "Shared", "empty", "src", "top.vhd" }, loaded.Items.Select(x => x.Header));
        var a = Assert.IsType<ProjectFileVhdp>(loaded.Search("src/a.vhdp"));
        Assert.True(a.ExcludeCompilation);
        Assert.False(a.LoadingFailed);
        // AnalyzableFiles includes the excluded a.vhdp and the referenced shared.vhd; sorting
        // removes any dependence on order.
        Assert.Equal(new[] { "a.vhdp", "shared.vhd", "top.vhd" }, loaded.AnalyzableFiles.Select(x => x.Header).OrderBy(x => x));
        Assert.Equal(("top.vhd", "Software/app", "Board", "top"), (loaded.Properties.HardwareStartPath,
            loaded.Properties.SoftwareStartPath, loaded.Properties.SelectedFpga, loaded.TopEntity));
        Assert.Equal(new[] { "LED" }, loaded.Pins);

        // A file that went missing stays in the tree, marked; an empty project file loads, a missing one doesn't.
        File.Delete(Path.Combine(folder, "top.vhd"));
        Assert.True((await ProjectManager.LoadAsync(root.ProjectFilePath)).Search("top.vhd")!.LoadingFailed);
        File.WriteAllText(root.ProjectFilePath, "");
        Assert.Empty((await ProjectManager.LoadAsync(root.ProjectFilePath)).Items);
        Assert.Null(await ProjectManager.LoadAsync(Path.Combine(folder, "gone.vhdpproj")));
    }

    [AvaloniaFact]
    public async Task NewProjectIsCreatedFromEachTemplate()
    {
        // The new file opens in an editor tab, which needs the main window.
        var main = new MainWindow { DataContext = Global.MainWindowViewModel };
        main.Show();
        var folder = NewFolder();
        var vm = new ProjectEditorViewModel();
        // Each row holds a template name, the main file it should write and how that file starts.
        // An empty start only checks that the file can be read, since every string starts with the
        // empty string.
        var expected = new (string Template, string File, string Start)[]
        {
            ("VHDP Project", "T1.vhdp", "Main"), ("VHDL Project", "T2.vhd", "library IEEE;"),
            ("VHDL Project with Simulation", "T3_tb.vhd", "library IEEE;"), ("Verilog Project", "T4.v", "module T4"),
            ("Verilog Project with Simulation", "T5_tb.v", ""), ("Python Project (MyHDL)", "T6.py", ""), ("Empty", "T7.vhdpproj", "")
        };
        for (int i = 0; i < expected.Length; i++)
        {
            // A new view model is made per template. The projects are named T1 to T7, each created
            // in its own subfolder of folder.
            vm = new ProjectEditorViewModel { ProjectName = "T" + (i + 1), ProjectLocation = folder, SelectedProjectType = expected[i].Template };
            // Only the first project gets an extra extension selected.
            if (i == 0) vm.SelectedExtensions.Add(ProjectEditorViewModel.AvailableExtensions[1]);
            var window = new ProjectEditorWindow { DataContext = vm };
            window.Show();
            await vm.SaveAsync(window);
            await Task.Delay(300); // the new tab saves the file without being awaited

            var dir = Path.Combine(folder, "T" + (i + 1));
            Assert.True(File.Exists(Path.Combine(dir, "T" + (i + 1) + ".vhdpproj")), expected[i].Template);
            Assert.True(File.Exists(Path.Combine(dir, ".gitignore")));
            // Carriage returns are removed so the check holds for either line ending.
            Assert.StartsWith(expected[i].Start, File.ReadAllText(Path.Combine(dir, expected[i].File)).Replace("\r", ""));
            // Saving a new project makes it the tree's active project.
            Assert.Equal(vm.Project, MainDock.ProjectFiles.ActiveProject);
        }
        Assert.Contains("LED : OUT STD_LOGIC_VECTOR(7 downto 0)", File.ReadAllText(Path.Combine(folder, "T1", "T1.vhdp")));
        // The VHDL template sets its .vhd file as the top HDL file.
        Assert.Equal("T2.vhd", (await ProjectManager.LoadAsync(Path.Combine(folder, "T2", "T2.vhdpproj"))).Properties.HardwareStartPath);

        // The name becomes an identifier, so other characters are refused.
        vm = new ProjectEditorViewModel { ProjectName = "bad-name", ProjectLocation = folder };
        await vm.SaveAsync(new ProjectEditorWindow { DataContext = vm });
        // SaveAsync returns without creating the project folder.
        Assert.False(Directory.Exists(Path.Combine(folder, "bad-name")));
        main.Close();
    }

    [AvaloniaFact]
    public async Task OpenProjectsAndTabsComeBackAtTheNextStart()
    {
        var folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "a.vhdp"), "Main ()\n{\n  NewComponent Adder ( c => x );\n}");
        // A million dashes follow Adder's declaration, so this file is slow to load, yet its port
        // list is still needed to check a.vhdp.
        File.WriteAllText(Path.Combine(folder, "adder.vhdp"), "Component Adder ( a : IN STD_LOGIC; ) { }\n" + new string('-', 1000000));
        var root = new ProjectRoot(Path.Combine(folder, "open.vhdpproj"), false);
        root.AddFile("a.vhdp");
        root.AddFile("adder.vhdp");
        await ProjectManager.SaveAsync(root);

        var opened = await MainDock.ProjectFiles.LoadProjectAsync(root.ProjectFilePath);
        await MainDock.AddTabAsync((ProjectFile)opened!.Search("a.vhdp")!);
        await MainDock.AddTabAsync((ProjectFile)opened.Search("adder.vhdp")!);
        // This records which projects and tabs are open, for the next start.
        MainDock.ProjectFiles.SaveLastProjectData();

        // A fresh view model plays the part of the next start and reads that data back.
        var next = new ProjectFilesViewModel();
        await next.LoadLastProjectDataAsync();
        var restored = Assert.Single(next.ProjectEntries.OfType<ProjectRoot>(), x => x.ProjectFilePath == root.ProjectFilePath);
        Assert.True(restored.IsExpanded);
        // The restored tab belongs to the restored root rather than to the project opened earlier.
        Assert.Contains(MainDock.OpenDocuments.Keys, x => x.HasRoot && x.Root == restored && x.Header == "a.vhdp");
        // The open files are analysed with their text (a long one loads slowly), so the error is
        // listed at its line.
        var error = Assert.Single(MainDock.ErrorList.AllErrors, x => x.File?.Root == restored);
        Assert.Equal(("a.vhdp", 3, "Adder has no port c"), (error.File.Header, error.StartLine, error.Description));
    }

    [AvaloniaFact]
    public async Task QuartusProjectBecomesAProject()
    {
        var folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "top.vhd"), "entity top is end entity;");
        Directory.CreateDirectory(Path.Combine(folder, "ip"));
        File.WriteAllText(Path.Combine(folder, "ip", "pll.v"), "module pll(); endmodule");
        // The paths are relative to folder, and the project file is written there as
        // quartus.vhdpproj.
        await MainDock.ProjectFiles.CreateProjectFromQuartusAsync("quartus", folder, new[] { "top.vhd", Path.Combine("ip", "pll.v") });

        var loaded = await ProjectManager.LoadAsync(Path.Combine(folder, "quartus.vhdpproj"));
        // File types follow the extension: .vhd becomes a VHDL file and .v a Verilog file.
        Assert.IsType<ProjectFileVhdl>(loaded.Search("top.vhd"));
        Assert.IsType<ProjectFileVerilog>(loaded.Search("ip/pll.v"));
        Assert.True(File.Exists(Path.Combine(folder, ".gitignore")));
    }

    [AvaloniaFact]
    public async Task TreeOperationsKeepDiskTreeAndProjectFileInStep()
    {
        var folder = NewFolder();
        var outside = Path.Combine(NewFolder(), "import.vhd");
        File.WriteAllText(outside, "");
        // The test works on the shared tree, whose context menus and commands are used below.
        var vm = MainDock.ProjectFiles;
        var root = new ProjectRoot(Path.Combine(folder, "ops.vhdpproj"), false);
        await ProjectManager.SaveAsync(root);
        // Loading through the view model puts the project into the tree.
        root = (await vm.LoadProjectAsync(root.ProjectFilePath))!;
        var a = root.AddFile("a.vhdp", true);
        var sub = root.AddFolder("sub");
        root.AddFile("b.vhdp", true);

        // Importing copies the outside file into the sub folder on disk and returns the new entry.
        Assert.Equal("import.vhd", vm.ImportFile(outside, sub)!.Header);
        Assert.True(File.Exists(Path.Combine(folder, "sub", "import.vhd")));

        // A name that is taken gets a number.
        a.Header = "b.vhdp";
        // The header already holds the wanted name b.vhdp when RenameAsync is called with the old
        // name. Because b.vhdp is taken, both the entry and the file become b1.vhdp.
        var renamed = await vm.RenameAsync(a, "a.vhdp");
        Assert.Equal("b1.vhdp", renamed!.Header);
        Assert.True(File.Exists(Path.Combine(folder, "b1.vhdp")));

        await RunAsync(MenuItem(vm, renamed, "Set top HDL File"));
        Assert.Equal("b1.vhdp", root.Properties.HardwareStartPath);
        // Once the file is set as top, the menu offers Unset for it, so the item is looked up
        // again.
        await RunAsync(MenuItem(vm, renamed, "Unset top HDL File"));
        Assert.Null(root.Properties.HardwareStartPath);
        // Unset values are saved empty and come back unset (the NIOS library item tests for null).
        var reloaded = await ProjectManager.LoadAsync(root.ProjectFilePath);
        Assert.Null(reloaded.Properties.HardwareStartPath);
        Assert.Null(reloaded.Properties.SoftwareStartPath);
        await RunAsync(MenuItem(vm, renamed, "Exclude from Compilation"));
        Assert.True(renamed.ExcludeCompilation);

        // Exclude from project drops the entry but leaves the file on disk, whereas DeleteAsync
        // below removes the folder itself.
        await RunAsync(MenuItem(vm, root.Search("b.vhdp")!, "Exclude from project"));
        Assert.Null(root.Search("b.vhdp"));
        Assert.True(File.Exists(Path.Combine(folder, "b.vhdp")));
        await vm.DeleteAsync(sub);
        Assert.False(Directory.Exists(Path.Combine(folder, "sub")));

        // No explicit save follows the operations, so the loaded file shows what they wrote: only
        // b1.vhdp, excluded from compilation.
        var saved = await ProjectManager.LoadAsync(root.ProjectFilePath);
        Assert.Equal(new[] { "b1.vhdp" }, saved.Items.Select(x => x.Header));
        Assert.True(saved.Items[0].ExcludeCompilation);
    }

    [AvaloniaFact]
    public async Task PythonRunShowsInTheStatusAndStops()
    {
        // The script prints once and then sleeps 300 s, so it is still running when the status and
        // termination are checked.
        var root = ProjectAnalysisTests.NewProject(("wait.py", "import time\nprint('started', flush=True)\ntime.sleep(300)\n"));
        var vm = MainDock.ProjectFiles;
        vm.Insert(root);
        await RunAsync(MenuItem(vm, root.Search("wait.py")!, "Run with Python"));
        // The run is the newest state in the application state manager.
        var state = ApplicationStateManager.Active.States.Last();
        Assert.Equal("Running wait.py", state.Status);
        // Pending UI jobs are run so that CanTerminate reflects the new state.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.True(Global.MainWindowViewModel.CanTerminate);

        // Terminating stops the process and removes its state from the list.
        await ApplicationStateManager.Active.TerminateActiveAsync();
        Assert.True(state.Process!.HasExited);
        Assert.DoesNotContain(state, ApplicationStateManager.Active.States);
    }

    [AvaloniaFact]
    public void ErrorListFiltersByProjectAndSource()
    {
        // This list is separate from MainDock's, so it holds only the two entries added here.
        var list = new ErrorListViewModel();
        var one = ProjectAnalysisTests.NewProject(("a.vhdp", ""));
        var two = ProjectAnalysisTests.NewProject(("b.vhdp", ""));
        var a = (ProjectFile)one.Search("a.vhdp")!;
        var b = (ProjectFile)two.Search("b.vhdp")!;
        list.Add(new ErrorListItemModel("first", ErrorType.Error, ErrorSource.Vhdpls, a, 1));
        list.Add(new ErrorListItemModel("second", ErrorType.Warning, ErrorSource.Simulator, b, 2));
        MainDock.ProjectFiles.Insert(one);
        // Project one is active, so FilterMode 1 keeps only errors from its files.
        MainDock.ProjectFiles.ActiveProject = one;

        list.FilterMode = 1;
        Assert.Equal(new[] { "first" }, list.Items.Select(x => x.Description));
        list.FilterMode = 0;
        // With the project filter off, VisibleSource keeps only the simulator entries.
        list.VisibleSource = ErrorSource.Simulator;
        Assert.Equal(new[] { "second" }, list.Items.Select(x => x.Description));
        list.VisibleSource = ErrorSource.All;
        // RefreshErrors replaces the Vhdpls entries of file a with the given list. first is
        // dropped and new is added, while second, from the simulator, stays.
        list.RefreshErrors(new() { new ErrorListItemModel("new", ErrorType.Error, ErrorSource.Vhdpls, a, 3) }, ErrorSource.Vhdpls, a);
        Assert.Equal(new[] { "new", "second" }, list.Items.Select(x => x.Description));
        // One error (new) and one warning (second) remain.
        Assert.Equal((1, 1), (list.ErrorCount, list.WarningCount));
    }
}
