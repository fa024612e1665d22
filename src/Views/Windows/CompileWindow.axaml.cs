/*
 * Code-behind for a window that lets the user search three list boxes (pins, signals and
 * connections), remove or create connections from the keyboard, and drag a control onto a menu to
 * move its connections to another item. Every action goes through the shared view model's selected
 * FPGA. The pointer pressed, moved and released handlers share `_capturedStartPoint`,
 * `_isDragging` and `_startPoint`. Together they turn a left press inside an `ICruviExtension`
 * into a drag once the pointer moves far enough. `Drag_Finished` then handles the drop.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using Avalonia;
using System;
using System.Threading.Tasks;
using MelroFen.Data;
using MelroFen.ViewModels.Windows;
using Avalonia.Controls;
using Avalonia.Platform;
using MelroFen.Models;
using System.Linq;
using MelroFen.Models.CruviExtensions;
using MelroFen.ViewModels.Controls.CruviExtensions;
using MelroFen.Views.Controls.CruviExtensions;
using System.ComponentModel;
using MelroFen.Views.Controls;
using System.Linq.Expressions;

namespace MelroFen.Views.Windows
{
    public class CompileWindow : AdvancedWindow
    {
        /// <summary>
        /// Overwritten by each constructor call, so it refers to the most recently constructed
        /// window.
        /// </summary>
        public static CompileWindow LastInstance;
        public readonly ListBox PinList;
        public readonly ListBox SignalList;
        public readonly ListBox ConnectedList;
        private readonly SearchBox _searchBoxAvailable;
        private readonly SearchBox _searchBoxUnconnected;
        private readonly SearchBox _searchBoxConnected;
        /// <summary>
        /// Set on a left press inside an `ICruviExtension`. Cleared on left release, on drop and
        /// when a drag ends, so each drag measures from a fresh press.
        /// </summary>
        private bool _capturedStartPoint;
        /// <summary>
        /// True while `DoDragDrop` is running, so pointer moves during the drag start no second
        /// drag.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Press position in window coordinates, compared against later moves in `Pointer_Moved`.
        /// </summary>
        private Point _startPoint;

        public CompileWindow()
        {
            LastInstance = this;
            InitializeComponent();
            _searchBoxAvailable = this.Find<SearchBox>("SearchBoxAvailable")!;
            _searchBoxConnected = this.Find<SearchBox>("SearchBoxConnected")!;
            _searchBoxUnconnected = this.Find<SearchBox>("SearchBoxUnconnected")!;
            // The search boxes' own buttons are hidden, so searching runs only through their
            // `TextAdded` events.
            _searchBoxAvailable.SearchButton.IsVisible = false;
            _searchBoxConnected.SearchButton.IsVisible = false;
            _searchBoxUnconnected.SearchButton.IsVisible = false;
            _searchBoxAvailable.TextAdded += PinSearch;
            _searchBoxConnected.TextAdded += ConnectedSearch;
            _searchBoxUnconnected.TextAdded += SignalSearch;

            this.ConnectedList = this.Find<ListBox>(nameof(ConnectedList))!;
            this.PinList = this.Find<ListBox>(nameof(PinList))!;
            this.SignalList = this.Find<ListBox>(nameof(SignalList))!;

            // Delete in the connected list removes the selected connection; `?.` does nothing when
            // no FPGA is selected.
            ConnectedList.AddHandler(KeyDownEvent, (o, i) =>
            {
                if (i.Key == Key.Delete)
                {
                    Global.CompilationViewModel.SelectedFpga?.Separate(Global.CompilationViewModel.SelectedFpga.SelectedConnection);
                }
            }, RoutingStrategies.Bubble);

            // Registered with `handledEventsToo` so Ctrl+Delete still works if the search box
            // already handled the key. The modifiers must be exactly Control.
            _searchBoxConnected.AddHandler(KeyDownEvent, (o, i) =>
            {
                if (i.Key == Key.Delete && i.KeyModifiers == KeyModifiers.Control)
                {
                    Global.CompilationViewModel.SelectedFpga?.Separate(Global.CompilationViewModel.SelectedFpga.SelectedConnection);
                }

            }, RoutingStrategies.Bubble, true);

            // Keeps any selection visible, including one set by search or by the view model.
            ConnectedList.SelectionChanged += (o, i) =>
            {
                if (ConnectedList.SelectedItem != null)
                {
                    ConnectedList.ScrollIntoView(ConnectedList.SelectedItem);
                }
            };

            PinList.SelectionChanged += (o, i) =>
            {
                if (PinList.SelectedItem != null)
                {
                    PinList.ScrollIntoView(PinList.SelectedItem);
                }
            };

            SignalList.SelectionChanged += (o, i) =>
            {
                if (SignalList.SelectedItem != null)
                {
                    SignalList.ScrollIntoView(SignalList.SelectedItem);
                }
            };

            // Window-wide Enter handler, also registered to see events already marked handled.
            AddHandler(KeyDownEvent, KeyPressed, RoutingStrategies.Bubble, true);

            // A click on a `MenuItem` nested in another `MenuItem` runs its command and closes the
            // parent. After that, an unhandled left press records a drag start point, but only
            // when inside an `ICruviExtension` and only if none is recorded yet.
            AddHandler(PointerPressedEvent, (o, i) =>
            {
                var source = i.Source.VisualUpwardSearch<MenuItem>();
                if (source != null)
                {
                    var parent = source.Parent as MenuItem;
                    if (parent != null)
                    {
                        if (source.Command != null)
                            source.Command.Execute(source.CommandParameter);

                        parent.Close();
                    }
                }

                if (i.Handled)
                {
                    return;
                }
                if (i.GetCurrentPoint(null).Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed)
                {
                    if (i.Source.VisualUpwardSearch<ICruviExtension>() == null)
                    {
                        return;
                    }
                    if (!_capturedStartPoint)
                    {
                        _startPoint = i.GetPosition(this);
                        _capturedStartPoint = true;
                    }
                }
            }, RoutingStrategies.Bubble, true);
            // Tunnel routing lets the window see the release before its children, so the drag
            // state resets even if a child handles it.
            AddHandler(PointerReleasedEvent, (o, i) =>
            {
                if(i.GetCurrentPoint(null).Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonReleased)
                {
                    _capturedStartPoint = false;
                    _isDragging = false;
                }
            }, RoutingStrategies.Tunnel, true);
            AddHandler(DragDrop.DropEvent, Drag_Finished);
            AddHandler(InputElement.PointerMovedEvent, Pointer_Moved);
        }

        /// <summary>
        /// When the view model is dirty, closing is cancelled and `model.Close(this)` is left to
        /// decide what happens next. `base.OnClosing` still runs with `Cancel` set.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            if (DataContext is CompileViewModel { IsDirty: true } model)
            {
                e.Cancel = true;
                model.Close(this);
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// Starts a drag once the pointer has moved more than 10 pixels on either axis while the
        /// left button is held. From a start of (100,100), a move to (105,112) starts a drag
        /// because Y differs by 12. A move to (108,109) does not.
        /// </summary>
        private void Pointer_Moved(object sender, PointerEventArgs e)
        {
            if (!_capturedStartPoint ||
                _isDragging ||
                !e.GetCurrentPoint(null).Properties.IsLeftButtonPressed) return;
            var movement = e.GetPosition(this);
            if (Math.Abs(movement.X - _startPoint.X) > 10 ||
                Math.Abs(movement.Y - _startPoint.Y) > 10)
            {
                // Not awaited. `_isDragging` is set before the first await, so later moves return
                // early.
                Drag_StartAsync(e);
            }
        }

        /// <summary>
        /// Packs the `ICruviExtension` under the key "inadt", which `Drag_Finished` reads back.
        /// When `DoDragDrop` completes, both flags are cleared.
        /// </summary>
        private async Task Drag_StartAsync(PointerEventArgs p)
        {
            ICruviExtension extension = p.Source.VisualUpwardSearch<ICruviExtension>();
            var obj = new DataObject();
            obj.Set("inadt", extension);
            _isDragging = true;
            await DragDrop.DoDragDrop(p, obj, DragDropEffects.Move);
            _isDragging = false;
            _capturedStartPoint = false;
        }

        /// <summary>
        /// Acts only if the dragged object is a `UserControl` whose `DataContext` is a
        /// `CruviExtensionViewModelBase` and the drop lands inside a `Menu` whose `DataContext` is
        /// a `CruviLsModel`.
        /// </summary>
        private void Drag_Finished(object sender, DragEventArgs e)
        {
            _capturedStartPoint = false;
            var source = e.Data.Get("inadt") as ICruviExtension;
            var menu = e.Source.VisualUpwardSearch<Menu>();
            if (source is UserControl { DataContext: CruviExtensionViewModelBase extension } && menu != null)
            {
                if (menu.DataContext is CruviLsModel item)
                {
                    // The new item is connected first so that its `AvailablePins` can receive the
                    // moved signals.
                    item.ConnectNewExtension(extension.Name);
                    // Each connected pin of the old parent has its connection separated, and the
                    // same signal is reconnected to the new item's pin under the same key. This
                    // relies on the new item having a pin for every such key.
                    foreach (var pin in extension.Parent.AvailablePins)
                    {
                        if (pin.Value.Connection != null)
                        {
                            var connection = extension.Parent.ParentFpga.Connections.FirstOrDefault(x => x.Pin == pin.Value);
                            extension.Parent.ParentFpga.Separate(connection!);
                            extension.Parent.ParentFpga.Connect(item.AvailablePins[pin.Key], connection!.Signal);
                        }
                    }
                    // The old parent is disconnected only after all its signals have moved.
                    extension.Parent.Disconnect();
                }
            }
        }

        /// <summary>
        /// Selects and scrolls to the first pin whose name contains the text, ignoring case under
        /// the current culture. For example, "clk" matches "CLK_IN". Empty text or no selected FPGA
        /// does nothing.
        /// </summary>
        private void PinSearch(object sender, EventArgs e)
        {
            if (_searchBoxAvailable.SearchText.Length > 0 && Global.CompilationViewModel.SelectedFpga != null)
            {
                foreach (CompilePinModel item in Global.CompilationViewModel.SelectedFpga.FpgaPins)
                {
                    if (item.Name.Contains(_searchBoxAvailable.SearchText, StringComparison.CurrentCultureIgnoreCase))
                    {
                        Global.CompilationViewModel.SelectedFpga.SelectedPin = item;
                        PinList.ScrollIntoView(item);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Same first-match search over the FPGA's signals.
        /// </summary>
        private void SignalSearch(object sender, EventArgs e)
        {
            if (_searchBoxUnconnected.SearchText.Length > 0 && Global.CompilationViewModel.SelectedFpga != null)
            {
                foreach (CompileSignalModel item in Global.CompilationViewModel.SelectedFpga.Signals)
                {
                    if (item.Name.Contains(_searchBoxUnconnected.SearchText, StringComparison.CurrentCultureIgnoreCase))
                    {
                        Global.CompilationViewModel.SelectedFpga.SelectedSignal = item;
                        SignalList.ScrollIntoView(item);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// A connection matches when either its pin name or its signal name contains the text.
        /// </summary>
        private void ConnectedSearch(object sender, EventArgs e)
        {
            if (_searchBoxConnected.SearchText.Length > 0 && Global.CompilationViewModel.SelectedFpga != null)
            {
                foreach (CompileConnectionModel item in Global.CompilationViewModel.SelectedFpga.Connections)
                {
                    if (item.Pin.Name.Contains(_searchBoxConnected.SearchText, StringComparison.CurrentCultureIgnoreCase) || item.Signal.Name.Contains(_searchBoxConnected.SearchText, StringComparison.CurrentCultureIgnoreCase))
                    {
                        Global.CompilationViewModel.SelectedFpga.SelectedConnection = item;
                        ConnectedList.ScrollIntoView(item);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Enter calls `Connect()` on the selected FPGA and marks the key handled. Nothing happens
        /// when no FPGA is selected.
        /// </summary>
        private void KeyPressed(object sender, KeyEventArgs e)
        {
            var fpga = Global.CompilationViewModel.SelectedFpga!;
            if (fpga != null && e.Key == Key.Enter)
            {
                fpga.Connect();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Must run before the constructor's `Find` calls, because the named controls exist only
        /// after the XAML is loaded. Binds the window to the shared view model.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
            DataContext = Global.CompilationViewModel;
        }
    }
}
