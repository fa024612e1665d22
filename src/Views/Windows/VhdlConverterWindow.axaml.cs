/*
 * Avalonia window that creates its own VhdlConverterViewModel as data context, then loads its XAML
 * layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MelroFen.ViewModels.Windows;

namespace MelroFen.Views.Windows
{
    public partial class VhdlConverterWindow : AdvancedWindow
    {
        public VhdlConverterWindow()
        {
            // The data context is set before the markup loads, so bindings already have it when
            // created.
            DataContext = new VhdlConverterViewModel();
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
