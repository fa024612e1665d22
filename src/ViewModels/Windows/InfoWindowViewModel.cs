using System;
using MelroFen.Data;

namespace MelroFen.ViewModels.Windows;

public class InfoWindowViewModel : ViewModelBase
{
    public string Version => Global.VersionString;

    /// <summary>
    /// The year comes from the clock at the time of reading.
    /// </summary>
    public string Copyright => "Copyright © " + DateTime.Now.Year + " MelroFen";

    public string License =>
        "MelroFen IDE is provided \"as is\", without warranty of any kind.\n\n" +
        "It uses: Avalonia, Dock, AvaloniaEdit, ReactiveUI, DynamicData (MIT), LibGit2Sharp (MIT), DiffPlex (Apache-2.0), " +
        "OxyPlot (MIT), OmniSharp language protocol (MIT), Newtonsoft.Json (MIT), VtNetCore (MIT), Markdig (BSD-2-Clause).";
}
