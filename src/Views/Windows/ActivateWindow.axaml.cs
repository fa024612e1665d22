/*
 * Avalonia window that records itself as the latest instance, attaches a new view model, then
 * loads its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MelroFen.ViewModels.Windows;

namespace MelroFen.Views.Windows;

public class ActivateWindow : AdvancedWindow
{
    public static ActivateWindow LastInstance { get; private set; }
    public ActivateWindow()
    {
        // Each new window overwrites this, and nothing here clears it when a window closes.
        LastInstance = this;
        DataContext = new ActivateWindowViewModel();
        InitializeComponent();
    }
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
