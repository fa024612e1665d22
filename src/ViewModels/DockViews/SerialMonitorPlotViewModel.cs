/*
 * Holds the OxyPlot model and display settings for the serial monitor's plot view. The constructor
 * creates a transparent plot with one bottom linear axis and ties text and tick colours to the
 * theme option. Clear, Reset and Refresh act on that model, and Clear also empties the shared
 * SerialPlotterConverter.
 */
using System;
using System.Collections.Generic;
using Dock.Model.ReactiveUI.Controls;
using OxyPlot;
using OxyPlot.Axes;
using ReactiveUI;
using MelroFen.Data;

namespace MelroFen.ViewModels.DockViews;

public class SerialMonitorPlotViewModel : Tool
{
    private PlotModel _plotModel;

    private bool _autoUpdate = true;

    private int _deleteAfter = 1000;

    private string _displayModes = "Overlap";

    private string _timeUnits = "Increment";

    /// <summary>
    /// These lists offer the choices, and the defaults of _timeUnits and _displayModes are their
    /// first entries.
    /// </summary>
    public List<string> AvailableTimeUnits { get; } = new List<string>() {"Increment", "Received Time"};
    public List<string> AvailableDisplayModes { get; } = new List<string>() {"Overlap", "Vertically Arranged"};
    public SerialMonitorPlotViewModel()
    {
        var newModel = new PlotModel();
        newModel.Background = OxyColors.Transparent;
        newModel.PlotAreaBorderColor = OxyColors.Gray;
        newModel.Axes.Add(new LinearAxis() { Position = AxisPosition.Bottom});
        
        // Runs now and on each theme change: "Light" gives black text and ticklines, any other
        // theme gives white. Only axes present at that moment are recoloured.
        Global.Options.WhenAnyValue(x => x.Theme).Subscribe(x=>
        {
            newModel.TextColor = x == "Light" ? OxyColors.Black : OxyColors.White;
            foreach (var axis in newModel.Axes)
            {
                axis.TicklineColor = x == "Light" ? OxyColors.Black : OxyColors.White;
            }
        });
        this.PlotModel = newModel;
        
        PlotModel.InvalidatePlot(true);
    }

    public PlotModel PlotModel
    {
        get => _plotModel;
        set => this.RaiseAndSetIfChanged(ref _plotModel, value);
    }

    public bool AutoUpdate
    {
        get => _autoUpdate;
        set => this.RaiseAndSetIfChanged(ref _autoUpdate, value);
    }

    public int DeleteAfter
    {
        get => _deleteAfter;
        set => this.RaiseAndSetIfChanged(ref _deleteAfter, value);
    }

    public string TimeUnits
    {
        get => _timeUnits;
        set => this.RaiseAndSetIfChanged(ref _timeUnits, value);
    }

    public string DisplayModes
    {
        get => _displayModes;
        set => this.RaiseAndSetIfChanged(ref _displayModes, value);
    }

    public void Clear()
    {
        MelroFen.Dock.MainDock.SerialMonitor.SerialPlotterConverter.Clear();
        this.PlotModel.Series.Clear();
        // i stays at 1, so the loop keeps removing index 1 until only the first axis is left.
        for (int i = 1; i < this.PlotModel.Axes.Count; i--, i++)
        {
            this.PlotModel.Axes.RemoveAt(i);
        }
        PlotModel.InvalidatePlot(true);
    }
    public void Reset()
    {
        PlotModel.ResetAllAxes();
        // Passing false redraws with the reset axis ranges without updating series data; Clear and
        // Refresh pass true.
        PlotModel.InvalidatePlot(false);
    }
    
    
    public void Refresh()
    {
        PlotModel.InvalidatePlot(true);
    }
}
