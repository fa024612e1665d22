/*
 * Base for packages installed by unpacking a download into a folder. It ties the package's
 * progress, state and buttons together. UpdateButtons derives State from the offered and installed
 * versions and builds the matching Install, Update or Remove commands. InstallAsync runs the
 * subclass's PrepareUpdateAsync and, only when that returns true, records the version in a JSON
 * list shared by all file packages. Remove deletes the folder and the record. Each record is keyed
 * by PackageName, and every save rewrites the whole list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using MelroFen.Data;
using MelroFen.Models;
using MelroFen.Models.PackageManager;

namespace MelroFen.UpdateManager;

/// <summary>
/// A package that is installed by unpacking files into a folder. Install and update run
/// PrepareUpdateAsync; the installed packages are recorded in Packages/packages.json.
/// </summary>
public abstract class FilePackage : PackageBase
{
    private DownloadManager? _downloadManager;

    protected FilePackage()
    {
        // Receives fractions from 0 to 1; 0.256 shows as "26%". Progress<T> posts reports to the
        // context it was created on.
        ParameterProgress = new Progress<double>(x =>
        {
            Progress = x;
            ProgressText = $"{x * 100:0}%";
        });
    }

    public CancellationTokenSource CancelSource { get; set; } = new();
    public string PackageName { get; set; } = "";
    public string? CustomDestinationFolder { get; set; }
    public IProgress<double> ParameterProgress { get; }
    public string? EntryPoint { get; set; }

    /// <summary>
    /// Created on first use, so a later change of PackageName does not reach it.
    /// </summary>
    protected DownloadManager DownloadManager => _downloadManager ??= new DownloadManager(PackageName);

    public string InstallFolder => CustomDestinationFolder ?? Path.Combine(Global.PackagesDirectory, PackageName);

    public static string DatabasePath => Path.Combine(Global.PackagesDirectory, "packages.json");

    /// <summary>
    /// Downloads and unpacks the newest version when it is newer than the installed one; true
    /// when it did.
    /// </summary>
    public abstract Task<bool> PrepareUpdateAsync();

    public async Task InstallAsync()
    {
        IsProcessing = true;
        // Restored at the end because UpdateButtons leaves State alone while it is Installing.
        var previous = State;
        State = PackageState.Installing;
        Progress = 0;
        ProgressText = "Downloading";
        try
        {
            if (await PrepareUpdateAsync())
            {
                // False means nothing was installed, so the version and the record stay as they
                // were.
                InstalledVersion = Version;
                SaveRecord(new PackageDatabase { PackageName = PackageName, Version = Version, EntryPoint = EntryPoint });
            }
        }
        catch (Exception e)
        {
            // The error is reported and the state is still restored below, so the buttons come
            // back.
            Tools.ThrowError("Installing " + Name + " failed", e);
        }

        State = previous;
        IsProcessing = false;
        UpdateButtons();
    }

    public void Remove()
    {
        try
        {
            // A failure here skips the remaining steps, so the record and the installed version
            // stay.
            if (Directory.Exists(InstallFolder)) Directory.Delete(InstallFolder, true);
            SaveRecord(null);
            InstalledVersion = null;
            EntryPoint = null;
            State = PackageState.NotInstalled;
        }
        catch (Exception e)
        {
            Tools.ThrowError("Removing " + Name + " failed", e);
        }

        UpdateButtons();
    }

    public override void Cancel() => CancelSource.Cancel();

    /// <summary>
    /// Sets State from the installed and the offered version and offers the matching buttons.
    /// </summary>
    public void UpdateButtons()
    {
        // Example: Version "1.2" against InstalledVersion "1.1" gives UpdateAvailable; if either
        // version does not parse, the package counts as Installed.
        if (State != PackageState.Installing)
            State = InstalledVersion == null ? PackageState.NotInstalled
                : System.Version.TryParse(Version, out var v) && System.Version.TryParse(InstalledVersion, out var i) && v > i ? PackageState.UpdateAvailable
                : PackageState.Installed;
        // Rebuilt from scratch on every call, so no button is left over from the previous state.
        Buttons.Clear();
        if (State == PackageState.NotInstalled) Buttons.Add(Button("Install", InstallAsync, Brushes.DarkGreen));
        if (State == PackageState.UpdateAvailable) Buttons.Add(Button("Update", InstallAsync, Brushes.DarkGreen));
        // Remove is synchronous and is wrapped because the command helper takes a task.
        if (State is PackageState.Installed or PackageState.UpdateAvailable) Buttons.Add(Button("Remove", () => { Remove(); return Task.CompletedTask; }, Brushes.DarkRed));
    }

    private static ButtonModel Button(string header, Func<Task> action, IBrush brush) =>
        new() { Header = header, BackgroundBrush = brush, Command = ReactiveCommand.CreateFromTask(action) };

    public static List<PackageDatabase> LoadRecords()
    {
        try
        {
            // A missing file or a JSON null gives an empty list; a read or parse error is logged
            // and also gives an empty list.
            if (File.Exists(DatabasePath))
                return JsonSerializer.Deserialize<List<PackageDatabase>>(File.ReadAllText(DatabasePath)) ?? new();
        }
        catch (Exception e)
        {
            Tools.WriteLine("Could not read " + DatabasePath + ": " + e.Message, ConsoleColor.Red);
        }

        return new();
    }

    private void SaveRecord(PackageDatabase? record)
    {
        var records = LoadRecords();
        // Read, modify, write: any entry for this package is dropped, so a null record removes it
        // and a new one replaces it.
        records.RemoveAll(x => x.PackageName == PackageName);
        if (record != null) records.Add(record);
        // Needed on the first install, before the packages folder exists.
        Directory.CreateDirectory(Global.PackagesDirectory);
        File.WriteAllText(DatabasePath, JsonSerializer.Serialize(records));
    }
}
