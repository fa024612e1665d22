/*
 * Avalonia user control whose only behavior is loading its paired XAML markup when constructed; it
 * is offered as an ICruviExtension but declares no further members of its own.
 */
using Avalonia;
using Avalonia.Controls;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.Controls.ApplicationLifetimes;
using System.Runtime.CompilerServices;
using Avalonia.Layout;

namespace MelroFen.Views.Controls.CruviExtensions
{
    public class GenericCruviLsExtensionView : UserControl, ICruviExtension
    {
        public GenericCruviLsExtensionView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// AvaloniaXamlLoader.Load builds this control's content from its markup, so the
        /// constructor calls it first.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
