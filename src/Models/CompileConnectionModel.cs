/*
 * Records one pin-to-signal pairing made while wiring an FPGA and lets that pairing undo itself.
 * Signal and Pin are fixed by the constructor, since their setters are private. Seperate hands the
 * connection to the CompilationViewModel's SelectedFpga: it first marks the connection selected,
 * then asks that FPGA to split it back into a free pin and a free signal.
 */
using ReactiveUI;
using static MelroFen.Data.Global;

namespace MelroFen.Models
{
    public class CompileConnectionModel : ReactiveObject
    {
        private CompilePinModel _pin;

        private CompileSignalModel _signal;

        public CompileConnectionModel(CompileSignalModel signal, CompilePinModel pin)
        {
            Signal = signal;
            Pin = pin;
        }

        public CompileSignalModel Signal
        {
            get => _signal;
            private set => this.RaiseAndSetIfChanged(ref _signal, value);
        }

        public CompilePinModel Pin
        {
            get => _pin;
            private set => this.RaiseAndSetIfChanged(ref _pin, value);
        }

        public override string ToString()
        {
            return Signal?.ToString() + " + " + Pin?.ToString();
        }

        public void Seperate()
        {
            // When no FPGA is selected, nothing happens.
            FpgaModel fpga = CompilationViewModel.SelectedFpga;
            if (fpga != null)
            {
                // Selecting before separating means Separate starts from this entry; it then moves
                // the selection to a neighbouring connection if any remain.
                fpga.SelectedConnection = this;
                fpga.Separate(this);
            }
        }
    }
}
