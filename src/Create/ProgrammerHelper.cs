/*
 * Runs Quartus command-line tools as child processes for the active project. It lists programming
 * cables, downloads a compiled design either volatile or into flash, opens the programmer window
 * once, and restarts the JTAG server. ExecuteQuartusShellAsync is the shared runner: it resolves
 * the tool, registers an application state entry, collects stdout and stderr lines, and derives
 * success from the exit code and from stderr lines that start with a fatal prefix.
 * GetAvailableDevicesAsync stores its list in LastDevices, and DownloadDesignAsync uses the
 * selected cable from the options. A JTAG restart can chain into a new download.
 */
using System.Reactive;
using Avalonia.Media;
using ReactiveUI;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.XPath;
using Avalonia.Controls;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.ViewModels.Windows;
using MelroFen.Views.Windows;

namespace MelroFen.Create;

/// <summary>
/// Class for programming FPGAs
/// </summary>
public class ProgrammerHelper
{
    /// <summary>
    /// All available hardware devices for programming
    /// </summary>
    public static IEnumerable<string> LastDevices { get; set; } = new List<string>();

    /// <summary>
    /// Command for opening the programmer (.jam/.cdf Viewer)
    /// </summary>
    public static ReactiveCommand<Unit, Unit> OpenProgrammerCommand { get; } = ReactiveCommand.Create(() =>
    {
        try
        {
            // A programmer window that is still running is brought to the front instead of
            // starting a second one.
            if (_programmerWindow != null && _programmerWindow.IsRunning())
                Tools.ActivateWindow(_programmerWindow);
            else
            {
                _programmerWindow = new Process();
                var pi = new ProcessStartInfo
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                // When the programmer executable cannot be resolved, an error is reported and no
                // process is created.
                var programmerPath = Tools.GetQuartusTool(Global.Options.QuartusPath, "quartus_pgmw");
                if (programmerPath is null)
                {
                    Tools.ThrowError("Quartus programmer not found");
                    return;
                }
                pi.FileName = programmerPath;
                // Starts in the project's output_files folder when it exists, otherwise in the
                // project folder itself.
                if (Directory.Exists(Path.Combine(MainDock.ProjectFiles.ActiveProject.ProjectPath, "output_files")))
                    pi.WorkingDirectory = Path.Combine(MainDock.ProjectFiles.ActiveProject.ProjectPath, "output_files");
                else
                    pi.WorkingDirectory = MainDock.ProjectFiles.ActiveProject.ProjectPath;

                _programmerWindow.StartInfo = pi;
                // The process is started through the collector. Its error lines go to error
                // reporting and its output lines go to the output pane.
                var proc = new ProcessOutputCollector(_programmerWindow, TimeSpan.FromMilliseconds(100), "Quartus Programmer Window");
                proc.ErrorReceived += (o, i) => Tools.ThrowError(i.Text, null, true, true);
                proc.OutputReceived += (o, i) => MainDock.Output.WriteLine(i.Text);
                proc.Start();
            }
        }
        catch (Exception e)
        {
            Tools.ThrowError("Could not find programmer: " + e.Message, e, true, true);
        }
    });

    /// <summary>
    /// The last programmer process started by OpenProgrammerCommand, kept between invocations so a
    /// running window can be reused.
    /// </summary>
    private static Process? _programmerWindow;

    /// <summary>
    /// Execute quartus shell with given arguments in a specifig folder
    /// </summary>
    /// <param name="workingDirectory">Folder for the shell</param>
    /// <param name="arguments">command line arguments for the shell</param>
    /// <param name="status">Status in the top right</param>
    /// <param name="fatalPrefix">Detect fatal errors in the output</param>
    /// <param name="silent">Do not write to the output</param>
    public static async Task<(bool, string[])> ExecuteQuartusShellAsync(string workingDirectory,
        string tool,
        string arguments,
        string status = "Running Quartus Shell",
        string? fatalPrefix = null,
        bool silent = false)
    {
        // A missing tool returns failure with no output, before anything is echoed or registered.
        var quartusToolPath =
            Tools.GetQuartusTool(Global.Options.QuartusPath, tool);
        if (quartusToolPath is null)
            return (false, Array.Empty<string>());
        
        if(!silent) 
            MainDock.Output.WriteLine($"{tool} {arguments}", Brushes.CornflowerBlue);
        
        ProcessStartInfo psi = new ProcessStartInfo
        {
            FileName = quartusToolPath,
            Arguments = arguments ?? "",
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        var success = true;

        using var activeProcess = new Process();
        activeProcess.StartInfo = psi;
        
        // The process is registered with the state manager before it starts.
        ApplicationProcess state = ApplicationStateManager.Active.AddState(status, AppState.Loading, activeProcess);

        // Both output handlers run on thread-pool threads and can fire concurrently, so every add
        // is done under a lock on this list.
        List<string> outputLines = new List<string>();
        
        activeProcess.OutputDataReceived += (o, i) =>
        {
            // A null Data value marks the end of the stream and is not recorded.
            if (i.Data == null)
                return;
            lock (outputLines) outputLines.Add(i.Data);
            if (!silent)
                MainDock.Output.WriteLine(i.Data);
        };
        
        activeProcess.ErrorDataReceived += (o, i) =>
        {
            if (i.Data == null)
                return;
            lock (outputLines) outputLines.Add(i.Data);
            // Stderr lines containing "warning" in any case become warnings and never change
            // success. All other stderr lines are reported as errors.
            if (i.Data.Contains("warning", StringComparison.OrdinalIgnoreCase))
            {
                if(!silent)
                    Tools.ThrowWarning(i.Data, null, false);
            }
            else
            {
                // Stderr lines starting with fatalPrefix mark failure, as does a non-zero exit code.
                if (fatalPrefix is not null && i.Data.StartsWith(fatalPrefix))
                    success = false;
                
                if(!silent)
                    Tools.ThrowError(i.Data);
            }
        };
        
        try
        {
            activeProcess.Start();
            activeProcess.BeginOutputReadLine();
            activeProcess.BeginErrorReadLine();

            // The parameterless WaitForExit runs off the calling thread and also waits for the
            // redirected output handlers to finish, so outputLines is complete when it is copied.
            await Task.Run(() => activeProcess.WaitForExit());
            if (activeProcess.ExitCode != 0)
                success = false;
        }
        catch (Exception e)
        {
            Tools.ThrowError(e.Message, e);
            return (false, outputLines.ToArray());
        }
        ApplicationStateManager.Active.RemoveState(state, success ? "Done" : "Finished with errors");
        return (success, outputLines.ToArray());
    }


    /// <summary>
    /// Get all available hardware devices
    /// </summary>
    /// <returns>All found hardware devices</returns>
    public static async Task<IEnumerable<string>> GetAvailableDevicesAsync()
    {
        // Auto is always the first entry, even when listing fails.
        var result = new List<string> { "Auto" };

        // Runs quartus_pgm -l silently, so cable listing writes nothing to the output pane.
        var (success, outputLines) = await ExecuteQuartusShellAsync("", "quartus_pgm", "-l", "Checking for available hardware", null, true);
        if (success)
        {
            foreach (var line in outputLines)
            {
                var line2 = line;
                // Cables are the numbered lines; Info, Error and empty lines are skipped.
                if(string.IsNullOrWhiteSpace(line) || !char.IsDigit(line2.TrimStart()[0]))
                    continue;
                //Remove Index from line -> 1) DE-SoC 2) DE10 => DE-SoC, DE10
                var index = line2.IndexOf(')');
                // Example: "1) USB-Blaster [USB-0]" has ')' at index 1, so 3 characters are
                // removed, leaving "USB-Blaster [USB-0]".
                if (index > -1 && line.Length > index + 2)
                    line2 = line2.Remove(0, index + 2);
                result.Add(line2);
            }
        }

        // LastDevices is replaced even after a failed run, and then holds only Auto.
        LastDevices = result;

        return result;
    }

    /// <summary>
    /// Upload the compiled design to the fpga
    /// </summary>
    public static async Task DownloadDesignAsync()
    {
        MainDock.NiosJtagMonitor.Disconnect();
        // Auto maps to cable number 1. Any other selection is quoted so names with spaces stay one
        // argument, e.g. "USB-Blaster [USB-0]".
        var cableName = Global.Options.SelectedHardware == "Auto" ? "1" : "\"" + Global.Options.SelectedHardware + "\"";

        // The project's first .qsf file is read below for the FAMILY and DEVICE properties.
        var CDF_Path = Tools.FirstFileInPath(MainDock.ProjectFiles.ActiveProject.FolderPath, ".qsf");

        string workingDir = Path.Combine(MainDock.ProjectFiles.ActiveProject.ProjectPath, "output_files");
        // Only the .sof file name is kept because the tools run with output_files as their working
        // directory.
        var sofFile = Path.GetFileName(Tools.FirstFileInPath(workingDir, ".sof") ?? "");
        // Programming stops here with an error when no compiled .sof exists yet.
        if (string.IsNullOrEmpty(sofFile))
        {
            Tools.ThrowError("no .sof found! compile Design first!");
            return;
        }
        
        string content = String.Empty;
        if (CDF_Path == null)
        {
            Tools.ThrowError("No QSF detected!");
            return;
        }

        try
        {
            content = await File.ReadAllTextAsync(CDF_Path);
        }
        catch (Exception e)
        {
            Tools.ThrowError(e.Message, e);
            return;
        }

        var family = Tools.GetQsfProperty(content, "FAMILY");
        if (family != null)
            Tools.GetQsfProperty(content, "DEVICE");



        Global.Factory.ShowDockable(MainDock.Output);
        MainDock.Output.Clear();
        MainDock.Output.WriteLine(
            $"Running Quartus programmer. Mode = {(Global.Options.LongTermProgramming ? "Long-Term" : "Volatile")}");
            
        if (!Global.Options.LongTermProgramming)
        {
            // Volatile mode programs the .sof directly over JTAG, with stderr lines starting with
            // Error marking failure.
            await ExecuteQuartusShellAsync(workingDir, "quartus_pgm", "-c " + cableName + " -m JTAG -o P;" + sofFile,
                "Running Quartus programmer (Short-Term)...", "Error");
        }
        else
        {
            switch (MainDock.ProjectFiles.ActiveProject.Properties.SelectedFpga)
            {
                // For CYC1000 and CYC5000, the .sof is first converted to a .jic with quartus_cpf,
                // using a device and flash-chip pair plus an extra mode for CYC5000. Example for
                // CYC5000: -s 5CEBA2 --device EPCQ64A -m ASx4 -c design.sof design.jic. The .jic
                // is then written with -o IPV.
                case "CYC1000" or "CYC5000":
                    var string1 = MainDock.ProjectFiles.ActiveProject.Properties.SelectedFpga switch
                    {
                        "CYC1000" => "10CL010Y",
                        "CYC5000" => "5CEBA2",
                        _ => throw new NotSupportedException("FPGA not supported")
                    };
                    var string2 = MainDock.ProjectFiles.ActiveProject.Properties.SelectedFpga switch
                    {
                        "CYC1000" => "EPCQ16A",
                        "CYC5000" => "EPCQ64A",
                        _ => throw new NotSupportedException("FPGA not supported")
                    };
                    var string3 = MainDock.ProjectFiles.ActiveProject.Properties.SelectedFpga switch
                    {
                        "CYC1000" => "",
                        "CYC5000" => "-m ASx4",
                        _ => throw new NotSupportedException("FPGA not supported")
                    };
                    string jicFile = Path.GetFileNameWithoutExtension(sofFile) + ".jic";
                    var (conversionSuccess, _) = await ExecuteQuartusShellAsync(workingDir, "quartus_cpf", $"-s {string1} --device {string2} {string3} -c {sofFile} {jicFile}", "Converting .sof to .jic...", "Error");
                    // A failed conversion ends the download before any flashing is attempted.
                    if (!conversionSuccess)
                        return;
                    if(MainDock.ProjectFiles.ActiveProject.Properties.SelectedFpga == "CYC5000")
                        Tools.ThrowWarning("Flashing can take a while. 2-5 minutes can be expected!");
                    await ExecuteQuartusShellAsync(workingDir, "quartus_pgm",
                        "-c " + cableName + " -m JTAG -o IPV;" + jicFile, "Flashing .jic...", "Error");
                    break;
                    
                default:
                    // This branch runs only when LongTermProgramming was true, so the .pof named
                    // after the .sof is programmed.
                    var fileExtension = Global.Options.LongTermProgramming ? ".pof" : ".sof";
                    string fileName = Path.GetFileNameWithoutExtension(sofFile) + fileExtension;
                    await ExecuteQuartusShellAsync(workingDir, "quartus_pgm",
                        "-c " + cableName + " -m JTAG -o P;" + fileName, "Running Quartus programmer", "Error");
                    break;
            }
        }
    }

    private static string GetCdfString()
    {
        // Reads DefaultQuartusFile.xml from the Assets/xml folder under the application's base
        // directory and returns the text of the first Files/CDF element, or "" when there is none.
        XPathDocument doc = new XPathDocument(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "Assets", "xml", "DefaultQuartusFile.xml"));
        XPathNavigator navigator = doc.CreateNavigator();
        navigator.MoveToRoot();
        XPathNodeIterator iterator = navigator.Select("//Files/CDF");
        iterator.MoveNext();
        return iterator.Count > 0 ? iterator.Current.Value : "";
    }

    /// <summary>
    /// Restart the jtagserver
    /// </summary>
    /// <param name="dialog">Ask the user before restarting?</param>
    /// <returns>Was the server start successfull?</returns>
    public static async Task<bool> RestartJtagServerAsync(bool dialog)
    {
        // Restarts the server without reprogramming afterwards.
        return await RestartJtagAsync(dialog, false);
    }

    private static async Task<bool> RestartJtagAsync(bool dialog, bool runProgrammer)
    {
        if (dialog)
        {
            MessageBoxWindow mssg =
                new MessageBoxWindow("Warning",
                    "Error While Running Programmer!\nDo you want to restart the JTAG server and try again?",
                    MessageBoxMode.NoCancel, MessageBoxIcon.Warning);
            await mssg.ShowDialog(App.MainWindow);
            // Only an explicit Yes continues. Any other answer returns false without touching the
            // server.
            if (mssg.BoxStatus != MessageBoxStatus.Yes)
                return false;
        }

        Tools.WriteLine("Restart JTAG Server", ConsoleColor.Yellow);

        ProcessStartInfo pi;
        // On Windows, an elevated PowerShell stops jtagserver processes and restarts the
        // JTAGServer service. The runas verb only takes effect because UseShellExecute is true.
        // Other platforms kill jtagd through bash.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            pi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "Get-Process " + '"' + "jtagserver" +
                            '"' + " -ErrorAction SilentlyContinue | Stop-Process -PassThru\n Restart-Service -Name JTAGServer",
                UseShellExecute = true,
                CreateNoWindow = true,
                Verb = "runas"
            };
        }
        else
        {
            pi = new ProcessStartInfo
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "/bin/bash",
                Arguments = "-c \"" + "killall jtagd" + "\""
            };
        }

        using var restartJtagProcess = new Process();
        restartJtagProcess.StartInfo = pi;
        
        ApplicationProcess state = ApplicationStateManager.Active.AddState("Restarting JTAG Server", AppState.LoadingInConsole, restartJtagProcess);
        
        // The method returns true whenever the restart process starts and exits. Its exit code is
        // not checked.
        try
        {
            restartJtagProcess.Start();
            await Task.Run(() => restartJtagProcess.WaitForExit());
        }
        catch (Exception e)
        {
            Tools.ThrowError(e.Message, e);
            ApplicationStateManager.Active.RemoveState(state, "JTAG Server restarting failed!");
            return false;
        }

        ApplicationStateManager.Active.RemoveState(state, "JTAG Server restarted!");
        MainDock.Output.WriteLine("JTAG Server restarted!");

        // The download is started without being awaited, so true is returned before programming
        // finishes.
        if (runProgrammer)
            DownloadDesignAsync();
        return true;
    }
}
