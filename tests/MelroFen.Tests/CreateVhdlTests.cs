/*
 * Converts VHDP text to VHDL through Analyze and Create2 and checks the result in several ways.
 * One test compiles a project on disk and checks the generated files and the line of a reported
 * error. Another runs the output in ghdl under a test bench and compares the cycle of each step.
 * Others match normalised VHDL text for the thread state machine, wait times, strings, C operators
 * and the inlining of a SeqFunction. Parse turns a text into its section list, and Convert feeds
 * one list per file to Create2. Vhdl picks one output by name, and Normalized renames the numbered
 * counters so matches don't depend on them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using MelroFen.Create;
using MelroFen.Create.Create_2._0;
using MelroFen.Create.Sections;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models.ProjectFiles;
using Xunit;

namespace MelroFen.Tests;

/// <summary>Area C: VHDL created from VHDP.</summary>
public class CreateVhdlTests
{
    /// <summary>
    /// Main uses all three parts of this package: WaitCycles as a Wait length, mode_t for its mode
    /// signal and Double inside the SeqFor.
    /// </summary>
    private const string Package = """
        Package MyPkg
        {
          CONSTANT WaitCycles : NATURAL := 4;
          TYPE mode_t IS (idle, run);
          Function Double (return NATURAL; x : NATURAL)
          {
            return x * 2;
          }
        }
        """;

    /// <summary>
    /// While en is '1', the counter counts c up to Max and then back to 0. Main instantiates it
    /// with Max 20 and reads cnt in its Elsif.
    /// </summary>
    private const string Counter = """
        Component Counter
        (
          Generic ( Max : NATURAL := 10; );
          en  : IN STD_LOGIC;
          cnt : OUT NATURAL range 0 to 255 := 0;
        )
        {
          SIGNAL c : NATURAL range 0 to 255 := 0;
          cnt <= c;
          Process ()
          {
            If (en = '1')
            {
              If (c < Max) { c <= c + 1; }
              Else { c <= 0; }
            }
          }
        }
        """;

    /// <summary>Every step sets stp, so the trace of stp shows the steps and the waits between them.</summary>
    private const string Main = """
        Main
        (
          btn : IN STD_LOGIC;
          stp : OUT NATURAL range 0 to 255 := 0;
          acc : BUFFER NATURAL range 0 to 1023 := 0;
          pls : OUT STD_LOGIC := '0';
        )
        {
          Include (MyPkg);
          SIGNAL en   : STD_LOGIC := '0';
          SIGNAL cnt  : NATURAL range 0 to 255;
          SIGNAL mode : mode_t := idle;
          SIGNAL sum  : NATURAL range 0 to 255 := 0;

          Function AddOne (return NATURAL; x : NATURAL)
          {
            return x + 1;
          }

          SeqFunction Pulse (sig)
          {
            sig <= '1';
            Wait(2);
            sig <= '0';
          }

          NewComponent Counter
          (
            Max => 20,
            en  => en,
            cnt => cnt,
          );

          Process ()
          {
            VARIABLE total : NATURAL range 0 to 255 := 0;
            total := 0;
            For (i IN 0 to 3)
            {
              total := total + i;
            }
            sum <= total;
          }

          Process ()
          {
            Thread
            {
              stp <= 1;
              Wait(WaitCycles);
              stp <= 2;
              en <= '1';
              NewFunction Pulse (pls);
              stp <= 3;
              If (btn = '1') { stp <= 4; }
              Elsif (cnt > 100) { stp <= 5; }
              Else { stp <= 6; }
              Case (mode)
              {
                When (idle)
                {
                  stp <= 7;
                  mode <= run;
                }
                When (others) { stp <= 8; }
              }
              SeqFor (VARIABLE i : NATURAL := 0; i < 3; i := i + 1)
              {
                acc <= acc + Double(i);
              }
              stp <= 9;
              While (acc < 10)
              {
                acc <= acc + 1;
              }
              Step { stp <= AddOne(9); }
              Wait(3);
              If (mode = run)
              {
                stp <= 11;
                Wait(2);
                stp <= 12;
              }
            }
          }
        }
        """;

    /// <summary>
    /// The bench runs 62 clock periods of 10 ns, and cycle holds the number of the latest rising
    /// edge. The reporting process runs once at start and then on each change of stp or pls,
    /// printing the lines the trace regex reads. The bench maps a CLK port on Top that Main itself
    /// does not declare.
    /// </summary>
    private const string TestBench = """
        library IEEE; use IEEE.STD_LOGIC_1164.ALL;
        entity tb is end tb;
        architecture sim of tb is
          signal CLK, btn, pls : std_logic := '0';
          signal stp : natural range 0 to 255;
          signal acc : natural range 0 to 1023;
          signal cycle : integer := 0;
        begin
          dut : entity work.Top port map (CLK => CLK, btn => btn, stp => stp, acc => acc, pls => pls);
          process begin
            for i in 1 to 62 loop wait for 5 ns; CLK <= '1'; cycle <= i; wait for 5 ns; CLK <= '0'; end loop;
            wait;
          end process;
          process (stp, pls) begin report "cycle " & integer'image(cycle) & " stp " & integer'image(stp) & " pls " & std_logic'image(pls); end process;
        end sim;
        """;

    /// <summary>
    /// Parse gives the section list that Create2 takes, one list per VHDP text.
    /// </summary>
    private static List<Section> Parse(string text)
    {
        var analyze = new Analyze.Analyze();
        analyze.ReadFile(text);
        return analyze.GetSectionList(false);
    }

    /// <summary>Converts the files; a Main file is named Top (the simulator passes "Top.vhd").</summary>
    private static Create2 Convert(params string[] files)
    {
        // The sections go in the order of the arguments, so a call such as Convert(Main, Counter,
        // Package) holds Main's sections first.
        var creator = new Create2("Top.vhd", null) { SectionLists = files.Select(Parse).ToList() };
        creator.Create();
        return creator;
    }

    /// <summary>
    /// CreateString and VhdlFileNames are read as parallel lists. A name that was not generated
    /// gives index -1, and the indexer then throws.
    /// </summary>
    private static string Vhdl(Create2 creator, string name) => creator.CreateString[creator.VhdlFileNames.IndexOf(name)];

    [AvaloniaFact]
    public async Task CreateVhdlWritesGeneratedFilesAndReportsErrorsAtTheirLine()
    {
        var dir = Path.Combine(TestAppBuilder.Home, "CreateVhdl");
        Directory.CreateDirectory(dir);
        // The Replace inserts a NewComponent of an undefined component Missing just before the
        // process that declares a VARIABLE, so the conversion reports an error on a known line.
        File.WriteAllText(Path.Combine(dir, "Main.vhdp"), Main.Replace("  Process ()\n  {\n    VARIABLE", "  NewComponent Missing ( a => en, );\n  Process ()\n  {\n    VARIABLE"));
        File.WriteAllText(Path.Combine(dir, "Counter.vhdp"), Counter);
        File.WriteAllText(Path.Combine(dir, "Pkg.vhdp"), Package);
        var root = new ProjectRoot(Path.Combine(dir, "Top.vhdpproj"), false);
        foreach (var file in new[] { "Main.vhdp", "Counter.vhdp", "Pkg.vhdp" })
            root.AddFile(file);

        // The project is made active only for this compile and cleared right after, so later tests
        // don't see it.
        MainDock.ProjectFiles.ActiveProject = root;
        await CompileHelper.CompileVhdlAsync(root, true);
        MainDock.ProjectFiles.ActiveProject = null;

        // Creation fails because Missing can't be found, but all three VHDL files are still
        // written under Generated and added to the project.
        Assert.True(Global.CompilationViewModel.CreationFailed);
        foreach (var name in new[] { "Top", "Counter", "MyPkg" })
        {
            Assert.True(File.Exists(Path.Combine(dir, "Generated", name + ".vhd")));
            Assert.NotNull(root.Search(Path.Combine("Generated", name + ".vhd")));
        }
        Assert.Contains("ENTITY Top IS", File.ReadAllText(Path.Combine(dir, "Generated", "Top.vhd")));
        var error = Assert.Single(MainDock.ErrorList.AllErrors, x => x.Description.StartsWith("Couldn't find Component Missing"));
        Assert.Equal(Path.Combine(dir, "Main.vhdp"), error.File!.FullPath);
        Assert.Equal(File.ReadAllLines(Path.Combine(dir, "Main.vhdp")).ToList().FindIndex(x => x.Contains("Missing")) + 1, error.StartLine);
        Assert.NotNull(CompileHelper.Creator);
    }

    [Fact]
    public void GeneratedVhdlRunsInGhdlWithTheStepsInOrderAndTheWaitsTheirCycles()
    {
        // The arguments can come in any order here, but ghdl below analyses MyPkg and Counter
        // before Top, which uses both.
        var creator = Convert(Main, Counter, Package);
        Assert.Empty(creator.ErrorList);
        var dir = Directory.CreateTempSubdirectory("vhdp-ghdl").FullName;
        foreach (var name in new[] { "MyPkg", "Counter", "Top" })
            File.WriteAllText(Path.Combine(dir, name + ".vhd"), Vhdl(creator, name));
        File.WriteAllText(Path.Combine(dir, "tb.vhd"), TestBench);

        // Ghdl fails the test on a nonzero exit code, and the empty output also rules out
        // warnings.
        Assert.Equal("", Ghdl(dir, "-a --std=08 MyPkg.vhd Counter.vhd Top.vhd tb.vhd"));
        Assert.Equal("", Ghdl(dir, "-e --std=08 tb"));
        // Each report line becomes "stp/pls@cycle" from groups 2, 3 and 1. For example, stp 1 at
        // cycle 1 followed by Wait(4) holding cycles 2 to 5 puts stp 2 at cycle 6.
        var trace = Regex.Matches(Ghdl(dir, "-r --std=08 tb"), @"cycle (\d+) stp (\d+) pls '(\d)'").Select(x => x.Groups[2].Value + "/" + x.Groups[3].Value + "@" + x.Groups[1].Value);

        // stp/pls@cycle: stp 1, Wait(WaitCycles = 4), stp 2 with the inlined Pulse (pls 1, Wait(2), pls 0), the
        // Else branch, the Case, three SeqFor rounds, the While until acc = 10, Wait(3), the If with
        // Wait(2), then the thread starts again and the Case takes its other branch.
        Assert.Equal("0/0@0 1/0@1 2/1@6 3/0@9 6/0@10 7/0@12 9/0@18 10/0@24 11/0@29 12/0@32 "
                     + "1/0@33 2/1@38 3/0@41 6/0@42 8/0@44 9/0@50 10/0@52 11/0@57 12/0@60 1/0@61",
            string.Join(" ", trace));
    }

    [Fact]
    public void ThreadBecomesAStateMachineWithOneCounterValuePerStepAndWaitCycle()
    {
        // The counters are renamed, so T is the thread's own counter, U is the If body's counter
        // and W is the counter of Wait(o).
        var vhdl = Normalized(Vhdl(Convert("""
            Main ( a : IN STD_LOGIC; o : OUT NATURAL range 0 to 15 := 0; )
            {
              Process ()
              {
                Thread
                {
                  o <= 1;
                  Wait(1us);
                  If (a == '1' && o != 4)
                  {
                    o <= 2;
                    Step { o <= 3; }
                  }
                  Wait(o);
                  o <= 4;
                }
              }
            }
            """), "Top"));

        // A step with steps after it counts on; Wait(1us) holds 12 values at 12 MHz; an If that
        // holds steps tests first and runs its body in the next value; a Wait of a signal counts
        // with a counter of its own; the last step starts the thread again.
        Assert.Contains("CASE T IS WHEN 0 => o <= 1; T := T + 1; WHEN 1 to 12 => T := T + 1; WHEN 13 => IF (a = '1' AND o /= 4) THEN T := T + 1; ELSE T := 15; END IF;", vhdl);
        // The If body becomes a nested machine run in value 13+1. After its last step it resets U
        // and sends T to 15, the Wait(o) value, and a false condition jumps to 15 directly.
        Assert.Contains("WHEN 13+1 => CASE U IS WHEN 0 => o <= 2; U := U + 1; WHEN 1 => o <= 3; U := 0; T := 15; WHEN others => U := 0; END CASE;", vhdl);
        // The counter W holds T at 15 for o cycles. With o = 3, W goes 0 to 1, 1 to 2, then 2
        // fails W < 2, so it resets and moves T to 16.
        Assert.Contains("WHEN 15 => IF W < o - 1 THEN W := W + 1; ELSE W := 0; T := 16; END IF; WHEN 16 => o <= 4; T := 0; WHEN others => T := 0; END CASE;", vhdl);
        // The thread counter is a VARIABLE sized for its step values.
        Assert.Contains("VARIABLE T : NATURAL range 0 to 17 := 0;", vhdl);
        Assert.Contains("ENTITY Top IS", vhdl);
    }

    [Fact]
    public void WaitTimesStringsAndCOperatorsBecomeVhdl()
    {
        // ConvertWait is called from the returned position until that position is -1, so each wait
        // time in the text is converted.
        string Cycles(string text)
        {
            for (var start = 0; start > -1;)
                text = new PostWaitCalculator().ConvertWait(text, start, out start);
            return text;
        }

        // Wait times count clock cycles at 12 MHz, so 250 ms is 0.25 × 12,000,000 = 3,000,000
        // cycles.
        Assert.Equal("3000000", Cycles("250ms"));
        // Here 10 us becomes 10 × 12 = 120 cycles, while clk2 and "10 msec" are left as they are.
        Assert.Equal("120 + clk2 + 10 msec", Cycles("10 us + clk2 + 10 msec"));
        // An s"..." string becomes its bytes in hex with escapes resolved: H, i and a newline give
        // 48, 69 and 0a, and \" gives 22. A plain string, as in report, is left alone.
        Assert.Equal("report \"ends\"; a <= x\"48690a\"; b <= x\"22\";", new PostStringReplacer().ConvertStrings("report \"ends\"; a <= s\"Hi\\n\"; b <= s\"\\\"\";"));
        Assert.Equal("IF (a = b AND c /= d OR e) THEN", StringReplacer.ReplaceCOperators("IF (a == b && c != d || e) THEN"));
    }

    [Fact]
    public void SeqFunctionIsInlinedPerCallAndItsLinesMapBackToIt()
    {
        // Flash is called twice, with n = 2 and n = 3. This shows how parameters are substituted
        // and how the variable declared in FunctionContent is renamed for the second call.
        const string source = """
            Main ( o : OUT STD_LOGIC := '0'; )
            {
              SeqFunction Flash (l; n)
              {
                FunctionContent
                {
                  VARIABLE k : NATURAL range 0 to 15 := 0;
                  k := 0;
                  While (k < n)
                  {
                    l <= '1';
                    Step { l <= '0'; k := k + 1; }
                  }
                }
              }
              Process ()
              {
                Thread
                {
                  NewFunction Flash (o, 2);
                  NewFunction Flash (o, 3);
                }
              }
            }
            """;
        var dir = Directory.CreateTempSubdirectory("vhdp-function").FullName;
        File.WriteAllText(Path.Combine(dir, "Main.vhdp"), source);
        var root = new ProjectRoot(Path.Combine(dir, "Top.vhdpproj"), false);
        // Unlike Convert, Create2 here gets a project root that holds the file and its parsed
        // sections, and that file is passed to both line lookups below.
        var file = (ProjectFileVhdp)root.AddFile("Main.vhdp");
        file.SectionList = Parse(source);
        var creator = new Create2("Top", root) { SectionLists = { Parse(source) } };
        // Create returns the generated texts, and the one Main file gives Top at index 0.
        var vhdl = creator.Create()[0];

        // Parameters take the call's names, and the second call's variable gets a name of its own.
        var text = Normalized(vhdl);
        Assert.Contains("VARIABLE k : NATURAL range 0 to 15 := 0; VARIABLE k1 : NATURAL range 0 to 15 := 0;", text);
        Assert.Contains("k := 0;", text);
        Assert.Contains("IF (k < 2) THEN", text);
        Assert.Contains("k1 := 0;", text);
        Assert.Contains("IF (k1 < 3) THEN", text);
        Assert.Contains("o <= '0'; k1 := k1 + 1;", text);
        Assert.DoesNotContain("[%$", vhdl);

        // This is the VHDL line number, counted from 1, of the second call's loop test.
        var line = vhdl.Split('\n').ToList().FindIndex(x => x.Contains("IF (k1 < 3)")) + 1;
        // The VHDL line maps back to the SeqFunction Flash it was inlined from, and index is a
        // position in the VHDP source.
        var (index, function) = creator.GetVhdlFileIndex(line, vhdl, file, true);
        Assert.Equal("Flash", function.Name);
        Assert.Equal("Top.vhd", function.VhdlFileName);
        // The VHDP position points into the function's own text, so the second call's test (k1 <
        // 3) is found at "k < n)".
        var found = new VhdpLineFinder().GetVhdpFileIndex(source, vhdl, line, -1, file, creator);
        Assert.StartsWith("k < n)", source.Substring(found.Result));
        Assert.True(index > -1 && index <= found.Result);

        // A NewFunction that names no SeqFunction produces this message in the error list.
        var missing = Convert(source.Replace("NewFunction Flash (o, 3);", "NewFunction Nope (o);"));
        Assert.Contains("SeqFunction not found: Nope", missing.ErrorList);
    }

    /// <summary>The text with its blanks made single spaces and the counters named T, U and W.</summary>
    private static string Normalized(string vhdl)
    {
        // Counters are ranked by first appearance, so the first distinct Thread name becomes T and
        // any later one U. If Thread3 appears before Thread5, they become T and U. All Wait names
        // become W.
        var counters = Regex.Matches(vhdl, @"\bThread\d+\b").Select(x => x.Value).Distinct().ToList();
        vhdl = Regex.Replace(vhdl, @"\bWait\d+\b", "W");
        vhdl = Regex.Replace(vhdl, @"\bThread\d+\b", x => counters.IndexOf(x.Value) == 0 ? "T" : "U");
        return Regex.Replace(vhdl, @"\s+", " ");
    }

    private static string Ghdl(string dir, string arguments)
    {
        // The test reads ghdl's standard output and error together, so an assert failure shows
        // both.
        using var process = Process.Start(new ProcessStartInfo("ghdl", arguments)
            { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output);
        return output;
    }
}
