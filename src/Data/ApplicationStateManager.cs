/*
 * Keeps a locked list of running tasks and shows the newest one in the main window's status bar.
 * AddState and RemoveState change the list and then post a UI refresh. TerminateActiveAsync picks
 * the newest entry that has a process or a cancel action, stops it, and removes it. The global
 * static using lets code reach Active without a type prefix.
 */
global using static MelroFen.Data.ApplicationStateManager;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace MelroFen.Data;

public enum AppState
{
    Loading,
    Compiling,
    QuartusCompiling,
    LoadingInConsole,
    Debugging
}

/// <summary>
/// A running task shown in the status bar. Terminated is set when the user stops it.
/// </summary>
public class ApplicationProcess
{
    public ApplicationProcess(string status, AppState state, Process? process, Action? cancel)
    {
        Status = status;
        State = state;
        Process = process;
        Cancel = cancel;
    }

    public string Status { get; }
    public AppState State { get; }
    public Process? Process { get; }
    public Action? Cancel { get; }
    public bool Terminated { get; set; }
}

/// <summary>
/// Keeps the running tasks and shows the newest in the main window's status bar.
/// </summary>
public class ApplicationStateManager
{
    public static ApplicationStateManager Active { get; } = new();

    private readonly List<ApplicationProcess> _states = new();

    public IReadOnlyList<ApplicationProcess> States
    {
        get
        {
            // Returns a copy, so callers and the posted UI update can enumerate it without holding
            // the lock while other threads add or remove entries.
            lock (_states) return _states.ToList();
        }
    }

    public ApplicationProcess AddState(string status, AppState state, Process? process = null, Action? cancel = null)
    {
        var entry = new ApplicationProcess(status, state, process, cancel);
        lock (_states) _states.Add(entry);
        Tools.WriteLine(status, ConsoleColor.Cyan);
        Refresh(status);
        return entry;
    }

    public void RemoveState(ApplicationProcess entry, string message)
    {
        lock (_states) _states.Remove(entry);
        Refresh(message);
    }

    /// <summary>
    /// Stops the newest task that can be stopped: its process is killed or its cancel action run.
    /// </summary>
    public async Task TerminateActiveAsync()
    {
        ApplicationProcess? entry;
        // Entries with neither a process nor a cancel action are skipped; when no entry has one,
        // nothing happens.
        lock (_states) entry = _states.LastOrDefault(x => x.Process != null || x.Cancel != null);
        if (entry == null) return;

        entry.Terminated = true;
        if (entry.Process is { } process && process.IsRunning())
        {
            // Kill(true) ends the whole process tree, and the wait makes the cancel action and the
            // removal run only after the process has exited.
            process.Kill(true);
            await process.WaitForExitAsync();
        }
        entry.Cancel?.Invoke();
        RemoveState(entry, "Terminated");
    }

    private void Refresh(string message)
    {
        // The snapshot is taken on the calling thread, so the posted action shows the list as it
        // was at this call.
        var states = States;
        Dispatcher.UIThread.Post(() =>
        {
            if (Global.MainWindowViewModel is not { } vm) return;
            var last = states.LastOrDefault();
            // With no tasks left, the given message becomes the status text, for example
            // "Terminated" after a stop.
            vm.StatusText = last?.Status ?? message;
            vm.IsStatusLoading = last != null;
            vm.CanTerminate = states.Any(x => x.Process != null || x.Cancel != null);
            vm.IsCompiling = states.Any(x => x.State is AppState.Compiling or AppState.QuartusCompiling);
        });
    }
}
