using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Media;
using MelroFen.Analyze;
using MelroFen.Create;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;
using MelroFen.ViewModels.DockViews;
using MelroFen.Views.Windows;

namespace MelroFen.Simulator;

/// <summary>
/// Simulates with GHDL in the project's Generated folder: analyses the files (in simulation order,
/// or all of them with "GHDL Initialize All"), elaborates and runs the top unit, writes
/// &lt;top&gt;.vcd (or &lt;top&gt;.ghw for GTKWave) and shows it in the built-in viewer or in GTKWave.
/// </summary>
public static class GhdlHelper
{
    private static readonly Regex GhdlMessage = new(@"^(.+?):(\d+):(\d+):\s*(?:(warning|error):)?\s*(.*)$");

    public static async Task<bool> CheckDependencysAsync()
    {
        if (Tools.Exists(Global.Options.GhdlPath)) return true;
        var messageBox = new MessageBoxWindow("Warning", "GHDL not detected", MessageBoxMode.OnlyOk, MessageBoxIcon.Warning);
        await messageBox.ShowDialog(App.MainWindow);
        return false;
    }

    public static Task SimulateAsync(ProjectFileVhdl file) => SimulateAsync((IAnalyzable)file);

    public static async Task SimulateAsync(IAnalyzable file)
    {
        Tools.WriteLine("GHDL Simulate", ConsoleColor.White);
        Global.Factory.ShowDockable(MainDock.Output);
        if (!await CheckDependencysAsync()) return;
        if (file.Root is not { } root || !file.IsValid())
        {
            Tools.ThrowError("Can't simulate file without root!");
            return;
        }
        await CompileHelper.CompileVhdlAsync(root, false);
        if (file is ProjectFileGhdp ghdp) await BuildGhdpAsync(ghdp);
        if (file.SectionList.Count == 0)
        {
            Tools.ThrowError("Can't analyze this file!");
            return;
        }

        var top = file.SectionList[0].InstanceName;
        var folder = root.AddFolder("Generated", false).FolderPath;
        Directory.CreateDirectory(folder);
        MainDock.ErrorList.Clear(root, ErrorSource.Simulator);
        var options = Global.Options.GhdlOptions;

        bool success;
        if (Global.Options.GhdlInitialize)
        {
            var files = ModelsimHelper.AddFiles(root).Where(x => x.Type == FileType.Vhdl).Select(x => Quote(x.FullPath));
            success = await RunAsync(folder, $"-i {options} {string.Join(" ", files)}", "GHDL Import Files", true)
                      && await RunAsync(folder, $"-m {options} {top}", "GHDL Make", true);
        }
        else
        {
            success = true;
            foreach (var path in GetSimulationFiles(root, top, folder))
            {
                success = await RunAsync(folder, $"-a {options} {Quote(path)}", "GHDL Analyze File", true);
                if (!success) break;
            }
            success = success && await RunAsync(folder, $"-e {options} {top}", "GHDL Elaborate", true);
        }
        if (!success) return;

        var ghw = Global.Options.UseGtkWave && Global.Options.GhdlUseGhw;
        var waveFile = Path.Combine(folder, top + (ghw ? ".ghw" : ".vcd"));
        var waveOption = ghw ? "--wave=" : "--vcd=";
        MainDock.Output.WriteLine("Start Simulation");
        if (!await RunAsync(folder, $"-r {options} {top} {Global.Options.GhdlSimulationOptions} {waveOption}{Quote(waveFile)}",
                "GHDL Simulate", false)) return;
        await ShowWaveFormAsync(root, waveFile);
    }

    public static async Task ShowExistingSimulationAsync(ProjectFileVhdl file)
    {
        if (SearchExistingWaveForm(file) is { } path && file.Root is { } root)
            await ShowWaveFormAsync(root, path);
    }

    /// <summary>
    /// The newest wave file of the last simulation of this file, or null.
    /// </summary>
    public static string? SearchExistingWaveForm(ProjectFileVhdl file)
    {
        if (file.Root is not { } root) return null;
        var names = new List<string> { Path.GetFileNameWithoutExtension(file.FileName) };
        if (file.SectionList.Count > 0) names.Insert(0, file.SectionList[0].InstanceName);
        return names.SelectMany(x => new[] { x + ".vcd", x + ".ghw" })
            .Select(x => Path.Combine(root.ProjectPath, "Generated", x))
            .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
    }

    /// <summary>
    /// Opens the wave in GTKWave when the settings say so (a .ghw always), else in the built-in
    /// viewer, reloading it if it is open.
    /// </summary>
    private static async Task ShowWaveFormAsync(ProjectRoot root, string waveFile)
    {
        if (Global.Options.UseGtkWave || waveFile.EndsWith(".ghw", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                Process.Start(new ProcessStartInfo(Global.Options.GtkWavePath, Quote(waveFile)) { UseShellExecute = false });
            }
            catch (Exception e)
            {
                Tools.ThrowError("Can't start GTKWave: " + e.Message, e);
            }
            return;
        }
        // The wave is opened as a file of its own unless the user added it to the project.
        var open = MainDock.OpenDocuments.Values.OfType<VcdViewModel>().FirstOrDefault(x => Tools.EqualPaths(x.CurrentFile.FullPath, waveFile));
        var projectFile = open?.CurrentFile ?? root.Search(Path.GetRelativePath(root.ProjectPath, waveFile), true) as ProjectFile ?? new ProjectFile(waveFile);
        var tab = await MainDock.AddTabAsync(projectFile);
        if (tab == open) await open.LoadAsync();
    }

    /// <summary>
    /// The files to analyse for top, deepest first; VHDP and GHDP files stand for their generated
    /// VHDL. Verilog can't be simulated with GHDL and is left out.
    /// </summary>
    private static List<string> GetSimulationFiles(ProjectRoot root, string top, string generated)
    {
        var result = new List<string>();
        foreach (var file in new SimulationOrderAnalyzer().GetSimulationOrder(root, top))
        {
            var path = file.FullPath;
            if (path.EndsWith(".vhdp", StringComparison.OrdinalIgnoreCase))
                path = Path.Combine(generated, file.SectionList[0].InstanceName + ".vhd");
            else if (path.EndsWith(".ghdp", StringComparison.OrdinalIgnoreCase))
                path = Path.Combine(generated, Path.GetFileNameWithoutExtension(path) + ".vhd");
            else if (!path.EndsWith(".vhd", StringComparison.OrdinalIgnoreCase) && !path.EndsWith(".vhdl", StringComparison.OrdinalIgnoreCase))
            {
                MainDock.Output.WriteLine("GHDL skips " + path, Brushes.Orange);
                continue;
            }
            if (File.Exists(path) && !result.Contains(path)) result.Add(path);
        }
        return result;
    }

    /// <summary>
    /// Writes the VHDL of a GHDP testbench to Generated/&lt;name&gt;.vhd (marked as the IDE's own
    /// write, so the project's file watcher does not reload it).
    /// </summary>
    private static async Task BuildGhdpAsync(ProjectFileGhdp ghdpFile)
    {
        var ghdlFile = Path.Combine(ghdpFile.Root.ProjectPath, "Generated", Path.GetFileNameWithoutExtension(ghdpFile.Header) + ".vhd");
        var analyzer = new Analyze.Analyze(ghdpFile);
        analyzer.ReadFile(await File.ReadAllTextAsync(ghdpFile.FullPath));
        ghdpFile.SectionList = analyzer.GetSectionList(true);
        await Tools.WriteTextFileAsync(ghdlFile, SimulatorViewModel.SCreateDoc(ghdpFile.SectionList, ghdlFile, ghdpFile.Root, ghdpFile));
        ghdpFile.Root.AddFile(Path.Combine("Generated", Path.GetFileName(ghdlFile)), false).LastSaveTime = DateTime.Now;
    }

    /// <summary>
    /// Runs ghdl with the arguments in folder. With parseErrors, "file:line:col: message" lines go
    /// to the error list (mapped back to VHDP like ModelSim's). False on a nonzero exit code or
    /// when the user stops it.
    /// </summary>
    public static async Task<bool> RunAsync(string folder, string arguments, string status, bool parseErrors)
    {
        var startInfo = new ProcessStartInfo(Global.Options.GhdlPath, arguments)
        {
            WorkingDirectory = folder, CreateNoWindow = true, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        MainDock.Output.WriteLine(startInfo.FileName + " " + arguments);
        using var process = new Process { StartInfo = startInfo };
        var state = ApplicationStateManager.Active.AddState(status, AppState.Loading, process);
        process.OutputDataReceived += (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data)) MainDock.Output.WriteLine(e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            MainDock.Output.WriteLine(e.Data, Brushes.Red);
            var match = GhdlMessage.Match(e.Data);
            if (parseErrors && match.Success)
                ModelsimHelper.ParseModelsimError($"** Error: {Path.GetFullPath(match.Groups[1].Value, folder)}({match.Groups[2].Value}): {match.Groups[5].Value}",
                    match.Groups[4].Value == "warning" ? ErrorType.Warning : ErrorType.Error);
        };
        var success = false;
        try
        {
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            await process.WaitForExitAsync();
            success = process.ExitCode == 0;
        }
        catch (Exception e)
        {
            Tools.ThrowError(e.Message, e);
        }
        if (state.Terminated) success = false;
        ApplicationStateManager.Active.RemoveState(state, success ? "Done" : "Failed");
        return success;
    }

    private static string Quote(string path) => "\"" + path + "\"";
}
