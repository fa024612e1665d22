/*
 * Runs quartus_sh with given arguments in a folder, tracked as an application state of the chosen
 * kind. Stdout goes to the output pane and stderr lines go to error reporting. The result is false
 * when quartus_sh cannot be resolved, when starting or waiting throws, or when the state entry
 * reports the process as terminated. The exit code is not consulted.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using MelroFen.Data;
using MelroFen.Dock;

namespace MelroFen.Create;

public class QuartusHelper
{
    public static async Task<bool> ExecuteQuartusShellAsync(string workingDirectory, string arguments, string status = "Running Quartus Shell", AppState state = AppState.Compiling)
    {
        var sucess = true;
        // The command is echoed before the tool is resolved, so it appears even when quartus_sh is
        // missing.
        MainDock.Output.WriteLine("quartus_sh " + arguments, Avalonia.Media.Brushes.CornflowerBlue);
        var psi = GetQuartusShellProcessStartInfo(workingDirectory, arguments);
        if (psi is null)
            return false;
        
        using var activeProcess = new Process();
        activeProcess.StartInfo = psi;
        
        ApplicationProcess applicationProcess = ApplicationStateManager.Active.AddState(status, state, activeProcess);
        
        activeProcess.OutputDataReceived += (o, i) => MainDock.Output.WriteLine(i.Data);
        
        activeProcess.ErrorDataReceived += (o, i) =>
        {
            if (i.Data != null)
                Tools.ThrowError(i.Data);
        };

        try
        {
            activeProcess.Start();
            activeProcess.BeginOutputReadLine();
            activeProcess.BeginErrorReadLine();

            await Task.Run(() => activeProcess.WaitForExit());
        }
        catch (Exception e)
        {
            Tools.ThrowError(e.Message, e);
            sucess = false;
        }

        // A process whose state entry reports Terminated counts as failed, even though its state
        // is still removed with Done.
        if(applicationProcess.Terminated)
            sucess = false;
        
        ApplicationStateManager.Active.RemoveState(applicationProcess, "Done");
        
        return sucess;
    }

    /// <summary>
    /// Returns null when quartus_sh cannot be found. Standard input is redirected as well as both
    /// outputs, and no console window is created.
    /// </summary>
    public static ProcessStartInfo? GetQuartusShellProcessStartInfo(string workingDirectory, string arguments)
    {
        var qsh = Tools.GetQuartusTool(Global.Options.QuartusPath, "quartus_sh");
        if (qsh is null)
            return null;
        var psi = new ProcessStartInfo
        {
            FileName = qsh,
            Arguments = arguments ?? "",
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            CreateNoWindow = true
        };
        return psi;
    }
}
