using Avalonia.Markup.Xaml;
using MelroFen.ViewModels.Windows;

namespace MelroFen.Views.Windows;

/// <summary>
/// Clock cycles for a wait time at a clock frequency.
/// </summary>
public class WaitCalculatorWindow : AdvancedWindow
{
    public WaitCalculatorWindow()
    {
        DataContext = new WaitCalculatorViewModel();
        AvaloniaXamlLoader.Load(this);
    }
}
