/*
 * Builds the login window from its markup, with a new login view model as its data context.
 */
namespace MelroFen.Views.Windows
{
    using System.Runtime;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Media;
    using Avalonia.Controls.Templates;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml;

    public class LoginWindow : AdvancedWindow
    {
        public LoginWindow()
        {
            // Set before the markup loads, so its bindings see this view model from the start.
            DataContext = new ViewModels.Windows.LoginWindowViewModel();
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
