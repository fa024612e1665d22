/*
 * Backs an Avalonia user control defined in XAML; constructing it loads the markup that builds its
 * visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using ReactiveUI;
using Avalonia.Interactivity;
using MelroFen.ViewModels;
using Avalonia.Media.Imaging;
using Avalonia.Controls.Shapes;

namespace MelroFen.Views.Controls.FPGAs;

public partial class Max10Back : UserControl
{
    public Max10Back()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Named child controls exist only after this load has run.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
