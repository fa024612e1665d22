/*
 * Headless UI tests that drive the shared Global view model and the static MainDock state, so each
 * test sees what earlier tests opened. They check that the main window shows its File menu and
 * Output text, that a clean layout holds the Welcome page and each open document once, and that
 * the Welcome page lists saved projects newest first and activates an already loaded project on a
 * click.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using Dock.Model.Core;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models.ProjectFiles;
using MelroFen.Project;
using MelroFen.ViewModels.DockViews;
using MelroFen.Views.DockViews;
using MelroFen.Views.Windows;
using Xunit;

namespace MelroFen.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void MainWindowComesUpWithMenuAndOutput()
    {
        var window = new MainWindow { DataContext = Global.MainWindowViewModel };
        window.Show();

        var menu = window.FindControl<Menu>("MainMenu");
        Assert.NotNull(menu);
        Assert.Contains(menu!.Items.OfType<MenuItem>(), x => (string?)x.Header == "File");

        Global.Factory.ShowDockable(MainDock.Output);
        MainDock.Output.WriteLine("hello from the test");
        // Queued dispatcher jobs are run so that any posted output write is applied before the
        // text is checked.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Contains("hello from the test", MainDock.Output.OutputDocument.Text);
        Assert.NotNull(window.GetVisualDescendants().OfType<DockControl>().FirstOrDefault());
        Assert.NotNull(window.GetVisualDescendants().OfType<OutputView>().FirstOrDefault());
        window.Close();
    }

    [AvaloniaFact]
    public async Task ResetLayoutLeavesTheWelcomePageAndTheOpenDocumentsOnce()
    {
        // The file goes under the test home folder, so nothing is written to the user's folders.
        var path = Path.Combine(TestAppBuilder.Home, "reset.vhd");
        File.WriteAllText(path, "");
        await MainDock.AddTabAsync(MainDock.ProjectFiles.GetTemporaryFile(path));
        LayoutManager.ApplyCleanLayout("Default");
        var shown = MainDock.DocumentDock.VisibleDockables!;
        // The extra one is the Welcome page: with one open document, two dockables are expected. A
        // duplicate tab would raise the count even though the set check below still passes.
        Assert.Equal(MainDock.OpenDocuments.Count + 1, shown.Count);
        Assert.True(shown.ToHashSet().SetEquals(MainDock.OpenDocuments.Values.Append<IDockable>(MainDock.Welcome)));
    }

    [AvaloniaFact]
    public async Task WelcomePageListsTheLastProjectsAndOpensOneOnAClick()
    {
        var folder = Path.Combine(TestAppBuilder.Home, "welcome");
        // The returned instances are kept so that the final assertion can compare identity rather
        // than paths.
        var open = new List<ProjectRoot?>();
        foreach (var name in new[] { "WelcomeOld", "WelcomeNew" })
        {
            // The project file is saved first so that LoadProjectAsync has a file on disk to read.
            await ProjectManager.SaveAsync(new ProjectRoot(Path.Combine(folder, name + ".vhdpproj"), false));
            open.Add(await MainDock.ProjectFiles.LoadProjectAsync(Path.Combine(folder, name + ".vhdpproj")));
        }

        // At the next start the list is filled from the saved open projects, newest first.
        MainDock.Welcome.LastProjects.Clear();
        // The list is cleared before this, so the entries come only from this reload.
        await new ProjectFilesViewModel().LoadLastProjectDataAsync();
        // Other tests' projects may share the list, so only Welcome names are compared; WelcomeNew
        // was loaded last and is expected first.
        Assert.Equal(new[] { "WelcomeNew", "WelcomeOld" }, MainDock.Welcome.LastProjects.Select(x => x.Header).Where(x => x.StartsWith("Welcome")));

        // The page is shown after a file's tab was shown in its place.
        var path = Path.Combine(folder, "top.vhd");
        File.WriteAllText(path, "");
        await MainDock.AddTabAsync(MainDock.ProjectFiles.GetTemporaryFile(path));
        var window = new MainWindow { DataContext = Global.MainWindowViewModel };
        window.Show();
        // Pending jobs are run so the window is laid out before controls are searched.
        Dispatcher.UIThread.RunJobs();
        MainDock.DocumentDock.ActiveDockable = MainDock.Welcome;
        Dispatcher.UIThread.RunJobs();
        var old = window.GetVisualDescendants().OfType<Button>().Single(x => x.Content as string == "WelcomeOld");
        // The point 3,3 inside the button is turned into window coordinates, which the headless
        // mouse calls take.
        var point = old.TranslatePoint(new Point(3, 3), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        // The wait gives the asynchronous click handler time to finish before the active project
        // is checked.
        await Task.Delay(200);
        // The open project is made active, not loaded a second time.
        Assert.Same(open[0], MainDock.ProjectFiles.ActiveProject);
        window.Close();
    }
}
