/*
 * Backs a dock view whose whole layout comes from XAML markup loaded at construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.Input;
using MelroFen.Views.Controls;
using Avalonia.Media;
using System.Reactive;

namespace MelroFen.Views.DockViews
{
    public class VcdView : UserControl
    {
        public VcdView()
        {
            // Populates the control from its markup before it is used.
            InitializeComponent();
        }
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
