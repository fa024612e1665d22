/*
 * Code-behind for a settings window: the constructor loads the window's Avalonia XAML markup, and
 * the Ok handler closes the window.
 */
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MelroFen.Views.Controls;

namespace MelroFen.Views.Windows
{
    public class LogicAnalyzerSettingsWindow : AdvancedWindow
    {
        public LogicAnalyzerSettingsWindow()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Ignores both arguments; closing the window is its only effect.
        /// </summary>
        public void Ok(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
