/*
 * Adds two signal collections, Signals and Inputs, to an Hdp project file. Each raises a change
 * notification when replaced, and both start out null.
 */
using ReactiveUI;
using MelroFen.Analyze;

namespace MelroFen.Models.ProjectFiles;

public class ProjectFileGhdp : ProjectFileHdp
{
    private SignalCollection _inputs;
    private SignalCollection _signals;

    public ProjectFileGhdp(string file, ProjectFolder topFolder) : base(file, topFolder)
    {
    }

    public SignalCollection Signals
    {
        get => _signals;
        set => this.RaiseAndSetIfChanged(ref _signals, value);
    }

    public SignalCollection Inputs
    {
        get => _inputs;
        set => this.RaiseAndSetIfChanged(ref _inputs, value);
    }
}
