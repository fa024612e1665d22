using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using MelroFen.ViewModels.DockViews;
using MelroFen.ViewModels;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Reactive.Disposables;

namespace MelroFen.Views.DockViews
{
    public class SerialMonitorView : OutputView
    {
        public SerialMonitorView()
        {
            InitializeComponent();
            var commandBox = this.Find<TextBox>("CommandBox");
            // Attaches the key handler only while the view is active, and disposes it on
            // deactivation so it doesn't stay attached. Tunnel routing sees the keys before the
            // text box uses Up and Down itself.
            this.WhenActivated(disposable => commandBox.AddDisposableHandler(
                InputElement.KeyDownEvent,
                Avalonia_KeyDown,
                RoutingStrategies.Tunnel).DisposeWith(disposable));
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void Avalonia_KeyDown(object? sender, KeyEventArgs args)
        {
            // Does nothing if the data context isn't a SerialMonitorViewModel.
            if (this.DataContext is SerialMonitorViewModel vm)
            {
                // Up and Down recall earlier commands. Other keys pass through untouched.
                if (args.Key == Key.Up)
                {
                    vm.InsertUp();
                }
                else if (args.Key == Key.Down)
                {
                    vm.InsertDown();
                }
            }
        }
    }
}
