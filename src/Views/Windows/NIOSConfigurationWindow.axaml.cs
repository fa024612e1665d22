/*
 * Loads the window's XAML, gives it a fresh configuration view model, and calls that model's
 * Create with the window whenever Enter is pressed, through either of two key handlers.
 */
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using MelroFen.ViewModels.Windows;

namespace MelroFen.Views.Windows
{
    public class NiosConfigurationWindow : AdvancedWindow
    {
        public NiosConfigurationWindow()
        {
            InitializeComponent();
            DataContext = new NiosConfigurationViewModel();
            KeyDown += (o, i) =>
            {
                // The null-conditional cast skips Create when DataContext is no longer this view
                // model type.
                if(i.Key == Key.Enter) (DataContext as NiosConfigurationViewModel)?.Create(this);
            };
        }

        private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

        private void TextBox_KeyDown(object o, KeyEventArgs i)
        {
            if(i.Key == Key.Enter) (DataContext as NiosConfigurationViewModel)?.Create(this);
        }
    }
}
