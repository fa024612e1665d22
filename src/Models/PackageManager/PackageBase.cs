/*
 * Describes one entry of the package manager as change-notifying properties for the view to bind
 * to. PackageState names the stages an entry can be in, and State holds the current one. Each
 * setter raises a change notification only when the new value differs from the old, so a bound
 * view redraws just what changed. Derived classes fill these properties, supply the Buttons and
 * decide in Cancel how work in progress stops.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using ReactiveUI;
using MelroFen.Models;

namespace MelroFen.Models.PackageManager;

public enum PackageState
{
    NotInstalled,
    Installed,
    UpdateAvailable,
    Installing
}

/// <summary>
/// One entry of the package manager: what the server says about a package and what is installed.
/// </summary>
public abstract class PackageBase : ReactiveObject
{
    private IImage? _icon;
    private string _name = "";
    private string _version = "";
    private PackageState _state;
    private string? _installedVersion;
    private bool _isProcessing;
    private string _description = "";
    private string _license = "";
    private string _licenseUrl = "";
    private string? _warning;
    private double _progress;
    private string _progressText = "";

    public IImage? Icon { get => _icon; set => this.RaiseAndSetIfChanged(ref _icon, value); }
    public string Name { get => _name; set => this.RaiseAndSetIfChanged(ref _name, value); }
    public string Version { get => _version; set => this.RaiseAndSetIfChanged(ref _version, value); }
    public PackageState State { get => _state; set => this.RaiseAndSetIfChanged(ref _state, value); }
    public string? InstalledVersion { get => _installedVersion; set => this.RaiseAndSetIfChanged(ref _installedVersion, value); }
    public bool IsProcessing { get => _isProcessing; set => this.RaiseAndSetIfChanged(ref _isProcessing, value); }
    public string Description { get => _description; set => this.RaiseAndSetIfChanged(ref _description, value); }
    public string License { get => _license; set => this.RaiseAndSetIfChanged(ref _license, value); }
    public string LicenseUrl { get => _licenseUrl; set => this.RaiseAndSetIfChanged(ref _licenseUrl, value); }
    public string? Warning { get => _warning; set => this.RaiseAndSetIfChanged(ref _warning, value); }
    public double Progress { get => _progress; set => this.RaiseAndSetIfChanged(ref _progress, value); }
    public string ProgressText { get => _progressText; set => this.RaiseAndSetIfChanged(ref _progressText, value); }

    /// <summary>
    /// The collection instance never changes; its contents are edited in place, so bindings to it
    /// stay attached.
    /// </summary>
    public ObservableCollection<ButtonModel> Buttons { get; } = new();

    /// <summary>
    /// Each derived class decides what stopping its work means and how State, Progress and
    /// IsProcessing are left afterwards.
    /// </summary>
    public abstract void Cancel();
}
