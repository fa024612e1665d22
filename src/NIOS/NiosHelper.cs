using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.NIOS;

/// <summary>
/// Runs the Nios II EDS tools for a software folder (one that holds settings.bsp and, once
/// generated, a Makefile): BSP creation and generation, the application makefile, make, clean,
/// download and make targets. Every tool runs inside the Nios II command shell, which puts the
/// EDS tools and the nios2-elf toolchain on the PATH; output goes to the Output pane.
/// </summary>
public static class NiosHelper
{
    public const string BspSettings = "settings.bsp";

    private static readonly string[] SourceExtensions = { ".c", ".cpp", ".cc", ".cxx", ".s", ".S" };

    /// <summary>
    /// The nios2eds folder beside the Quartus folder.
    /// </summary>
    public static string NiosEdsPath =>
        Path.Combine(Path.GetDirectoryName((Global.Options.QuartusPath ?? "").TrimEnd('/', '\\')) ?? "", "nios2eds");

    /// <summary>
    /// " --cable \"name\"" for a chosen programmer, nothing for "Auto".
    /// </summary>
    public static string CableArgument =>
        string.IsNullOrEmpty(Global.Options.SelectedHardware) || Global.Options.SelectedHardware == "Auto"
            ? ""
            : " --cable \"" + Global.Options.SelectedHardware + "\"";

    /// <summary>
    /// An EDS program: found like the Quartus tools, or in the toolchain folder of nios2eds.
    /// </summary>
    public static string? GetNiosTool(string tool)
    {
        var found = Tools.GetQuartusTool(Global.Options.QuartusPath, tool);
        if (found != null) return found;
        var gnu = Path.Combine(NiosEdsPath, "bin", "gnu", "H-x86_64-pc-linux-gnu", "bin", tool + Platform.ExecutableExtension);
        return File.Exists(gnu) ? gnu : null;
    }

    /// <summary>
    /// Runs a command line in the Nios II command shell (on Windows through WSL when
    /// Options.WslNios is set). Returns whether it exited with 0, and its output lines.
    /// </summary>
    public static async Task<(bool, string[])> ExecuteNiosCommandAsync(string workingDirectory, string command, string status)
    {
        string shell, arguments;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            if (Global.Options.WslNios)
            {
                shell = "wsl.exe";
                arguments = $"--cd \"{workingDirectory}\" \"{ToWslPath(NiosEdsPath)}/nios2_command_shell.sh\" {command}";
            }
            else
            {
                shell = "cmd.exe";
                arguments = $"/c \"\"{Path.Combine(NiosEdsPath, "Nios II Command Shell.bat")}\" {command}\"";
            }
        }
        else
        {
            shell = Path.Combine(NiosEdsPath, "nios2_command_shell.sh");
            arguments = command;
            if (!File.Exists(shell))
            {
                Tools.ThrowError("NIOS II command shell not found: " + shell);
                return (false, Array.Empty<string>());
            }
        }

        Global.Factory.ShowDockable(MainDock.Output);
        MainDock.Output.WriteLine(command, Brushes.CornflowerBlue);
        var lines = new List<string>();
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = shell,
                Arguments = arguments,
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (lines) lines.Add(e.Data);
            MainDock.Output.WriteLine(e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (lines) lines.Add(e.Data);
            MainDock.Output.WriteLine(e.Data, e.Data.Contains("error", StringComparison.OrdinalIgnoreCase) ? Brushes.Red : Brushes.Orange);
        };

        var state = Active.AddState(status, AppState.Loading, process);
        bool success;
        try
        {
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            await process.WaitForExitAsync();
            success = process.ExitCode == 0 && !state.Terminated;
        }
        catch (Exception e)
        {
            Tools.ThrowError("Running " + command + " failed: " + e.Message, e);
            success = false;
        }
        Active.RemoveState(state, success ? "Done" : "Failed");
        if (!success) MainDock.Output.WriteLine(command.Split(' ')[0] + " failed", Brushes.Red);
        return (success, lines.ToArray());
    }

    private static string ToWslPath(string path)
    {
        var full = Path.GetFullPath(path).Replace('\\', '/');
        return full.Length > 1 && full[1] == ':' ? "/mnt/" + char.ToLowerInvariant(full[0]) + full.Substring(2) : full;
    }

    /// <summary>
    /// Reads an element of settings.bsp, e.g. BspGeneratedLocation or SopcDesignFile.
    /// </summary>
    public static string? GetBspSetting(string folder, string element)
    {
        var file = Path.Combine(folder, BspSettings);
        if (!File.Exists(file)) return null;
        var match = Regex.Match(File.ReadAllText(file), $"<{element}>([^<]*)</{element}>");
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    public static string GetBspLocation(string folder) => GetBspSetting(folder, "BspGeneratedLocation") ?? "generated_bsp";

    /// <summary>
    /// Writes settings.bsp for a HAL BSP of the system in sopcPath, then generates the BSP.
    /// </summary>
    public static async Task<bool> CreateBspAsync(string folder, string bspRelative, string sopcPath)
    {
        var sopc = Path.GetRelativePath(folder, sopcPath).Replace('\\', '/');
        var (success, _) = await ExecuteNiosCommandAsync(folder,
            $"nios2-bsp-create-settings --settings {BspSettings} --type hal --sopc \"{sopc}\" --bsp-dir \"{bspRelative}\"",
            "Creating BSP settings...");
        return success && await GenerateBspAsync(folder);
    }

    /// <summary>
    /// Generates the BSP files from the folder's settings.bsp.
    /// </summary>
    public static async Task<bool> GenerateBspAsync(string folder)
    {
        var (success, _) = await ExecuteNiosCommandAsync(folder,
            $"nios2-bsp-generate-files --settings {BspSettings} --bsp-dir \"{GetBspLocation(folder)}\"", "Generating BSP...");
        return success;
    }

    /// <summary>
    /// Writes the application Makefile of folder: its sources, the BSP and the .elf named after
    /// the folder.
    /// </summary>
    public static async Task<bool> GenerateMakeFileAsync(string folder, string bspRelative, string[] files)
    {
        var name = Path.GetFileName(folder.TrimEnd('/', '\\'));
        var sources = string.Join(" ", files.Select(x => "\"" + x + "\""));
        var (success, _) = await ExecuteNiosCommandAsync(folder,
            $"nios2-app-generate-makefile --bsp-dir \"{bspRelative}\" --elf-name {name}.elf --set APP_CFLAGS_OPTIMIZATION -O0 --src-files {sources}",
            "Generating Makefile...");
        return success;
    }

    /// <summary>
    /// The source files below folder, as paths relative to it with prefix in front. Generated
    /// BSP folders (those with a public.mk) are left out.
    /// </summary>
    public static string[] GetSoftwareFiles(ProjectFolder folder, string prefix)
    {
        var files = new List<string>();
        foreach (var entry in folder.Items)
        {
            var name = Path.GetFileName(entry.FullPath);
            if (entry is ProjectFolder sub)
            {
                if (!File.Exists(Path.Combine(sub.FolderPath, "public.mk")))
                    files.AddRange(GetSoftwareFiles(sub, prefix + name + "/"));
            }
            else if (SourceExtensions.Contains(Path.GetExtension(name)))
            {
                files.Add(prefix + name);
            }
        }
        return files.ToArray();
    }

    public static string? GetElfFile(string folder) => Tools.FirstFileInPath(folder, ".elf");

    /// <summary>
    /// A Nios II software folder with its Makefile: the NIOS menu of the project tree.
    /// </summary>
    public static bool CanMake(ProjectFolder folder) =>
        File.Exists(Path.Combine(folder.FolderPath, "Makefile")) && CanBsp(folder);

    public static bool CanDownload(ProjectFolder folder) => CanMake(folder) && GetElfFile(folder.FolderPath) != null;

    public static bool CanBsp(ProjectFolder folder) => File.Exists(Path.Combine(folder.FolderPath, BspSettings));

    public static bool CanRefreshCompileCommands(ProjectFolder folder) => CanBsp(folder);

    public static void Make(ProjectFolder folder) =>
        _ = ExecuteNiosCommandAsync(folder.FolderPath, "make all", "Building " + folder.Header + "...");

    public static void Clean(ProjectFolder folder) =>
        _ = ExecuteNiosCommandAsync(folder.FolderPath, "make clean", "Cleaning " + folder.Header + "...");

    /// <summary>
    /// Downloads the .elf and starts the processor; the JTAG UART terminal then connects.
    /// </summary>
    public static void Download(ProjectFolder folder) => _ = DownloadAsync(folder);

    public static async Task<bool> DownloadAsync(ProjectFolder folder)
    {
        var elf = GetElfFile(folder.FolderPath);
        if (elf == null)
        {
            Tools.ThrowError("No .elf found! Make the project first!");
            return false;
        }
        MainDock.NiosJtagMonitor.Disconnect();
        var (success, _) = await ExecuteNiosCommandAsync(folder.FolderPath,
            $"nios2-download -g \"{Path.GetFileName(elf)}\"{CableArgument}", "Downloading " + Path.GetFileName(elf) + "...");
        if (success)
        {
            Global.Factory.ShowDockable(MainDock.NiosJtagMonitor);
            MainDock.NiosJtagMonitor.Connect();
        }
        return success;
    }

    /// <summary>
    /// The targets the folder's Makefile names (lines "target:"), in their order.
    /// </summary>
    public static string[] GetMakeTargets(string folder)
    {
        var makefile = Path.Combine(folder, "Makefile");
        if (!File.Exists(makefile)) return Array.Empty<string>();
        return File.ReadAllLines(makefile)
            .Select(x => Regex.Match(x, @"^([A-Za-z][\w\-]*)\s*:(?!=)"))
            .Where(x => x.Success).Select(x => x.Groups[1].Value).Distinct().ToArray();
    }

    /// <summary>
    /// Lets the user pick one of the Makefile's targets and runs make with it.
    /// </summary>
    public static void MakeTargets(ProjectFolder folder)
    {
        var list = new ListBox { ItemsSource = GetMakeTargets(folder.FolderPath), SelectedIndex = 0, Margin = new Avalonia.Thickness(4) };
        var run = new Button { Content = "Run", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Avalonia.Thickness(4) };
        var panel = new DockPanel();
        DockPanel.SetDock(run, Avalonia.Controls.Dock.Bottom);
        panel.Children.Add(run);
        panel.Children.Add(list);
        var window = new Window { Title = "Make Targets - " + folder.Header, Width = 300, Height = 350, Content = panel, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        void RunTarget()
        {
            if (list.SelectedItem is not string target) return;
            window.Close();
            _ = ExecuteNiosCommandAsync(folder.FolderPath, "make " + target, "make " + target + "...");
        }
        run.Click += (_, _) => RunTarget();
        list.DoubleTapped += (_, _) => RunTarget();
        window.ShowDialog(App.MainWindow);
    }

    public static void GenerateBsp(ProjectFolder folder) => _ = GenerateBspAsync(folder.FolderPath);

    public static void RefreshCompileCommands(ProjectFolder folder) =>
        CompileCommandsCreator.GenerateCompileCommands(folder.FolderPath, GetSoftwareFiles(folder, ""));

    /// <summary>
    /// Writes the Makefile of the project's active NIOS folder again, with its current sources.
    /// </summary>
    public static void RefreshMakeFile(ProjectRoot root)
    {
        if (root.Properties.SoftwareStartPath == null || root.Search(root.Properties.SoftwareStartPath) is not ProjectFolder folder)
        {
            Tools.ThrowError("No active NIOS folder! Set one in the project tree first.");
            return;
        }
        _ = GenerateMakeFileAsync(folder.FolderPath, GetBspLocation(folder.FolderPath), GetSoftwareFiles(folder, ""));
    }
}
