/*
 * Code-behind that builds this user control from its paired XAML markup when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MelroFen.Views.Controls.FPGAs
{
    public partial class Max1000  : UserControl
    {
        public Max1000()
        {
            // Loads the XAML here so child controls exist once the constructor returns.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
