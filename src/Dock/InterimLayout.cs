// Interim: the main window's layout until Dock/Layout.cs compiles (issue 14), with the panes
// that are in the build. Delete it then and load LayoutManager.LoadLayout("Default", false).
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.ReactiveUI.Controls;
using MelroFen.Data;

namespace MelroFen.Dock;

public static class InterimLayout
{
    public static IRootDock Create()
    {
        var bottom = new ToolDock
        {
            Id = "BottomPaneOne",
            Title = "BottomPaneOne",
            Proportion = 0.3,
            ActiveDockable = MainDock.Output,
            VisibleDockables = Global.Factory.CreateList<IDockable>(MainDock.Output, MainDock.ErrorList)
        };

        var main = new ProportionalDock
        {
            Id = "MainLayout",
            Title = "MainLayout",
            Orientation = Orientation.Vertical,
            VisibleDockables = Global.Factory.CreateList<IDockable>(MainDock.DocumentDock,
                new ProportionalDockSplitter { Id = "MainSplitter", Title = "MainSplitter" }, bottom)
        };

        // Left, as Layout.cs's DefaultLayout places the project tree, Libraries and Source Control.
        var left = new ToolDock
        {
            Id = "LeftPaneTop",
            Title = "LeftPaneTop",
            Proportion = 0.25,
            ActiveDockable = MainDock.ProjectFiles,
            VisibleDockables = Global.Factory.CreateList<IDockable>(MainDock.ProjectFiles, MainDock.Libraries, MainDock.SourceControl)
        };

        var horizontal = new ProportionalDock
        {
            Id = "TopRow",
            Title = "TopRow",
            Orientation = Orientation.Horizontal,
            VisibleDockables = Global.Factory.CreateList<IDockable>(left,
                new ProportionalDockSplitter { Id = "RowSplitterOne", Title = "RowSplitterOne" }, main)
        };

        var root = Global.Factory.CreateRootDock();
        root.Id = "Default";
        root.Title = "Default";
        root.ActiveDockable = horizontal;
        root.DefaultDockable = horizontal;
        root.VisibleDockables = Global.Factory.CreateList<IDockable>(horizontal);
        Global.Factory.InitLayout(root, true, false);
        return root;
    }
}
