/*
 * Wires a command text box to a monitor view model: each time the view activates, Up and Down key
 * presses in the box call the view model's InsertUp and InsertDown, and the view model is told to
 * connect.
 */
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ReactiveUI;
using MelroFen.ViewModels.DockViews;

namespace MelroFen.Views.DockViews
{
    public class NiosJtagMonitorView : OutputView
    {
        public NiosJtagMonitorView()
        {
            this.InitializeComponent();
            var commandBox = this.Find<TextBox>("CommandBox");

            this.WhenActivated(disposable =>
            {
                // DisposeWith removes this handler on deactivation, so repeated activations never
                // stack duplicate handlers.
                commandBox.AddDisposableHandler(KeyDownEvent, (sender, args) =>
                {
                    if (this.DataContext is NiosJtagMonitorViewModel viewModel)
                    {
                        if (args.Key == Key.Up) viewModel.InsertUp();
                        else if (args.Key == Key.Down) viewModel.InsertDown();
                    }
                }, RoutingStrategies.Direct).DisposeWith(disposable);

                // Runs on every activation, after the key handler is attached; any other
                // DataContext type skips connecting.
                if (this.DataContext is NiosJtagMonitorViewModel viewModel1) viewModel1.Connect();
            });
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
        
        /// <summary>
        /// Same Up/Down mapping as the activation handler, in plain event-handler form.
        /// </summary>
        private void CommandBoxOnKeyDown(object? sender, KeyEventArgs args)
        {
            if (this.DataContext is NiosJtagMonitorViewModel viewModel)
            {
                if (args.Key == Key.Up) viewModel.InsertUp();
                else if (args.Key == Key.Down) viewModel.InsertDown();
            }
        }
    }
}
