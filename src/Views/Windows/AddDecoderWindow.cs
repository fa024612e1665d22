/*
 * Builds a window whose layout comes from Avalonia XAML markup, loaded during construction.
 */
using Avalonia.Markup.Xaml;

namespace MelroFen.Views.Windows
{
    public class AddDecoderWindow : AdvancedWindow
    {
        public AddDecoderWindow()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
