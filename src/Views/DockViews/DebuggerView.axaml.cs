/*
 * Code-behind for a user control whose child controls come from its XAML markup when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using AvaloniaEdit;
namespace MelroFen.Views.DockViews
{
    public class DebuggerView : UserControl
    {
        public TextEditor Editor;

        public DebuggerView()
        {
            // Builds the XAML-defined content, so it must run before anything uses that content.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
