using System.Collections.Generic;
using System.Linq;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.ReactiveUI;
using MelroFen.Data;
using MelroFen.ViewModels.DockViews;

namespace MelroFen.Dock;

/// <summary>
/// Creates the dock model of the main window and shows panes that were closed.
/// </summary>
public class DockFactory : Factory
{
    /// <summary>
    /// The panes every layout uses, by id. A layout read from a file holds copies of them, which
    /// InitLayout swaps for these instances.
    /// </summary>
    private static Dictionary<string, IDockable> Panes => new IDockable[]
    {
        MainDock.Output,
        MainDock.DocumentDock,
        MainDock.ProjectFiles,
        MainDock.ErrorList,
        MainDock.SearchList,
        MainDock.Sections,
        MainDock.SerialMonitor,
        MainDock.SerialMonitorPlot,
        MainDock.LogicAnalyzer,
        MainDock.ImageViewer,
        MainDock.NiosJtagMonitor,
        MainDock.Debugger,
        MainDock.DebuggerLocals,
        MainDock.DebuggerCallStack,
        MainDock.Libraries,
        MainDock.SourceControl,
    }.ToDictionary(x => x.Id);

    /// <summary>
    /// Prepares a layout: one that was just built or read (isNew) gets the program's pane
    /// instances in place of its copies; clean drops every document.
    /// </summary>
    public void InitLayout(IRootDock layout, bool isNew, bool clean)
    {
        if (isNew) ReplacePanes(layout, Panes);
        if (clean) MainDock.DocumentDock.VisibleDockables?.Clear();
        InitLayout(layout);
    }

    private static void ReplacePanes(IDock dock, Dictionary<string, IDockable> panes)
    {
        if (dock.VisibleDockables == null) return;
        for (int i = 0; i < dock.VisibleDockables.Count; i++)
        {
            var dockable = dock.VisibleDockables[i];
            if (panes.TryGetValue(dockable.Id, out var pane) && pane != dockable)
            {
                if (dock.ActiveDockable == dockable) dock.ActiveDockable = pane;
                if (dock.DefaultDockable == dockable) dock.DefaultDockable = pane;
                dock.VisibleDockables[i] = pane;
                pane.Owner = dock;
            }
            else if (dockable is IDock child)
            {
                ReplacePanes(child, panes);
            }
        }
    }

    /// <summary>
    /// Brings a pane to the front; a closed pane goes back into the dock it was last in.
    /// </summary>
    public void ShowDockable(IDockable dockable)
    {
        if (dockable.Owner is not IDock owner)
        {
            owner = dockable is IDocument ? MainDock.DocumentDock : FindToolDock();
            if (owner == null) return;
        }

        if (owner.VisibleDockables == null || !owner.VisibleDockables.Contains(dockable))
            AddDockable(owner, dockable);

        SetActiveDockable(dockable);
        SetFocusedDockable(owner, dockable);
    }

    /// <summary>
    /// Opens a terminal tab running command (the user's shell when null) in workDir.
    /// </summary>
    public TerminalViewModel AddTerminal(string title, string? command, string workDir)
    {
        var terminal = new TerminalViewModel(title, command, workDir);
        MainDock.Terminals.Add(terminal);
        AddDockable(MainDock.DocumentDock, terminal);
        SetActiveDockable(terminal);
        SetFocusedDockable(MainDock.DocumentDock, terminal);
        return terminal;
    }

    private IDock? FindToolDock()
    {
        var root = Global.MainWindowViewModel?.Layout;
        return root == null ? null : FindDockable(root, x => x is IToolDock) as IDock;
    }
}
