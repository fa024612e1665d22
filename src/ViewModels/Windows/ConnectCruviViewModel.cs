using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using MelroFen.Models;
using MelroFen.Models.CruviExtensions;
using MelroFen.ViewModels.Controls.CruviExtensions;

namespace MelroFen.ViewModels.Windows;

/// <summary>
/// Unconnected signals that share a prefix, e.g. Audio_SCL and Audio_SDA form the group Audio.
/// </summary>
public class CruviConnectGroupModel(string name, IEnumerable<CompileSignalModel> signals)
{
    public string Name { get; } = name;

    public List<CompileSignalModel> Signals { get; } = signals.ToList();

    public override string ToString() => string.Join(", ", Signals.Select(x => x.Name));
}

/// <summary>
/// Offers the signal groups whose names end in a pin label of the extension just plugged into a
/// CRUVI connector; Connect links each chosen signal to the pin of that label.
/// </summary>
public class ConnectCruviViewModel : ViewModelBase
{
    private readonly CruviModelBase _cruvi;

    public ConnectCruviViewModel(CruviModelBase cruvi)
    {
        _cruvi = cruvi;
        foreach (var group in cruvi.ParentFpga.Signals
                     .Where(x => PinOf(x) != null)
                     .GroupBy(x => x.Name[..x.Name.LastIndexOf('_')]))
            Items.Add(new CruviConnectGroupModel(group.Key, group));
    }

    public ObservableCollection<CruviConnectGroupModel> Items { get; } = [];

    public ObservableCollection<CruviConnectGroupModel> SelectedItems { get; } = [];

    /// <summary>
    /// The extension pin named by the text after the signal's last '_', if it is free.
    /// </summary>
    private CompilePinModel? PinOf(CompileSignalModel signal)
    {
        int index = signal.Name.LastIndexOf('_');
        if (index < 1 || _cruvi.Extension is not CruviExtensionViewModelBase extension)
            return null;
        var label = signal.Name[(index + 1)..];
        var pin = extension.TranslatedCruviPins.FirstOrDefault(x => x.Key.Equals(label, StringComparison.OrdinalIgnoreCase)).Value;
        return pin is { Connection: null } ? pin : null;
    }

    public void Connect(Window window)
    {
        foreach (var signal in SelectedItems.SelectMany(x => x.Signals))
            if (PinOf(signal) is { } pin)
                _cruvi.ParentFpga.Connect(pin, signal);
        Close(window);
    }
}
