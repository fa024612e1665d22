/*
 * Avalonia user control whose content comes entirely from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MelroFen.Views.Controls.FPGAs
{
    public partial class Cyc5000 : UserControl
    {
        public Cyc5000()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads the XAML paired with this class into this instance.
        /// </summary>
        private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
    }
}
