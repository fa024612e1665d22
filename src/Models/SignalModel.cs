/*
 * Holds one waveform signal for the simulator view: its name, hierarchy path and line type, and
 * the time-stamped value changes that make up its line. It also records the format used to show
 * those values. Changing that format goes through SetDataType, which redraws the active simulator
 * editor.
 */
using ReactiveUI;
using System.Collections.Generic;
using MelroFen.Simulator;
using MelroFen.ViewModels;
using MelroFen.ViewModels.DockViews;

namespace MelroFen.Models
{
    public class SignalModel : ViewModelBase
    {
        public List<DecoderSettings> Decoder { get; } = new List<DecoderSettings>();
        public SignalModel(ISignalViewModel parent, string name, string path, SignalPart[] signalLine, SignalLineType type, bool clk = false)
        {
            Name = name;
            Clk = clk;
            Path = path;
            SignalLine = signalLine;
            Type = type;
            Parent = parent;
        }

        public VcdLine VcdLine { get; set; }

        public ISignalViewModel Parent { get; }

        public bool Clk { get; }

        public string Name { get; }

        public string Path { get; }

        public SignalLineType Type { get; }

        private SignalDataType _dataType = SignalDataType.Decimal;
        /// <summary>
        /// The setter is private, so the format can only be changed through SetDataType.
        /// </summary>
        public SignalDataType DataType { get => _dataType; private set => this.RaiseAndSetIfChanged(ref _dataType, value);  }

        /// <summary>
        /// Path "top/cpu" and Name "clk" give "top/cpu/clk". An empty or null path gives just
        /// "clk".
        /// </summary>
        public string FullName => (string.IsNullOrEmpty(Path) ? "" : Path + "/") + Name;

        public SignalPart[] SignalLine { get; }

        public void SetDataType(SignalDataType sd)
        {
            DataType = sd;
            // A redraw happens only when the current editor is a simulator view.
            if (Data.Global.MainWindowViewModel.CurrentEditor is SimulatorBaseViewModel simulator) simulator.Redraw(); //rerender
        }
    }

    public struct SignalPart
    {
        public long Time { get; }
        public string Data { get; }

        public SignalPart(long time, string data)
        {
            Time = time;
            Data = data;
        }

        /// <summary>
        /// Returns a shifted copy and leaves this value unchanged. Time 100 with AddTime(50) gives
        /// 150, and Data stays the same.
        /// </summary>
        public SignalPart AddTime(long time)
        {
            return new SignalPart(Time + time, Data);
        }
    }
}
