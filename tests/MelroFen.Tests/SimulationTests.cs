/*
 * Checks waveform viewing, protocol decoders, the testbench assistant and the GHDL and Modelsim
 * runs against real files written under the shared test home. ProjectAsync writes and analyses a
 * project and registers it with MainDock, WriteVcd writes a small VCD, and OpenVcdAsync loads it
 * into a VcdViewModel. Times in the view models are in femtoseconds, so a VCD time of 5 at a 1 ns
 * scale reads back as 5000000. The simulator tests chain their steps in order: the setup assistant
 * saves a .ghdp testbench and opens it, edits go through the document text, and UpdateAsync or
 * RunAsync refreshes the signal lines before they are checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;
using MelroFen.Simulator;
using MelroFen.ViewModels.DockViews;
using MelroFen.ViewModels.Windows;
using Xunit;

namespace MelroFen.Tests;

/// <summary>Area F: simulation and waveforms.</summary>
public class SimulationTests
{
    /// <summary>
    /// VHDP source of a counter with an enable and a reset input; the assistant tests take en and
    /// rst as its inputs, and the GHDL test turns it into a Main.
    /// </summary>
    private const string Counter = """
        Component Counter
        (
          en  : IN STD_LOGIC;
          rst : IN STD_LOGIC;
          cnt : OUT NATURAL range 0 to 255 := 0;
        )
        {
          SIGNAL c : NATURAL range 0 to 255 := 0;
          cnt <= c;
          Process ()
          {
            If (rst = '1') { c <= 0; }
            Elsif (en = '1') { c <= c + 1; }
          }
        }
        """;

    /// <summary>
    /// Plain VHDL design whose led output toggles on every rising clock edge; it is the unit under
    /// test of Testbench.
    /// </summary>
    private const string Blink = """
        library ieee;
        use ieee.std_logic_1164.all;
        entity blink is
          port (clk : in std_logic; led : out std_logic := '0');
        end blink;
        architecture rtl of blink is
          signal state : std_logic := '0';
        begin
          led <= state;
          process (clk) begin
            if rising_edge(clk) then state <= not state; end if;
          end process;
        end rtl;
        """;

    /// <summary>
    /// Portless testbench that drives clk with a 10 ns period until 100 ns and instantiates blink;
    /// its port map is the line the GHDL test breaks.
    /// </summary>
    private const string Testbench = """
        library ieee;
        use ieee.std_logic_1164.all;
        entity tb is
        end tb;
        architecture sim of tb is
          component blink is
            port (clk : in std_logic; led : out std_logic);
          end component;
          signal clk, led : std_logic := '0';
        begin
          dut : blink port map (clk => clk, led => led);
          clk <= not clk after 5 ns when now < 100 ns;
        end sim;
        """;

    /// <summary>
    /// A project in its own folder with the given files, analysed as after loading it.
    /// </summary>
    private static async Task<ProjectRoot> ProjectAsync(string name, params (string File, string Text)[] files)
    {
        // Deletes any folder of the same name left by an earlier run, so that only the given files
        // are in it.
        var dir = Path.Combine(TestAppBuilder.Home, name);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        var root = new ProjectRoot(Path.Combine(dir, name + ".vhdpproj"), false);
        foreach (var (file, text) in files)
        {
            // Each file is on disk before it is added to the project and before analysis reads it.
            File.WriteAllText(Path.Combine(dir, file), text);
            root.AddFile(file);
        }
        // Registers the project in MainDock.ProjectFiles before analysis runs, as it would be
        // after loading.
        MainDock.ProjectFiles.Insert(root);
        await root.AnalyzeAllAsync();
        return root;
    }

    /// <summary>
    /// Writes a VCD (time scale 1 ns) with one 1-bit line per entry, given as "time:value" changes.
    /// </summary>
    private static string WriteVcd(string name, params (string Name, string Changes)[] lines)
    {
        // Header with a 1 ns time scale and one scope named tb, so every line's path reads "/tb"
        // in the viewer.
        var text = new StringBuilder("$timescale\n 1 ns\n$end\n$scope module tb $end\n");
        // Each line gets a one-character identifier counting up from '!': the first line is '!',
        // the second '"', and so on.
        for (var i = 0; i < lines.Length; i++) text.Append($"$var reg 1 {(char)('!' + i)} {lines[i].Name} $end\n");
        text.Append("$upscope $end\n$enddefinitions $end\n");
        // Each "time:value" change becomes the value followed by the line's identifier; for
        // example "5:0" on the first line becomes (5, "0!").
        var changes = lines.SelectMany((l, i) => l.Changes.Split(' ').Select(c => c.Split(':'))
            .Select(c => (Time: long.Parse(c[0]), Text: c[1] + (char)('!' + i))));
        // Changes of all lines are grouped by time and written in ascending order, so a "#10"
        // block holds every change at 10 ns once, as VCD needs increasing timestamps.
        foreach (var group in changes.GroupBy(x => x.Time).OrderBy(x => x.Key))
            text.Append('#').Append(group.Key).Append('\n').AppendJoin("", group.Select(x => x.Text + "\n"));
        // The file goes directly into the test home and is overwritten by a later call with the
        // same name.
        var path = Path.Combine(TestAppBuilder.Home, name);
        File.WriteAllText(path, text.ToString());
        return path;
    }

    private static async Task<VcdViewModel> OpenVcdAsync(string path)
    {
        var vm = new VcdViewModel(new ProjectFile(path));
        await vm.LoadAsync();
        return vm;
    }

    [AvaloniaFact]
    public async Task VcdFileOpensAsLinesInFemtosecondsWithClocksFound()
    {
        // clk changes every 5 ns from 5 ns on; slow changes at uneven times and last at 45 ns.
        var path = WriteVcd("view.vcd",
            ("clk", "5:0 10:1 15:0 20:1 25:0 30:1 35:0"),
            ("slow", "0:0 10:1 15:0 40:1 45:0"));
        var vm = await OpenVcdAsync(path);

        var clk = vm.SignalModels.Single(x => x.Name == "clk");
        var slow = vm.SignalModels.Single(x => x.Name == "slow");
        // A clock whose first change is not at 0 is still found and kept as one period.
        Assert.True(clk.Clk);
        // The changes at 5, 10 and 15 ns, where 1 ns is 1000000 fs.
        Assert.Equal(new long[] { 5000000, 10000000, 15000000 }, clk.SignalLine.Select(x => x.Time));
        Assert.False(slow.Clk);
        Assert.Equal("/tb", slow.Path);
        // The last change of any line, slow falling at 45 ns, sets the end of the view.
        Assert.Equal(45000000, vm.Max);

        // One zoom step doubles ZoomMultiply; the offsets below are the values the view model
        // gives at that zoom.
        vm.ZoomIn();
        vm.XOffsetPlus();
        Assert.Equal(2, vm.ZoomMultiply);
        Assert.Equal(37.5, vm.XOffset);
        vm.XOffsetPlus();
        vm.XOffsetPlus();
        Assert.Equal(50, vm.XOffset); // the view never scrolls past the end
        vm.ResetView();
        Assert.Equal(0, vm.Offset);
    }

    [AvaloniaFact]
    public async Task VcdViewRunsToTheLastTimestampOfTheFile()
    {
        // The data line changes last at 320 ns; the clock goes on to the file's end at 400 ns.
        var clk = string.Join(" ", Enumerable.Range(0, 41).Select(i => $"{i * 10}:{i % 2}"));
        var vm = await OpenVcdAsync(WriteVcd("end.vcd", ("clk", clk), ("data", "0:0 100:1 320:0")));
        Assert.True(vm.SignalModels.Single(x => x.Name == "clk").Clk);
        // 400 ns in femtoseconds: the end is the clock's last change, not the data line's 320 ns.
        Assert.Equal(400000000, vm.Max);
    }

    [AvaloniaFact]
    public async Task DecodersAddedThroughTheDialogDecodeUartSpiAndI2C()
    {
        // UART 'A' (0x41) at 1 Mbaud, SPI 0xA5 sampled on rising clock, I2C address 0x50 write.
        var uart = "0:1 1000:0 2000:1 3000:0 8000:1 9000:0 10000:1";
        // 17 changes from 100 to 260 ns every 10 ns, starting low, give rising edges at 110, 130,
        // … 250: eight edges.
        var spiClock = string.Join(" ", Enumerable.Range(0, 17).Select(i => $"{100 + i * 10}:{i % 2}"));
        // Sampled at those rising edges, mosi reads 1,0,1,0,0,1,0,1, which is 0xA5 MSB first; cs
        // below is low from 95 to 280 around them.
        var spiData = "100:1 120:0 140:1 160:0 180:0 200:1 220:0 240:1";
        // Nine clock pulses, low at 300 + 40i and high at 320 + 40i, so SCL rises at 320, 360, …
        // 640.
        var sclBits = Enumerable.Range(0, 9).SelectMany(i => new[] { $"{300 + i * 40}:0", $"{320 + i * 40}:1" });
        var scl = "0:1 " + string.Join(" ", sclBits);
        // SDA falls at 290 while SCL is high (start), reads 1,0,1,0,0,0,0 at the first seven
        // rising edges (address 0x50), 0 at the eighth (write) and 0 at the ninth (acknowledge),
        // and rises at 700 with SCL high (stop).
        var sda = "0:1 290:0 305:1 345:0 385:1 425:0 465:0 505:0 545:0 585:0 625:0 700:1";
        var vm = await OpenVcdAsync(WriteVcd("decode.vcd", ("tx", uart), ("sclk", spiClock), ("cs", "0:1 95:0 280:1"),
            ("mosi", spiData), ("scl", scl), ("sda", sda)));

        // Adds a decoder the way the dialog does: the type is chosen on the viewer, each named
        // line gets its role, bit order and baud rate are set, then Add; returns null when no
        // decoder was added, otherwise the decoded texts over the whole file joined with " | ".
        string? Decode(string type, params (string Line, string Role)[] roles)
        {
            vm.SelectedItem = type;
            var count = vm.DecoderSettings.Count;
            var dialog = new AddDecoderViewModel(vm);
            foreach (var (line, role) in roles) dialog.Lines.Single(x => x.Line.Name == line).SelectedOption = role;
            // UART bits go LSB first, SPI and I2C bits MSB first; a setting a type lacks is simply
            // not matched.
            foreach (var setting in dialog.Settings.Where(x => x.Label == "MSB")) setting.Setting = type == "UART" ? "LSB First" : "MSB First";
            foreach (var setting in dialog.Settings.Where(x => x.Label == "Baudrate")) setting.Setting = "1000000";
            dialog.Add();
            // A rejected dialog leaves the count unchanged, which the last assertion relies on.
            if (vm.DecoderSettings.Count == count) return null;
            var decoder = vm.DecoderSettings.Last();
            Assert.Equal(type, decoder.Type);
            return string.Join(" | ", decoder.Decode(vm.Max).Select(x => x.Text));
        }

        Assert.Equal("0x41 'A'", Decode("UART", ("tx", "Data")));
        Assert.Equal("0xA5", Decode("SPI", ("mosi", "Data"), ("sclk", "Clock"), ("cs", "Enable")));
        Assert.Equal("S | Addr 0x50 W A | P", Decode("I2C", ("sda", "Data"), ("scl", "Clock")));
        // An SPI decoder without its enable line is not added.
        Assert.Null(Decode("SPI", ("mosi", "Data"), ("sclk", "Clock")));
    }

    [AvaloniaFact]
    public async Task AssistantCreatesTestbenchWhoseStimulusEditsShowInThePreview()
    {
        var root = await ProjectAsync("Assistant", ("Counter.vhdp", Counter));
        var source = (ProjectFileVhdp)root.Search("Counter.vhdp")!;
        var setup = new SimulatorSetupGhdpViewModel(root) { SimulatingFile = source, Frequency = 10000000, TimeToSimulate = 2000000 };
        // Only the component's inputs are offered, in declaration order; the output cnt is not.
        Assert.Equal(new[] { "en", "rst" }, setup.Inputs.SignalList.Select(x => x.Name));
        setup.SelectAllInputs = true;
        // Saving writes Counter_Sim.ghdp into the project folder and opens it as a
        // SimulatorViewModel, which the next lines look up.
        await setup.SaveAsync(new Window());

        var sim = Assert.IsType<SimulatorViewModel>(MainDock.OpenDocuments.Values.Single(x => x.CurrentFile.Header == "Counter_Sim.ghdp"));
        Assert.True(File.Exists(Path.Combine(root.ProjectPath, "Counter_Sim.ghdp")));
        Assert.Contains("Component Counter_tb()", sim.CurrentDocument.Text);
        await sim.UpdateAsync();
        // The clock runs at 10 MHz: half a period low, half high.
        var clk = sim.SignalModels.Single(x => x.Name == "CLK");
        Assert.True(clk.Clk);
        // A 10 MHz clock has a 100 ns period: low at 0, high at 50 ns, and 100 ns ends the first
        // period, all in femtoseconds.
        Assert.Equal(new long[] { 0, 50000000, 100000000 }, clk.SignalLine.Select(x => x.Time));
        // 2 µs in femtoseconds.
        Assert.Equal(2000000000, sim.Max);

        sim.SelectedSignalModel = sim.SignalModels.Single(x => x.Name == "en");
        // HighSignal and LowSignal each add 100 ns of the selected signal at that level.
        sim.TimePeriod = 100;
        sim.TimeUnit = "ns";
        sim.HighSignal();
        sim.LowSignal();
        var en = sim.SignalModels.Single(x => x.Name == "en");
        Assert.False(en.Clk);
        // High from 0 to 100 ns, low from 100 to 200 ns, and the end point at 200 ns.
        Assert.Equal(new[] { (0L, "1"), (100000000L, "0"), (200000000L, "0") }, en.SignalLine.Select(x => (x.Time, x.Data)));
        sim.SelectedSignalModel = en;
        // Repeating turns the high-low pattern into a periodic line, so en is then reported as a
        // clock.
        sim.RepeatSignal();
        Assert.True(sim.SignalModels.Single(x => x.Name == "en").Clk);
        // Durations in periods count whole clock periods.
        sim.SelectedSignalModel = sim.SignalModels.Single(x => x.Name == "rst");
        // SetSignal rewrites the testbench text so that rst is '1' for 3 periods, and the whole
        // document is replaced with the result.
        sim.CurrentDocument.Replace(0, sim.CurrentDocument.TextLength, new LanguageService.VHDP.GHDP.GhdpCodeCreator()
            .SetSignal(sim.CurrentDocument.Text, "rst", "'1'", "3"));
        await sim.UpdateAsync();
        // Three 100 ns periods of the 10 MHz clock end at 300 ns.
        Assert.Equal(300000000, sim.SignalModels.Single(x => x.Name == "rst").SignalLine[^1].Time);
        // An end that is no time shows up to the last change.
        var wait = sim.CurrentDocument.Text.IndexOf("wait for", sim.CurrentDocument.Text.IndexOf("Sim_finished"));
        sim.CurrentDocument.Replace(wait, sim.CurrentDocument.Text.IndexOf(';', wait) - wait, "wait for sim_end");
        await sim.UpdateAsync();
        // With no end time, Max falls back to the last change, rst's 300 ns.
        Assert.Equal(300000000, sim.Max);

        // BuildAsync writes the VHDL form of the testbench to Generated/Counter_Sim.vhd.
        await sim.BuildAsync();
        Assert.Contains("ENTITY Counter_tb IS", File.ReadAllText(Path.Combine(root.ProjectPath, "Generated", "Counter_Sim.vhd")));
    }

    [AvaloniaFact]
    public async Task PreviewDrawsEveryValueOfANumberAsABox()
    {
        // sel takes 0 to 3, so it is drawn as a number rather than as a single bit.
        var root = await ProjectAsync("Select", ("Select.vhdp", "Component Select\n(\n  sel : IN NATURAL range 0 to 3;\n  q : OUT STD_LOGIC;\n)\n{\n  q <= '1' when sel = 2 else '0';\n}\n"));
        // TimeToSimulate 9000000 gives the 9 µs view that the pixel positions below assume.
        var setup = new SimulatorSetupGhdpViewModel(root) { SimulatingFile = (ProjectFileVhdp)root.Search("Select.vhdp")!, TimeToSimulate = 9000000 };
        setup.SelectAllInputs = true;
        await setup.SaveAsync(new Window());
        var sim = (SimulatorViewModel)MainDock.OpenDocuments[(ProjectFile)root.Search("Select_Sim.ghdp")!];
        sim.SelectedSignalModel = sim.SignalModels.Single(x => x.Name == "sel");
        // Each AddSignal appends InputData for 3 µs: "2" from 0 to 3 µs and "1" from 3 µs on.
        sim.TimePeriod = 3;
        sim.TimeUnit = "us";
        foreach (var value in new[] { "2", "1" })
        {
            sim.InputData = value;
            sim.AddSignal();
        }
        var sel = sim.SignalModels.Single(x => x.Name == "sel");
        Assert.Equal(new[] { "2", "1" }, sel.SignalLine.Take(2).Select(x => x.Data));

        // 9 us over 900 px: "1" runs from x 300 on; a value box has a bottom edge, a high level has none.
        var window = new Window { Content = new Views.Controls.SimulatorRenderer { DataContext = sim }, Width = 900, Height = 300 };
        window.Show();
        // Headless rendering with Skia, set up in TestAppBuilder, lets the captured frame hold
        // real pixels.
        var frame = window.CaptureRenderedFrame()!;
        // The y of sel's row 80% down from its top, below the axis, where a value box's bottom
        // edge lies.
        var bottom = (int)(Views.Controls.SimulatorRenderer.AxisHeight + (sim.SignalModels.IndexOf(sel) + 0.8) * Views.Controls.SimulatorRenderer.RowHeight);
        var pixels = new byte[4 * 900 * 300];
        // CopyPixels writes to unmanaged memory, so the frame goes through an HGlobal buffer into
        // the managed array, and the buffer is freed right after.
        var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(pixels.Length);
        frame.CopyPixels(new Avalonia.PixelRect(0, 0, 900, 300), buffer, pixels.Length, 4 * 900);
        System.Runtime.InteropServices.Marshal.Copy(buffer, pixels, 0, pixels.Length);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        // Four bytes per pixel in rows of 900; byte 1 of a pixel is its green channel.
        bool Green(int x, int y) => pixels[4 * (y * 900 + x) + 1] > 100;
        // At 100 px per µs, x 150 lies in the 0–300 px box of "2" and x 450 in the box of "1"; the
        // row above is also accepted, since the edge may fall on either row.
        Assert.True(Green(150, bottom) || Green(150, bottom - 1), "the box of 2");
        Assert.True(Green(450, bottom) || Green(450, bottom - 1), "the box of 1");
        window.Close();
    }

    [AvaloniaFact]
    public async Task AssistantTestbenchOfAMainIsSimulatedWithGhdl()
    {
        // Turns the counter into a Main and adds a 4-bit vector input, so that both typed forms
        // can be checked.
        var root = await ProjectAsync("Counter", ("Counter.vhdp", Counter.Replace("Component Counter", "Main")
            .Replace("rst : IN STD_LOGIC;", "rst : IN STD_LOGIC;\n  vec : IN STD_LOGIC_VECTOR(3 downto 0);")));
        var setup = new SimulatorSetupGhdpViewModel(root) { SimulatingFile = (ProjectFileVhdp)root.Search("Counter.vhdp")!, Frequency = 10000000, TimeToSimulate = 2000000 };
        setup.SelectAllInputs = true;
        await setup.SaveAsync(new Window());
        var sim = (SimulatorViewModel)MainDock.OpenDocuments[(ProjectFile)root.Search("Counter_Sim.ghdp")!];
        // Typed data takes the form of the signal's type: a bit is quoted, a number becomes bits.
        foreach (var (signal, data) in new[] { ("en", "1"), ("vec", "5") })
        {
            sim.SelectedSignalModel = sim.SignalModels.Single(x => x.Name == signal);
            sim.InputData = data;
            sim.AddSignal();
        }
        Assert.Contains("en <= '1';", sim.CurrentDocument.Text);
        Assert.Contains("vec <= \"0101\";", sim.CurrentDocument.Text);
        await sim.SaveAsync();
        // Selects GHDL as the simulator that RunAsync uses.
        sim.SelectedSimulatorModel = "GHDL";

        await sim.RunAsync();

        // The Main counts the 21 rising edges of the testbench's 10 MHz clock (the last at 2.05 us).
        var wave = Assert.IsType<VcdViewModel>(MainDock.OpenDocuments.Values.Single(x => x.CurrentFile.FullPath == Path.Combine(root.ProjectPath, "Generated", "Counter_tb.vcd")));
        // b10101 is 21 in binary; the vector keeps the 5 given above.
        Assert.Equal("b10101", wave.SignalModels.Single(x => x.Path == "/counter_tb/counter1" && x.Name == "cnt").SignalLine[^1].Data);
        Assert.Equal("b0101", wave.SignalModels.Single(x => x.Path == "/counter_tb/counter1" && x.Name == "vec[3:0]").SignalLine[^1].Data);
    }

    [AvaloniaFact]
    public async Task GhdlSimulatesATestbenchAndShowsItsWaveInTheViewer()
    {
        // Two packages in the project are both taken in, and the units the testbench uses too.
        var root = await ProjectAsync("Ghdl", ("blink.vhd", Blink), ("tb.vhd", Testbench),
            ("pa.vhd", "package pa is constant a : integer := 1; end package;"), ("pb.vhd", "package pb is constant b : integer := 2; end package;"));
        var tb = (ProjectFileVhdl)root.Search("tb.vhd")!;
        // No waveform exists before the first run.
        Assert.Null(GhdlHelper.SearchExistingWaveForm(tb));

        // Simulates the testbench with GHDL, writes Generated/tb.vcd and opens it in the viewer,
        // as the next assertions check.
        await GhdlHelper.SimulateAsync(tb);

        var wave = Path.Combine(root.ProjectPath, "Generated", "tb.vcd");
        Assert.Equal(wave, GhdlHelper.SearchExistingWaveForm(tb));
        var viewer = Assert.IsType<VcdViewModel>(MainDock.OpenDocuments.Values.Single(x => x.CurrentFile.FullPath == wave));
        var clk = viewer.SignalModels.Single(x => x.Name == "clk" && x.Path == "/tb");
        Assert.True(clk.Clk);
        // clk toggles every 5 ns from 0, in femtoseconds.
        Assert.Equal(new long[] { 0, 5000000, 10000000 }, clk.SignalLine.Select(x => x.Time));
        var led = viewer.SignalModels.Single(x => x.Name == "led" && x.Path == "/tb/dut");
        // led follows state: 0 at the start, 1 after the first rising edge at 5 ns, and 0 after
        // the next at 15 ns.
        Assert.Equal(new[] { (0L, "0"), (5000000L, "1"), (15000000L, "0") }, led.SignalLine.Take(3).Select(x => (x.Time, x.Data)));

        // An error in a file is listed at its line.
        File.WriteAllText(tb.FullPath, Testbench.Replace("led => led", "led => missing"));
        await GhdlHelper.SimulateAsync(tb);
        // Runs queued UI-thread jobs so the error list holds the result before it is read.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        var error = Assert.Single(MainDock.ErrorList.AllErrors, x => x.Source == ErrorSource.Simulator && x.File?.Root == root);
        Assert.Equal(tb, error.File);
        // The port map line, counted from 1, where missing is named.
        Assert.Equal(11, error.StartLine);
    }

    [AvaloniaFact]
    public async Task ModelsimCompilesInOrderReportsErrorsAndSimulates()
    {
        // Walks up from the test binary folder until one holds stubs/modelsim; that folder is then
        // used as the Modelsim install.
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "modelsim"))) stubs = Path.GetDirectoryName(stubs)!;
        Global.Options.ModelsimPath = Path.Combine(stubs, "stubs", "modelsim");
        // blink.vhd refers to an undeclared stat inside its process, on its eleventh line.
        var root = await ProjectAsync("Modelsim", ("blink.vhd", Blink.Replace("not state;", "not stat;")), ("tb.vhd", Testbench));
        var tb = (ProjectFileVhdl)root.Search("tb.vhd")!;

        await ModelsimHelper.SimulateAsync(tb);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        var error = Assert.Single(MainDock.ErrorList.AllErrors, x => x.Source == ErrorSource.Simulator && x.File?.Root == root);
        Assert.Equal(root.Search("blink.vhd"), error.File);
        Assert.Equal(11, error.StartLine);
        // A failed compile leaves no waveform.
        Assert.False(File.Exists(Path.Combine(root.ProjectPath, "Generated", "tb.vcd")));

        File.WriteAllText(Path.Combine(root.ProjectPath, "blink.vhd"), Blink);
        await ModelsimHelper.SimulateAsync(tb);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // Once blink.vhd is restored, the simulator errors for this project are gone and the
        // waveform is written.
        Assert.DoesNotContain(MainDock.ErrorList.AllErrors, x => x.Source == ErrorSource.Simulator && x.File?.Root == root);
        Assert.True(File.Exists(Path.Combine(root.ProjectPath, "Generated", "tb.vcd")));
    }
}
