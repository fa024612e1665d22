/*
 * A user control, also typed as ICruviExtension, whose constructor loads its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System.Runtime.CompilerServices;
using MelroFen.ViewModels;

namespace MelroFen.Views.Controls.CruviExtensions;

public class WifiExtensionView : UserControl, ICruviExtension
{
    public WifiExtensionView()
    {
        // Loading the markup builds the control's content; without this call the control shows
        // nothing.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
