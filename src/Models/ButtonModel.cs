/*
 * Bindable description of a button: header text, background brush, command and the parameter that
 * goes with it. Each setter goes through RaiseAndSetIfChanged, so a change notification fires only
 * when the new value differs from the stored one, and a bound view can update the button in place.
 */
using ReactiveUI;
using System.Windows.Input;
using Avalonia;
using Avalonia.Media;

namespace MelroFen.Models
{
    public class ButtonModel : ReactiveObject
    {
        private Avalonia.Media.IBrush _backgroundBrush;

        private ICommand _command;

        private object _commandParameter;

        private string _header;

        public string Header
        {
            get => _header;
            set => this.RaiseAndSetIfChanged(ref _header, value);
        }

        public ICommand Command
        {
            get => _command;
            set => this.RaiseAndSetIfChanged(ref _command, value);
        }

        public Avalonia.Media.IBrush BackgroundBrush
        {
            get => _backgroundBrush;
            set => this.RaiseAndSetIfChanged(ref _backgroundBrush, value);
        }

        public object CommandParameter
        {
            get => _commandParameter;
            set => this.RaiseAndSetIfChanged(ref _commandParameter, value);
        }
    }
}
