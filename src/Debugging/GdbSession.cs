/*
 * Drives a gdb process through its machine interface. StartGdb launches gdb with redirected
 * streams, and RunCommand tags each command with a new token, then blocks until OnLine sees the ^
 * record with that token or CommandTimeout runs out. OnLine sorts each line from the reader
 * thread: stream records are decoded into text, result records complete the matching waiter in
 * _pending, and * or = records become events, with *stopped also ending RunAsync's wait. Every
 * event goes through Raise to the context captured at construction. When gdb exits, every waiting
 * command gets an error result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MelroFen.Data;
using MelroFen.Events;

namespace MelroFen.Debugging;

/// <summary>
/// Talks GDB/MI to a gdb process: every command gets a token, and the calls wait for the result
/// record with that token. Async records (*stopped, *running, =...) become EventFired, every line
/// gdb prints goes to OutputReceived. Events are raised on the thread that created the session.
/// This class debugs a program on this machine; the subclasses attach to a target.
/// </summary>
public class GdbSession
{
    /// <summary>
    /// Captured when the session is constructed; Raise posts to it so handlers run on the creating
    /// thread, and runs them inline when it was null.
    /// </summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    /// <summary>
    /// Waiters by token, touched by the caller of RunCommand, by the reader thread in OnLine and by
    /// the Exited handler, so every access locks this dictionary.
    /// </summary>
    private readonly Dictionary<int, TaskCompletionSource<GdbCommandResult>> _pending = new();
    /// <summary>
    /// Last token handed out; it is incremented under the _pending lock, so the first command gets
    /// 1.
    /// </summary>
    private int _token;
    private bool _stopped;
    /// <summary>
    /// Created by RunAsync and completed by OnLine on a *stopped record, which tells RunAsync the
    /// program reached main.
    /// </summary>
    private TaskCompletionSource<bool>? _stopWaiter;

    public GdbSession(string gdbPath, string elfFile)
    {
        GdbPath = gdbPath;
        ElfFile = elfFile;
    }

    public string GdbPath { get; }

    public string ElfFile { get; }

    public TimeSpan CommandTimeout { get; set; } = TimeSpan.FromSeconds(15);

    protected Process? GdbProcess { get; private set; }

    public event EventHandler<GdbEventArgs>? EventFired;

    public event EventHandler<string>? OutputReceived;

    public event EventHandler<string>? CommandRun;

    public event EventHandler? Exited;

    /// <summary>
    /// Starts gdb on the program and runs it to main. False if gdb could not start or run it.
    /// </summary>
    public virtual Task<bool> RunAsync(bool download)
    {
        // Task.Run keeps the blocking waits of StartGdb and RunCommand off the calling thread.
        return Task.Run(() =>
        {
            if (!StartGdb()) return false;
            _stopWaiter = new TaskCompletionSource<bool>();
            // -exec-run --start stops at main, which arrives as a *stopped record, so success
            // needs both the ^running answer and that stop within CommandTimeout; the waiter
            // exists before the command is sent, so a quick stop is not missed.
            return RunCommand("-exec-run --start").Status == CommandStatus.Running && _stopWaiter.Task.Wait(CommandTimeout);
        });
    }

    protected bool StartGdb()
    {
        // -nx skips gdb's init files, -q drops the banner and mi2 selects the machine interface
        // OnLine parses; the working directory is the folder of the .elf.
        var info = new ProcessStartInfo
        {
            FileName = GdbPath,
            Arguments = $"-nx -q --interpreter=mi2 \"{ElfFile}\"",
            WorkingDirectory = Path.GetDirectoryName(ElfFile) ?? "",
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        var process = new Process { StartInfo = info, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, e) => OnLine(e.Data);
        // Lines on stderr are only shown as output; they never complete a command.
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) Raise(() => OutputReceived?.Invoke(this, e.Data)); };
        process.Exited += (_, _) =>
        {
            // Waiters are failed at once so callers of RunCommand do not sit out the full timeout
            // after gdb is gone.
            lock (_pending)
            {
                foreach (var waiting in _pending.Values) waiting.TrySetResult(Failed("gdb has exited"));
                _pending.Clear();
            }
            Raise(() => Exited?.Invoke(this, EventArgs.Empty));
        };
        try
        {
            process.Start();
        }
        catch (Exception e)
        {
            // The failure is written in the shape of an MI error record, so it shows like an error
            // from gdb.
            Raise(() => OutputReceived?.Invoke(this, "^error,msg=\"" + GdbPath + ": " + e.Message + "\""));
            return false;
        }
        // GdbProcess is set only after a successful start, so until then RunCommand answers "gdb
        // is not running".
        GdbProcess = process;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // mi-async lets gdb take commands such as -exec-interrupt while the target runs; confirm
        // off keeps gdb from asking questions.
        RunCommand("-gdb-set mi-async on");
        RunCommand("-gdb-set confirm off");
        return true;
    }

    /// <summary>
    /// Sends an MI or CLI command and waits for its result record.
    /// </summary>
    public GdbCommandResult RunCommand(string command)
    {
        if (GdbProcess == null || GdbProcess.HasExited) return Failed("gdb is not running");
        // Continuations run asynchronously, so completing this from OnLine does not run the
        // waiting code on gdb's reader thread.
        var waiting = new TaskCompletionSource<GdbCommandResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        int token;
        lock (_pending)
        {
            token = ++_token;
            _pending[token] = waiting;
        }
        Raise(() => CommandRun?.Invoke(this, command));
        try
        {
            // The token goes right before the command, e.g. token 7 with -exec-next is sent as
            // 7-exec-next, and gdb puts 7 before the ^ record it answers with.
            GdbProcess.StandardInput.WriteLine(token + command);
            GdbProcess.StandardInput.Flush();
        }
        catch (Exception e)
        {
            return Failed(e.Message);
        }
        if (waiting.Task.Wait(CommandTimeout)) return waiting.Task.Result;
        // On timeout the entry is removed, so a late answer finds no waiter and is dropped.
        lock (_pending) _pending.Remove(token);
        return Failed("No answer from gdb to " + command);
    }

    private void OnLine(string? line)
    {
        if (line == null) return;
        line = line.TrimEnd();
        int pos = 0;
        while (pos < line.Length && char.IsDigit(line[pos])) pos++;
        // Leading digits are the token; the character after them tells the record kind.
        char kind = pos < line.Length ? line[pos] : ' ';
        // Stream records (~ console, @ target, & log) carry one C string; one without a token is
        // decoded and shown without its trailing newline.
        if (kind is '~' or '@' or '&' && pos == 0 && line.Length > 1 && line[1] == '"')
        {
            int start = 1;
            var text = ResultData.ReadCString(line, ref start).TrimEnd('\n');
            Raise(() => OutputReceived?.Invoke(this, text));
            return;
        }
        // Every other line, result and async records included, is shown as it is.
        Raise(() => OutputReceived?.Invoke(this, line));
        if (kind == '^')
        {
            TaskCompletionSource<GdbCommandResult>? waiting = null;
            // A result without a token, or one whose waiter already timed out, completes nothing.
            if (int.TryParse(line.AsSpan(0, pos), out var token))
                lock (_pending)
                    if (_pending.Remove(token, out waiting)) { }
            waiting?.TrySetResult(GdbCommandResult.Parse(line));
        }
        else if (kind is '*' or '=')
        {
            var gdbEvent = GdbEvent.Parse(line);
            Raise(() => EventFired?.Invoke(this, new GdbEventArgs(gdbEvent)));
            // After the first stop completes it, later stops leave it unchanged.
            if (gdbEvent.Name == "stopped") _stopWaiter?.TrySetResult(true);
        }
    }

    private void Raise(Action action)
    {
        if (_context != null) _context.Post(_ => action(), null);
        else action();
    }

    /// <summary>
    /// Builds an error result shaped like gdb's own, so callers read ErrorMessage the same way for
    /// local failures.
    /// </summary>
    protected static GdbCommandResult Failed(string message)
    {
        var data = new ResultData();
        data.Add("msg", message);
        return new GdbCommandResult(CommandStatus.Error, data);
    }

    public GdbCommandResult Run() => RunCommand("-exec-run");

    public GdbCommandResult Pause() => RunCommand("-exec-interrupt");

    public GdbCommandResult Continue() => RunCommand("-exec-continue");

    public GdbCommandResult Step() => RunCommand("-exec-step");

    public GdbCommandResult Next() => RunCommand("-exec-next");

    public GdbCommandResult Finish() => RunCommand("-exec-finish");

    public GdbCommandResult EvaluateExpression(string expression) =>
        RunCommand("-data-evaluate-expression \"" + expression.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");

    public GdbCommandResult InsertBreakPoint(BreakPoint breakPoint)
    {
        // Location is quoted file:line with forward slashes, e.g. "C:/p/main.c:12".
        return RunCommand("-break-insert " + breakPoint.Location);
    }

    /// <summary>
    /// The CLI clear command removes what is set at file:line, so no breakpoint number has to be
    /// kept.
    /// </summary>
    public GdbCommandResult RemoveBreakPoint(BreakPoint breakPoint) => RunCommand("clear " + breakPoint.Location);

    /// <summary>
    /// Ends gdb (and what the subclass started). Safe to call more than once.
    /// </summary>
    public virtual void Stop()
    {
        // The flag is set before the checks, so even a call before gdb started makes later calls
        // return at once.
        if (_stopped) return;
        _stopped = true;
        var process = GdbProcess;
        if (process == null || process.HasExited) return;
        try
        {
            // gdb gets two seconds to leave on its own; after that its whole process tree is
            // killed.
            process.StandardInput.WriteLine("-gdb-exit");
            process.StandardInput.Flush();
            if (!process.WaitForExit(2000)) process.Kill(true);
        }
        catch (Exception e)
        {
            Tools.WriteLine("Stopping gdb: " + e.Message, ConsoleColor.Red);
        }
    }
}
