/*
 * An Avalonia user control implementing ICruviExtension, whose content is loaded from its XAML
 * when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MelroFen.Views.Controls.CruviExtensions;

public partial class LevelShifterExtensionView : UserControl, ICruviExtension
{
    public LevelShifterExtensionView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Attaches the compiled XAML content to this instance.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
