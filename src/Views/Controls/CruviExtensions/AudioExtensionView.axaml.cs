/*
 * Avalonia user control, usable as an ICruviExtension, whose constructor builds its content from
 * the matching XAML.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace MelroFen.Views.Controls.CruviExtensions
{
    public class AudioExtensionView : UserControl, ICruviExtension
    {
        public AudioExtensionView()
        {
            // Must run in the constructor so the XAML content exists before first display.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
