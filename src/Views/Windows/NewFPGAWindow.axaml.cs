/*
 * Loads the window's XAML layout and gives it a new view model for its bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
namespace MelroFen.Views.Windows
{
    public class NewFpgaWindow : AdvancedWindow
    {
        public NewFpgaWindow()
        {
            InitializeComponent();
            // Each window instance gets its own view model, created after the markup has loaded.
            DataContext = new MelroFen.ViewModels.Windows.NewFpgaViewModel();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
