#nullable enable
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Dock.Model.Core;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Views.DockViews;

namespace MelroFen.Views.Windows
{
    public partial class MainWindow : AdvancedWindow
    {
        private static void ResetStatusOnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (!Global.MainWindowViewModel.IsStatusLoading)
            {
                Global.MainWindowViewModel.StatusText = "Ready";
            }
        }

        private static void HandleGlobalKeyDown(object? sender, KeyEventArgs e)
        {
            IList<IDockable>? dockables = MainDock.DocumentDock.VisibleDockables;
            if (dockables != null)
            {
                if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.Tab)
                {
                    if (dockables.Count > 1)
                    {
                        int index = dockables.IndexOf(MainDock.DocumentDock.ActiveDockable);
                        MainDock.DocumentDock.ActiveDockable = dockables[index + 1 < dockables.Count ? index + 1 : 0];
                        e.Handled = true;
                    }
                }
                else if (e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift) && e.Key == Key.Tab && dockables.Count > 1)
                {
                    int index = dockables.IndexOf(MainDock.DocumentDock.ActiveDockable);
                    MainDock.DocumentDock.ActiveDockable = dockables[index - 1 >= 0 ? index - 1 : dockables.Count - 1];
                    e.Handled = true;
                }
            }

            if (e.Key == Key.F && e.KeyModifiers.HasFlag(Global.ControlKey) && e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                Global.Factory.ShowDockable(MainDock.SearchList);
            }
        }

        private static void IgnoreError(Exception ex)
        {
        }

        private static void DoNothing()
        {
        }

        private static Action<bool?> SyncMenuItemChecked(NativeMenuItem menuItem)
        {
            return isChecked => menuItem.IsChecked = isChecked.GetValueOrDefault();
        }

        private Control BuildNotificationView()
        {
            return new CustomNotificationView();
        }

        private Control BuildDocumentTabHeader()
        {
            var panel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(5, 0, 5, 0)
            };

            var icon = new Image
            {
                Height = 17,
                Width = 17
            };
            icon.Bind(Image.SourceProperty, new Binding("Type")
            {
                Converter = (IValueConverter?)this.FindResource("FileTypeIconConverter")
            });
            panel.Children.Add(icon);

            var header = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            header.Bind(TextBlock.TextProperty, new Binding("Header"));
            panel.Children.Add(header);

            return panel;
        }
    }
}
