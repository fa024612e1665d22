// Stand-in for the Dock.Model.ReactiveUI NuGet package, which is not served for Dock 11: own replacement built on Dock.Model 11.3.12.1 and ReactiveUI.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Windows.Input;
using Dock.Model.Adapters;
using Dock.Model.Core;
using ReactiveUI;

namespace Dock.Model.ReactiveUI.Core;

/// <summary>
/// Change-notifying base class of every dockable (tools, documents, docks, splitters).
/// </summary>
/// <remarks>
/// Serialization is opt-in through <see cref="DataContractAttribute"/>: only members marked
/// <see cref="DataMemberAttribute"/> are written by Dock's Newtonsoft serializer. Newtonsoft applies the
/// contract to derived classes too, so properties that subclasses add are not saved unless they carry
/// <see cref="DataMemberAttribute"/> themselves.
/// </remarks>
[DataContract(IsReference = true)]
public abstract class DockableBase : ReactiveObject, IDockable, IDockSelectorInfo, IDockableDockingRestrictions
{
    private readonly TrackingAdapter _trackingAdapter = new();
    private string _id = string.Empty;
    private string _title = string.Empty;
    private object? _context;
    private IDockable? _owner;
    private IDockable? _originalOwner;
    private IFactory? _factory;
    private bool _isEmpty;
    private bool _isCollapsable = true;
    private double _proportion = double.NaN;
    private DockMode _dock = DockMode.Center;
    private DockingWindowState _dockingState = DockingWindowState.Docked;
    private int _column;
    private int _row;
    private int _columnSpan = 1;
    private int _rowSpan = 1;
    private bool _isSharedSizeScope;
    private double _collapsedProportion = double.NaN;
    private double _minWidth = double.NaN;
    private double _maxWidth = double.NaN;
    private double _minHeight = double.NaN;
    private double _maxHeight = double.NaN;
    private bool _canClose = true;
    private bool _canPin = true;
    private bool _keepPinnedDockableVisible;
    private PinnedDockDisplayMode? _pinnedDockDisplayModeOverride;
    private DockRect? _pinnedBounds;
    private bool _canFloat = true;
    private bool _canDrag = true;
    private bool _canDrop = true;
    private bool _canDockAsDocument = true;
    private DockCapabilityOverrides? _dockCapabilityOverrides;
    private bool _isModified;
    private string? _dockGroup;
    private bool _showInSelector = true;
    private string? _selectorTitle;
    private DockOperationMask _allowedDockOperations = DockOperationMask.All;
    private DockOperationMask _allowedDropOperations = DockOperationMask.All;

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual string Id
    {
        get => _id;
        set => this.RaiseAndSetIfChanged(ref _id, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    /// <inheritdoc/>
    /// <remarks>Runtime only: not serialized.</remarks>
    [IgnoreDataMember]
    public virtual object? Context
    {
        get => _context;
        set => this.RaiseAndSetIfChanged(ref _context, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual IDockable? Owner
    {
        get => _owner;
        set => this.RaiseAndSetIfChanged(ref _owner, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual IDockable? OriginalOwner
    {
        get => _originalOwner;
        set => this.RaiseAndSetIfChanged(ref _originalOwner, value);
    }

    /// <inheritdoc/>
    /// <remarks>Runtime only: not serialized; set by <see cref="IFactory.InitLayout"/>.</remarks>
    [IgnoreDataMember]
    public virtual IFactory? Factory
    {
        get => _factory;
        set => this.RaiseAndSetIfChanged(ref _factory, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool IsEmpty
    {
        get => _isEmpty;
        set => this.RaiseAndSetIfChanged(ref _isEmpty, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool IsCollapsable
    {
        get => _isCollapsable;
        set => this.RaiseAndSetIfChanged(ref _isCollapsable, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual double Proportion
    {
        get => _proportion;
        set => this.RaiseAndSetIfChanged(ref _proportion, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual DockMode Dock
    {
        get => _dock;
        set => this.RaiseAndSetIfChanged(ref _dock, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual DockingWindowState DockingState
    {
        get => _dockingState;
        set => this.RaiseAndSetIfChanged(ref _dockingState, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual int Column
    {
        get => _column;
        set => this.RaiseAndSetIfChanged(ref _column, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual int Row
    {
        get => _row;
        set => this.RaiseAndSetIfChanged(ref _row, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual int ColumnSpan
    {
        get => _columnSpan;
        set => this.RaiseAndSetIfChanged(ref _columnSpan, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual int RowSpan
    {
        get => _rowSpan;
        set => this.RaiseAndSetIfChanged(ref _rowSpan, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool IsSharedSizeScope
    {
        get => _isSharedSizeScope;
        set => this.RaiseAndSetIfChanged(ref _isSharedSizeScope, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual double CollapsedProportion
    {
        get => _collapsedProportion;
        set => this.RaiseAndSetIfChanged(ref _collapsedProportion, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual double MinWidth
    {
        get => _minWidth;
        set => this.RaiseAndSetIfChanged(ref _minWidth, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual double MaxWidth
    {
        get => _maxWidth;
        set => this.RaiseAndSetIfChanged(ref _maxWidth, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual double MinHeight
    {
        get => _minHeight;
        set => this.RaiseAndSetIfChanged(ref _minHeight, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual double MaxHeight
    {
        get => _maxHeight;
        set => this.RaiseAndSetIfChanged(ref _maxHeight, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool CanClose
    {
        get => _canClose;
        set => this.RaiseAndSetIfChanged(ref _canClose, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool CanPin
    {
        get => _canPin;
        set => this.RaiseAndSetIfChanged(ref _canPin, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool KeepPinnedDockableVisible
    {
        get => _keepPinnedDockableVisible;
        set => this.RaiseAndSetIfChanged(ref _keepPinnedDockableVisible, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual PinnedDockDisplayMode? PinnedDockDisplayModeOverride
    {
        get => _pinnedDockDisplayModeOverride;
        set => this.RaiseAndSetIfChanged(ref _pinnedDockDisplayModeOverride, value);
    }

    /// <inheritdoc/>
    /// <remarks>Kept in step with <see cref="SetPinnedBounds"/>, so pinned preview sizes survive a save.</remarks>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual DockRect? PinnedBounds
    {
        get => _pinnedBounds;
        set
        {
            this.RaiseAndSetIfChanged(ref _pinnedBounds, value);
            if (value is { } rect)
            {
                _trackingAdapter.SetPinnedBounds(rect.X, rect.Y, rect.Width, rect.Height);
            }
        }
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool CanFloat
    {
        get => _canFloat;
        set => this.RaiseAndSetIfChanged(ref _canFloat, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool CanDrag
    {
        get => _canDrag;
        set => this.RaiseAndSetIfChanged(ref _canDrag, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool CanDrop
    {
        get => _canDrop;
        set => this.RaiseAndSetIfChanged(ref _canDrop, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool CanDockAsDocument
    {
        get => _canDockAsDocument;
        set => this.RaiseAndSetIfChanged(ref _canDockAsDocument, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual DockCapabilityOverrides? DockCapabilityOverrides
    {
        get => _dockCapabilityOverrides;
        set => this.RaiseAndSetIfChanged(ref _dockCapabilityOverrides, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool IsModified
    {
        get => _isModified;
        set => this.RaiseAndSetIfChanged(ref _isModified, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual string? DockGroup
    {
        get => _dockGroup;
        set => this.RaiseAndSetIfChanged(ref _dockGroup, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool ShowInSelector
    {
        get => _showInSelector;
        set => this.RaiseAndSetIfChanged(ref _showInSelector, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual string? SelectorTitle
    {
        get => _selectorTitle;
        set => this.RaiseAndSetIfChanged(ref _selectorTitle, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual DockOperationMask AllowedDockOperations
    {
        get => _allowedDockOperations;
        set => this.RaiseAndSetIfChanged(ref _allowedDockOperations, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual DockOperationMask AllowedDropOperations
    {
        get => _allowedDropOperations;
        set => this.RaiseAndSetIfChanged(ref _allowedDropOperations, value);
    }

    /// <inheritdoc/>
    public virtual string? GetControlRecyclingId() => _id;

    /// <inheritdoc/>
    /// <returns>true to let the dockable close (the default).</returns>
    public virtual bool OnClose() => true;

    /// <inheritdoc/>
    public virtual void OnSelected()
    {
    }

    /// <inheritdoc/>
    public virtual void GetVisibleBounds(out double x, out double y, out double width, out double height)
        => _trackingAdapter.GetVisibleBounds(out x, out y, out width, out height);

    /// <inheritdoc/>
    public virtual void SetVisibleBounds(double x, double y, double width, double height)
    {
        _trackingAdapter.SetVisibleBounds(x, y, width, height);
        OnVisibleBoundsChanged(x, y, width, height);
    }

    /// <inheritdoc/>
    public virtual void OnVisibleBoundsChanged(double x, double y, double width, double height)
    {
    }

    /// <inheritdoc/>
    public virtual void GetPinnedBounds(out double x, out double y, out double width, out double height)
        => _trackingAdapter.GetPinnedBounds(out x, out y, out width, out height);

    /// <inheritdoc/>
    public virtual void SetPinnedBounds(double x, double y, double width, double height)
    {
        _trackingAdapter.SetPinnedBounds(x, y, width, height);
        this.RaiseAndSetIfChanged(ref _pinnedBounds, new DockRect(x, y, width, height), nameof(PinnedBounds));
        OnPinnedBoundsChanged(x, y, width, height);
    }

    /// <inheritdoc/>
    public virtual void OnPinnedBoundsChanged(double x, double y, double width, double height)
    {
    }

    /// <inheritdoc/>
    public virtual void GetTabBounds(out double x, out double y, out double width, out double height)
        => _trackingAdapter.GetTabBounds(out x, out y, out width, out height);

    /// <inheritdoc/>
    public virtual void SetTabBounds(double x, double y, double width, double height)
    {
        _trackingAdapter.SetTabBounds(x, y, width, height);
        OnTabBoundsChanged(x, y, width, height);
    }

    /// <inheritdoc/>
    public virtual void OnTabBoundsChanged(double x, double y, double width, double height)
    {
    }

    /// <inheritdoc/>
    public virtual void GetPointerPosition(out double x, out double y)
        => _trackingAdapter.GetPointerPosition(out x, out y);

    /// <inheritdoc/>
    public virtual void SetPointerPosition(double x, double y)
    {
        _trackingAdapter.SetPointerPosition(x, y);
        OnPointerPositionChanged(x, y);
    }

    /// <inheritdoc/>
    public virtual void OnPointerPositionChanged(double x, double y)
    {
    }

    /// <inheritdoc/>
    public virtual void GetPointerScreenPosition(out double x, out double y)
        => _trackingAdapter.GetPointerScreenPosition(out x, out y);

    /// <inheritdoc/>
    public virtual void SetPointerScreenPosition(double x, double y)
    {
        _trackingAdapter.SetPointerScreenPosition(x, y);
        OnPointerScreenPositionChanged(x, y);
    }

    /// <inheritdoc/>
    public virtual void OnPointerScreenPositionChanged(double x, double y)
    {
    }
}

/// <summary>
/// Change-notifying base class of every dock (a dockable that holds other dockables).
/// </summary>
/// <remarks>
/// Setting <see cref="ActiveDockable"/> calls <see cref="IFactory.InitActiveDockable"/> (which calls
/// <see cref="IDockable.OnSelected"/>) and setting <see cref="FocusedDockable"/> calls
/// <see cref="IFactory.OnFocusedDockableChanged"/>, once <see cref="DockableBase.Factory"/> is set.
/// Navigation goes through Dock.Model's <see cref="NavigateAdapter"/>.
/// </remarks>
[DataContract(IsReference = true)]
public abstract class DockBase : DockableBase, IDock
{
    private IList<IDockable>? _visibleDockables;
    private IDockable? _activeDockable;
    private IDockable? _defaultDockable;
    private IDockable? _focusedDockable;
    private bool _isActive;
    private int _openedDockablesCount;
    private bool _canCloseLastDockable = true;
    private DockCapabilityPolicy? _dockCapabilityPolicy;
    private bool _enableGlobalDocking = true;

    /// <summary>
    /// Creates the dock with its navigation commands.
    /// </summary>
    protected DockBase()
    {
        NavigateAdapter = new NavigateAdapter(this);
        GoBack = ReactiveCommand.Create(() => RunNavigation(() => NavigateAdapter.GoBack()));
        GoForward = ReactiveCommand.Create(() => RunNavigation(() => NavigateAdapter.GoForward()));
        Navigate = ReactiveCommand.Create<object?>(root => RunNavigation(() => NavigateAdapter.Navigate(root, true)));
        Close = ReactiveCommand.Create(() => NavigateAdapter.Close());
    }

    /// <summary>
    /// The navigation helper behind <see cref="GoBack"/>, <see cref="GoForward"/>, <see cref="Navigate"/>
    /// and <see cref="Close"/> (and the root dock's window commands).
    /// </summary>
    [IgnoreDataMember]
    protected INavigateAdapter NavigateAdapter { get; }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual IList<IDockable>? VisibleDockables
    {
        get => _visibleDockables;
        set => this.RaiseAndSetIfChanged(ref _visibleDockables, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual IDockable? ActiveDockable
    {
        get => _activeDockable;
        set
        {
            if (ReferenceEquals(_activeDockable, value))
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _activeDockable, value);
            this.RaisePropertyChanged(nameof(CanGoBack));
            this.RaisePropertyChanged(nameof(CanGoForward));
            Factory?.InitActiveDockable(value, this);
        }
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual IDockable? DefaultDockable
    {
        get => _defaultDockable;
        set => this.RaiseAndSetIfChanged(ref _defaultDockable, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual IDockable? FocusedDockable
    {
        get => _focusedDockable;
        set
        {
            if (ReferenceEquals(_focusedDockable, value))
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _focusedDockable, value);
            Factory?.OnFocusedDockableChanged(value);
        }
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool IsActive
    {
        get => _isActive;
        set => this.RaiseAndSetIfChanged(ref _isActive, value);
    }

    /// <inheritdoc/>
    /// <remarks>Runtime only: kept up to date by the factory.</remarks>
    [IgnoreDataMember]
    public virtual int OpenedDockablesCount
    {
        get => _openedDockablesCount;
        set => this.RaiseAndSetIfChanged(ref _openedDockablesCount, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool CanCloseLastDockable
    {
        get => _canCloseLastDockable;
        set => this.RaiseAndSetIfChanged(ref _canCloseLastDockable, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual DockCapabilityPolicy? DockCapabilityPolicy
    {
        get => _dockCapabilityPolicy;
        set => this.RaiseAndSetIfChanged(ref _dockCapabilityPolicy, value);
    }

    /// <inheritdoc/>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public virtual bool EnableGlobalDocking
    {
        get => _enableGlobalDocking;
        set => this.RaiseAndSetIfChanged(ref _enableGlobalDocking, value);
    }

    /// <inheritdoc/>
    [IgnoreDataMember]
    public virtual bool CanGoBack => NavigateAdapter.CanGoBack;

    /// <inheritdoc/>
    [IgnoreDataMember]
    public virtual bool CanGoForward => NavigateAdapter.CanGoForward;

    /// <inheritdoc/>
    [IgnoreDataMember]
    public ICommand GoBack { get; }

    /// <inheritdoc/>
    [IgnoreDataMember]
    public ICommand GoForward { get; }

    /// <inheritdoc/>
    /// <remarks>The parameter is an <see cref="IDockable"/>, a dockable id (string), or null to reset.</remarks>
    [IgnoreDataMember]
    public ICommand Navigate { get; }

    /// <inheritdoc/>
    [IgnoreDataMember]
    public ICommand Close { get; }

    /// <summary>
    /// Adds <paramref name="dockable"/> to this dock through the factory and makes it the active and
    /// focused dockable; without a factory it is only appended to <see cref="VisibleDockables"/> and made active.
    /// </summary>
    /// <param name="dockable">The dockable to add.</param>
    protected void AddAndActivate(IDockable dockable)
    {
        if (Factory is { } factory)
        {
            factory.AddDockable(this, dockable);
            factory.SetActiveDockable(dockable);
            factory.SetFocusedDockable(this, dockable);
            return;
        }

        VisibleDockables ??= new ObservableCollection<IDockable>();
        VisibleDockables.Add(dockable);
        dockable.Owner = this;
        ActiveDockable = dockable;
    }

    private void RunNavigation(Action action)
    {
        action();
        this.RaisePropertyChanged(nameof(CanGoBack));
        this.RaisePropertyChanged(nameof(CanGoForward));
    }
}
