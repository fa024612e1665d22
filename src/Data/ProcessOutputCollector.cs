/*
 * Runs a Process with redirected stdout and stderr and collects each received line into one of two
 * buffers from the reader callbacks. A timer, started after the process, drains both buffers every
 * interval and posts the text to the UI thread, where OutputReceived and ErrorReceived fire. When
 * the process exits, the Exited handler waits for the pipes to finish, stops the timer and flushes
 * one last time. Text flushed while no handler is attached is dropped, so subscribers need to
 * attach before Start.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Avalonia.Threading;
using MelroFen.Events;

namespace MelroFen.Data;

/// <summary>
/// Starts a process with redirected output and hands its stdout and stderr on in batches, one
/// event per interval on the UI thread.
/// </summary>
public class ProcessOutputCollector
{
    private readonly Process _process;
    private readonly TimeSpan _interval;
    private readonly string _title;
    /// <summary>
    /// The reader callbacks and the timer thread both touch these builders, so every access locks
    /// on the builder itself.
    /// </summary>
    private readonly StringBuilder _output = new();
    private readonly StringBuilder _error = new();
    /// <summary>
    /// Assigned only at the end of Start, after the process is running.
    /// </summary>
    private Timer? _timer;

    public event EventHandler<TextEventArgs>? OutputReceived;
    public event EventHandler<TextEventArgs>? ErrorReceived;

    public ProcessOutputCollector(Process process, TimeSpan interval, string title)
    {
        _process = process;
        _interval = interval;
        _title = title;
    }

    public void Start()
    {
        // Redirection needs UseShellExecute false, and all of these settings must be in place
        // before _process.Start.
        _process.StartInfo.UseShellExecute = false;
        _process.StartInfo.RedirectStandardOutput = true;
        _process.StartInfo.RedirectStandardError = true;
        // Without EnableRaisingEvents the Exited handler would never run, and the final flush and
        // exit message would not happen.
        _process.EnableRaisingEvents = true;
        _process.OutputDataReceived += (_, e) => Append(_output, e.Data);
        _process.ErrorDataReceived += (_, e) => Append(_error, e.Data);
        _process.Exited += (_, _) =>
        {
            // Output can still be in the pipes when the process has exited; this waits for its end.
            _process.WaitForExit();
            _timer?.Dispose();
            Flush();
            Tools.WriteLine(_title + " exited", ConsoleColor.Gray);
        };

        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        _timer = new Timer(_ => Flush(), null, _interval, _interval);
    }

    private static void Append(StringBuilder buffer, string? line)
    {
        // The reader signals end of stream with a null line, which is skipped rather than
        // appended.
        if (line == null) return;
        lock (buffer)
        {
            // Lines are joined by '\n' with no trailing newline: "a" then "b" become "a\nb".
            if (buffer.Length > 0) buffer.Append('\n');
            buffer.Append(line);
        }
    }

    private static string Take(StringBuilder buffer)
    {
        lock (buffer)
        {
            // ToString and Clear share one lock, so a line arriving between them can't be lost.
            var text = buffer.ToString();
            buffer.Clear();
            return text;
        }
    }

    private void Flush()
    {
        var output = Take(_output);
        var error = Take(_error);
        // An interval with no new text posts nothing to the UI thread.
        if (output.Length == 0 && error.Length == 0) return;
        // Both strings are taken before the Post, so the buffers keep filling while the UI handles
        // this batch.
        Dispatcher.UIThread.Post(() =>
        {
            if (output.Length > 0) OutputReceived?.Invoke(this, new TextEventArgs(output));
            if (error.Length > 0) ErrorReceived?.Invoke(this, new TextEventArgs(error));
        });
    }
}
