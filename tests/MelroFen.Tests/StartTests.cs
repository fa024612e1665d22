using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using MelroFen.Data;
using MelroFen.Dock;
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
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Contains("hello from the test", MainDock.Output.OutputDocument.Text);
        Assert.NotNull(window.GetVisualDescendants().OfType<DockControl>().FirstOrDefault());
        Assert.NotNull(window.GetVisualDescendants().OfType<OutputView>().FirstOrDefault());
        window.Close();
    }

    [AvaloniaFact]
    public async Task ResetLayoutLeavesTheWelcomePageAndTheOpenDocumentsOnce()
    {
        var path = Path.Combine(TestAppBuilder.Home, "reset.vhd");
        File.WriteAllText(path, "");
        await MainDock.AddTabAsync(MainDock.ProjectFiles.GetTemporaryFile(path));
        LayoutManager.ApplyCleanLayout("Default");
        Assert.Equal(new object[] { MainDock.Welcome }.Concat(MainDock.OpenDocuments.Values), MainDock.DocumentDock.VisibleDockables!);
    }
}
