using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelroFen.Data;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;
using MelroFen.Simulator;
using MelroFen.ViewModels.Windows;
using MelroFen.Views.Windows;

namespace MelroFen.ViewModels.DockViews;

/// <summary>
/// Waveform document of a .vcd file (and base of the logic analyzer): reads the file in the
/// background into SignalModels, with times in femtoseconds, and holds the protocol decoders.
/// </summary>
public class VcdViewModel : SimulatorBaseViewModel, ISignalViewModel
{
    public VcdViewModel() : this(new ProjectFile(""))
    {
    }

    public VcdViewModel(ProjectFile file) : base(file)
    {
        DecoderSettings.CollectionChanged += (_, _) => Redraw();
    }

    /// <summary>
    /// Decoder types offered by the Add Decoder button.
    /// </summary>
    public string[] Items { get; } = { "UART", "SPI", "I2C" };

    public string SelectedItem { get; set; } = "UART";

    public string SelectedDecoder => SelectedItem;

    public ObservableCollection<DecoderSettings> DecoderSettings { get; } = new();

    public async Task AddDecoderDialog()
    {
        if (SignalModels.Count == 0) return;
        var window = new AddDecoderWindow { DataContext = new AddDecoderViewModel(this) };
        await window.ShowDialog(App.MainWindow);
    }

    public override async Task LoadAsync()
    {
        if (!File.Exists(CurrentFile.FullPath)) return;
        IsLoading = true;
        var path = CurrentFile.FullPath;
        var (lines, scale, end) = await Task.Run(() =>
        {
            var analyzer = new VcdAnalyzer();
            var names = analyzer.GetSimLineNames(path);
            // Identifiers declared twice (the same net in two scopes) share their changes.
            var unique = names.GroupBy(x => x.Ident).Select(x => x.First()).ToList();
            return (analyzer.GetSelectedSimLines(path, unique), TimeScaleToFs(analyzer.TimeScale), analyzer.EndTime);
        });
        SignalModels.Clear();
        DecoderSettings.Clear();
        foreach (var line in lines)
        {
            var parts = line.Times.Select((t, i) => new SignalPart(t * scale, line.Values[i])).ToArray();
            SignalModels.Add(new SignalModel(this, line.Name, line.Path, parts,
                line.Type == "reg" ? SignalLineType.Bit : SignalLineType.Line, line.Clock) { VcdLine = line });
        }
        // The view runs to the last timestamp of the file, past the last kept change.
        Max = end * scale;
        IsLoading = false;
        Redraw();
    }

    /// <summary>
    /// Femtoseconds per VCD time step, e.g. "1 fs" gives 1, "10ns" gives 10000000.
    /// </summary>
    public static long TimeScaleToFs(string timeScale)
    {
        var match = Regex.Match(timeScale ?? "", @"(\d*)\s*(fs|ps|ns|us|ms|s)", RegexOptions.IgnoreCase);
        if (!match.Success) return 1;
        var factor = match.Groups[2].Value.ToLowerInvariant() switch
        {
            "ps" => 1000L, "ns" => 1000000L, "us" => 1000000000L, "ms" => 1000000000000L, "s" => 1000000000000000L,
            _ => 1L
        };
        return (long.TryParse(match.Groups[1].Value, out var n) ? n : 1) * factor;
    }
}
