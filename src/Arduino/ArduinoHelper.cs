using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Media;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.Arduino;

/// <summary>
/// Runs arduino-cli (Options.ArduinoCliPath, with the config file Global.ArduinoCliConfig once it
/// exists) for board packages, boards, serial ports and sketches. Listings are read with
/// "--format json": cores as a flat array of {id, installed, latest, name, maintainer, website,
/// email, boards:[{name, fqbn}]}, ports as [{port:{address, protocol_label}, matching_boards:[{name}]}].
/// </summary>
public static class ArduinoHelper
{
    /// <summary>
    /// The serial ports of the last refresh, as "&lt;port&gt; &lt;description&gt;".
    /// </summary>
    public static IEnumerable<string> LastDevices { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Runs arduino-cli with args. Lines go to the Output pane unless silent; a line on stderr
    /// that starts with fatalPrefix, or an exit code other than 0, means failure.
    /// </summary>
    public static async Task<(bool, string[])> ExecuteArduinoCliAsync(string workingDirectory, string arguments,
        string status, string? fatalPrefix, bool silent, AppState state)
    {
        var cli = Global.Options.ArduinoCliPath;
        if (!Tools.Exists(cli))
        {
            Tools.ThrowError("Arduino CLI not found! Set its path in the settings (Arduino).");
            return (false, Array.Empty<string>());
        }
        if (File.Exists(Global.ArduinoCliConfig)) arguments = $"--config-file \"{Global.ArduinoCliConfig}\" " + arguments;
        if (!silent) MainDock.Output.WriteLine("arduino-cli " + arguments, Brushes.CornflowerBlue);

        var lines = new List<string>();
        bool success = true;
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = cli,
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
            if (!silent) MainDock.Output.WriteLine(e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            if (fatalPrefix != null && e.Data.StartsWith(fatalPrefix)) success = false;
            if (!silent) MainDock.Output.WriteLine(e.Data, Brushes.Red);
        };

        var active = Active.AddState(status, state, process);
        try
        {
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            await process.WaitForExitAsync();
            success &= process.ExitCode == 0 && !active.Terminated;
        }
        catch (Exception e)
        {
            Tools.ThrowError("Running arduino-cli failed: " + e.Message, e);
            success = false;
        }
        Active.RemoveState(active, success ? "Done" : "Failed");
        return (success, lines.ToArray());
    }

    private static async Task<JsonNode?> GetJsonAsync(string arguments, string status)
    {
        var (success, lines) = await ExecuteArduinoCliAsync("", arguments + " --format json", status, null, true, AppState.Loading);
        if (!success) return null;
        try
        {
            return JsonNode.Parse(string.Join("\n", lines));
        }
        catch (Exception e)
        {
            Tools.ThrowError("arduino-cli gave unreadable JSON: " + e.Message, e);
            return null;
        }
    }

    /// <summary>
    /// The installed board packages (installedOnly) or all packages of the index.
    /// </summary>
    public static async Task<IEnumerable<ArduinoDevicePackage>> GetCoresAsync(bool installedOnly)
    {
        var json = await GetJsonAsync(installedOnly ? "core list" : "core search", "Loading board packages...");
        return ParseCores(json);
    }

    public static IEnumerable<ArduinoDevicePackage> ParseCores(JsonNode? json) =>
        json is JsonArray array
            ? array.Where(x => x != null).Select(x => new ArduinoDevicePackage(x!)).ToList()
            : new List<ArduinoDevicePackage>();

    /// <summary>
    /// Lists the serial ports and keeps them in LastDevices.
    /// </summary>
    public static async Task<IEnumerable<string>> GetAvailableSerialPortsAsync()
    {
        LastDevices = ParsePorts(await GetJsonAsync("board list", "Searching serial ports..."));
        return LastDevices;
    }

    public static List<string> ParsePorts(JsonNode? json)
    {
        var ports = new List<string>();
        if (json is not JsonArray array) return ports;
        foreach (var entry in array)
        {
            var address = entry?["port"]?["address"]?.ToString();
            if (string.IsNullOrEmpty(address)) continue;
            var description = entry!["matching_boards"]?.AsArray().FirstOrDefault()?["name"]?.ToString()
                              ?? entry["port"]?["protocol_label"]?.ToString() ?? "";
            ports.Add((address + " " + description).TrimEnd());
        }
        return ports;
    }

    /// <summary>
    /// Creates the sketch folder's .ino and opens the sketch as an Arduino project.
    /// </summary>
    public static async Task CreateSketchAsync(string folder)
    {
        var (success, _) = await ExecuteArduinoCliAsync("", $"sketch new \"{folder}\"", "Creating sketch...", null, false, AppState.Loading);
        if (!success) return;
        var sketch = await ProjectRootArduino.LoadSketchAsync(folder);
        MainDock.ProjectFiles.Insert(sketch);
        MainDock.ProjectFiles.SaveLastProjectData();
    }
}
