/*
 * Runs a Python script with the interpreter found, using the script's own folder as the working
 * directory. Stdout is streamed to the Output pane and stderr in red. The run is shown as a
 * loading state that ends with "Done" when the process exits, or "Failed" when it cannot be
 * started.
 */
using System;
using System.Diagnostics;
using System.IO;
using Avalonia.Media;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.LanguageService.Python;

/// <summary>
/// Runs a Python file (e.g. a MyHDL project) with python3 in its folder; its output goes to
/// the Output pane.
/// </summary>
public static class PythonHelper
{
    public static void RunPython(ProjectFile file)
    {
        // python3 is preferred; python is used when python3 is not found.
        var python = Tools.Exists("python3") ? "python3" : "python";
        if (!Tools.Exists(python))
        {
            Tools.ThrowError("Python not found. Install python3 and add it to PATH.");
            return;
        }
        Global.Factory.ShowDockable(MainDock.Output);
        MainDock.Output.WriteLine("Running " + file.Header + "...");
        var process = new Process { StartInfo = new ProcessStartInfo(python) { WorkingDirectory = Path.GetDirectoryName(file.FullPath) ?? "" } };
        // ArgumentList passes the path as a single argument, so spaces in it need no quoting.
        process.StartInfo.ArgumentList.Add(file.FullPath);
        var collector = new ProcessOutputCollector(process, TimeSpan.FromMilliseconds(100), "Python " + file.Header);
        collector.OutputReceived += (_, e) => MainDock.Output.WriteLine(e.Text);
        collector.ErrorReceived += (_, e) => MainDock.Output.WriteLine(e.Text, Brushes.Red);
        var state = ApplicationStateManager.Active.AddState("Running " + file.Header, AppState.Loading, process);
        process.Exited += (_, _) => ApplicationStateManager.Active.RemoveState(state, "Done");
        try
        {
            collector.Start();
        }
        catch (Exception e)
        {
            ApplicationStateManager.Active.RemoveState(state, "Failed");
            Tools.ThrowError("Could not start " + python + ": " + e.Message, e);
        }
    }
}
