/*
 * Code-behind for a window that builds its controls from markup when constructed and closes when
 * Ok runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Interactivity;

namespace MelroFen.Views.Windows
{
    public class AdvancedCompileSettingsWindow : AdvancedWindow
    {
        public AdvancedCompileSettingsWindow()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Closes the window whatever the sender or event arguments are, since neither is read.
        /// </summary>
        public void Ok(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
