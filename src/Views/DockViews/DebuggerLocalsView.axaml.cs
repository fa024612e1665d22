/*
 * Avalonia user control whose visual content is loaded from its XAML markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MelroFen.Views.DockViews;
public class DebuggerLocalsView : UserControl
{
    public DebuggerLocalsView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
