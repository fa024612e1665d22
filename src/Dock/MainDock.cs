using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Dock.Model.Core;
using Dock.Model.ReactiveUI.Controls;
using MelroFen.Data;
using MelroFen.Models.ProjectFiles;
using MelroFen.ViewModels.DockViews;

namespace MelroFen.Dock;

/// <summary>
/// The panes of the main window. They live as long as the program, and every layout places
/// these same instances.
/// </summary>
public static class MainDock
{
    public static OutputViewModel Output { get; } = new() { Id = "Output", Title = "Output" };

    public static SerialMonitorViewModel SerialMonitor { get; } = new() { Id = "SerialMonitor", Title = "Serial Monitor" };

    public static SerialMonitorPlotViewModel SerialMonitorPlot { get; } = new() { Id = "SerialMonitorPlot", Title = "Serial Plotter" };

    public static ImageViewerViewModel ImageViewer { get; } = new() { Id = "ImageViewer", Title = "Image Viewer" };

    public static ProjectFilesViewModel ProjectFiles { get; } = new() { Id = "ProjectFiles", Title = "Project Files" };

    public static ErrorListViewModel ErrorList { get; } = new() { Id = "ErrorList", Title = "Error List" };

    public static WelcomeDocument Welcome { get; } = new() { Id = "Welcome", Title = "Welcome" };

    /// <summary>
    /// The one document dock, shared by all layouts.
    /// </summary>
    public static DocumentDock DocumentDock { get; } = new()
    {
        Id = "DocumentsPane",
        Title = "DocumentsPane",
        IsCollapsable = false,
        CanCreateDocument = false,
        VisibleDockables = new ObservableCollection<IDockable> { Welcome },
        ActiveDockable = Welcome
    };

    public static ObservableCollection<IDockable> Terminals { get; } = new();

    public static SearchListViewModel SearchList { get; } = new() { Id = "SearchList", Title = "Search" };

    public static SectionsViewModel Sections { get; } = new() { Id = "Sections", Title = "Sections" };

    /// <summary>
    /// The editor tab of each open file.
    /// </summary>
    public static Dictionary<ProjectFile, EditViewModelBase> OpenDocuments { get; } = new();

    /// <summary>
    /// The open diff documents, by the full path of the compared file.
    /// </summary>
    public static Dictionary<string, ComparisonViewModel> OpenComparisons { get; } = new();

    /// <summary>
    /// Shows the tab of a file, opening it first when it is not open yet.
    /// </summary>
    public static async Task<EditViewModelBase> AddTabAsync(ProjectFile file)
    {
        if (!OpenDocuments.TryGetValue(file, out var tab))
        {
            tab = file.Type switch
            {
                FileType.Ghdp => new SimulatorViewModel(file),
                FileType.Vcd => new VcdViewModel(file),
                _ => new EditViewModel(file)
            };
            OpenDocuments.Add(file, tab);
            await tab.LoadAsync();
        }
        Global.Factory.ShowDockable(tab);
        return tab;
    }

    /// <summary>
    /// Closes the tab of a file without asking.
    /// </summary>
    public static void RemoveTab(ProjectFile file)
    {
        if (!OpenDocuments.Remove(file, out var tab)) return;
        tab.IsDirty = false;
        Global.Factory.CloseDockable(tab);
    }

    public static DebuggerViewModel Debugger { get; } = new() { Id = "Debugger", Title = "Debugger" };

    public static NiosJtagMonitorViewModel NiosJtagMonitor { get; } = new() { Id = "NiosJtagMonitor", Title = "NIOS JTAG Terminal" };

    public static DebuggerLocalsViewModel DebuggerLocals { get; } = new() { Id = "DebuggerLocals", Title = "Locals" };

    public static DebuggerCallStackViewModel DebuggerCallStack { get; } = new() { Id = "DebuggerCallStack", Title = "Call Stack" };

    public static LibrariesViewModel Libraries { get; } = new() { Id = "Libraries", Title = "Libraries" };

    public static SourceControlViewModel SourceControl { get; } = new() { Id = "SourceControl", Title = "Source Control" };

    // Last: its ProjectFile reads OpenDocuments, which must be set up before.
    public static LogicAnalyzerViewModel LogicAnalyzer { get; } = new() { Id = "LogicAnalyzer", Title = "Logic Analyzer" };
}
