/*
 * Avalonia user control whose content is built from its matching XAML markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MelroFen.Views.Controls.FPGAs
{
    public partial class Cyc1000 : UserControl
    {
        public Cyc1000()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
