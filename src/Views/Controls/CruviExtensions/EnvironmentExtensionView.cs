/*
 * An Avalonia user control, usable as an ICruviExtension, whose content comes entirely from its
 * XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace MelroFen.Views.Controls.CruviExtensions;

public class EnvironmentExtensionView : UserControl, ICruviExtension {
    public EnvironmentExtensionView() {
        // The XAML must load during construction, or the control stays empty.
        this.InitializeComponent();
    }

    private void InitializeComponent() {
        AvaloniaXamlLoader.Load(this);
    }
}
