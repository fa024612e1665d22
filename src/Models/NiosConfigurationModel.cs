/*
 * Bindable option row for a NIOS configuration: a name, checked and enabled flags, and an amount
 * that starts at 1. Only IsChecked, IsEnabled and Amount raise change notifications; Name and
 * AmountEnabled are plain properties.
 */
using ReactiveUI;

namespace MelroFen.Models
{
    public class NiosConfigurationModel : ReactiveObject
    {
        private bool _isChecked;
        public string Name { get; set; }

        public bool IsChecked
        {
            get => _isChecked;
            set => this.RaiseAndSetIfChanged(ref _isChecked, value);
        }

        private bool _isEnabled;
        public bool IsEnabled
        {
            get => _isEnabled;
            set => this.RaiseAndSetIfChanged(ref _isEnabled, value);
        }

        private int _amount = 1;
        public int Amount
        {
            get => _amount;
            set => this.RaiseAndSetIfChanged(ref _amount, value);
        }

        public bool AmountEnabled { get; set; }
    }
}
