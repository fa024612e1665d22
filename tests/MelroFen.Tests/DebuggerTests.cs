using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using MelroFen.Data;
using MelroFen.Debugging;
using MelroFen.Dock;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;
using MelroFen.NIOS;
using Xunit;

namespace MelroFen.Tests;

/// <summary>
/// Area J: GDB/MI sessions with Debian's gdb: a program of this machine, and a Nios II program
/// made by the stand-in toolchain and served by the nios2-gdb-server stand-in (gdbserver).
/// </summary>
public class DebuggerTests
{
    /// <summary>
    /// Each test instance gets its own folder from eight hex characters of a new Guid.
    /// </summary>
    private readonly string _dir = Path.Combine(TestAppBuilder.Home, "gdb-" + Guid.NewGuid().ToString("N")[..8]);

    private const string Program = """
        struct point { int x; int y; };
        int add(struct point p, int k)
        {
            int sum = p.x + p.y;
            sum += k;
            return sum;
        }
        int main()
        {
            struct point p = { 3, 4 };
            int total = 0;
            for (int i = 0; i < 3; i++)
                total += add(p, i);
            return total;
        }
        """;

    private string Build()
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(Path.Combine(_dir, "prog.c"), Program);
        using var gcc = Process.Start("gcc", $"-g -O0 -o \"{_dir}/prog\" \"{_dir}/prog.c\"");
        gcc.WaitForExit();
        return Path.Combine(_dir, "prog");
    }

    /// <summary>
    /// The handler is added before the command runs, so a stop that arrives quickly is not missed.
    /// The command must answer Running, and the assert fails if no stop comes within 15 seconds.
    /// </summary>
    private static async Task<GdbEvent> NextStopAsync(GdbSession session, Func<GdbCommandResult> command)
    {
        var stop = new TaskCompletionSource<GdbEvent>();
        EventHandler<Events.GdbEventArgs> handler = (_, e) => { if (e.GdbEvent.Name == "stopped") stop.TrySetResult(e.GdbEvent); };
        session.EventFired += handler;
        Assert.Equal(CommandStatus.Running, command().Status);
        var done = await Task.WhenAny(stop.Task, Task.Delay(15000));
        session.EventFired -= handler;
        Assert.Same(stop.Task, done);
        return await stop.Task;
    }

    [AvaloniaFact]
    public async Task BreaksStepsAndShowsLocalsAndCallStack()
    {
        var elf = Build();
        var session = new GdbSession("gdb", elf);
        var exited = false;
        session.Exited += (_, _) => exited = true;
        Assert.True(await session.RunAsync(true));

        var breakPoint = new BreakPoint(Path.Combine(_dir, "prog.c"), 13);
        Assert.Equal(CommandStatus.Done, session.InsertBreakPoint(breakPoint).Status);
        var stop = await NextStopAsync(session, session.Continue);
        Assert.Equal("breakpoint-hit", stop.Reason);
        Assert.Equal(13, stop.Data.GetObject("frame")!.GetInt("line"));

        var locals = new ViewModels.DockViews.DebuggerLocalsViewModel();
        // The struct p appears as one local whose children are its fields: x = 3 and y = 4.
        locals.Refresh(session.RunCommand("-stack-list-locals --all-values"));
        var point = locals.Children.Single(x => x.DisplayName == "p");
        Assert.Equal(new[] { "x=3", "y=4" }, point.Children.Select(x => x.DisplayName + "=" + x.Value));

        Assert.Equal("add", (await NextStopAsync(session, session.Step)).Data.GetObject("frame")!.GetValue("func"));
        Assert.Equal(5, (await NextStopAsync(session, session.Next)).Data.GetObject("frame")!.GetInt("line"));
        var stack = new ViewModels.DockViews.DebuggerCallStackViewModel();
        stack.Refresh(session.RunCommand("-stack-list-frames"));
        Assert.Equal(new[] { "add():5", "main():13" }, stack.Children.Select(x => x.Header));
        Assert.EndsWith("prog.c", stack.Children[1].FullName);

        // Finish returns to main, where p.x + p.y evaluates to 3 + 4 = 7.
        Assert.Equal("main", (await NextStopAsync(session, session.Finish)).Data.GetObject("frame")!.GetValue("func"));
        Assert.Equal("7", session.EvaluateExpression("p.x + p.y").GetValue("value"));

        Assert.Equal(CommandStatus.Done, session.RemoveBreakPoint(breakPoint).Status);
        // Once the breakpoint has been removed, a second removal answers with an error instead of
        // Done.
        Assert.StartsWith("No breakpoint at", session.RemoveBreakPoint(breakPoint).ErrorMessage);
        // With no breakpoint left, Continue runs the remaining loop rounds, and the next stop has
        // the reason "exited".
        Assert.Equal("exited", (await NextStopAsync(session, session.Continue)).Reason);

        session.Stop();
        // The test polls up to 50 × 100 ms for the Exited event, and after that Continue answers
        // Error.
        for (int i = 0; i < 50 && !exited; i++) await Task.Delay(100);
        Assert.True(exited);
        Assert.Equal(CommandStatus.Error, session.Continue().Status);
    }

    private ProjectRoot UseBoard(bool autoRun)
    {
        Environment.SetEnvironmentVariable("NIOS2_BOARD_DIR", Path.Combine(_dir, "board"));
        Global.Options.QuartusPath = Path.Combine(NiosTests.Stubs, "intelFPGA_lite", "18.1", "quartus");
        Global.Options.SelectedHardware = "Auto";
        Global.Options.CppLspActivated = false;
        Global.Options.DebuggerAutoRun = autoRun;
        Directory.CreateDirectory(Global.AppdataDirectory);
        return NiosTests.MakeProject(_dir);
    }

    [AvaloniaFact]
    public async Task DebugsNiosProgramOnTheBoardInTheDebuggingLayout()
    {
        var project = UseBoard(true);
        var folder = await NiosTests.CreateSoftwareAsync(project, "Dbg", false);
        Assert.True((await NiosHelper.ExecuteNiosCommandAsync(folder.FolderPath, "make all", "make")).Item1);
        var source = Path.Combine(folder.FolderPath, "Dbg.cpp");
        // The breakpoint is added before debugging starts, so it is in the list when the session
        // begins.
        Global.Breakpoints.Breakpoints.Add(new BreakPoint(source, 8));

        var debugger = MainDock.Debugger;
        debugger.DebugNios(folder);
        for (int i = 0; i < 150 && Global.Breakpoints.CurrentBreakPoint?.Line != 8; i++) await Task.Delay(100);
        Assert.True(debugger.IsDebugging);
        Assert.Equal("Debugging", Global.MainWindowViewModel.Layout.Id);
        // The board folder holds program.elf once the program has been sent to the board.
        Assert.True(File.Exists(Path.Combine(_dir, "board", "program.elf")));
        Assert.Equal(source, Global.Breakpoints.CurrentBreakPoint?.File);
        Assert.Equal("main():8", MainDock.DebuggerCallStack.Children.First().Header);
        Assert.Contains(MainDock.DebuggerLocals.Children, x => x.DisplayName == "count");

        // Stopping the debugger restores the Default layout. The cleanup after it resets the
        // shared breakpoints, project and board for later tests.
        debugger.StopDebug();
        Assert.False(debugger.IsDebugging);
        Assert.Equal("Default", Global.MainWindowViewModel.Layout.Id);
        Global.Breakpoints.Breakpoints.Clear();
        MainDock.ProjectFiles.ActiveProject = null;
        NiosTests.StopBoard(_dir);
    }

    [AvaloniaFact]
    public async Task ProgramExitEndsTheSessionAndKeepsOtherProgramsBreakpoints()
    {
        var project = UseBoard(false);
        var folder = await NiosTests.CreateSoftwareAsync(project, "Ends", false);
        // The program is replaced by a main that returns at once, so it exits on the first
        // continue.
        File.WriteAllText(Path.Combine(folder.FolderPath, "Ends.cpp"), "int main()\n{\n    return 0;\n}\n");
        Assert.True((await NiosHelper.ExecuteNiosCommandAsync(folder.FolderPath, "make all", "make")).Item1);
        // Both breakpoints are in a file the program does not have: one is added before the start
        // and one during the session. The test waits for gdb's "No source file named" message
        // before going on.
        var before = new BreakPoint(Path.Combine(_dir, "other", "Other.cpp"), 8);
        var during = new BreakPoint(before.File, 9);
        Global.Breakpoints.Breakpoints.Add(before);

        var debugger = MainDock.Debugger;
        debugger.DebugNios(folder);
        for (int i = 0; i < 150 && !debugger.Output.OutputDocument.Text.Contains("No source file named"); i++) await Task.Delay(100);
        Assert.Equal("Debugging", Global.MainWindowViewModel.Layout.Id);
        Global.Breakpoints.Breakpoints.Add(during);
        debugger.ContinueDebug();
        for (int i = 0; i < 150 && debugger.IsDebugging; i++) await Task.Delay(100);
        Assert.False(debugger.IsDebugging);
        Assert.Equal("Default", Global.MainWindowViewModel.Layout.Id);
        for (int i = 0; i < 50 && !debugger.Output.OutputDocument.Text.Contains("exited normally"); i++) await Task.Delay(100);
        Assert.Contains("exited normally", debugger.Output.OutputDocument.Text);
        // Ending the session must leave both breakpoints in the list, in the order they were
        // added.
        Assert.Equal(new[] { before, during }, Global.Breakpoints.Breakpoints);

        Global.Breakpoints.Breakpoints.Clear();
        MainDock.ProjectFiles.ActiveProject = null;
        NiosTests.StopBoard(_dir);
    }

    [Fact]
    public void ParsesNestedValuesIntoTrees()
    {
        // Braces build child nodes. A field written as name = value takes that name, while bare
        // list items are named [0], [1] and so on. Commas and braces inside quotes stay part of a
        // value, and a node with children has a null Value.
        var value = ObjectValueModel.ParseValue("s", "{id = 7, name = 0x4006 \"a, {b}\", pos = {x = 1, y = -2}, list = {1, 2, 3}, <Base> = {v = 0}}");
        Assert.Null(value.Value);
        Assert.Equal(new[] { "id", "name", "pos", "list", "<Base>" }, value.Children.Select(x => x.DisplayName));
        Assert.Equal("0x4006 \"a, {b}\"", value.Children[1].Value);
        Assert.Equal("-2", value.Children[2].Children[1].Value);
        Assert.Equal(new[] { "[0]", "[1]", "[2]" }, value.Children[3].Children.Select(x => x.DisplayName));
        Assert.Equal("42", ObjectValueModel.ParseValue("n", "42").Value);
    }
}
