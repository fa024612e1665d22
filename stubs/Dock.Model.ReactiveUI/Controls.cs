// Stand-in for the Dock.Model.ReactiveUI NuGet package, which is not served for Dock 11: own replacement built on Dock.Model 11.3.12.1 and ReactiveUI.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows.Input;
using Dock.Model.Adapters;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.ReactiveUI.Core;
using ReactiveUI;

namespace Dock.Model.ReactiveUI.Controls;

/// <summary>
/// A tool (side pane). Subclass it for tool view models.
/// </summary>
[DataContract(IsReference = true)]
public class Tool : DockableBase, ITool
{
}

/// <summary>
/// A document. Subclass it for document view models. Also carries the MDI placement used when its
/// document dock is in <see cref="DocumentLayoutMode.Mdi"/> mode.
/// </summary>
[DataContract(IsReference = true)]
public class Document : DockableBase, IMdiDocument
{
    private DockRect _mdiBounds;
    private MdiWindowState _mdiState = MdiWindowState.Normal;
    private int _mdiZIndex;

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual DockRect MdiBounds
    {
        get => _mdiBounds;
        set => this.RaiseAndSetIfChanged(ref _mdiBounds, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual MdiWindowState MdiState
    {
        get => _mdiState;
        set => this.RaiseAndSetIfChanged(ref _mdiState, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual int MdiZIndex
    {
        get => _mdiZIndex;
        set => this.RaiseAndSetIfChanged(ref _mdiZIndex, value);
    }
}

/// <summary>
/// A dock that shows tools as tabs.
/// </summary>
[DataContract(IsReference = true)]
public class ToolDock : DockBase, IToolDock
{
    private Alignment _alignment = Alignment.Unset;
    private bool _isExpanded;
    private bool _autoHide = true;
    private GripMode _gripMode = GripMode.Visible;

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual Alignment Alignment
    {
        get => _alignment;
        set => this.RaiseAndSetIfChanged(ref _alignment, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool IsExpanded
    {
        get => _isExpanded;
        set => this.RaiseAndSetIfChanged(ref _isExpanded, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool AutoHide
    {
        get => _autoHide;
        set => this.RaiseAndSetIfChanged(ref _autoHide, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual GripMode GripMode
    {
        get => _gripMode;
        set => this.RaiseAndSetIfChanged(ref _gripMode, value);
    }

    /// <inheritdoc/>
    public virtual void AddTool(IDockable tool) => AddAndActivate(tool);
}

/// <summary>
/// A dock that shows documents as tabs (or as MDI windows).
/// </summary>
/// <remarks>
/// <see cref="CreateDocument"/> defaults to a command that calls <see cref="DocumentFactory"/> (when set)
/// and adds the result with <see cref="AddDocument"/>; replace the command or override
/// <see cref="CreateNewDocument"/> for other behaviour. <see cref="CanCreateDocument"/> only controls
/// whether the UI offers the button.
/// </remarks>
[DataContract(IsReference = true)]
public class DocumentDock : DockBase, IDocumentDock, IDocumentDockFactory
{
    private bool _canCreateDocument;
    private ICommand? _createDocument;
    private bool _enableWindowDrag;
    private DocumentLayoutMode _layoutMode = DocumentLayoutMode.Tabbed;
    private DocumentTabLayout _tabsLayout = DocumentTabLayout.Top;
    private DocumentCloseButtonShowMode _closeButtonShowMode = DocumentCloseButtonShowMode.Always;
    private object? _emptyContent;
    private ICommand? _cascadeDocuments;
    private ICommand? _tileDocumentsHorizontal;
    private ICommand? _tileDocumentsVertical;
    private ICommand? _restoreDocuments;
    private Func<IDockable>? _documentFactory;

    /// <summary>
    /// Creates the document dock with its default commands.
    /// </summary>
    public DocumentDock()
    {
        _createDocument = ReactiveCommand.Create(CreateNewDocument);
        _cascadeDocuments = ReactiveCommand.Create(() => MdiLayoutHelper.CascadeDocuments(this));
        _tileDocumentsHorizontal = ReactiveCommand.Create(() => MdiLayoutHelper.TileDocumentsHorizontal(this));
        _tileDocumentsVertical = ReactiveCommand.Create(() => MdiLayoutHelper.TileDocumentsVertical(this));
        _restoreDocuments = ReactiveCommand.Create(() => MdiLayoutHelper.RestoreDocuments(this));
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool CanCreateDocument
    {
        get => _canCreateDocument;
        set => this.RaiseAndSetIfChanged(ref _canCreateDocument, value);
    }

    /// <inheritdoc/>
    [IgnoreDataMember]
    public virtual ICommand? CreateDocument
    {
        get => _createDocument;
        set => this.RaiseAndSetIfChanged(ref _createDocument, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool EnableWindowDrag
    {
        get => _enableWindowDrag;
        set => this.RaiseAndSetIfChanged(ref _enableWindowDrag, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual DocumentLayoutMode LayoutMode
    {
        get => _layoutMode;
        set => this.RaiseAndSetIfChanged(ref _layoutMode, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual DocumentTabLayout TabsLayout
    {
        get => _tabsLayout;
        set => this.RaiseAndSetIfChanged(ref _tabsLayout, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual DocumentCloseButtonShowMode CloseButtonShowMode
    {
        get => _closeButtonShowMode;
        set => this.RaiseAndSetIfChanged(ref _closeButtonShowMode, value);
    }

    /// <inheritdoc/>
    /// <remarks>Runtime only: not serialized.</remarks>
    [IgnoreDataMember]
    public virtual object? EmptyContent
    {
        get => _emptyContent;
        set => this.RaiseAndSetIfChanged(ref _emptyContent, value);
    }

    /// <inheritdoc/>
    [IgnoreDataMember]
    public virtual ICommand? CascadeDocuments
    {
        get => _cascadeDocuments;
        set => this.RaiseAndSetIfChanged(ref _cascadeDocuments, value);
    }

    /// <inheritdoc/>
    [IgnoreDataMember]
    public virtual ICommand? TileDocumentsHorizontal
    {
        get => _tileDocumentsHorizontal;
        set => this.RaiseAndSetIfChanged(ref _tileDocumentsHorizontal, value);
    }

    /// <inheritdoc/>
    [IgnoreDataMember]
    public virtual ICommand? TileDocumentsVertical
    {
        get => _tileDocumentsVertical;
        set => this.RaiseAndSetIfChanged(ref _tileDocumentsVertical, value);
    }

    /// <inheritdoc/>
    [IgnoreDataMember]
    public virtual ICommand? RestoreDocuments
    {
        get => _restoreDocuments;
        set => this.RaiseAndSetIfChanged(ref _restoreDocuments, value);
    }

    /// <inheritdoc/>
    /// <remarks>Runtime only: not serialized.</remarks>
    [IgnoreDataMember]
    public virtual Func<IDockable>? DocumentFactory
    {
        get => _documentFactory;
        set => this.RaiseAndSetIfChanged(ref _documentFactory, value);
    }

    /// <inheritdoc/>
    public virtual void AddDocument(IDockable document) => AddAndActivate(document);

    /// <inheritdoc/>
    public virtual void AddTool(IDockable tool) => AddAndActivate(tool);

    /// <summary>
    /// Run by the default <see cref="CreateDocument"/> command: adds a document made by
    /// <see cref="DocumentFactory"/>, if one is set.
    /// </summary>
    protected virtual void CreateNewDocument()
    {
        if (DocumentFactory?.Invoke() is { } document)
        {
            AddDocument(document);
        }
    }
}

/// <summary>
/// A dock that lays its children out in a row or column, sized by their <see cref="IDockable.Proportion"/>;
/// put <see cref="ProportionalDockSplitter"/>s between the children to make them resizable.
/// </summary>
[DataContract(IsReference = true)]
public class ProportionalDock : DockBase, IProportionalDock
{
    private Orientation _orientation = Orientation.Horizontal;

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual Orientation Orientation
    {
        get => _orientation;
        set => this.RaiseAndSetIfChanged(ref _orientation, value);
    }
}

/// <summary>
/// The splitter between two children of a <see cref="ProportionalDock"/>.
/// </summary>
[DataContract(IsReference = true)]
public class ProportionalDockSplitter : DockableBase, IProportionalDockSplitter
{
    private bool _canResize = true;
    private bool _resizePreview;

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool CanResize
    {
        get => _canResize;
        set => this.RaiseAndSetIfChanged(ref _canResize, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool ResizePreview
    {
        get => _resizePreview;
        set => this.RaiseAndSetIfChanged(ref _resizePreview, value);
    }
}

/// <summary>
/// The root of a layout (the main window's, or a floating window's).
/// </summary>
/// <remarks>
/// <see cref="ShowWindows"/> presents every window in <see cref="Windows"/> and <see cref="ExitWindows"/>
/// saves and closes them (both through Dock.Model's navigate adapter, which also recurses into an
/// active nested root dock).
/// </remarks>
[DataContract(IsReference = true)]
public class RootDock : DockBase, IRootDock
{
    private bool _isFocusableRoot = true;
    private IList<IDockable>? _hiddenDockables;
    private IList<IDockable>? _leftPinnedDockables;
    private IList<IDockable>? _rightPinnedDockables;
    private IList<IDockable>? _topPinnedDockables;
    private IList<IDockable>? _bottomPinnedDockables;
    private IToolDock? _pinnedDock;
    private PinnedDockDisplayMode _pinnedDockDisplayMode = PinnedDockDisplayMode.Overlay;
    private IDockWindow? _window;
    private IList<IDockWindow>? _windows;
    private DockFloatingWindowHostMode _floatingWindowHostMode = DockFloatingWindowHostMode.Default;
    private DockCapabilityPolicy? _rootDockCapabilityPolicy;
    private bool _enableAdaptiveGlobalDockTargets;

    /// <summary>
    /// Creates the root dock with its window commands.
    /// </summary>
    public RootDock()
    {
        ShowWindows = ReactiveCommand.Create(() => NavigateAdapter.ShowWindows());
        ExitWindows = ReactiveCommand.Create(() => NavigateAdapter.ExitWindows());
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool IsFocusableRoot
    {
        get => _isFocusableRoot;
        set => this.RaiseAndSetIfChanged(ref _isFocusableRoot, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual IList<IDockable>? HiddenDockables
    {
        get => _hiddenDockables;
        set => this.RaiseAndSetIfChanged(ref _hiddenDockables, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual IList<IDockable>? LeftPinnedDockables
    {
        get => _leftPinnedDockables;
        set => this.RaiseAndSetIfChanged(ref _leftPinnedDockables, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual IList<IDockable>? RightPinnedDockables
    {
        get => _rightPinnedDockables;
        set => this.RaiseAndSetIfChanged(ref _rightPinnedDockables, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual IList<IDockable>? TopPinnedDockables
    {
        get => _topPinnedDockables;
        set => this.RaiseAndSetIfChanged(ref _topPinnedDockables, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual IList<IDockable>? BottomPinnedDockables
    {
        get => _bottomPinnedDockables;
        set => this.RaiseAndSetIfChanged(ref _bottomPinnedDockables, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual IToolDock? PinnedDock
    {
        get => _pinnedDock;
        set => this.RaiseAndSetIfChanged(ref _pinnedDock, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual PinnedDockDisplayMode PinnedDockDisplayMode
    {
        get => _pinnedDockDisplayMode;
        set => this.RaiseAndSetIfChanged(ref _pinnedDockDisplayMode, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual IDockWindow? Window
    {
        get => _window;
        set => this.RaiseAndSetIfChanged(ref _window, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual IList<IDockWindow>? Windows
    {
        get => _windows;
        set => this.RaiseAndSetIfChanged(ref _windows, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual DockFloatingWindowHostMode FloatingWindowHostMode
    {
        get => _floatingWindowHostMode;
        set => this.RaiseAndSetIfChanged(ref _floatingWindowHostMode, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual DockCapabilityPolicy? RootDockCapabilityPolicy
    {
        get => _rootDockCapabilityPolicy;
        set => this.RaiseAndSetIfChanged(ref _rootDockCapabilityPolicy, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool EnableAdaptiveGlobalDockTargets
    {
        get => _enableAdaptiveGlobalDockTargets;
        set => this.RaiseAndSetIfChanged(ref _enableAdaptiveGlobalDockTargets, value);
    }

    /// <inheritdoc/>
    [IgnoreDataMember]
    public ICommand ShowWindows { get; }

    /// <inheritdoc/>
    [IgnoreDataMember]
    public ICommand ExitWindows { get; }
}

/// <summary>
/// A floating window's model. Present/Exit/Save/SetActive go through Dock.Model's
/// <see cref="HostAdapter"/>, which finds the <see cref="IHostWindow"/> through
/// <see cref="IFactory.GetHostWindow"/> when <see cref="Host"/> is not set yet.
/// </summary>
[DataContract(IsReference = true)]
public class DockWindow : ReactiveObject, IDockWindow
{
    private readonly IHostAdapter _hostAdapter;
    private string _id = string.Empty;
    private double _x = double.NaN;
    private double _y = double.NaN;
    private double _width = double.NaN;
    private double _height = double.NaN;
    private DockWindowState _windowState = DockWindowState.Normal;
    private bool _topmost;
    private string _title = string.Empty;
    private DockWindowOwnerMode _ownerMode = DockWindowOwnerMode.Default;
    private IDockWindow? _parentWindow;
    private bool _isModal;
    private bool? _showInTaskbar;
    private IDockable? _owner;
    private IFactory? _factory;
    private IRootDock? _layout;
    private IHostWindow? _host;

    /// <summary>
    /// Creates the window model.
    /// </summary>
    public DockWindow()
    {
        _hostAdapter = new HostAdapter(this);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual string Id
    {
        get => _id;
        set => this.RaiseAndSetIfChanged(ref _id, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual double X
    {
        get => _x;
        set => this.RaiseAndSetIfChanged(ref _x, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual double Y
    {
        get => _y;
        set => this.RaiseAndSetIfChanged(ref _y, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual double Width
    {
        get => _width;
        set => this.RaiseAndSetIfChanged(ref _width, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual double Height
    {
        get => _height;
        set => this.RaiseAndSetIfChanged(ref _height, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual DockWindowState WindowState
    {
        get => _windowState;
        set => this.RaiseAndSetIfChanged(ref _windowState, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool Topmost
    {
        get => _topmost;
        set => this.RaiseAndSetIfChanged(ref _topmost, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual DockWindowOwnerMode OwnerMode
    {
        get => _ownerMode;
        set => this.RaiseAndSetIfChanged(ref _ownerMode, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual IDockWindow? ParentWindow
    {
        get => _parentWindow;
        set => this.RaiseAndSetIfChanged(ref _parentWindow, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool IsModal
    {
        get => _isModal;
        set => this.RaiseAndSetIfChanged(ref _isModal, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool? ShowInTaskbar
    {
        get => _showInTaskbar;
        set => this.RaiseAndSetIfChanged(ref _showInTaskbar, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual IDockable? Owner
    {
        get => _owner;
        set => this.RaiseAndSetIfChanged(ref _owner, value);
    }

    /// <inheritdoc/>
    /// <remarks>Runtime only: not serialized.</remarks>
    [IgnoreDataMember]
    public virtual IFactory? Factory
    {
        get => _factory;
        set => this.RaiseAndSetIfChanged(ref _factory, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual IRootDock? Layout
    {
        get => _layout;
        set => this.RaiseAndSetIfChanged(ref _layout, value);
    }

    /// <inheritdoc/>
    /// <remarks>Runtime only: not serialized.</remarks>
    [IgnoreDataMember]
    public virtual IHostWindow? Host
    {
        get => _host;
        set => this.RaiseAndSetIfChanged(ref _host, value);
    }

    /// <inheritdoc/>
    /// <remarks>Called by the factory (<see cref="IFactory.OnWindowClosing"/>) and the host window; true lets the window close.</remarks>
    public virtual bool OnClose() => true;

    /// <inheritdoc/>
    public virtual bool OnMoveDragBegin() => true;

    /// <inheritdoc/>
    public virtual void OnMoveDrag()
    {
    }

    /// <inheritdoc/>
    public virtual void OnMoveDragEnd()
    {
    }

    /// <inheritdoc/>
    public virtual void Save() => _hostAdapter.Save();

    /// <inheritdoc/>
    public virtual void Present(bool isDialog) => _hostAdapter.Present(isDialog);

    /// <inheritdoc/>
    public virtual void Exit() => _hostAdapter.Exit();

    /// <inheritdoc/>
    public virtual void SetActive() => _hostAdapter.SetActive();
}

/// <summary>
/// A dock that docks its children to its edges (<see cref="IDockable.Dock"/>), like Avalonia's DockPanel.
/// </summary>
[DataContract(IsReference = true)]
public class DockDock : DockBase, IDockDock
{
    private bool _lastChildFill = true;

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool LastChildFill
    {
        get => _lastChildFill;
        set => this.RaiseAndSetIfChanged(ref _lastChildFill, value);
    }
}

/// <summary>
/// A dock that stacks its children, like Avalonia's StackPanel.
/// </summary>
[DataContract(IsReference = true)]
public class StackDock : DockBase, IStackDock
{
    private Orientation _orientation = Orientation.Horizontal;
    private double _spacing;

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual Orientation Orientation
    {
        get => _orientation;
        set => this.RaiseAndSetIfChanged(ref _orientation, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual double Spacing
    {
        get => _spacing;
        set => this.RaiseAndSetIfChanged(ref _spacing, value);
    }
}

/// <summary>
/// A dock that places its children in grid cells (<see cref="IDockable.Column"/>, <see cref="IDockable.Row"/>).
/// </summary>
[DataContract(IsReference = true)]
public class GridDock : DockBase, IGridDock
{
    private string? _columnDefinitions;
    private string? _rowDefinitions;

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual string? ColumnDefinitions
    {
        get => _columnDefinitions;
        set => this.RaiseAndSetIfChanged(ref _columnDefinitions, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual string? RowDefinitions
    {
        get => _rowDefinitions;
        set => this.RaiseAndSetIfChanged(ref _rowDefinitions, value);
    }
}

/// <summary>
/// The splitter between cells of a <see cref="GridDock"/>.
/// </summary>
[DataContract(IsReference = true)]
public class GridDockSplitter : DockableBase, IGridDockSplitter
{
    private GridResizeDirection _resizeDirection = GridResizeDirection.Columns;

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual GridResizeDirection ResizeDirection
    {
        get => _resizeDirection;
        set => this.RaiseAndSetIfChanged(ref _resizeDirection, value);
    }
}

/// <summary>
/// A dock that wraps its children, like Avalonia's WrapPanel.
/// </summary>
[DataContract(IsReference = true)]
public class WrapDock : DockBase, IWrapDock
{
    private Orientation _orientation = Orientation.Horizontal;

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual Orientation Orientation
    {
        get => _orientation;
        set => this.RaiseAndSetIfChanged(ref _orientation, value);
    }
}

/// <summary>
/// A dock that places its children in equal cells, like Avalonia's UniformGrid (0 = automatic).
/// </summary>
[DataContract(IsReference = true)]
public class UniformGridDock : DockBase, IUniformGridDock
{
    private int _rows;
    private int _columns;

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual int Rows
    {
        get => _rows;
        set => this.RaiseAndSetIfChanged(ref _rows, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual int Columns
    {
        get => _columns;
        set => this.RaiseAndSetIfChanged(ref _columns, value);
    }
}

/// <summary>
/// A dock with a collapsible pane (<see cref="PaneDockable"/>) beside its main content
/// (<see cref="ContentDockable"/>), like Avalonia's SplitView.
/// </summary>
[DataContract(IsReference = true)]
public class SplitViewDock : DockBase, ISplitViewDock
{
    private double _compactPaneLength = 48;
    private SplitViewDisplayMode _displayMode = SplitViewDisplayMode.Overlay;
    private bool _isPaneOpen;
    private double _openPaneLength = 320;
    private SplitViewPanePlacement _panePlacement = SplitViewPanePlacement.Left;
    private bool _useLightDismissOverlayMode;
    private IDockable? _paneDockable;
    private IDockable? _contentDockable;

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual double CompactPaneLength
    {
        get => _compactPaneLength;
        set => this.RaiseAndSetIfChanged(ref _compactPaneLength, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual SplitViewDisplayMode DisplayMode
    {
        get => _displayMode;
        set => this.RaiseAndSetIfChanged(ref _displayMode, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool IsPaneOpen
    {
        get => _isPaneOpen;
        set => this.RaiseAndSetIfChanged(ref _isPaneOpen, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual double OpenPaneLength
    {
        get => _openPaneLength;
        set => this.RaiseAndSetIfChanged(ref _openPaneLength, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual SplitViewPanePlacement PanePlacement
    {
        get => _panePlacement;
        set => this.RaiseAndSetIfChanged(ref _panePlacement, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool UseLightDismissOverlayMode
    {
        get => _useLightDismissOverlayMode;
        set => this.RaiseAndSetIfChanged(ref _useLightDismissOverlayMode, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual IDockable? PaneDockable
    {
        get => _paneDockable;
        set => this.RaiseAndSetIfChanged(ref _paneDockable, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual IDockable? ContentDockable
    {
        get => _contentDockable;
        set => this.RaiseAndSetIfChanged(ref _contentDockable, value);
    }

    /// <inheritdoc/>
    public virtual void OpenPane() => IsPaneOpen = true;

    /// <inheritdoc/>
    public virtual void ClosePane() => IsPaneOpen = false;

    /// <inheritdoc/>
    public virtual void TogglePane() => IsPaneOpen = !IsPaneOpen;
}
