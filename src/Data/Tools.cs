/*
 * Static helpers shared across the IDE. They cover error and warning reports (console, log, Output
 * panel, popup notifications), lookup of external programs and Quartus settings, and file writes
 * that report failures instead of throwing. Other helpers open folders and links through the
 * shell, wrap Avalonia file and folder pickers that return local paths, and provide small
 * visual-tree, path and process extensions. Report writes to the console and log on the caller's
 * thread and posts the panel and notification work to the UI thread. The picker helpers turn
 * "nothing chosen" into null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Generators;
using Avalonia.Controls.Notifications;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MelroFen.Dock;

namespace MelroFen.Data;

public static class Tools
{
    /// <summary>
    /// One manager for the main window, created on first use and reused so its MaxItems of 3 caps
    /// the visible stack.
    /// </summary>
    private static WindowNotificationManager? _notificationManager;

    /// <summary>
    /// Logs an error. With output it is also written to the Output panel, with notify it pops up
    /// in the owner window (the main window when none is given).
    /// </summary>
    public static void ThrowError(string message, Exception? exception = null, bool output = true, bool notify = true, Window? owner = null)
    {
        // Defaults report to both the Output panel and a popup; passing output false and notify
        // false limits it to console and log.
        Report("Error", message, exception, output, notify, owner, NotificationType.Error, Brushes.Red);
    }

    public static void ThrowWarning(string message, Exception? exception = null, bool output = true, bool notify = true, Window? owner = null)
    {
        Report("Warning", message, exception, output, notify, owner, NotificationType.Warning, Brushes.Orange);
    }

    private static void Report(string title, string message, Exception? exception, bool output, bool notify, Window? owner,
        NotificationType type, IBrush brush)
    {
        // The console and log line is always written, with the exception's full text, even when
        // output and notify are both false; warnings print in red too.
        WriteLine(title + ": " + message + (exception != null ? "\n" + exception : ""), ConsoleColor.Red);

        // With neither panel nor popup wanted there is nothing to post to the UI thread.
        if (!output && !notify) return;
        Dispatcher.UIThread.Post(() =>
        {
            // The Output panel receives only the message, without the exception text.
            if (output && MainDock.Output != null) MainDock.Output.WriteLine(message, brush);
            if (!notify) return;
            var window = owner ?? App.MainWindow;
            // Before any main window exists, and with no owner given, the notification is dropped.
            if (window == null) return;
            if (window == App.MainWindow)
            {
                _notificationManager ??= new WindowNotificationManager(window) { Position = NotificationPosition.BottomRight, MaxItems = 3 };
                // A new manager drops what it is shown until its template is applied.
                _notificationManager.ApplyTemplate();
                _notificationManager.Show(new Notification(title, message, type));
            }
            else
            {
                // Any other window gets a fresh manager for each report, showing one notification
                // at a time.
                var manager = new WindowNotificationManager(window) { MaxItems = 1 };
                manager.ApplyTemplate();
                manager.Show(new Notification(title, message, type));
            }
        });
    }

    public static void WriteLine(string message, ConsoleColor color = ConsoleColor.Gray)
    {
        // The colour is reset right after the write, so later console output is unaffected; each
        // line also goes to Program.WriteLog.
        Console.ForegroundColor = color;
        Console.WriteLine(message);
        Console.ResetColor();
        Program.WriteLog(message);
    }

    /// <summary>
    /// Local time on a 24-hour clock, e.g. "14:05:09".
    /// </summary>
    public static string CurrentTimeString() => DateTime.Now.ToString("HH:mm:ss");

    /// <summary>
    /// True for an existing file, or for a bare program name found on the PATH.
    /// </summary>
    public static bool Exists(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        if (File.Exists(path)) return true;
        // A path with a separator is only checked as given, so a missing "bin/tool" returns false.
        // A bare name such as "xdotool" is looked up in each non-empty PATH entry, with no
        // extension added.
        if (path.Contains(Path.DirectorySeparatorChar) || path.Contains('/')) return false;
        return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Any(dir => dir.Length > 0 && File.Exists(Path.Combine(dir, path)));
    }

    /// <summary>
    /// Finds a Quartus program below the Quartus folder (bin, bin64, sopc_builder/bin or the
    /// nios2eds folder beside it). Returns null if it is not there.
    /// </summary>
    public static string? GetQuartusTool(string? quartusPath, string tool)
    {
        if (string.IsNullOrEmpty(quartusPath)) return null;
        string name = tool + Platform.ExecutableExtension;
        // Trimming the separator first makes GetDirectoryName return the folder above, e.g.
        // "/opt/intel/quartus/" gives "/opt/intel", where nios2eds is looked for.
        string parent = Path.GetDirectoryName(quartusPath.TrimEnd('/', '\\')) ?? "";
        string[] candidates =
        {
            Path.Combine(quartusPath, "bin", name),
            Path.Combine(quartusPath, "bin64", name),
            Path.Combine(quartusPath, "sopc_builder", "bin", name),
            Path.Combine(parent, "nios2eds", "bin", name),
        };
        // The first existing candidate in the listed order wins, so bin is preferred over bin64.
        return candidates.FirstOrDefault(File.Exists);
    }

    public static string? GetModelSimTool(string? modelsimPath, string tool)
    {
        if (string.IsNullOrEmpty(modelsimPath)) return null;
        // Only the bin subfolder is checked.
        string path = Path.Combine(modelsimPath, "bin", tool + Platform.ExecutableExtension);
        return File.Exists(path) ? path : null;
    }

    public static string? FirstFileInPath(string directory, string extension)
    {
        if (!Directory.Exists(directory)) return null;
        // The extension includes the dot (e.g. ".qsf") and is compared without case;
        // Directory.GetFiles has no guaranteed order, so with several matches the one returned can
        // vary.
        return Directory.GetFiles(directory).FirstOrDefault(x => Path.GetExtension(x).Equals(extension, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads "set_global_assignment -name KEY VALUE" from a .qsf text.
    /// </summary>
    public static string? GetQsfProperty(string content, string key)
    {
        // The value is a double-quoted string or one non-space token, and only the first match
        // counts. For key TOP_LEVEL_ENTITY, the line set_global_assignment -name TOP_LEVEL_ENTITY
        // "My Top" yields My Top.
        var match = Regex.Match(content, @"set_global_assignment\s+-name\s+" + Regex.Escape(key) + @"\s+(""[^""]*""|\S+)");
        return match.Success ? match.Groups[1].Value.Trim('"') : null;
    }

    public static void WriteTextFile(string path, string text)
    {
        try
        {
            // A bare file name has no directory part, so the folder step is skipped; any failure
            // is reported through ThrowError instead of being thrown.
            if (Path.GetDirectoryName(path) is { Length: > 0 } dir) Directory.CreateDirectory(dir);
            File.WriteAllText(path, text);
        }
        catch (Exception e)
        {
            ThrowError("Can't write " + path + ": " + e.Message, e);
        }
    }

    public static async Task WriteTextFileAsync(string path, string text)
    {
        try
        {
            if (Path.GetDirectoryName(path) is { Length: > 0 } dir) Directory.CreateDirectory(dir);
            await File.WriteAllTextAsync(path, text);
        }
        catch (Exception e)
        {
            ThrowError("Can't write " + path + ": " + e.Message, e);
        }
    }

    public static void CopyFile(string source, string destination, bool overwrite = false)
    {
        try
        {
            if (Path.GetDirectoryName(destination) is { Length: > 0 } dir) Directory.CreateDirectory(dir);
            // Without overwrite, an existing destination makes File.Copy throw, and that is
            // reported as an error.
            File.Copy(source, destination, overwrite);
        }
        catch (Exception e)
        {
            ThrowError("Can't copy " + source + ": " + e.Message, e);
        }
    }

    public static void CreateFile(string path)
    {
        // Unlike the writers above, this lets exceptions reach the caller; the using disposes the
        // stream at once, leaving an empty file or truncating an existing one.
        if (Path.GetDirectoryName(path) is { Length: > 0 } dir) Directory.CreateDirectory(dir);
        using (File.Create(path)) { }
    }

    public static bool IsValidFileName(string? name)
    {
        // The explicit list adds characters that Windows rejects but GetInvalidFileNameChars on
        // Linux does not contain, so a name passes only if it is valid on both.
        return !string.IsNullOrWhiteSpace(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
               name.IndexOfAny(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }) < 0;
    }

    public static bool IsValidDirectory(string? path)
    {
        // Only absolute paths pass, so a relative path such as "Projects/x" is rejected.
        return !string.IsNullOrWhiteSpace(path) && path.IndexOfAny(Path.GetInvalidPathChars()) < 0 && Path.IsPathRooted(path);
    }

    public static bool IsFontInstalled(string name)
    {
        return FontManager.Current.SystemFonts.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public static void OpenExplorerPath(string path)
    {
        // For a file, its containing folder is opened; if GetDirectoryName returns null, the path
        // itself is passed on.
        OpenWithShell(Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? path);
    }

    public static void OpenHyperLink(string url) => OpenWithShell(url);

    private static void OpenWithShell(string target)
    {
        try
        {
            // Windows opens the target through shell execute; macOS uses "open" and other systems
            // "xdg-open", each with the target as a single argument.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            else
                Process.Start(RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "open" : "xdg-open", new[] { target });
        }
        catch (Exception e)
        {
            ThrowError("Can't open " + target + ": " + e.Message, e);
        }
    }

    /// <summary>
    /// Brings the window of a running program to the front.
    /// </summary>
    public static void ActivateWindow(Process process)
    {
        try
        {
            // This only acts on Linux when xdotool can be found; on other platforms nothing
            // happens.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && Exists("xdotool"))
                Process.Start("xdotool", new[] { "search", "--pid", process.Id.ToString(), "windowactivate" });
        }
        catch (Exception e)
        {
            WriteLine("Can't activate window: " + e.Message, ConsoleColor.Red);
        }
    }

    //Dialogs
    private static async Task<IStorageFolder?> FolderAsync(TopLevel window, string? directory)
    {
        // A missing or empty folder gives null, which leaves the picker at its own default
        // location.
        return string.IsNullOrEmpty(directory) || !Directory.Exists(directory) ? null : await window.StorageProvider.TryGetFolderFromPathAsync(directory);
    }

    public static async Task<string?> SelectFileAsync(Window window, string title, string? directory, params FilePickerFileType[] filters)
    {
        // Single selection: the first path of the result, or null when the dialog was cancelled.
        return (await SelectFilesAsync(window, title, directory, false, filters))?.FirstOrDefault();
    }

    public static Task<string[]?> SelectFilesAsync(Window window, string title, string? directory, params FilePickerFileType[] filters)
    {
        return SelectFilesAsync(window, title, directory, true, filters);
    }

    private static async Task<string[]?> SelectFilesAsync(Window window, string title, string? directory, bool multiple, FilePickerFileType[] filters)
    {
        var result = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = multiple,
            SuggestedStartLocation = await FolderAsync(window, directory),
            FileTypeFilter = filters.Length > 0 ? filters : null
        });
        // Picks without a local path are dropped, and an empty result becomes null, so callers
        // only need a null check.
        var paths = result.Select(x => x.TryGetLocalPath()).OfType<string>().ToArray();
        return paths.Length > 0 ? paths : null;
    }

    public static async Task<string?> SelectFolderAsync(Window window, string title, string? directory)
    {
        return (await SelectFoldersAsync(window, title, directory, false))?.FirstOrDefault();
    }

    public static Task<string[]?> SelectFoldersAsync(Window window, string title, string? directory)
    {
        return SelectFoldersAsync(window, title, directory, true);
    }

    private static async Task<string[]?> SelectFoldersAsync(Window window, string title, string? directory, bool multiple)
    {
        var result = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = multiple,
            SuggestedStartLocation = await FolderAsync(window, directory)
        });
        var paths = result.Select(x => x.TryGetLocalPath()).OfType<string>().ToArray();
        return paths.Length > 0 ? paths : null;
    }

    public static async Task<string?> SelectSaveFileAsync(Window window, string title, string? directory, string extension, FilePickerFileType[] filters)
    {
        var result = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            DefaultExtension = extension,
            SuggestedStartLocation = await FolderAsync(window, directory),
            FileTypeChoices = filters
        });
        // Null both when the dialog was cancelled and when the chosen item has no local path.
        return result?.TryGetLocalPath();
    }

    //Visual tree
    /// <summary>
    /// The realized container of an item (or of the item's data), or null.
    /// </summary>
    public static Control? FindContainer(ItemContainerGenerator generator, object item)
    {
        // Indices are walked from 0 until ContainerFromIndex returns null, so only containers
        // realized from index 0 onward without a gap are checked.
        for (int i = 0; generator.ContainerFromIndex(i) is { } container; i++)
        {
            if (container == item || container.DataContext == item) return container;
        }
        return null;
    }

    public static T? VisualUpwardSearch<T>(this object? source) where T : class
    {
        var visual = source as Avalonia.Visual;
        // The search starts at source itself, so a source that already is a T is returned
        // unchanged.
        while (visual != null && visual is not T)
            visual = visual.GetVisualParent();
        return visual as T;
    }

    //Extensions
    public static bool EqualPaths(this string path, string other) => Platform.IsSamePathAs(path, other);

    /// <summary>
    /// True if path lies inside directory (or is the directory).
    /// </summary>
    public static bool ContainsSubPath(this string path, string directory)
    {
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        var dir = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        var comparison = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // Appending the separator keeps "/a/bc" from counting as inside "/a/b"; GetFullPath
        // resolves relative paths against the current directory.
        return full.Equals(dir, comparison) || full.StartsWith(dir + Path.DirectorySeparatorChar, comparison);
    }

    public static bool IsRunning(this Process process)
    {
        try
        {
            // HasExited throws InvalidOperationException when no process is associated (e.g. one
            // never started), which counts as not running.
            return !process.HasExited;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only the first element is probed, so a lazy sequence is not fully enumerated; null counts as
    /// empty.
    /// </summary>
    public static bool IsNullOrEmpty(this IEnumerable? list) => list == null || !list.GetEnumerator().MoveNext();
}
