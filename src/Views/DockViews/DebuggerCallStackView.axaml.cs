/*
 * Avalonia user control whose visual tree is loaded from its matching XAML when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MelroFen.Views.DockViews;

public class DebuggerCallStackView : UserControl
{
    public DebuggerCallStackView()
    {
        this.InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
