using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace MelroFen.Views.Windows;

/// <summary>
/// A window with its own title row: the icon, the title and any title bar content (the main
/// window puts its menu there). The row's template is in Styles/AdvancedWindow.axaml.
/// </summary>
public class AdvancedWindow : Window
{
    public static readonly StyledProperty<IImage?> CustomIconProperty =
        AvaloniaProperty.Register<AdvancedWindow, IImage?>(nameof(CustomIcon));

    public static readonly StyledProperty<bool> ShowTitleProperty =
        AvaloniaProperty.Register<AdvancedWindow, bool>(nameof(ShowTitle), true);

    public static readonly StyledProperty<Control?> TitleBarContentProperty =
        AvaloniaProperty.Register<AdvancedWindow, Control?>(nameof(TitleBarContent));

    protected override System.Type StyleKeyOverride => typeof(AdvancedWindow);

    public IImage? CustomIcon
    {
        get => GetValue(CustomIconProperty);
        set => SetValue(CustomIconProperty, value);
    }

    public bool ShowTitle
    {
        get => GetValue(ShowTitleProperty);
        set => SetValue(ShowTitleProperty, value);
    }

    public Control? TitleBarContent
    {
        get => GetValue(TitleBarContentProperty);
        set => SetValue(TitleBarContentProperty, value);
    }
}
