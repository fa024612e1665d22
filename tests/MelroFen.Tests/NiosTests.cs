/*
 * Drives processor system generation and software projects against toolchain scripts in the stubs
 * folder beside the solution. Each test instance gets its own folder under the test home, and the
 * constructor points the board environment variable and the Quartus path option at that folder and
 * the stubs before the test runs. Dispose disconnects the JTAG monitor, clears the active project
 * and kills any program left on the simulated board. MakeProject writes a project with a fixed
 * .sopcinfo and makes it active. CreateSoftwareAsync builds a software project from it, which the
 * build, download and refresh tests then exercise through NiosHelper.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models.ProjectFiles;
using MelroFen.NIOS;
using MelroFen.ViewModels.Windows;
using Xunit;

namespace MelroFen.Tests;

/// <summary>
/// Area H: Nios II processor systems and software, run against the Nios II EDS stand-ins in
/// stubs/intelFPGA_lite/18.1/nios2eds (host gcc, a simulated board in NIOS2_BOARD_DIR).
/// </summary>
public class NiosTests : IDisposable
{
    /// <summary>
    /// Resolved once for the whole run by walking up from the output folder.
    /// </summary>
    internal static readonly string Stubs = FindStubs();
    /// <summary>
    /// The random eight-character suffix keeps the folders of separate test instances apart.
    /// </summary>
    private readonly string _dir = Path.Combine(TestAppBuilder.Home, "nios-" + Guid.NewGuid().ToString("N")[..8]);

    public NiosTests()
    {
        Directory.CreateDirectory(_dir);
        // Each instance sets this so the simulated board keeps its state, including the pid file
        // that StopBoard reads, inside this test's folder.
        Environment.SetEnvironmentVariable("NIOS2_BOARD_DIR", Path.Combine(_dir, "board"));
        Global.Options.QuartusPath = Path.Combine(Stubs, "intelFPGA_lite", "18.1", "quartus");
        Global.Options.SelectedHardware = "Auto";
        Global.Options.CppLspActivated = false;
    }

    public void Dispose()
    {
        // Resets the shared static state so the next test starts without this test's connection or
        // project.
        MainDock.NiosJtagMonitor.Disconnect();
        MainDock.ProjectFiles.ActiveProject = null;
        StopBoard(_dir);
    }

    /// <summary>
    /// Ends the program that nios2-download left running on the simulated board.
    /// </summary>
    internal static void StopBoard(string dir)
    {
        var pid = Path.Combine(dir, "board", "pid");
        // Runs kill with the trimmed pid and waits for it to finish, so the process is gone before
        // the next test starts.
        if (File.Exists(pid)) Process.Start("kill", File.ReadAllText(pid).Trim())!.WaitForExit();
    }

    private static string FindStubs()
    {
        // If no folder holds the solution, the walk reaches the root, where GetDirectoryName
        // returns null and Path.Combine throws.
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "MelroFen.sln")))
            dir = Path.GetDirectoryName(dir)!;
        return Path.Combine(dir, "stubs");
    }

    /// <summary>
    /// A project "cpu" with the .sopcinfo of a generated system (JTAG UART and pio_0).
    /// </summary>
    internal static ProjectRoot MakeProject(string dir)
    {
        var folder = Path.Combine(dir, "cpu");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "cpu.vhdpproj"), "");
        // The data master sees pio_0 at base 4096, which is 0x1000, the value the software test
        // expects to find in system.h.
        File.WriteAllText(Path.Combine(folder, "NIOS.sopcinfo"), """
            <EnsembleReport name="NIOSDuino_Core" deviceFamily="MAX 10">
             <module name="nios2_gen2_0" kind="altera_nios2_gen2"><interface name="data_master">
              <memoryBlock><moduleName>pio_0</moduleName><baseAddress>4096</baseAddress></memoryBlock>
             </interface></module>
             <module name="jtag_uart_0" kind="altera_avalon_jtag_uart"/>
             <module name="pio_0" kind="altera_avalon_pio"/>
            </EnsembleReport>
            """);
        var project = new ProjectRoot(Path.Combine(folder, "cpu.vhdpproj"), true);
        MainDock.ProjectFiles.ActiveProject = project;
        return project;
    }

    internal static async Task<ProjectFolder> CreateSoftwareAsync(ProjectRoot project, string name, bool niosDuino)
    {
        // The generator reads the .sopcinfo beside the project file, and the new folder is looked
        // up under Software/name.
        await new NiosDuinoCreateProject().CreateAsync(project, name, Path.Combine(project.FolderPath, "NIOS.sopcinfo"), niosDuino);
        return (ProjectFolder)project.Search(Path.Combine("Software", name))!;
    }

    private static async Task<string> WaitForAsync(Func<string> text, string expected)
    {
        // Polls up to 100 times at 100 ms, about ten seconds, and returns the last text whether or
        // not it matched, leaving the assertion to the caller.
        for (int i = 0; i < 100 && !text().Contains(expected); i++) await Task.Delay(100);
        return text();
    }

    [AvaloniaFact]
    public void CreatesProcessorSystemWithTheCheckedPeripherals()
    {
        var project = MakeProject(_dir);
        // The default board must be the MAX10 one. With Outputs checked, eight I/Os, UART 1 at
        // 115200 and SPI unchecked, the .qsys must give pio_0 width 8, a uart_0 baud, a pio_2
        // module and no SPI module or connection.
        var vm = new NiosConfigurationViewModel { Name = "Cpu" };
        Assert.Equal("MelroFen Core MAX10", vm.Board.BoardName);
        vm.Board.Items.First(x => x.Name == "Outputs").IsChecked = true;
        vm.Board.Items.First(x => x.Name == "I/Os").Amount = 8;
        vm.Board.Items.First(x => x.Name == "UART 1").Amount = 115200;
        vm.Board.Items.First(x => x.Name == "SPI").IsChecked = false;
        vm.Create(new Window());

        var folder = Path.Combine(project.FolderPath, "Libraries", "Cpu");
        var qsys = new XmlDocument();
        qsys.Load(Path.Combine(folder, "Cpu_Core.qsys"));
        Assert.Equal("8", qsys.SelectSingleNode("//module[@name='pio_0']/parameter[@name='width']/@value")!.Value);
        Assert.Equal("115200", qsys.SelectSingleNode("//module[@name='uart_0']/parameter[@name='baud']/@value")!.Value);
        Assert.NotNull(qsys.SelectSingleNode("//module[@name='pio_2']"));
        Assert.Null(qsys.SelectSingleNode("//module[@name='spi_0']"));
        Assert.Null(qsys.SelectSingleNode("//connection[starts-with(@end,'spi_0')]"));
        // The eight I/Os appear as an INOUT vector from 7 downto 0, and no SPI or second UART
        // ports are generated.
        var vhdp = File.ReadAllText(Path.Combine(folder, "Cpu_Core.vhdp"));
        Assert.Contains("Component Cpu_Core_Interface", vhdp);
        Assert.Contains("pio_export : INOUT STD_LOGIC_VECTOR(7 downto 0)", vhdp);
        Assert.DoesNotContain("spi_", vhdp);
        Assert.DoesNotContain("uart1_", vhdp);
        Assert.True(File.Exists(Path.Combine(folder, "avalon_pwm.v")));
        Assert.NotNull(project.Search(Path.Combine("Libraries", "Cpu", "Cpu_Core.vhdp"), true));

        // The same name again leaves the existing system as it was.
        var again = new NiosConfigurationViewModel { Name = "Cpu" };
        // Creating again under an existing name leaves the files untouched, which the test checks
        // by comparing the whole .vhdp text.
        again.Board.Items.First(x => x.Name == "I/Os").IsChecked = false;
        again.Create(new Window());
        Assert.Equal(vhdp, File.ReadAllText(Path.Combine(folder, "Cpu_Core.vhdp")));
    }

    [AvaloniaFact]
    public void Cyc1000SystemSetsUartBaudAndKeepsThePll()
    {
        MakeProject(_dir);
        var vm = new NiosConfigurationViewModel { Name = "Small" };
        // The CYC1000 board offers no internal ADC item. Its UART 1 setting lands on uart_0, no
        // uart_1 is made, and the PLL's locked port stays in use.
        vm.Board = vm.Boards.First(x => x.BoardName == "CYC1000");
        Assert.DoesNotContain(vm.Board.Items, x => x.Name == "Internal ADC");
        vm.Board.Items.First(x => x.Name == "UART 1").Amount = 57600;
        vm.Create(new Window());

        var qsys = new XmlDocument();
        qsys.Load(Path.Combine(MainDock.ProjectFiles.ActiveProject!.FolderPath, "Libraries", "Small", "Small_Core.qsys"));
        Assert.Equal("57600", qsys.SelectSingleNode("//module[@name='uart_0']/parameter[@name='baud']/@value")!.Value);
        Assert.Null(qsys.SelectSingleNode("//module[@name='uart_1']"));
        Assert.Equal("PORT_USED", qsys.SelectSingleNode("//parameter[@name='PORT_LOCKED']/@value")!.Value);
    }

    [AvaloniaFact]
    public async Task CreatesSoftwareProjectAndMakesDownloadsAndTalksOverJtag()
    {
        var project = MakeProject(_dir);
        // Creating the software sets the project's SoftwareStartPath and generates a BSP whose
        // system.h carries pio_0's base as 0x1000.
        var folder = await CreateSoftwareAsync(project, "Hello", false);
        var path = folder.FolderPath;
        Assert.Equal(Path.Combine("Software", "Hello"), project.Properties.SoftwareStartPath);
        Assert.True(File.Exists(Path.Combine(path, "generated_bsp", "system.h")));
        Assert.Contains("PIO_0_BASE 0x1000", File.ReadAllText(Path.Combine(path, "generated_bsp", "system.h")));
        // Make is possible right away, but download only becomes possible after make all and stops
        // again after make clean.
        Assert.True(NiosHelper.CanMake(folder));
        Assert.False(NiosHelper.CanDownload(folder));
        var commands = JsonDocument.Parse(File.ReadAllText(Path.Combine(path, "compile_commands.json"))).RootElement;
        Assert.EndsWith("Hello.cpp", commands[0].GetProperty("file").GetString());

        // The test treats the first item of the returned tuple as the success flag.
        Assert.True((await NiosHelper.ExecuteNiosCommandAsync(path, "make all", "make")).Item1);
        Assert.True(NiosHelper.CanDownload(folder));
        // The mem_init_generate target is read from the Makefile and yields a hex image named
        // after the project.
        Assert.Contains("mem_init_generate", NiosHelper.GetMakeTargets(path));
        Assert.True((await NiosHelper.ExecuteNiosCommandAsync(path, "make mem_init_generate", "make")).Item1);
        Assert.True(File.Exists(Path.Combine(path, "mem_init", "Hello.hex")));

        // The download connects the JTAG monitor. The simulated board prints a greeting and echoes
        // sent text with a counter, both polled through WaitForAsync.
        Assert.True(await NiosHelper.DownloadAsync(folder));
        var monitor = MainDock.NiosJtagMonitor;
        Assert.True(monitor.IsConnected);
        Assert.Contains("Hello from Nios II!", await WaitForAsync(() => monitor.OutputDocument.Text, "Hello from Nios II!"));
        monitor.SendText("x=1.5");
        Assert.Contains("Received 1: x=1.5", await WaitForAsync(() => monitor.OutputDocument.Text, "Received 1"));

        Assert.True((await NiosHelper.ExecuteNiosCommandAsync(path, "make clean", "clean")).Item1);
        Assert.False(NiosHelper.CanDownload(folder));
    }

    [AvaloniaFact]
    public async Task NiosDuinoProjectBuildsWithItsBspFromTheSettings()
    {
        var project = MakeProject(_dir);
        var folder = await CreateSoftwareAsync(project, "Blinky", true);
        var path = folder.FolderPath;
        // With niosDuino true, settings.bsp points at the .sopcinfo two folders up, an arduino
        // folder is added and make all produces the .elf.
        Assert.Contains("<SopcDesignFile>../../NIOS.sopcinfo</SopcDesignFile>", File.ReadAllText(Path.Combine(path, "settings.bsp")));
        Assert.True(File.Exists(Path.Combine(path, "Blinky.cpp")));
        Assert.True(File.Exists(Path.Combine(path, "generated_bsp", "public.mk")));
        Assert.NotNull(folder.Search("arduino"));
        Assert.True((await NiosHelper.ExecuteNiosCommandAsync(path, "make all", "make")).Item1);
        Assert.True(File.Exists(Path.Combine(path, "Blinky.elf")));
    }

    [AvaloniaFact]
    public async Task RefreshesMakefileAndCompileCommandsWithNewSources()
    {
        var project = MakeProject(_dir);
        var folder = await CreateSoftwareAsync(project, "App", false);
        File.WriteAllText(Path.Combine(folder.FolderPath, "util.c"), "int twice(int x) { return 2 * x; }\n");
        folder.AddFile("util.c");
        // Deleting the BSP folder forces GenerateBspAsync to rebuild it before the Makefile and
        // compile commands are refreshed to take in the new util.c.
        Directory.Delete(Path.Combine(folder.FolderPath, "generated_bsp"), true);

        Assert.True(await NiosHelper.GenerateBspAsync(folder.FolderPath));
        NiosHelper.RefreshMakeFile(project);
        NiosHelper.RefreshCompileCommands(folder);
        var makefile = Path.Combine(folder.FolderPath, "Makefile");
        // The Makefile may be rewritten asynchronously, so the test polls up to about ten seconds
        // for util.c before it checks the C_SRCS line.
        for (int i = 0; i < 100 && !File.ReadAllText(makefile).Contains("util.c"); i++) await Task.Delay(100);
        Assert.Contains("C_SRCS := util.c", File.ReadAllText(makefile));
        var commands = File.ReadAllText(Path.Combine(folder.FolderPath, "compile_commands.json"));
        Assert.Contains("nios2-elf-gcc", commands);
        Assert.Contains("util.c", commands);
    }

    [AvaloniaFact]
    public async Task BspCreationFailsWithoutTheSopcInfo()
    {
        var project = MakeProject(_dir);
        // Without the .sopcinfo the software folder is still returned, but no Makefile is written
        // and CanMake is false.
        File.Delete(Path.Combine(project.FolderPath, "NIOS.sopcinfo"));
        var folder = await CreateSoftwareAsync(project, "Lost", false);
        Assert.False(File.Exists(Path.Combine(folder.FolderPath, "Makefile")));
        Assert.False(NiosHelper.CanMake(folder));
        // RunJobs runs the queued UI-thread work so that the error written to the Output pane can
        // be read here.
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("NIOS.sopcinfo' not found", MainDock.Output.OutputDocument.Text);
    }
}
