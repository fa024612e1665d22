using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Threading;
using ReactiveUI;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.ViewModels.DockViews;

/// <summary>
/// Shared state of a waveform document: the lines, the time range (femtoseconds), zoom, scroll
/// position and markers. The WaveView draws from it and redraws on <see cref="RedrawRequested"/>.
/// </summary>
public class SimulatorBaseViewModel : EditViewModelBase
{
    private long _max;
    private long _cursorOffset;
    private long _markerOffset = long.MaxValue;
    private long _secondMarkerOffset = long.MaxValue;
    private double _zoomMultiply = 1;
    private double _xOffset;
    private bool _isLoading;

    public SimulatorBaseViewModel(ProjectFile file) : base(file)
    {
        SignalModels.CollectionChanged += (_, _) => Redraw();
    }

    public ObservableCollection<SignalModel> SignalModels { get; } = new();

    /// <summary>
    /// End of the shown time range.
    /// </summary>
    public long Max
    {
        get => _max;
        set { this.RaiseAndSetIfChanged(ref _max, value); Redraw(); }
    }

    /// <summary>
    /// Time at the left edge of the wave area.
    /// </summary>
    public long Offset => (long)(XOffset / 100 * Max);

    public long CursorOffset
    {
        get => _cursorOffset;
        set => this.RaiseAndSetIfChanged(ref _cursorOffset, value);
    }

    /// <summary>
    /// First marker; long.MaxValue means none.
    /// </summary>
    public long MarkerOffset
    {
        get => _markerOffset;
        set => this.RaiseAndSetIfChanged(ref _markerOffset, value);
    }

    /// <summary>
    /// Second marker; long.MaxValue means none.
    /// </summary>
    public long SecondMarkerOffset
    {
        get => _secondMarkerOffset;
        set => this.RaiseAndSetIfChanged(ref _secondMarkerOffset, value);
    }

    /// <summary>
    /// 1 shows the whole range; each doubling halves the shown time span.
    /// </summary>
    public double ZoomMultiply
    {
        get => _zoomMultiply;
        set
        {
            this.RaiseAndSetIfChanged(ref _zoomMultiply, Math.Max(1, value));
            XOffset = XOffset; // keeps the offset inside the new range
        }
    }

    /// <summary>
    /// Scroll position: the left edge in percent of the whole range.
    /// </summary>
    public double XOffset
    {
        get => _xOffset;
        set
        {
            this.RaiseAndSetIfChanged(ref _xOffset, Math.Round(Math.Clamp(value, 0, 100 - 100 / ZoomMultiply), 3));
            this.RaisePropertyChanged(nameof(Offset));
            Redraw();
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => this.RaiseAndSetIfChanged(ref _isLoading, value);
    }

    public event EventHandler? RedrawRequested;

    public void Redraw()
    {
        if (Dispatcher.UIThread.CheckAccess()) RedrawRequested?.Invoke(this, EventArgs.Empty);
        else Dispatcher.UIThread.Post(Redraw);
    }

    public virtual Task UpdateAsync()
    {
        Redraw();
        return Task.CompletedTask;
    }

    public void ZoomIn() => ZoomAround(0.5, 2);

    public void ZoomOut() => ZoomAround(0.5, 0.5);

    /// <summary>
    /// Zooms by factor and keeps the time at the given fraction of the view width in place.
    /// </summary>
    public void ZoomAround(double fraction, double factor)
    {
        var span = 100 / ZoomMultiply;
        var anchor = XOffset + span * fraction;
        ZoomMultiply *= factor;
        XOffset = anchor - 100 / ZoomMultiply * fraction;
    }

    public void ResetView()
    {
        ZoomMultiply = 1;
        XOffset = 0;
        MarkerOffset = long.MaxValue;
        SecondMarkerOffset = long.MaxValue;
        Redraw();
    }

    /// <summary>
    /// Scrolls by a quarter of the shown span.
    /// </summary>
    public void XOffsetPlus() => XOffset += 25 / ZoomMultiply;

    public void XOffsetMinus() => XOffset -= 25 / ZoomMultiply;
}
