/*
 * Avalonia user control with no logic of its own; its content comes from XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace MelroFen.Views.DockViews
{
    public class VariableControlView : UserControl
    {
        public VariableControlView()
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// Loads the XAML matched to this class into this instance at construction.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
