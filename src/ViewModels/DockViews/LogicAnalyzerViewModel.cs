/*
 * Drives a 32-channel logic analyzer capture and shows the result as waveforms. RunAsync turns the
 * channel settings and sample options into trigger masks, a sample count and a clock divider. It
 * passes these to OlsInterface, then awaits the capture while a loading state is shown. Update
 * later receives the captured lines and builds one SignalModel per line. It also keeps those lines
 * in a static field so SaveAsync can write them out as a VCD file. Trigger modes 1 and 3 are each
 * held to a single channel by subscriptions set up in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ReactiveUI;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.LogicAnalyzer;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;
using MelroFen.Simulator;
using MelroFen.Views.Windows;
using Window = Avalonia.Controls.Window;

namespace MelroFen.ViewModels.DockViews;

public class LogicAnalyzerViewModel : VcdViewModel
{
    public List<LogicAnalyzerChannelModel> Channels { get; } = new();

    private long _maxFrequency = 150000000;
    private long _sampleFrequency = 30000000;
    private int _sampleSize = 50;
    private int _sampleUnit = 1;
    private int _percentSamples = 10;

    public long MaxFrequency
    {
        get => _maxFrequency;
        set => this.RaiseAndSetIfChanged(ref _maxFrequency, value);
    }
    public long SampleFrequency
    {
        get => _sampleFrequency;
        set => this.RaiseAndSetIfChanged(ref _sampleFrequency, value);
    }
    public int SampleSize
    {
        get => _sampleSize;
        set => this.RaiseAndSetIfChanged(ref _sampleSize, value);
    }
    public int SampleUnit
    {
        get => _sampleUnit;
        set => this.RaiseAndSetIfChanged(ref _sampleUnit, value);
    }
    public int PercentSamples
    {
        get => _percentSamples;
        set => this.RaiseAndSetIfChanged(ref _percentSamples, value);
    }

    public LogicAnalyzerViewModel()
    {
        CurrentFile = new ProjectFile("");
        // A channel's position in this list is the index used by the 32-entry arrays in RunAsync,
        // so the channel count has to stay at 32.
        for (var i = 1; i <= 32; i++) Channels.Add(new LogicAnalyzerChannelModel($"Channel {i}"));

        //Only some channels enabled by default
        var count = 0;
        foreach (var channel in Channels)
        {
            if (count < 4) channel.Enabled = true;
            count++;

            //Exclude other Triggers
            channel.WhenAnyValue(x => x.TriggerMode).Subscribe(n =>
            {
                // When a channel takes mode 1 or 3, every other channel in that mode drops to 0.
                // That reset re-enters this handler with 0, which does nothing, so nothing
                // cascades.
                if (n == 1 || n == 3)

                    foreach (var channel2 in Channels)
                        if (channel != channel2 && channel2.TriggerMode == n)
                            channel2.TriggerMode = 0;
            });
        }
    }

    public void OpenSettings()
    {
        var window = new LogicAnalyzerSettingsWindow
        {
            DataContext = this
        };
        window.Show();
    }

    public async Task RunAsync()
    {
        IsLoading = true;

        var active = new bool[32];
        var rising = new bool[32];
        var falling = new bool[32];
        var triggerType = 0;
        var triggerEdge = 0;

        var count = 0;
        foreach (var channel in Channels)
        {
            if (channel.Enabled)
            {
                active[count] = true;
                // Disabled channels are skipped, so their trigger mode is ignored. Modes 1 and 3
                // record a one-based channel number, so the third channel gives triggerType 3, and
                // mode 1 also sets triggerEdge to 1. If both modes are in use, the later channel
                // in the list decides triggerType.
                switch (channel.TriggerMode)
                {
                    case 1:
                        triggerEdge = 1;
                        triggerType = count + 1;
                        break;
                    case 2:
                        rising[count] = true;
                        falling[count] = true;
                        break;
                    case 3:
                        triggerType = count + 1;
                        break;
                    case 4:
                        rising[count] = true;
                        break;
                }
            }

            count++;
        }

        // Trigger settings and enabled channels are sent first; the capture itself starts only
        // with RunAsync below.
        OlsInterface.SetTrigger(rising, falling);
        OlsInterface.SetTriggerEdge(triggerType, triggerEdge);
        OlsInterface.EnableChannels(active);

        // SampleUnit 0 keeps SampleSize as it is, 1 multiplies it by 1000 and 2 or more by
        // 1,000,000, so the defaults 50 and 1 give 50000 samples.
        var samples = SampleSize;
        if (SampleUnit > 0) samples *= 1000;
        if (SampleUnit > 1) samples *= 1000;

        var awhile = PercentSamples;
        // Pre-trigger count uses integer math, so 50000 samples at 10 percent gives 5000.
        // The product is taken in long, so large sample counts don't overflow int.
        var prevSamples = (int)((long)samples * awhile / 100);

        OlsInterface.SetSamples(samples, prevSamples);

        // Divider rounds to the nearest whole number: 150 MHz / 30 MHz gives 5. It is at least 1,
        // so a SampleFrequency above MaxFrequency samples at MaxFrequency.
        var divider = Math.Max(1, (int)Math.Round((double)MaxFrequency / (double)SampleFrequency, 0));
        OlsInterface.SetDivider(divider);

        // Written back so the view shows the rate actually used. Asking for 40 MHz from 150 MHz
        // rounds 3.75 to a divider of 4, and SampleFrequency becomes 37500000.
        SampleFrequency = MaxFrequency / divider;
        OlsInterface.SetHardware((int)MaxFrequency, 64000000, 32);

        // The callback given with the state clears IsLoading and turns off ReceiveEnable on
        // OlsInterface.
        var state = Active.AddState("Running Logic Analyzer", AppState.Loading, null, () =>
        {
            IsLoading = false;
            OlsInterface.ReceiveEnable = false;
        });

        await OlsInterface.RunAsync();

        Active.RemoveState(state, "Done");
        IsLoading = false;
    }

    public void Update(List<VcdDynamicLine> lines)
    {
        SignalModels.Clear();
        Max = 0;

        foreach (var line in lines)
        {
            var myLine = new VcdLine(line);
            // Non-clock lines get one extra slot after their recorded changes, which the second
            // loop fills.
            var sl = new SignalPart[myLine.Times.Length + (myLine.Clock ? 0 : 1)];
            for (var k = 0; k < myLine.Times.Length; k++)
                sl[k] = new SignalPart(myLine.Times[k], myLine.Values[k]);

            var model = new SignalModel(this, myLine.Name, myLine.Path, sl,
                myLine.Type == "reg" ? SignalLineType.Bit : SignalLineType.Line, myLine.Clock);
            // Max ends as the latest change time over all lines; a line with no times yields 0 and
            // leaves it unchanged.
            if (myLine.Times.LastOrDefault() > Max)
                Max = myLine.Times.Last();
            SignalModels.Add(model);
        }

        // Each non-clock line is extended to Max by repeating its last value, so all waveforms end
        // together. For example, changes at 0, 10 and 20 with Max 50 gain a part at 50 holding the
        // value from 20.
        foreach (var model in SignalModels)
            if (model.SignalLine.Length > 1 && !model.Clk)
                model.SignalLine[^1] = new SignalPart(Max, model.SignalLine[^2].Data);

        _vcdLines = lines;
        IsLoading = false;
        Redraw();
    }
    
    /// <summary>
    /// Static, so it holds the lines from the most recent Update on any instance; it is null before
    /// the first Update.
    /// </summary>
    private static List<VcdDynamicLine> _vcdLines;

    /// <summary>
    /// Writes the lines from the last Update; a null file from the picker leaves everything
    /// unchanged.
    /// </summary>
    public async Task SaveAsync(Window window)
    {
        var file = await Tools.SelectSaveFileAsync(window, "Select save location", Global.DocumentsDirectory, ".vcd",
            new FilePickerFileType[] { Global.VcdFile });
        if (file != null)
        {
            OlsDecoder.ConvertToVcdFile(_vcdLines, file);
            // Removing the reference first keeps a re-saved file from being listed twice. Without an
            // open project the file is only written.
            MainDock.ProjectFiles.ActiveProject?.RemoveReference(file);
            MainDock.ProjectFiles.ActiveProject?.AddReference(file);
        }
    }
}
