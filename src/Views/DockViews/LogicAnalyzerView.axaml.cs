using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MelroFen.Views.DockViews;

/// <summary>
/// The logic analyzer pane: capture settings above the waveform of the last capture.
/// </summary>
public class LogicAnalyzerView : UserControl
{
    public LogicAnalyzerView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
