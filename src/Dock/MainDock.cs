using System.Collections.ObjectModel;
using Dock.Model.Core;
using Dock.Model.ReactiveUI.Controls;
using MelroFen.ViewModels.DockViews;

namespace MelroFen.Dock;

/// <summary>
/// The panes of the main window. They live as long as the program, and every layout places
/// these same instances.
/// </summary>
public static class MainDock
{
    public static OutputViewModel Output { get; } = new() { Id = "Output", Title = "Output" };

    public static Document Welcome { get; } = new() { Id = "Welcome", Title = "Welcome" };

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

    public static LibrariesViewModel Libraries { get; } = new() { Id = "Libraries", Title = "Libraries" };

    public static SourceControlViewModel SourceControl { get; } = new() { Id = "SourceControl", Title = "Source Control" };

    // Interim: becomes the Search List panel's view model with area D (issue 5).
    public static Tool SearchList { get; } = new() { Id = "SearchList", Title = "Search" };
}
