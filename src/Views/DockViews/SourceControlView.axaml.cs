using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MelroFen.Views.DockViews;

public class SourceControlView : UserControl
{
    public SourceControlView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
