using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MelroFen.ViewModels.DockViews;

namespace MelroFen.Views.DockViews;

public class ErrorListView : UserControl
{
    public ErrorListView()
    {
        AvaloniaXamlLoader.Load(this);
        // A double click opens the file of the entry at its line.
        this.FindControl<DataGrid>("ErrorGrid")!.DoubleTapped += (_, _) =>
        {
            if (DataContext is ErrorListViewModel vm) _ = vm.OpenAsync(vm.SelectedItem);
        };
    }
}
