/*
 * User control whose content comes wholly from XAML, loaded when it is constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;

namespace MelroFen.Views.DockViews
{
    public class LibrariesView : UserControl
    {
        public LibrariesView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Applies the XAML paired with this class onto this instance.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
