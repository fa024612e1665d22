using System.Collections.ObjectModel;
using System.Linq;
using ReactiveUI;

namespace MelroFen.Debugging;

/// <summary>
/// The breakpoints of all files (Global.Breakpoints), kept between debug sessions, and the place
/// where the program stopped last.
/// </summary>
public class BreakpointStore : ReactiveObject
{
    private BreakPoint? _currentBreakPoint;

    public ObservableCollection<BreakPoint> Breakpoints { get; } = new();

    public BreakPoint? CurrentBreakPoint
    {
        get => _currentBreakPoint;
        set => this.RaiseAndSetIfChanged(ref _currentBreakPoint, value);
    }

    public BreakPoint? Find(string file, int line) =>
        Breakpoints.FirstOrDefault(x => x.Line == line && Data.Platform.IsSamePathAs(x.File, file));
}
