namespace MelroFen.ViewModels.DockViews;

using System.IO;
using System.Threading.Tasks;
using Avalonia.Media;
using Data;
using Debugging;
using Dock;
using global::Dock.Model.ReactiveUI.Controls;
using Events;
using Models.ProjectFiles;
using ReactiveUI;

public class DebuggerViewModel : Tool
{
    private ApplicationProcess? _active;
    private bool _isDebugging;
    private bool _running;

    private GdbSession? _session;

    public DebuggerViewModel()
    {
        Output = new OutputViewModel { DockableOwner = this };
        // Breakpoints set or removed in the editor while debugging go to gdb at once; one that gdb
        // refuses is dropped again (one in another program's file is kept, see InsertBreakpoint).
        Global.Breakpoints.Breakpoints.CollectionChanged += (_, e) =>
        {
            if (!IsDebugging) return;
            foreach (BreakPoint bp in e.NewItems ?? System.Array.Empty<BreakPoint>())
                if (!InsertBreakpoint(bp)) Avalonia.Threading.Dispatcher.UIThread.Post(() => Global.Breakpoints.Breakpoints.Remove(bp));
            foreach (BreakPoint bp in e.OldItems ?? System.Array.Empty<BreakPoint>())
                RemoveBreakpoint(bp);
        };
    }

    /// <summary>
    /// Sessions that are not Nios get the Arduino layout, and the serial monitor is locked while
    /// they run.
    /// </summary>
    public bool IsNiosSession => _session is NiosGdbSession;

    /// <summary>
    /// The project that was started to debug.
    /// This may not be the active project.
    /// </summary>
    public ProjectRoot? DebuggingProject { get; private set; }
    public OutputViewModel Output { get; init; }

    public string? DebuggingSoftwareProject { get; private set; }

    public bool IsDebugging
    {
        get => _isDebugging;
        set => this.RaiseAndSetIfChanged(ref _isDebugging, value);
    }

    public bool Running
    {
        get => _running;
        set
        {
            this.RaiseAndSetIfChanged(ref _running, value);
            // Resuming clears the current-breakpoint marker.
            if (value)
            {
                Global.Breakpoints.CurrentBreakPoint = null;
            }
        }
    }

    public void Execute(string command)
    {
        _session?.RunCommand(command);
    }

    public async Task<bool> StartDebugAsync(string elfFile, GdbSession session, ProjectRoot project, bool download)
    {
        DebuggingProject = project;
        DebuggingSoftwareProject = Path.GetDirectoryName(elfFile);
        IsDebugging = true;
        _session = session;

        _session.EventFired += (_, i) =>
        {
            // Event names other than "stopped" and "running" keep the current state.
            Running = i.GdbEvent.Name switch
            {
                "stopped" => false,
                "running" => true,
                _ => Running
            };
            // The program's exit ends the session as Stop does; gdb's exit lines stay in the output.
            if (i.GdbEvent.Name == "stopped" && i.GdbEvent.Reason?.StartsWith("exited") == true) StopDebug();
            else if (i.GdbEvent.Name == "stopped") ShowStop(i.GdbEvent);
        };

        _session.OutputReceived += (_, i) =>
        {
            // The "(gdb)" prompt and null lines are not echoed.
            if (i == "(gdb)" || i == null)
            {
                return;
            }

            IBrush? brush = null;

            if (i.Contains("^error"))
            {
                brush = Brushes.DarkRed;
            }

            Output.WriteLine(i, brush);
        };

        _session.CommandRun += (_, i) =>
        {
            Output.WriteLine("> " + i, Brushes.CornflowerBlue);
        };

        _active = Active.AddState("Debugging " + Path.GetFileNameWithoutExtension(elfFile) + "...",
            AppState.Debugging, null, StopDebug);

        LayoutManager.ApplyLayout(IsNiosSession ? "Debugging" : "DebuggingArduino");

        if (!IsNiosSession)
        {
            // Connecting is allowed again only in StopDebug.
            MainDock.SerialMonitor.AllowConnecting = false;
            MainDock.SerialMonitor.Disconnect();
        }

        MainDock.NiosJtagMonitor.Disconnect();

        var downloaded = await _session.RunAsync(download);

        // Exit is only handled from this point on, after RunAsync has returned.
        _session.Exited += (_, _) => { StopDebug(); };

        Global.Factory.ShowDockable(MainDock.Debugger);

        if (downloaded)
        {
            // Breakpoints that GDB rejects are dropped from the shared list (those of other programs'
            // files stay, see InsertBreakpoint). The index steps back because RemoveAt shifts the
            // later items down.
            for (var i = 0; i < Global.Breakpoints.Breakpoints.Count; i++)
            {
                var bp = Global.Breakpoints.Breakpoints[i];

                if (!InsertBreakpoint(bp))
                {
                    Global.Breakpoints.Breakpoints.RemoveAt(i);
                    i--;
                }
            }

            MainDock.NiosJtagMonitor.Connect();

            await Task.Delay(100);

            // Auto-run needs both a fresh download and the option. It comes 100 ms after the JTAG
            // monitor connects.
            if (download && Global.Options.DebuggerAutoRun)
            {
                ContinueDebug();
            }
        }
        else
        {
            // A failed run stops the session, and the method still returns true.
            StopDebug();
        }

        return true;
    }

    /// <summary>
    /// Debugs the .elf of a Nios II software folder: download, gdb server and gdb.
    /// </summary>
    public void DebugNios(ProjectFolder folder)
    {
        var elf = NIOS.NiosHelper.GetElfFile(folder.FolderPath);
        if (elf == null)
        {
            Tools.ThrowError("No .elf found! Make the project first!");
            return;
        }
        _ = StartDebugAsync(elf, new NiosGdbSession(elf), folder.Root, true);
    }

    /// <summary>
    /// Where the program stopped: locals, call stack, the current line, and the jump to it.
    /// </summary>
    private void ShowStop(GdbEvent gdbEvent)
    {
        if (_session == null) return;
        MainDock.DebuggerLocals.Refresh(_session.RunCommand("-stack-list-locals --all-values"));
        MainDock.DebuggerCallStack.Refresh(_session.RunCommand("-stack-list-frames"));
        var frame = gdbEvent.Data.GetObject("frame");
        if (frame?.GetValue("fullname") is not { } file) return;
        Global.Breakpoints.CurrentBreakPoint = new BreakPoint(file, frame.GetInt("line"));
        // gdb counts lines from 1, the editor from 0; sources gdb names but that are not here
        // (the C library's) are not opened.
        if (Global.Options.DebuggerJumpToBreak && File.Exists(file)) _ = MainDock.ProjectFiles.OpenFromPathAsync(file, frame.GetInt("line") - 1);
    }

    private void RunDebug()
    {
        // Running is true only if the command reports Running. It is false when there is no
        // session.
        Running = _session?.Run()?.Status == CommandStatus.Running;
    }

    public void PauseDebug()
    {
        var status = _session?.Pause()?.Status;
        // These statuses leave Running unchanged. Any other status, or no session, marks the
        // program as stopped.
        if (status is CommandStatus.Running or CommandStatus.Connected or CommandStatus.Error)
        {
            return;
        }

        Running = false;
    }

    public void ContinueDebug()
    {
        Running = _session?.Continue()?.Status == CommandStatus.Running;
    }

    public void StopDebug()
    {
        // The default layout is restored only when a session was active.
        if (IsDebugging)
        {
            LayoutManager.ApplyLayout("Default");
        }

        IsDebugging = false;

        if (!IsNiosSession)
        {
            MainDock.SerialMonitor.AllowConnecting = true;
        }

        _session?.Stop();
        Running = false;
        Global.Breakpoints.CurrentBreakPoint = null;
        Active.RemoveState(_active, "Done");
    }

    public void StepInto()
    {
        Running = _session?.Step()?.Status == CommandStatus.Running;
    }

    public void StepOut()
    {
        Running = _session?.Finish()?.Status == CommandStatus.Running;
    }

    public void StepOver()
    {
        Running = _session?.Next()?.Status == CommandStatus.Running;
    }

    public GdbCommandResult? EvaluateExpression(string expression)
    {
        return _session?.EvaluateExpression(expression);
    }

    public bool InsertBreakpoint(BreakPoint bp)
    {
        var result = _session?.InsertBreakPoint(bp);
        // Returns false when there is no session. "No source file named" counts as inserted: the
        // breakpoint is in a file of another program and stays in the list for its debugging.
        return result?.Status == CommandStatus.Done ||
               result?.ErrorMessage?.StartsWith("No source file named") == true;
    }

    public bool RemoveBreakpoint(BreakPoint bp)
    {
        var result = _session?.RemoveBreakPoint(bp);

        if (result?.Status == CommandStatus.Done)
        {
            return true;
        }

        // "No breakpoint at" counts as removed, so stale breakpoints can still be deleted from the
        // list.
        if (result?.Status == CommandStatus.Error &&
            result.ErrorMessage != null &&
            result.ErrorMessage.StartsWith("No breakpoint at"))
        {
            return true;
        }

        return false;
    }
}
