/*
 * Sets up the main window and mirrors its XAML menu into a native menu. A tunnelling pointer
 * handler resets the status text unless a status load is running. A tunnelling key handler cycles
 * document tabs and opens the search list. The menu is copied recursively, with bindings that keep
 * the native items in step with the originals. If the native menu is exported, the in-window title
 * bar content is hidden; otherwise the window title is hidden.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using MelroFen.Dock;
using MelroFen.Data;
using Avalonia.LogicalTree;
using System.Reactive;

namespace MelroFen.Views.Windows
{
    public partial class MainWindow : AdvancedWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            // Tunnel routing with handledEventsToo set to true means this runs before child
            // controls, even when they mark the press handled.
            AddHandler(PointerPressedEvent, (o, i) =>
            {
                if (!Global.MainWindowViewModel.IsStatusLoading)
                {
                    Global.MainWindowViewModel.StatusText = "Ready";
                }
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);

            AddHandler(KeyDownEvent, (o, i) =>
            {
                // The pattern match skips tab cycling entirely when the document dock has no
                // visible dockables list.
                if (MainDock.DocumentDock.VisibleDockables is { } Dockables)
                {
                    // The modifier check is an exact comparison, so Ctrl+Shift+Tab fails here and
                    // reaches the next branch.
                    if (i.KeyModifiers == KeyModifiers.Control && i.Key == Key.Tab)
                    {
                        // Check to see there are at least 2 tabs
                        if (Dockables.Count > 1)
                        {
                            int idx = Dockables.IndexOf(MainDock.DocumentDock.ActiveDockable);
                            // Wraps forward: with 3 tabs and the active one at index 2, 3 is not
                            // below 3, so index 0 is chosen. If IndexOf gives -1, the first tab is
                            // chosen.
                            MainDock.DocumentDock.ActiveDockable = Dockables[(idx + 1) < Dockables.Count ? idx + 1 : 0];
                            i.Handled = true;
                        }
                    }
                    else if (i.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift) && i.Key == Key.Tab)
                    {
                        // Check to see there are at least 2 tabs
                        if (Dockables.Count > 1)
                        {
                            int idx = Dockables.IndexOf(MainDock.DocumentDock.ActiveDockable);
                            // Wraps backward: active at index 0 gives -1, so Count - 1 (the last
                            // tab) is chosen. An IndexOf result of -1 also lands on the last tab.
                            MainDock.DocumentDock.ActiveDockable = Dockables[(idx - 1) >= 0 ? idx - 1 : Dockables.Count - 1];
                            i.Handled = true;
                        }
                    }
                }

                // HasFlag accepts extra modifiers. The event is not marked handled, so it keeps
                // routing.
                if (i.Key == Key.F && i.KeyModifiers.HasFlag(Global.ControlKey) && i.KeyModifiers.HasFlag(KeyModifiers.Shift))
                {
                    Global.Factory.ShowDockable(MainDock.SearchList);
                }
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);

            var m = this.Find<Menu>("MainMenu");
            NativeMenu nm = new NativeMenu();
            ConvertMenuToNativeMenu(m, nm);
            NativeMenu.SetMenu(this, nm);

            if (NativeMenu.GetIsNativeMenuExported(this))
            {
                TitleBarContent.IsVisible = false;
            }
            else
            {
                ShowTitle = false;
            }
        }

        private void ConvertMenuToNativeMenu(ItemsControl m, NativeMenu nm)
        {
            foreach (var i in m.Items)
            {
                if (i is MenuItem mi)
                {
                    // The header is used only when it is a string; any other header content yields
                    // a null label.
                    NativeMenuItem nmi = new NativeMenuItem(mi.Header as string)
                    {
                        Gesture = mi.HotKey
                    };
                    if (mi.Icon is CheckBox cb)
                    {
                        nmi.ToggleType = NativeMenuItemToggleType.CheckBox;
                        // Copies the check box state onto the native item, treating null as
                        // unchecked. Errors and completion are ignored.
                        IObserver<bool?> _menuCheckBoxStateHelperObserver =
                            Observer.Create<bool?>(x => nmi.IsChecked = x.GetValueOrDefault(),
                            ex => { }, () => { });
                        // The subscription below delivers the current check box value, which
                        // replaces this initial true.
                        nmi.IsChecked = true;
                        cb.GetObservable(ToggleButton.IsCheckedProperty)
                            .Subscribe(_menuCheckBoxStateHelperObserver);
                    }
                    else
                    {
                        if (mi.Icon is Image im)
                        {
                            if (im.Source is Bitmap m2)
                            {
                                nmi.Icon = m2;
                            }
                        }
                    }
                    // These bindings keep command, enabled state and parameter current after later
                    // changes to the menu item.
                    nmi.Bind(NativeMenuItem.CommandProperty, mi.GetObservable(MenuItem.CommandProperty));
                    nmi.Bind(NativeMenuItem.IsEnabledProperty, mi.GetObservable(IsEnabledProperty));
                    nmi.Bind(NativeMenuItem.CommandParameterProperty, mi.GetObservable(MenuItem.CommandParameterProperty));
                    nm.Add(nmi);
                    // Children are converted into a fresh NativeMenu attached to this item.
                    if (!mi.Items.IsNullOrEmpty())
                    {
                        nmi.Menu = new NativeMenu();
                        ConvertMenuToNativeMenu(mi, nmi.Menu);
                    }
                }
                else if (i is Separator s)
                {
                    // Separators are mirrored. Items of any other type are skipped.
                    nm.Add(new NativeMenuItemSeparator());
                }
            }
        }

        private void ResetLayout_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Restores the layout named "Default".
            LayoutManager.ApplyCleanLayout("Default");
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
