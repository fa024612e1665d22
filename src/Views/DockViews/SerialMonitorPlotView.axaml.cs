/*
 * Avalonia user control whose visual content is defined in its paired XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MelroFen.Views.DockViews
{
    public class SerialMonitorPlotView : UserControl
    {
        public SerialMonitorPlotView()
        {
            // Builds child controls from the markup during construction.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
