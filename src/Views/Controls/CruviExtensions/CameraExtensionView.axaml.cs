/*
 * Avalonia user control whose layout comes from its paired XAML file and which implements
 * ICruviExtension.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace MelroFen.Views.Controls.CruviExtensions
{
    public class CameraExtensionView : UserControl, ICruviExtension
    {
        public CameraExtensionView()
        {
            // Loads the XAML content into this instance so its child controls exist once
            // construction finishes.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
