/*
 * Feeds small VHDP texts through the parser, the structure checks and the segment analyzer, and
 * asserts what each one reports. The Blink text is shared by the parser test and the error-list
 * test, which edits one of its statements. NewProject writes files into a fresh folder and
 * registers them with a ProjectRoot, and ProjectTests reuses it. The AvaloniaFact tests analyse
 * whole projects with AnalyzeAllAsync, and the ones reading MainDock.ErrorList filter by their own
 * file or root because that list is shared. Error-list lines count from 1, while the segment
 * analyzer's diagnostics count lines and columns from 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using MelroFen.Analyzer;
using MelroFen.Dock;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;
using Xunit;
using AnalyzeParser = MelroFen.Analyze.Analyze;

namespace MelroFen.Tests;

/// <summary>
/// The VHDP parser, the checks of ErrorCheck and the segment analysis on small VHDP inputs.
/// </summary>
public class ProjectAnalysisTests
{
    private const string Blink = """
        -- counts and blinks
        Main
        (
            LED : OUT STD_LOGIC;
            BTN : IN STD_LOGIC;
        )
        {
            SIGNAL count : NATURAL range 0 to 10 := 0;
            Process ()
            {
                VARIABLE v : NATURAL := 0;
                Thread
                {
                    LED <= '1';
                    Wait(100);
                    If (BTN = '1')
                    {
                        LED <= '0';
                    }
                    Elsif (count = 2)
                    {
                        v := v + 1;
                    }
                    Else
                    {
                        count <= count + 1;
                    }
                }
            }
            NewComponent Counter
            (
                CLK => BTN,
            );
        }
        """;

    /// <summary>
    /// Each call gets its own folder under TestAppBuilder.Home, so separate calls do not share
    /// files. The project file is p.vhdpproj, which is why a generated testbench names the Main
    /// component p. Names are paths relative to the folder, and each file is written to disk before
    /// AddFile registers it.
    /// </summary>
    internal static ProjectRoot NewProject(params (string Name, string Text)[] files)
    {
        var folder = Path.Combine(TestAppBuilder.Home, "analysis", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var root = new ProjectRoot(Path.Combine(folder, "p.vhdpproj"), false);
        foreach (var (name, text) in files)
        {
            File.WriteAllText(Path.Combine(folder, name), text);
            root.AddFile(name);
        }
        return root;
    }

    [Fact]
    public void ParserBuildsTheSectionListTheConverterReads()
    {
        var analyze = new AnalyzeParser();
        analyze.ReadFile(Blink);
        // The sections come back in the order their keywords appear in the text, and Id numbers
        // them from 0.
        var sections = analyze.GetSectionList(false);

        // The eight sections are Main, Process, Thread, Wait, If, Elsif, Else and NewComponent, in
        // that order.
        Assert.Equal(new[] { 3, 6, 26, 0, 10, 12, 11, 2 }, sections.Select(x => x.SectionId));
        // Layer is the nesting depth. Wait and the whole If chain sit inside the Thread at depth
        // 3, and NewComponent is back at depth 1 beside the Process.
        Assert.Equal(new[] { 0, 1, 2, 3, 3, 3, 3, 1 }, sections.Select(x => x.Layer));
        Assert.Equal(Enumerable.Range(0, 8), sections.Select(x => x.Id));
        var main = sections[0];
        Assert.Contains("LED : OUT STD_LOGIC;", main.Parameter);
        // Each nested section leaves one marker; Elsif and Else continue the If's.
        var thread = sections[2];
        Assert.Equal("LED <= '1';\n\n[%$InnerNext$%]\n\n[%$InnerNext$%]", thread.Content);
        Assert.Equal("100", sections[3].Parameter);
        Assert.Equal("Counter", sections[7].InstanceName);
        // Positions refer to the text without comments: Index follows the keyword, BracketIndex is
        // the '{' and EndIndex the closing '}' (or ';').
        Assert.Equal("Main", analyze.WholeText.Substring(main.Index - 4, 4));
        Assert.Equal('{', analyze.WholeText[main.BracketIndex]);
        Assert.Equal('}', analyze.WholeText[main.EndIndex]);
        Assert.Equal(';', analyze.WholeText[sections[7].EndIndex]);
        Assert.Equal(2, analyze.LineFromIndex(main.Index, analyze.WholeText));

        // A keyword that is not followed by a bracket is code, not a section.
        analyze.ReadFile("Main () { SIGNAL step : STD_LOGIC; Process () { step <= '1'; } }");
        Assert.Equal(new[] { 3, 6 }, analyze.GetSectionList(false).Select(x => x.SectionId));
    }

    [Fact]
    public void SignalsAreCollectedPerScope()
    {
        var analyze = new AnalyzeParser();
        analyze.ReadFile("""
            Component Blink
            (
                Generic ( FREQ : NATURAL := 12; );
                CLK : IN STD_LOGIC;
            )
            {
                SIGNAL s : STD_LOGIC;
                TYPE state_t IS (idle, run);
                Process (VARIABLE p : NATURAL;)
                {
                    SeqFor (VARIABLE j : INTEGER := 0; j < 4; j := j + 1) { s <= '1'; }
                    NewFunction toggle (s);
                }
                SeqFunction toggle (pin)
                {
                    FunctionContent { VARIABLE t : STD_LOGIC := '0'; }
                    pin <= NOT pin;
                }
            }
            """);
        // The returned list is not used; the call comes before AllSignals is read.
        analyze.GetSectionList(false);
        var cols = analyze.AllSignals;

        // There is one collection per declaring scope, in text order: the Component's port list,
        // its body, the Process and the SeqFunction.
        Assert.Equal(new[] { 8, 5, 6, 7 }, cols.Select(x => x.SectionId));
        // The generic FREQ lands in the same list as the ports, ahead of CLK, and their Prefix
        // values differ (3 and 0).
        Assert.Equal(new[] { "FREQ", "CLK" }, cols[0].SignalList.Select(x => x.Name));
        Assert.Equal(new[] { 3, 0 }, cols[0].SignalList.Select(x => x.Prefix));
        Assert.Equal(MelroFen.Analyze.AttributeType.In, cols[0].SignalList[1].IoType);
        Assert.Equal(new[] { "s:1", "state_t:4" }, cols[1].SignalList.Select(x => x.Name + ":" + x.Prefix));
        // The SeqFor loop variable j is collected into the Process scope after its parameter p.
        // The called function toggle is listed under Functions of that same scope.
        Assert.Equal(new[] { "p", "j" }, cols[2].SignalList.Select(x => x.Name));
        Assert.Equal(new[] { "toggle" }, cols[2].Functions);
        Assert.Equal(new[] { "pin" }, cols[3].SignalList.Select(x => x.Name));
        // The variable declared in FunctionContent goes to AdditionalList, kept apart from the
        // parameter pin.
        Assert.Equal(new[] { "t" }, cols[3].AdditionalList.Select(x => x.Name));
    }

    [AvaloniaFact]
    public async Task UndeclaredSignalShowsInTheErrorListAtItsLine()
    {
        var root = NewProject(("top.vhdp", Blink.Replace("count <= count + 1;", "count <= missing_sig;")),
            ("counter.vhdp", "Component Counter ( CLK : IN STD_LOGIC; ) { }"));
        var top = (ProjectFileVhdp)root.Search("top.vhdp")!;
        await root.AnalyzeAllAsync();

        // The error list is shared by all tests, so only this file's entries are counted.
        var errors = MainDock.ErrorList.AllErrors.Where(x => x.File == top).ToList();
        var error = Assert.Single(errors);
        Assert.Contains("\"missing_sig\"", error.Description);
        Assert.Equal(26, error.StartLine);
        // The entry is also in Items, the filtered list the view shows.
        Assert.Contains(error, MainDock.ErrorList.Items);
        Assert.NotEmpty(top.Sections);

        // Closing the file's project clears its entries.
        MainDock.ErrorList.Clear(root);
        Assert.DoesNotContain(MainDock.ErrorList.AllErrors, x => x.File == top);
    }

    [AvaloniaFact]
    public async Task ErrorCheckReportsStructureFaults()
    {
        var root = NewProject(("top.vhdp", """
            Main ( BTN : IN STD_LOGIC; )
            {
                Process ()
                {
                    Else { BTN <= '1'; }
                    Thread
                    {
                        Thread { Wait(1); }
                    }
                }
                If (BTN = '1') { }
                NewFunction nothing (BTN + 1);
            }
            """));
        await root.AnalyzeAllAsync();
        // CheckErrors holds the structure-check results of this file only, so the shared error
        // list is not involved; each result is rendered as its line and description.
        var messages = ((ProjectFileHdp)root.Search("top.vhdp")!).CheckErrors.Select(x => x.StartLine + ": " + x.Description).ToList();

        Assert.Contains("5: Write If in front of Else and Elsif", messages);
        Assert.Contains("8: Thread must not be in another Thread", messages);
        // StartsWith is used because the rest of the message is not checked.
        Assert.Contains(messages, x => x.StartsWith("11: The section If in Main must be in one of these sections: Process"));
        Assert.Contains(messages, x => x.StartsWith("12: The section NewFunction in Main"));
    }

    [Fact]
    public void SegmentAnalysisResolvesComponentsAcrossFiles()
    {
        // Generics are mapped like ports, and every VHDP component has a CLK port of its own.
        var counter = Analyzer.Analyzer.Analyze("/p/counter.vhdp", "Component Counter ( Generic ( Max : NATURAL := 5 ); Q : OUT STD_LOGIC; ) { }",
            AnalyzerMode.Symbols, new ProjectContext());
        // Counter was analysed alone in Symbols mode with an empty context. It is then added to
        // the project that Main's React-mode analysis looks components up in.
        var project = new ProjectContext();
        project.Files.Add(counter);
        // The text stops inside the Process block, with no closing braces after it.
        var top = Analyzer.Analyzer.Analyze("/p/top.vhdp", "Main ()\n{\n  NewComponent Counter ( CLK => a, Max => 10, NOPE => b );\n  NewComponent Other ();\n  Process () {\n",
            AnalyzerMode.React, project);

        // Diagnostics count from 0. NOPE starts at column 46 of the third line (index 2), Other at
        // column 15 of index 3, and Process at column 2 of index 4.
        var messages = top.Diagnostics.Select(x => $"{x.StartLine}:{x.StartCol} {x.Message}").ToList();
        Assert.Contains("2:46 Counter has no port NOPE", messages);
        Assert.Contains("3:15 Component Other not found in the project", messages);
        Assert.Contains(messages, x => x.StartsWith("4:2 '}' expected for Process"));
        Assert.DoesNotContain(messages, x => x.Contains("port CLK") || x.Contains("port Max"));
    }

    [AvaloniaFact]
    public async Task GeneratedTestbenchesAndForLoopsAnalyseClean()
    {
        var root = NewProject(("top.vhdp", "Main ( BTN : IN STD_LOGIC; ) { }"), ("counter.vhdp",
            "Component Counter ( Generic ( Max : NATURAL := 5 ); Q : OUT NATURAL; )\n{\n Process ()\n {\n  For(i IN 0 to 7)\n  {\n   Q <= i + lost;\n  }\n }\n}"));
        await root.AnalyzeAllAsync();
        // The testbench of the Main file names the component after the project (p), as the
        // converter names the entity, and maps CLK and the generic Max.
        foreach (var file in root.VhdpFiles.ToList())
        {
            var path = Path.Combine(root.ProjectPath, Path.GetFileNameWithoutExtension(file.Header) + "_Sim.ghdp");
            // InitialCode builds the testbench text for the file. It is saved beside the project
            // as <name>_Sim.ghdp and added, so the second analysis covers it.
            File.WriteAllText(path, new MelroFen.LanguageService.VHDP.GHDP.GhdpCodeCreator().InitialCode(file, [], 1000, 100000));
            root.AddFile(Path.GetFileName(path));
        }
        Assert.Contains("NewComponent p", File.ReadAllText(Path.Combine(root.ProjectPath, "top_Sim.ghdp")));
        await root.AnalyzeAllAsync();

        // The loop variable is known inside the loop; an undeclared name there is still reported.
        var error = Assert.Single(MainDock.ErrorList.AllErrors, x => x.File.Root == root);
        Assert.Equal(("counter.vhdp", 7), (error.File.Header, error.StartLine));
        Assert.Contains("\"lost\"", error.Description);
    }
}
