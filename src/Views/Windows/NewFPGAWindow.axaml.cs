using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
namespace MelroFen.Views.Windows
{
    /// <summary>
    /// Bindings and Save/Cancel commands resolve against a DataContext this class never sets.
    /// </summary>
    public class NewFpgaWindow : AdvancedWindow
    {
        public NewFpgaWindow()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
