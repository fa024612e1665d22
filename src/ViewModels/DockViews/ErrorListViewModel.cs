using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Dock.Model.ReactiveUI.Controls;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;
using ReactiveUI;

namespace MelroFen.ViewModels.DockViews;

/// <summary>
/// The errors and warnings of all analysers. Items shows those that pass the filter: all files
/// (mode 0), the active project (1) or the file of the active editor (2), of the visible source.
/// </summary>
public class ErrorListViewModel : Tool
{
    private readonly List<ErrorListItemModel> _errors = new();
    private ErrorListItemModel? _selectedItem;
    private int _errorCount;
    private int _warningCount;

    public ObservableCollection<ErrorListItemModel> Items { get; } = new();

    public List<string> FilterModes { get; } = new() { "All files", "Active project", "Current file" };

    public List<ErrorSource> Sources { get; } = new() { ErrorSource.All, ErrorSource.Vhdpls, ErrorSource.Simulator, ErrorSource.LanguageServer };

    public int FilterMode
    {
        get => Global.Options.ErrorListFilterMode;
        set
        {
            Global.Options.ErrorListFilterMode = value;
            this.RaisePropertyChanged();
            Filter();
        }
    }

    public ErrorSource VisibleSource
    {
        get => Global.Options.ErrorListVisibleSource;
        set
        {
            Global.Options.ErrorListVisibleSource = value;
            this.RaisePropertyChanged();
            Filter();
        }
    }

    public ErrorListItemModel? SelectedItem
    {
        get => _selectedItem;
        set => this.RaiseAndSetIfChanged(ref _selectedItem, value);
    }

    public int ErrorCount
    {
        get => _errorCount;
        private set => this.RaiseAndSetIfChanged(ref _errorCount, value);
    }

    public int WarningCount
    {
        get => _warningCount;
        private set => this.RaiseAndSetIfChanged(ref _warningCount, value);
    }

    public IReadOnlyList<ErrorListItemModel> AllErrors => _errors;

    public void Add(ErrorListItemModel item) => OnUiThread(() =>
    {
        _errors.Add(item);
        Filter();
    });

    /// <summary>
    /// Removes the errors of a file, or of every file of a folder or project.
    /// </summary>
    public void Clear(ProjectEntry entry, ErrorSource source = ErrorSource.All) => OnUiThread(() =>
    {
        _errors.RemoveAll(x => x.File != null && (source == ErrorSource.All || x.Source == source) && Belongs(x.File, entry));
        Filter();
    });

    /// <summary>
    /// Replaces the errors that one source reported for one file.
    /// </summary>
    public void RefreshErrors(List<ErrorListItemModel> errors, ErrorSource source, ProjectFile file) => OnUiThread(() =>
    {
        _errors.RemoveAll(x => x.Source == source && x.File == file);
        _errors.AddRange(errors);
        Filter();
    });

    private static bool Belongs(ProjectEntry file, ProjectEntry entry)
    {
        for (ProjectEntry? e = file; e != null; e = e.TopFolder)
            if (e == entry) return true;
        return false;
    }

    public void Filter() => OnUiThread(() =>
    {
        var visible = _errors.Where(IsVisible).OrderBy(x => x.Type).ThenBy(x => x.File?.FullPath).ThenBy(x => x.StartLine).ToList();
        Items.Clear();
        foreach (var item in visible) Items.Add(item);
        ErrorCount = visible.Count(x => x.Type == ErrorType.Error);
        WarningCount = visible.Count - ErrorCount;
    });

    private static bool IsVisible(ErrorListItemModel item)
    {
        if (Global.Options.ErrorListVisibleSource != ErrorSource.All && item.Source != Global.Options.ErrorListVisibleSource)
            return false;
        var file = item.File;
        if (file == null) return true;
        if (!Global.Options.ShowExternalErrors && (!file.HasRoot || file.IsExternal)) return false;
        return Global.Options.ErrorListFilterMode switch
        {
            1 => file.HasRoot && file.IsValid() && file.Root == MainDock.ProjectFiles?.ActiveProject,
            2 => MainDock.DocumentDock.ActiveDockable is EditViewModelBase editor && editor.CurrentFile == file,
            _ => true
        };
    }

    /// <summary>
    /// Opens the file of an entry at its line.
    /// </summary>
    public async Task OpenAsync(ErrorListItemModel? item)
    {
        if (item?.File == null) return;
        var tab = await MainDock.AddTabAsync(item.File);
        if (item.StartLine > 0) tab.JumpToLine(item.StartLine - 1);
    }

    private static void OnUiThread(System.Action action)
    {
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }
}
