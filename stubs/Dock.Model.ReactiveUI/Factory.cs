// Stand-in for the Dock.Model.ReactiveUI NuGet package, which is not served for Dock 11: own replacement built on Dock.Model 11.3.12.1 and ReactiveUI.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.ReactiveUI.Controls;

namespace Dock.Model.ReactiveUI;

/// <summary>
/// Factory that builds the ReactiveUI dock model types of this assembly. Lists are
/// <see cref="ObservableCollection{T}"/>, matching <c>new DockSerializer(typeof(ObservableCollection&lt;&gt;))</c>.
/// Every member is virtual: subclass it and override <see cref="CreateLayout"/> (and whatever else) for an
/// application's own layout.
/// </summary>
public class Factory : FactoryBase
{
    /// <inheritdoc/>
    public override IDictionary<IDockable, IDockableControl> VisibleDockableControls { get; } = new Dictionary<IDockable, IDockableControl>();

    /// <inheritdoc/>
    public override IDictionary<IDockable, object> VisibleRootControls { get; } = new Dictionary<IDockable, object>();

    /// <inheritdoc/>
    public override IDictionary<IDockable, IDockableControl> PinnedDockableControls { get; } = new Dictionary<IDockable, IDockableControl>();

    /// <inheritdoc/>
    public override IDictionary<IDockable, object> PinnedRootControls { get; } = new Dictionary<IDockable, object>();

    /// <inheritdoc/>
    public override IDictionary<IDockable, IDockableControl> TabDockableControls { get; } = new Dictionary<IDockable, IDockableControl>();

    /// <inheritdoc/>
    public override IDictionary<IDockable, object> TabRootControls { get; } = new Dictionary<IDockable, object>();

    /// <inheritdoc/>
    public override IDictionary<IDockable, object> ToolControls { get; } = new Dictionary<IDockable, object>();

    /// <inheritdoc/>
    public override IDictionary<IDockable, object> DocumentControls { get; } = new Dictionary<IDockable, object>();

    /// <inheritdoc/>
    public override IList<IDockControl> DockControls { get; } = new ObservableCollection<IDockControl>();

    /// <inheritdoc/>
    public override IList<IHostWindow> HostWindows { get; } = new ObservableCollection<IHostWindow>();

    /// <inheritdoc/>
    /// <returns>A new <see cref="ObservableCollection{T}"/> holding <paramref name="items"/>.</returns>
    public override IList<T> CreateList<T>(params T[] items) => new ObservableCollection<T>(items);

    /// <inheritdoc/>
    public override IRootDock CreateRootDock() => new RootDock();

    /// <inheritdoc/>
    public override IProportionalDock CreateProportionalDock() => new ProportionalDock();

    /// <inheritdoc/>
    public override IDockDock CreateDockDock() => new DockDock();

    /// <inheritdoc/>
    public override IStackDock CreateStackDock() => new StackDock();

    /// <inheritdoc/>
    public override IGridDock CreateGridDock() => new GridDock();

    /// <inheritdoc/>
    public override IWrapDock CreateWrapDock() => new WrapDock();

    /// <inheritdoc/>
    public override IUniformGridDock CreateUniformGridDock() => new UniformGridDock();

    /// <inheritdoc/>
    public override IProportionalDockSplitter CreateProportionalDockSplitter() => new ProportionalDockSplitter();

    /// <inheritdoc/>
    public override IGridDockSplitter CreateGridDockSplitter() => new GridDockSplitter();

    /// <inheritdoc/>
    public override IToolDock CreateToolDock() => new ToolDock();

    /// <inheritdoc/>
    public override IDocumentDock CreateDocumentDock() => new DocumentDock();

    /// <inheritdoc/>
    public override ISplitViewDock CreateSplitViewDock() => new SplitViewDock();

    /// <inheritdoc/>
    public override IDockWindow CreateDockWindow() => new DockWindow();

    /// <inheritdoc/>
    public override IDocument CreateDocument() => new Document();

    /// <inheritdoc/>
    public override ITool CreateTool() => new Tool();

    /// <inheritdoc/>
    /// <remarks>
    /// The default layout is a root dock (id "Root") holding one empty document dock (id "Documents").
    /// Applications normally override this.
    /// </remarks>
    public override IRootDock CreateLayout()
    {
        var documentDock = CreateDocumentDock();
        documentDock.Id = "Documents";
        documentDock.Title = "Documents";
        documentDock.Proportion = double.NaN;
        documentDock.VisibleDockables = CreateList<IDockable>();

        var root = CreateRootDock();
        root.Id = "Root";
        root.Title = "Root";
        root.IsCollapsable = false;
        root.VisibleDockables = CreateList<IDockable>(documentDock);
        root.ActiveDockable = documentDock;
        root.DefaultDockable = documentDock;
        return root;
    }
}
