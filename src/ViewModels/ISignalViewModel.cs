namespace MelroFen.ViewModels;

/// <summary>
/// A view model that owns waveform lines (the simulator preview, the VCD viewer, the logic
/// analyzer); each SignalModel keeps it as its Parent.
/// </summary>
public interface ISignalViewModel
{
}
