using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MelroFen.Views.DockViews;

public class ComparisonView : UserControl
{
    public ComparisonView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
