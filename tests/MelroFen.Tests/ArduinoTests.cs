using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using MelroFen.Arduino;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models.ProjectFiles;
using MelroFen.ViewModels.Windows;
using Xunit;

namespace MelroFen.Tests;

/// <summary>
/// Area I: board packages, boards, serial ports and sketches through the arduino-cli stand-in
/// (stubs/arduino-cli), whose data folder each test gets new.
/// </summary>
public class ArduinoTests
{
    /// <summary>
    /// xUnit makes one instance per test, so the eight hex characters of a new Guid give each test
    /// its own folder.
    /// </summary>
    private readonly string _dir = Path.Combine(TestAppBuilder.Home, "arduino-" + Guid.NewGuid().ToString("N")[..8]);

    public ArduinoTests()
    {
        Directory.CreateDirectory(_dir);
        // This is set for the whole process, so every arduino-cli call started later in this test
        // reads and writes this folder's data.
        Environment.SetEnvironmentVariable("ARDUINO_DIRECTORIES_DATA", Path.Combine(_dir, "data"));
        Global.Options.ArduinoCliPath = Path.Combine(NiosTests.Stubs, "arduino-cli", "arduino-cli");
        // SetBoardSources writes this config, so deleting it keeps that test's additional_urls out
        // of the others.
        if (File.Exists(Global.ArduinoCliConfig)) File.Delete(Global.ArduinoCliConfig);
    }

    [AvaloniaFact]
    public async Task InstallsListsAndUninstallsBoardPackages()
    {
        var vm = new ArduinoBoardManagerViewModel();
        await vm.RefreshAsync();
        Assert.Equal(3, vm.InstalledDevices.Count());
        Assert.All(vm.InstalledDevices, x => Assert.True(x.Installable));

        await vm.InstallNewAsync(vm.InstalledDevices.First(x => x.Id == "arduino:avr"));
        // Installing changes the avr entry rather than adding one: the count stays 3, and the
        // entry is expected first with version 1.8.6 and no longer Installable.
        var avr = vm.InstalledDevices.First();
        Assert.Equal("arduino:avr", avr.Id);
        Assert.Equal("1.8.6", avr.Installed);
        Assert.False(avr.Installable);
        Assert.Equal(3, vm.InstalledDevices.Count());

        await vm.UninstallAsync(avr);
        Assert.All(vm.InstalledDevices, x => Assert.True(x.Installable));
    }

    [AvaloniaFact]
    public async Task AppliedBoardIsSavedAndSelectedAgainOnRefresh()
    {
        var vm = new ArduinoBoardManagerViewModel();
        await vm.RefreshAsync();
        // The package search narrows the list to esp8266, and the board search then narrows it to
        // the NodeMCU board, which Apply takes.
        vm.DevicePackageSearchString = "esp8266";
        vm.DeviceSearchString = "nodemcu";
        vm.Apply();
        Assert.Contains("esp8266:esp8266:nodemcuv2", File.ReadAllText(Global.SettingsFilePath));
        Assert.Equal("NodeMCU 1.0 (ESP-12E Module)", Global.Options.SelectedFqbnName);

        // A new view model starts with no selection of its own, so the board it selects on refresh
        // can only come from the saved settings.
        var again = new ArduinoBoardManagerViewModel();
        await again.RefreshAsync();
        Assert.Equal("esp8266:esp8266:nodemcuv2", again.SelectedDevice?.Fqbn);
    }

    [AvaloniaFact]
    public void BoardManagerUrlsOpenTheConfigFileInTheEditor()
    {
        var vm = new ArduinoBoardManagerViewModel();
        // SetBoardSources writes the config with an additional_urls key and opens that file as a
        // document in the dock.
        vm.SetBoardSources();
        Assert.Contains("additional_urls:", File.ReadAllText(Global.ArduinoCliConfig));
        Assert.Contains(MainDock.OpenDocuments.Keys, x => x.FullPath == Global.ArduinoCliConfig);
    }

    [Fact]
    public void ReadsTheCoreAndPortListings()
    {
        // ParseCores: the first entry has "installed", so it is not Installable, and it has no
        // "boards", so its Devices list is empty. The second has no "installed", and its one board
        // becomes a device with that fqbn.
        var cores = ArduinoHelper.ParseCores(System.Text.Json.Nodes.JsonNode.Parse(
            """[{"id":"a:b","installed":"1.0","latest":"1.1","name":"AB"},{"id":"c:d","latest":"2","name":"CD","boards":[{"name":"Dee","fqbn":"c:d:dee"}]}]""")).ToList();
        Assert.False(cores[0].Installable);
        Assert.Empty(cores[0].Devices);
        Assert.True(cores[1].Installable);
        Assert.Equal("c:d:dee", cores[1].Devices[0].Fqbn);

        // ParsePorts joins the address with the matching board's name, or with the protocol label
        // when there is no matching board, as for /dev/ttyACM1.
        var ports = ArduinoHelper.ParsePorts(System.Text.Json.Nodes.JsonNode.Parse(
            """[{"port":{"address":"/dev/ttyUSB0","protocol_label":"Serial Port (USB)"},"matching_boards":[{"name":"Arduino Uno"}]},{"port":{"address":"/dev/ttyACM1","protocol_label":"Serial Port (USB)"}}]"""));
        Assert.Equal(new[] { "/dev/ttyUSB0 Arduino Uno", "/dev/ttyACM1 Serial Port (USB)" }, ports);
    }

    [AvaloniaFact]
    public async Task NewSketchOpensAsArduinoProject()
    {
        // The sketch file is expected to be named after its folder, so the folder BlinkSketch
        // gives BlinkSketch.ino.
        var folder = Path.Combine(_dir, "BlinkSketch");
        Directory.CreateDirectory(folder);
        await ArduinoHelper.CreateSketchAsync(folder);
        Assert.Contains("void loop()", File.ReadAllText(Path.Combine(folder, "BlinkSketch.ino")));
        // Creating the sketch also adds the folder as an Arduino project entry, and Single fails
        // if it is missing or was added twice.
        var sketch = MainDock.ProjectFiles.ProjectEntries.OfType<ProjectRootArduino>().Single(x => x.FullPath == folder);
        Assert.Equal(FileType.Arduinoproj, sketch.Type);
        Assert.NotNull(sketch.Search("BlinkSketch.ino"));
        // The entry is removed, so later tests that read ProjectEntries don't find this sketch.
        MainDock.ProjectFiles.ProjectEntries.Remove(sketch);
    }
}
