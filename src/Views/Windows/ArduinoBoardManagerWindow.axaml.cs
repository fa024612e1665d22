/*
 * Loads the window's XAML layout when constructed and remembers the newest window in a static
 * property.
 */
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using AvaloniaEdit.Folding;
using MelroFen;
using MelroFen.Data;

namespace MelroFen.Views.Windows;

public class ArduinoBoardManagerWindow : AdvancedWindow
{
    public ArduinoBoardManagerWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Each construction overwrites this, so it holds the latest window.
    /// </summary>
    public static ArduinoBoardManagerWindow LastInstance { get; private set; }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        LastInstance = this;
    }
}
