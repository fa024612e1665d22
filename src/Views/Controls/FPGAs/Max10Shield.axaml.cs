/*
 * Avalonia user control that loads its markup on construction and then keeps a reference to its
 * grid named PropertiesPanel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MelroFen.Views.Controls.FPGAs;

public partial class Max10Shield : UserControl
{
    private global::Avalonia.Controls.Grid PropertiesPanel;

    public Max10Shield()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            PropertiesPanel = this.FindControl<global::Avalonia.Controls.Grid>("PropertiesPanel");
    }
}
