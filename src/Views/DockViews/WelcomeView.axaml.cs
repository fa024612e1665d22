using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MelroFen.Views.DockViews;

/// <summary>
/// The welcome page: the last projects by name; a click opens one.
/// </summary>
public class WelcomeView : UserControl
{
    public WelcomeView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
