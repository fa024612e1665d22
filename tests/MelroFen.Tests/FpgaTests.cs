/*
 * Exercises pin assignment, Quartus compilation and programming against the program tree under
 * stubs/. It checks the log of the commands those programs ran, the files they wrote and the text
 * in the Output panel. Each test instance gets a fresh folder, and the constructor points
 * QUARTUS_STUB_LOG, QuartusPath and the programmer options at it, while Dispose clears the log
 * variable and the active project. MakeProject writes a generated VHDL file and makes the project
 * active. LoadAsync loads the shared CompilationViewModel for it, and MakeCompiledProject adds the
 * files a compile would leave, so programming can run without compiling first.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Avalonia.Input;
using Avalonia.Threading;
using MelroFen.Create;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models;
using MelroFen.Models.CruviExtensions;
using MelroFen.Models.ProjectFiles;
using MelroFen.ViewModels.Controls.CruviExtensions;
using MelroFen.ViewModels.Windows;
using MelroFen.Views.Controls.CruviExtensions;
using MelroFen.Views.Windows;
using Xunit;

namespace MelroFen.Tests;

/// <summary>
/// Area E: pin assignment, Quartus compile and programming, run against the Quartus stand-in
/// tree in stubs/ (its programs log their arguments to QUARTUS_STUB_LOG).
/// </summary>
public class FpgaTests : IDisposable
{
    /// <summary>
    /// Found by walking up from the output folder to the one that holds MelroFen.sln; past the file
    /// system root GetDirectoryName returns null and Path.Combine throws.
    /// </summary>
    private static readonly string Stubs = FindStubs();
    /// <summary>
    /// xUnit builds a new instance for each test, and the first eight hex digits of a new Guid give
    /// each one its own folder.
    /// </summary>
    private readonly string _dir = Path.Combine(TestAppBuilder.Home, "fpga-" + Guid.NewGuid().ToString("N")[..8]);
    private readonly string _log;

    public FpgaTests()
    {
        Directory.CreateDirectory(_dir);
        _log = Path.Combine(_dir, "quartus.log");
        // Environment variables are process-wide, so every Quartus program started during the test
        // logs to this instance's file until Dispose clears it.
        Environment.SetEnvironmentVariable("QUARTUS_STUB_LOG", _log);
        Global.Options.QuartusPath = Path.Combine(Stubs, "intelFPGA_lite", "18.1", "quartus");
        // With the cable left at "Auto", the programming command line uses "-c 1", as the
        // long-term programming test shows.
        Global.Options.SelectedHardware = "Auto";
        Global.Options.LongTermProgramming = false;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("QUARTUS_STUB_LOG", null);
        MainDock.ProjectFiles.ActiveProject = null;
    }

    private static string FindStubs()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "MelroFen.sln")))
            dir = Path.GetDirectoryName(dir)!;
        return Path.Combine(dir, "stubs");
    }

    /// <summary>
    /// Reads as empty before any Quartus program has written to the log.
    /// </summary>
    private string Log => File.Exists(_log) ? File.ReadAllText(_log) : "";

    /// <summary>
    /// A project "blink" whose generated VHDL has the ports CLK and led(1 downto 0).
    /// </summary>
    private ProjectRoot MakeProject(string fpga = "MAX1000")
    {
        var folder = Path.Combine(_dir, "blink");
        Directory.CreateDirectory(Path.Combine(folder, "Generated"));
        // Ports CLK and a two-bit led vector, which the board lists as the signals CLK, led[0] and
        // led[1].
        File.WriteAllText(Path.Combine(folder, "Generated", "blink.vhd"),
            "ENTITY blink IS\nPORT (\n  CLK : IN STD_LOGIC; -- clock\n  led : OUT STD_LOGIC_VECTOR(1 downto 0)\n);\nEND blink;\n");
        File.WriteAllText(Path.Combine(folder, "blink.vhdpproj"), "");
        var project = new ProjectRoot(Path.Combine(folder, "blink.vhdpproj"), true);
        project.Properties.SelectedFpga = fpga;
        // Making the project active is what lets the compile and programming helpers find it
        // without being passed the project.
        MainDock.ProjectFiles.ActiveProject = project;
        return project;
    }

    private static async Task<CompileViewModel> LoadAsync(ProjectRoot project)
    {
        // The compile view model is global, so each call reloads the same object for the given
        // project.
        var vm = Global.CompilationViewModel;
        await vm.LoadAsync();
        await vm.VhdlCreatedAsync(project, true);
        return vm;
    }

    private static async Task WaitAsync(Func<bool> done)
    {
        // At most 400 rounds of 25 ms, which is ten seconds, with dispatcher jobs run between
        // checks.
        for (int i = 0; i < 400 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task CompileWritesPinsIntoQsfAndRunsQuartusShell()
    {
        var project = MakeProject();
        var vm = await LoadAsync(project);
        Assert.Equal("MAX1000", vm.SelectedFpga!.Header);
        // Each bit of a vector becomes its own signal, so led(1 downto 0) yields led[0] and
        // led[1].
        Assert.Equal(new[] { "CLK", "led[0]", "led[1]" }, vm.SelectedFpga.Signals.Select(x => x.Name));
        Assert.False(vm.IsLoading);

        var fpga = vm.SelectedFpga;
        // Linking pin H6 to the first signal, CLK, marks the view model dirty.
        fpga.Connect(fpga.AvailableFpgaPins["H6"], fpga.Signals[0]);
        Assert.True(vm.IsDirty);

        var window = new CompileWindow();
        window.Show();
        await vm.CompileCommand.Execute(window);
        // Compilation runs in the background, and the .sof file written by the compile step marks
        // that it has finished.
        await WaitAsync(() => File.Exists(Path.Combine(project.ProjectPath, "output_files", "blink.sof")));

        var qsf = File.ReadAllText(Path.Combine(project.ProjectPath, "blink.qsf"));
        Assert.Contains("set_location_assignment PIN_H6 -to CLK", qsf);
        Assert.Contains("set_global_assignment -name DEVICE 10M08SAU169C8G", qsf);
        Assert.Contains("VHDL_FILE \"Generated/blink.vhd\"", qsf);
        // Saved links are stored on the project as "signal=pin" strings.
        Assert.Equal(new[] { "CLK=H6" }, project.Pins);
        Assert.Contains("quartus_sh --flow compile blink", Log);
        Assert.True(File.Exists(Path.Combine(project.ProjectPath, "output_files", "blink.fit.summary")));
        Assert.Contains("Quartus Prime Shell was successful", MainDock.Output.OutputDocument.Text);
        // A successful compile also saves the links and closes the window.
        Assert.False(vm.IsDirty);
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public async Task SavedConnectionsAndSettingsComeBackOnLoad()
    {
        var project = MakeProject("MAX10");
        var vm = await LoadAsync(project);
        var fpga = vm.SelectedFpga!;
        // MAX10 offers an I/O voltage setting, which is saved and read back below.
        Assert.True(fpga.CanSetIoVoltage);
        fpga.Connect(fpga.AvailableFpgaPins["A8"], fpga.AvailableSignals["led[1]"]);
        vm.SelectedIoVoltage = "1.8V";
        vm.OptimizationModeIndex = 5;
        vm.ConfigurationModeIndex = 1;
        await vm.Save();
        Assert.False(vm.IsDirty);

        vm = await LoadAsync(project);
        fpga = vm.SelectedFpga!;
        Assert.Equal("led[1] + A8", Assert.Single(fpga.Connections).ToString());
        // A linked signal leaves the free Signals list, and its pin leaves FpgaPins.
        Assert.Equal(new[] { "CLK", "led[0]" }, fpga.Signals.Select(x => x.Name));
        Assert.DoesNotContain(fpga.AvailableFpgaPins["A8"], fpga.FpgaPins);
        Assert.Equal(("1.8V", 5, 1), (vm.SelectedIoVoltage, vm.OptimizationModeIndex, vm.ConfigurationModeIndex));
        Assert.False(vm.IsDirty);

        // A link whose signal is gone from the design is dropped.
        project.Pins.Add("gone=B4");
        vm = await LoadAsync(project);
        Assert.Single(vm.SelectedFpga!.Connections);
    }

    [AvaloniaFact]
    public async Task BoardPinClickAndEnterLinkAndSeparateSplits()
    {
        var project = MakeProject();
        var vm = await LoadAsync(project);
        var window = new CompileWindow();
        window.Show();
        var fpga = vm.SelectedFpga!;
        fpga.SelectedSignal = fpga.AvailableSignals["led[0]"];
        // A click on the pin in the board drawing selects it; Enter then links it.
        var pinButton = window.GetVisualDescendants().OfType<Button>().First(x => x.DataContext == fpga.AvailableFpgaPins["D8"]);
        // Three pixels inside the button's corner, converted into window coordinates for the mouse
        // events.
        var point = pinButton.TranslatePoint(new Point(3, 3), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Assert.Same(fpga.AvailableFpgaPins["D8"], fpga.SelectedPin);
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        var connection = Assert.Single(fpga.Connections);
        Assert.Equal("led[0] + D8", connection.ToString());
        // The pin records the linked signal as its Connection.
        Assert.Same(connection.Signal, fpga.AvailableFpgaPins["D8"].Connection);

        // Separating the link frees the pin and returns the signal, so all three signals are
        // unlinked again.
        connection.Seperate();
        Assert.Empty(fpga.Connections);
        Assert.Null(fpga.AvailableFpgaPins["D8"].Connection);
        Assert.Equal(3, fpga.Signals.Count);
        vm.IsDirty = false;
        window.Close();
    }

    [AvaloniaFact]
    public async Task NewFpgaBoardIsSavedAndListed()
    {
        MakeProject();
        var window = new NewFpgaWindow();
        window.Show();
        // The dialog's Save button is found by its caption.
        var save = window.GetVisualDescendants().OfType<Button>().First(x => (string?)x.Content == "Save");
        // Empty fields: the message shows on the dialog, the first time too.
        save.Command!.Execute(save.CommandParameter);
        // The error appears as a notification card on the dialog, and the test waits for it before
        // reading the text.
        await WaitAsync(() => window.GetVisualDescendants().OfType<Avalonia.Controls.Notifications.NotificationCard>().Any());
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), x => x.Text == "Display Name missing");
        var boxes = window.GetVisualDescendants().OfType<TextBox>().ToList();
        // The text boxes are filled in visual order: display name, family, model and pin list.
        foreach (var (box, text) in boxes.Zip(new[] { "Test Board", "Cyclone IV E", "EP4CE6E22C8", "A, B[0-2]" }))
            box.Text = text;
        save.Command!.Execute(save.CommandParameter);
        await WaitAsync(() => !window.IsVisible);

        var file = Path.Combine(Global.CustomFpgaDirectory, "Test Board.xml");
        Assert.True(File.Exists(file));
        var board = Global.CompilationViewModel.Fpgas.Single(x => x.Header == "Test Board");
        // The pin list "A, B[0-2]" expands into A, B0, B1 and B2.
        Assert.Equal(new[] { "A", "B0", "B1", "B2" }, board.AvailableFpgaPins.Keys);
        Assert.Equal(("Cyclone IV E", "EP4CE6E22C8"), (board.BoardFamily, board.BoardModel));
        // The saved board file is deleted so that it does not show up in other tests' board lists.
        File.Delete(file);
    }

    [AvaloniaFact]
    public async Task BoardWithCruviConnectorsSurvivesSaveAndLoad()
    {
        // The bundled MAX10 board is saved to a copy and loaded again.
        var board = await FpgaModelSerializer.LoadFpgaAsync(Path.Combine(CompileViewModel.BoardDirectory, "MAX10.xml"));
        var file = Path.Combine(_dir, "copy.xml");
        await FpgaModelSerializer.SaveFpgaAsync(file, board);
        var copy = await FpgaModelSerializer.LoadFpgaAsync(file);

        Assert.Equal(board.AvailableFpgaPins.Keys, copy.AvailableFpgaPins.Keys);
        Assert.Equal("CLK 12MHz", copy.AvailableFpgaPins["H6"].Description);
        Assert.True(copy.CanSetIoVoltage);
        Assert.Equal(board.CruviLsInterfaces[0].AvailablePins.Keys, copy.CruviLsInterfaces[0].AvailablePins.Keys);
        // After loading, the Cruvi LS pin SCL is the same object as board pin M4, not a separate
        // copy.
        Assert.Same(copy.AvailableFpgaPins["M4"], copy.CruviLsInterfaces[0].AvailablePins["SCL"]);
        Assert.Equal(16, Assert.Single(copy.CruviHsInterfaces).AvailablePins.Count);
    }

    [AvaloniaFact]
    public async Task CruviExtensionConnectsMovesAndLinksSignalGroups()
    {
        var project = MakeProject("MAX10");
        var vm = await LoadAsync(project);
        var fpga = vm.SelectedFpga!;
        var ls = fpga.CruviLsInterfaces[0];
        // Connecting an extension by name creates its view model on the interface and marks the
        // project dirty.
        ls.ConnectNewExtension("LevelShifterExtension");
        var extension = Assert.IsType<LevelShifterExtensionViewModel>(ls.Extension);
        // The extension's H1 pin maps to the interface's SCL pin.
        Assert.Same(ls.AvailablePins["SCL"], extension.TranslatedCruviPins["H1"]);
        Assert.Same(ls.DisconnectMenuItem, ls.InterfaceMenu[0]);
        Assert.True(vm.IsDirty);

        foreach (var name in new[] { "Shift_H1", "Shift_H2", "Other" })
            fpga.InsertSignalModel(new CompileSignalModel(name));
        var connect = new ConnectCruviViewModel(ls);
        var group = Assert.Single(connect.Items);
        Assert.Equal(("Shift", "Shift_H1, Shift_H2"), (group.Name, group.ToString()));
        connect.SelectedItems.Add(group);
        var window = new ConnectCruviWindow { DataContext = connect };
        window.Show();
        // Each signal in the group is linked through its suffix: H1 maps to SCL and then to board
        // pin M4, and H2 maps to N4.
        connect.Connect(window);
        Assert.Equal(new[] { "Shift_H1 + M4", "Shift_H2 + N4" }, fpga.Connections.Select(x => x.ToString()));

        // The extension's own pins are drawn and a click selects one for linking.
        ls.ConnectNewExtension("WifiExtension");
        var compileWindow = new CompileWindow();
        compileWindow.Show();
        Dispatcher.UIThread.RunJobs();
        var txd = compileWindow.GetVisualDescendants().OfType<WifiExtensionView>().Single()
            .GetVisualDescendants().OfType<Button>().Single(x => x.DataContext == ls.AvailablePins["D0"]);
        // The extension's pins are drawn as 10 × 10 buttons, and a click at their centre selects
        // the pin.
        Assert.Equal(new Size(10, 10), txd.Bounds.Size);
        var point = txd.TranslatePoint(new Point(5, 5), compileWindow)!.Value;
        compileWindow.MouseDown(point, MouseButton.Left);
        compileWindow.MouseUp(point, MouseButton.Left);
        Assert.Same(ls.AvailablePins["D0"], fpga.SelectedPin);

        fpga.CruviHsInterfaces[0].ConnectNewExtension("CameraExtension");
        Assert.IsType<CameraExtensionViewModel>(fpga.CruviHsInterfaces[0].Extension);
        // Disconnecting removes the extension and takes the Disconnect entry out of the interface
        // menu.
        ls.Disconnect();
        Assert.Null(ls.Extension);
        Assert.DoesNotContain(ls.DisconnectMenuItem, ls.InterfaceMenu);
        vm.IsDirty = false;
        compileWindow.Close();
    }

    /// <summary>
    /// Writes a .qsf and the .sof and .pof outputs that a compile leaves, so the programming tests
    /// can run without compiling first.
    /// </summary>
    private ProjectRoot MakeCompiledProject(string fpga)
    {
        var project = MakeProject(fpga);
        File.WriteAllText(Path.Combine(project.ProjectPath, "blink.qsf"), "set_global_assignment -name FAMILY \"MAX 10\"\n");
        var output = Path.Combine(project.ProjectPath, "output_files");
        Directory.CreateDirectory(output);
        File.WriteAllText(Path.Combine(output, "blink.sof"), "sof");
        File.WriteAllText(Path.Combine(output, "blink.pof"), "pof");
        return project;
    }

    [AvaloniaFact]
    public async Task VolatileProgrammingSendsSofAndReportsMissingCable()
    {
        MakeCompiledProject("MAX1000");
        // A named cable is passed to quartus_pgm unchanged after -c.
        Global.Options.SelectedHardware = "USB-Blaster [1-1]";
        await ProgrammerHelper.DownloadDesignAsync();
        Assert.Contains("quartus_pgm -c USB-Blaster [1-1] -m JTAG -o P;blink.sof", Log);
        // The programmer's result is reported asynchronously in the status bar, so the test waits
        // for it.
        await WaitAsync(() => Global.MainWindowViewModel.StatusText == "Finished with errors");
        Assert.Contains("Programming hardware cable not detected", MainDock.Output.OutputDocument.Text);
        Assert.Equal("Finished with errors", Global.MainWindowViewModel.StatusText);
    }

    [AvaloniaFact]
    public async Task LongTermProgrammingConvertsToJicForCycBoardsAndUsesPofElsewhere()
    {
        var project = MakeCompiledProject("CYC5000");
        Global.Options.LongTermProgramming = true;
        await ProgrammerHelper.DownloadDesignAsync();
        // On a CYC5000, long-term programming first converts the .sof to a .jic for the EPCQ64A
        // flash and then programs that .jic with IPV.
        Assert.Contains("quartus_cpf -s 5CEBA2 --device EPCQ64A -m ASx4 -c blink.sof blink.jic", Log);
        Assert.Contains("quartus_pgm -c 1 -m JTAG -o IPV;blink.jic", Log);
        Assert.True(File.Exists(Path.Combine(project.ProjectPath, "output_files", "blink.jic")));

        // The log is cleared so that the next assertion sees only the second run.
        File.Delete(_log);
        project.Properties.SelectedFpga = "MAX1000";
        await ProgrammerHelper.DownloadDesignAsync();
        // A board that is not a CYC board gets no conversion, and its .pof is sent with a single
        // quartus_pgm call.
        Assert.Equal("quartus_pgm -c 1 -m JTAG -o P;blink.pof\n", Log);
    }

    [AvaloniaFact]
    public async Task FailedJicConversionSkipsFlashing()
    {
        var project = MakeCompiledProject("CYC1000");
        Global.Options.LongTermProgramming = true;
        // A .jic that is a folder can't be written, so quartus_cpf fails.
        Directory.CreateDirectory(Path.Combine(project.ProjectPath, "output_files", "blink.jic"));
        await ProgrammerHelper.DownloadDesignAsync();
        Assert.Contains("quartus_cpf -s 10CL010Y --device EPCQ16A -c blink.sof blink.jic", Log);
        // After the failed conversion, quartus_pgm is never started.
        Assert.DoesNotContain("quartus_pgm", Log);
    }

    [AvaloniaFact]
    public async Task CableListKeepsNumberedLinesOnly()
    {
        // The configured Quartus tree lists no cable, so only "Auto" remains.
        Assert.Equal(new[] { "Auto" }, await ProgrammerHelper.GetAvailableDevicesAsync());

        // A programmer that sees a cable: Info and Error lines around one numbered entry.
        var bin = Path.Combine(_dir, "quartus", "bin");
        Directory.CreateDirectory(bin);
        var tool = Path.Combine(bin, "quartus_pgm");
        // The script prints an Info line, a blank line, one numbered cable line and an Error line.
        // Only the numbered line is kept, without its "1) ".
        File.WriteAllText(tool, "#!/bin/sh\necho 'Info: Running Quartus Prime Programmer'\necho ''\necho '1) USB-Blaster [1-1]'\necho 'Error (213019): Cannot scan chain 2'\n");
        // The script needs the execute bit to run as a program on Unix-like systems.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Global.Options.QuartusPath = Path.Combine(_dir, "quartus");
        Assert.Equal(new[] { "Auto", "USB-Blaster [1-1]" }, await ProgrammerHelper.GetAvailableDevicesAsync());
        // LastDevices keeps the most recent result for later readers.
        Assert.Equal(new[] { "Auto", "USB-Blaster [1-1]" }, ProgrammerHelper.LastDevices);
    }

    [AvaloniaFact]
    public async Task RestartJtagServerReportsInOutput()
    {
        Assert.True(await ProgrammerHelper.RestartJtagServerAsync(false));
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("JTAG Server restarted!", MainDock.Output.OutputDocument.Text);
    }

    [AvaloniaFact]
    public async Task ProgrammerGuiStartsInOutputFiles()
    {
        var project = MakeCompiledProject("MAX1000");
        // Subscribing is what runs the reactive command.
        ProgrammerHelper.OpenProgrammerCommand.Execute().Subscribe();
        await WaitAsync(() => Log.Contains("quartus_pgmw"));
        await WaitAsync(() => MainDock.Output.OutputDocument.Text.Contains("quartus_pgmw (stand-in"));
        Assert.Contains("started in " + Path.Combine(project.ProjectPath, "output_files"), MainDock.Output.OutputDocument.Text);
    }

    [AvaloniaFact]
    public void FitterSummaryIsPrintedInTwoColumns()
    {
        var project = MakeProject();
        var output = Path.Combine(project.ProjectPath, "output_files");
        Directory.CreateDirectory(output);
        File.WriteAllText(Path.Combine(output, "blink.fit.summary"), "Fitter Status : Successful\r\nFamily : MAX 10\r\n");
        // The summary's CRLF lines are printed as two aligned columns: "Family :" is 8 characters,
        // and 43 spaces after it put "MAX 10" at column 51.
        Global.MainWindowViewModel.Summary();
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Family :" + new string(' ', 43) + "MAX 10", MainDock.Output.OutputDocument.Text);
    }

    [AvaloniaFact]
    public async Task QuartusGuisOpenOnTheProject()
    {
        var project = MakeCompiledProject("MAX1000");
        // A .qpf file is written because the Quartus GUI is opened on it.
        File.WriteAllText(Path.Combine(project.ProjectPath, "blink.qpf"), "");
        var vm = Global.MainWindowViewModel;
        foreach (var command in new[] { vm.OpenProjectInQuartusCommand, vm.OpenTimingAnalyzerCommand, vm.OpenLogicAnalyzerCommand, vm.OpenIsspCommand })
            await command.Execute();
        // Each of the four programs adds one line to the log, so the test waits until there are
        // more than four pieces after splitting.
        await WaitAsync(() => Log.Split('\n').Length > 4);
        Assert.Contains("quartus blink.qpf\n", Log);
        // Programs started without arguments still log a space before the newline.
        Assert.Contains("quartus_staw \n", Log);
        Assert.Contains("quartus_stpw \n", Log);
        Assert.Contains("qbnl \n", Log);
    }

    [AvaloniaFact]
    public async Task QipQsysAndBdfFilesOpenWithTheirTools()
    {
        var project = MakeProject();
        // pll.vhd sits next to pll.qip, and opening the .qip starts qmegawiz with that .vhd.
        foreach (var name in new[] { "pll.qip", "pll.vhd", "sys.qsys", "top.bdf" })
            File.WriteAllText(Path.Combine(project.ProjectPath, name), "");
        foreach (var name in new[] { "pll.qip", "sys.qsys", "top.bdf" })
            await MainDock.ProjectFiles.OpenFileAsync(project.AddFile(name));
        // Each tool adds one line to the log, so more than three pieces means all three have
        // started.
        await WaitAsync(() => Log.Split('\n').Length > 3);
        Assert.Contains("qmegawiz pll.vhd\n", Log);
        Assert.Contains("qsys-edit sys.qsys\n", Log);
        Assert.Contains("quartus top.bdf\n", Log);
    }
}
