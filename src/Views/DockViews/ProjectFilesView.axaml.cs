using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using MelroFen.Models.ProjectFiles;
using MelroFen.ViewModels.DockViews;

namespace MelroFen.Views.DockViews;

/// <summary>
/// The tree of a ProjectViewModelBase (Project Files, Libraries). A double click opens a file,
/// a right click shows the menu the view model builds, and dragging entries onto a folder of
/// the Project Files moves them there.
/// </summary>
public class ProjectFilesView : UserControl
{
    public static readonly IValueConverter FailedOpacity = new FuncValueConverter<bool, double>(x => x ? 0.4 : 1);
    public static readonly IValueConverter Strike = new FuncValueConverter<bool, TextDecorationCollection?>(x => x ? TextDecorations.Strikethrough : null);

    private readonly TreeView _tree;
    private Point _pressPoint;
    private bool _pressed;

    public ProjectFilesView()
    {
        AvaloniaXamlLoader.Load(this);
        _tree = this.FindControl<TreeView>("Tree")!;
        _tree.SelectionChanged += (_, _) =>
        {
            if (DataContext is not ProjectViewModelBase vm) return;
            vm.SelectedItems.Clear();
            foreach (var item in _tree.SelectedItems.OfType<ProjectEntry>()) vm.SelectedItems.Add(item);
            vm.SelectedItem = _tree.SelectedItem as ProjectEntry;
        };
        _tree.DoubleTapped += (_, e) =>
        {
            if (DataContext is ProjectViewModelBase vm && Entry(e.Source) is ProjectFile file) _ = vm.OpenFileAsync(file);
        };
        _tree.ContextRequested += OnContextRequested;
        _tree.AddHandler(PointerPressedEvent, (_, e) =>
        {
            _pressed = e.GetCurrentPoint(_tree).Properties.IsLeftButtonPressed;
            _pressPoint = e.GetPosition(_tree);
        }, RoutingStrategies.Tunnel);
        _tree.AddHandler(PointerReleasedEvent, (_, _) => _pressed = false, RoutingStrategies.Tunnel);
        _tree.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Tunnel);
        AddHandler(DragDrop.DropEvent, OnDrop);
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            e.DragEffects = Entry(e.Source) is ProjectFolder && e.Data.Contains(DragFormat) ? DragDropEffects.Move : DragDropEffects.None;
        });
    }

    private const string DragFormat = "MelroFen.ProjectEntries";

    private static ProjectEntry? Entry(object? source) => (source as StyledElement)?.DataContext as ProjectEntry;

    private void OnContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (DataContext is not ProjectViewModelBase vm) return;
        // A right click on an unselected entry selects it alone; on empty space it clears the
        // selection, so the menu offers New/Open Project.
        var entry = Entry(e.Source);
        if (entry == null) _tree.SelectedItems.Clear();
        else if (!_tree.SelectedItems.Contains(entry)) _tree.SelectedItem = entry;
        vm.RequestContextMenu();
        if (vm.CurrentContextMenu is { } menu && e.Source is Control target)
        {
            menu.Open(target);
            e.Handled = true;
        }
    }

    private async void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_pressed || DataContext is not ProjectFilesViewModel { EnableDragDrop: true } vm) return;
        var delta = e.GetPosition(_tree) - _pressPoint;
        if (System.Math.Abs(delta.X) + System.Math.Abs(delta.Y) < 8 || vm.SelectedItems.Count == 0) return;
        _pressed = false;
        var data = new DataObject();
        data.Set(DragFormat, vm.SelectedItems.ToArray());
        await DragDrop.DoDragDrop(e, data, DragDropEffects.Move);
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is ProjectFilesViewModel vm && Entry(e.Source) is ProjectFolder destination &&
            e.Data.Get(DragFormat) is ProjectEntry[] entries)
            await vm.MoveDialogAsync(destination, entries);
    }
}
