/*
 * Bindable state of one logic analyzer channel: a fixed header, an enabled flag and a trigger mode
 * number.
 */
using ReactiveUI;
using MelroFen.ViewModels;

namespace MelroFen.Models
{
    public class LogicAnalyzerChannelModel : ViewModelBase
    {
        private bool _enabled;

        private int _triggerMode;

        public LogicAnalyzerChannelModel(string name)
        {
            Header = name;
        }

        public bool Enabled
        {
            get => _enabled;
            set => this.RaiseAndSetIfChanged(ref _enabled, value);
        }

        public int TriggerMode
        {
            get => _triggerMode;
            set => this.RaiseAndSetIfChanged(ref _triggerMode, value);
        }

        public string Header { get; }

        /// <summary>
        /// Example: calling SetTriggerMode(2) twice goes from 0 to 2 and back to 0, while
        /// SetTriggerMode(3) after 2 switches straight to 3.
        /// </summary>
        public void SetTriggerMode(int n)
        {
            TriggerMode = TriggerMode == n ? 0 : n; // If the mode has already been set to the new value, revert to mode normal
        }
    }
}
