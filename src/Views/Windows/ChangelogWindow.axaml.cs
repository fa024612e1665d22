/*
 * Avalonia window that gives itself a new changelog view model as data context, then loads its
 * XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MelroFen.ViewModels.Windows;

namespace MelroFen.Views.Windows
{
    public class ChangelogWindow : AdvancedWindow
    {
        public ChangelogWindow()
        {
            // The data context is assigned before the XAML loads, so its bindings already have a
            // source when they are created.
            DataContext = new ChangelogViewModel();
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
