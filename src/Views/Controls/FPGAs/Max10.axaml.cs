/*
 * An Avalonia user control whose constructor builds its content by loading the matching XAML
 * through AvaloniaXamlLoader.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MelroFen.Views.Controls.FPGAs;

public class Max10 : UserControl
{
    public Max10() => InitializeComponent();
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
