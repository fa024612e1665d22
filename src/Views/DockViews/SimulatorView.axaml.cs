/*
 * Avalonia user control whose visual tree comes from its paired XAML markup, which is loaded when
 * the control is constructed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using MelroFen.ViewModels.DockViews;

namespace MelroFen.Views.DockViews;
public class SimulatorView : UserControl
{
    public SimulatorView()
    {
        InitializeComponent();
    }
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void CodeBox_KeyDown(object sender, KeyEventArgs e)
    {

    }
}
