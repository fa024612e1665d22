// Stand-in for AvalonStudio.Terminals (not served): a process that runs on a pseudo-terminal.
// The master side is opened with posix_openpt; the child gets the slave as its controlling
// terminal through util-linux's `setsid -c`.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace AvalonStudio.Terminals;

public sealed class PseudoTerminal : IDisposable
{
    private const int O_RDWR = 2, O_NOCTTY = 0x100, O_CLOEXEC = 0x80000;
    private const ulong TIOCSWINSZ = 0x5414;

    [StructLayout(LayoutKind.Sequential)]
    private struct WinSize { public ushort Rows, Cols, X, Y; }

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int ioctl(int fd, ulong request, ref WinSize size);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern int close(int fd);

    private int _master = -1;

    public Process Process { get; }

    /// <summary>Output of the process, as it comes.</summary>
    public event Action<byte[]>? DataReceived;

    /// <summary>Raised once when the terminal's process has ended.</summary>
    public event Action? Exited;

    /// <param name="command">Program and its arguments.</param>
    public PseudoTerminal(string[] command, string? workDir, int columns = 80, int rows = 24)
    {
        _master = posix_openpt(O_RDWR | O_NOCTTY | O_CLOEXEC);
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            throw new InvalidOperationException("No pseudo-terminal: error " + Marshal.GetLastWin32Error());
        var slave = Marshal.PtrToStringAnsi(ptsname(_master))!;
        Resize(columns, rows);

        var info = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
        info.ArgumentList.Add("-c");
        info.ArgumentList.Add("exec setsid -c \"$@\" <\"$PTY_SLAVE\" >\"$PTY_SLAVE\" 2>&1");
        info.ArgumentList.Add("sh");
        foreach (var arg in command) info.ArgumentList.Add(arg);
        info.Environment["PTY_SLAVE"] = slave;
        info.Environment["TERM"] = "xterm-256color";
        if (!string.IsNullOrEmpty(workDir)) info.WorkingDirectory = workDir;
        Process = Process.Start(info)!;

        new Thread(ReadLoop) { IsBackground = true, Name = "pty " + slave }.Start();
    }

    private void ReadLoop()
    {
        var buffer = new byte[8192];
        while (true)
        {
            var fd = _master;
            if (fd < 0) break;
            var n = read(fd, buffer, buffer.Length);
            if (n <= 0) break;
            DataReceived?.Invoke(buffer.AsSpan(0, (int)n).ToArray());
        }

        Exited?.Invoke();
    }

    public void Write(byte[] data)
    {
        if (_master >= 0) write(_master, data, data.Length);
    }


    /// <summary>Sets the window size; the kernel tells the process (SIGWINCH).</summary>
    public void Resize(int columns, int rows)
    {
        var size = new WinSize { Cols = (ushort)Math.Max(1, columns), Rows = (ushort)Math.Max(1, rows) };
        if (_master >= 0) ioctl(_master, TIOCSWINSZ, ref size);
    }

    public void Dispose()
    {
        try
        {
            if (!Process.HasExited) Process.Kill(true);
        }
        catch (InvalidOperationException)
        {
        }

        var fd = Interlocked.Exchange(ref _master, -1);
        if (fd >= 0) close(fd);
    }
}
