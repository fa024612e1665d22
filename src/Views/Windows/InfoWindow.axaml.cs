/*
 * Window code-behind that gives itself a new InfoWindowViewModel as data context, then builds its
 * controls from markup.
 */
using ReactiveUI;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MelroFen.ViewModels;
using MelroFen.ViewModels.Windows;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using Avalonia;
using Avalonia.Input;
using System.Net.Http;
using Avalonia.Collections;
using Avalonia.Layout;
using MelroFen.Views.Controls;
using Avalonia.Media;
using Avalonia.Controls.Documents;
using System.Security.Cryptography;

namespace MelroFen.Views.Windows
{
    public class InfoWindow : AdvancedWindow
    {
        public InfoWindow()
        {
            // Set before the markup loads, so bindings in the markup resolve against this view
            // model from the start.
            DataContext = new InfoWindowViewModel();
            InitializeComponent();
        }

        /// <summary>
        /// Builds this instance's controls from the XAML paired with this class.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
