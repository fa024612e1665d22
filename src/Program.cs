/*
 * Starts the desktop IDE. Main opens a log file in the documents directory, writes a version line,
 * creates the working directories, then builds and runs the Avalonia app. BuildAvaloniaApp loads
 * settings before anything else, because its managed-dialog choice reads Global.Options, and it
 * records whether this is the first start. A startup exception is reported and saved as a
 * timestamped crash file, and Main then returns 1.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Dialogs;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using ReactiveUI;
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using MelroFen.Data;

namespace MelroFen;

class Program
{
    public static DateTime AppStart;

    private static TextWriter? _log = null;

    public static bool FirstStart
    {
        get;
        private set;
    }

    private static string LogFilePath
    {
        get
        {
            return Path.Combine(Global.DocumentsDirectory, "MelroFenIDELog.txt");
        }
    }

    public static void WriteLog(string value)
    {
        DateTimeOffset timestamp = DateTimeOffset.Now;

        // WriteLog does nothing until Main has opened the log, so messages written before that, or
        // after a failed open, are dropped.
        if (_log != null)
        {
            // Locking on the writer keeps lines from concurrent callers from interleaving, and
            // flushing after each line keeps the file current if the process ends abruptly.
            lock (_log)
            {
                _log.WriteLine($"{timestamp:dd-MMM-yyyy HH:mm:ss.fff}> {value}");
                _log.Flush();
            }
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    private static AppBuilder BuildAvaloniaApp()
    {
        // This must run before Global.Options is read below, and its result is kept as FirstStart.
        FirstStart = Global.LoadSettings(false);

        var appBuilder = AppBuilder.Configure<App>().UsePlatformDetect().With(new X11PlatformOptions
        {
            EnableMultiTouch = true,
        });

        var allAppBuilder = appBuilder.With(new Win32PlatformOptions()).With(new AvaloniaNativePlatformOptions()).UseReactiveUI();

        var BuildApp = allAppBuilder.With(new FontManagerOptions
        {
            DefaultFamilyName = "avares://MelroFen/Assets/Fonts#Noto Sans",
        }).LogToTrace();

        if (Global.Options.UseManagedFileDialog)
        {
            BuildApp.UseManagedSystemDialogs();
        }

        return BuildApp;
    }

    [STAThread]
    public static int Main(string[] args)
    {
        AppStart = DateTime.Now;

        try
        {
            Directory.CreateDirectory(Global.DocumentsDirectory);
            // CreateText overwrites any existing log, so each run starts a fresh file.
            _log = File.CreateText(Program.LogFilePath);
            if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                File.SetUnixFileMode(Program.LogFilePath,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                    UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute |
                    UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute);
        }
        catch { Console.WriteLine("Can't create/access log file!"); }

        WriteLog(Global.VersionString + " running on " + RuntimeInformation.OSDescription);

        try
        {
            Directory.CreateDirectory(Global.CrashReportsDirectory);
            Directory.CreateDirectory(Global.LibrariesDirectory);
            Directory.CreateDirectory(Global.ProjectsDirectory);
            Directory.CreateDirectory(Global.AppdataDirectory);
            Directory.CreateDirectory(Global.PackagesDirectory);
            // The exit code from the desktop lifetime becomes the process exit code.
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch(Exception ex)
        {
            Tools.ThrowError(ex.Message, ex, false, false);
            // The invariant culture keeps the digits and separators of the crash file name the
            // same on every locale.
            Tools.WriteTextFile(Path.Combine(Global.CrashReportsDirectory, $"crash_{DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", DateTimeFormatInfo.InvariantInfo)}.txt"), ex.ToString());
        }
        // Reached only after a startup exception.
        return 1;
    }
}
