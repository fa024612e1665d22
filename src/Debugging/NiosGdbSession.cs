/*
 * Runs a debug session on a Nios II board in three steps: optionally download the .elf with
 * nios2-download, start nios2-gdb-server on a free local TCP port and wait until it says it is
 * listening, then start gdb through the base class and connect it with -target-select remote. The
 * server stays in _server so Stop can end it after gdb. A failing step reports its error and
 * returns false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using MelroFen.Data;
using MelroFen.NIOS;

namespace MelroFen.Debugging;

/// <summary>
/// Debugs a Nios II program on the board: nios2-download loads the .elf (processor paused),
/// nios2-gdb-server serves the processor on a TCP port of this machine, and nios2-elf-gdb
/// connects to it.
/// </summary>
public class NiosGdbSession : GdbSession
{
    private Process? _server;

    /// <summary>
    /// Without a found path the bare tool name is used, leaving the lookup to the system path.
    /// </summary>
    public NiosGdbSession(string elfFile) : base(NiosHelper.GetNiosTool("nios2-elf-gdb") ?? "nios2-elf-gdb", elfFile)
    {
    }

    public override async Task<bool> RunAsync(bool download)
    {
        var folder = Path.GetDirectoryName(ElfFile) ?? "";
        // A false Item1 from the download ends the run before any server starts.
        if (download && !(await NiosHelper.ExecuteNiosCommandAsync(folder,
                $"nios2-download \"{Path.GetFileName(ElfFile)}\"{NiosHelper.CableArgument}", "Downloading " + Path.GetFileName(ElfFile) + "...")).Item1)
            return false;

        // Port 0 lets the system pick a free port, which is read and then released for the server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var serverPath = NiosHelper.GetNiosTool("nios2-gdb-server");
        if (serverPath == null)
        {
            Tools.ThrowError("nios2-gdb-server not found!");
            return false;
        }
        var listening = new TaskCompletionSource<bool>();
        _server = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = serverPath,
                Arguments = $"--tcpport {port} --tcppersist{NiosHelper.CableArgument}",
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };
        DataReceivedEventHandler onLine = (_, e) =>
        {
            if (e.Data == null) return;
            Tools.WriteLine(e.Data);
            // A line containing "Listening on port" on either stream completes the wait below.
            if (e.Data.Contains("Listening on port")) listening.TrySetResult(true);
        };
        _server.OutputDataReceived += onLine;
        _server.ErrorDataReceived += onLine;
        try
        {
            _server.Start();
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();
        }
        catch (Exception e)
        {
            Tools.ThrowError("Starting nios2-gdb-server failed: " + e.Message, e);
            return false;
        }
        // If that line does not come within 15 seconds, the server is ended through Stop.
        if (await Task.WhenAny(listening.Task, Task.Delay(TimeSpan.FromSeconds(15))) != listening.Task)
        {
            Tools.ThrowError("nios2-gdb-server did not start listening");
            Stop();
            return false;
        }

        // Success needs gdb to start and a ^connected answer; the base RunAsync and its stop at
        // main are not used here.
        return await Task.Run(() => StartGdb() &&
                                    RunCommand($"-target-select remote localhost:{port}").Status == CommandStatus.Connected);
    }

    public override void Stop()
    {
        // gdb is ended first; then the server is killed with its process tree, and an
        // InvalidOperationException here is ignored.
        base.Stop();
        try
        {
            if (_server is { HasExited: false }) _server.Kill(true);
        }
        catch (InvalidOperationException)
        {
        }
    }
}
