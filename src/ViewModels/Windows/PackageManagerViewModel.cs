using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using MelroFen.Data;
using MelroFen.Models.PackageManager;
using MelroFen.UpdateManager;

namespace MelroFen.ViewModels.Windows;

/// <summary>
/// The package manager: the server's packages with their installed state, filtered by the search
/// text.
/// </summary>
public class PackageManagerViewModel : ViewModelBase
{
    private readonly List<PackageBase> _all = new();
    private string _searchText = "";
    private PackageBase? _selectedPackage;

    public PackageManagerViewModel()
    {
        // Not awaited. LoadAsync catches its own errors and reports them.
        _ = LoadAsync();
    }

    public string SearchText
    {
        get => _searchText;
        set => this.RaiseAndSetIfChanged(ref _searchText, value);
    }

    public ObservableCollection<PackageBase> Packages { get; } = new();

    public PackageBase? SelectedPackage
    {
        get => _selectedPackage;
        set => this.RaiseAndSetIfChanged(ref _selectedPackage, value);
    }

    /// <summary>
    /// Reads the server's list and the installed records.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            var infos = await DownloadManager.GetPackagesAsync();
            var records = FilePackage.LoadRecords();
            // Cleared only after both lists were read, so a failed load keeps the previous
            // packages.
            _all.Clear();
            foreach (var info in infos)
            {
                // Installed records are matched by PackageName. With duplicates the first record
                // wins.
                var record = records.FirstOrDefault(x => x.PackageName == info.PackageName);
                var package = new ZipPackage
                {
                    PackageName = info.PackageName,
                    Name = info.Name,
                    Description = info.Description,
                    License = info.License,
                    LicenseUrl = info.LicenseUrl,
                    Warning = info.Warning,
                    Version = info.Versions.Select(x => new Version(x.Version)).DefaultIfEmpty(new Version()).Max()!.ToString(),
                    InstalledVersion = record?.Version,
                    EntryPoint = record?.EntryPoint
                };
                package.UpdateButtons();
                _all.Add(package);
            }
        }
        catch (Exception e)
        {
            Tools.ThrowError("Could not load the package list", e, true, false);
        }

        // Runs after a failure too, showing whatever the list still holds.
        OnSearch();
    }

    public void OnSearch()
    {
        Packages.Clear();
        // A blank search shows every package. Name and Description are matched ignoring case.
        foreach (var package in _all.Where(x => string.IsNullOrWhiteSpace(SearchText) ||
                     x.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                     x.Description.Contains(SearchText, StringComparison.OrdinalIgnoreCase)))
            Packages.Add(package);
    }
}
