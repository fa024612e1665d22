/*
 * Code-behind for an Avalonia user control whose visual content is loaded from its paired XAML
 * markup.
 */
namespace MelroFen.Views.DockViews
{
    using Avalonia.Controls;
    using Avalonia.Markup.Xaml;

    public class ImageViewerView : UserControl
    {
        public ImageViewerView()
        {
            // Without this call the control shows none of the content defined in its XAML.
            this.InitializeComponent();
        }
        
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
