// Interim: stands in for ViewModels/Windows/MainWindowViewModel.cs, which calls into nearly every
// area, until that file compiles (issue 14). It holds only what the start and the status bar use.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Dock.Model.Controls;
using LibGit2Sharp;
using ReactiveUI;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models;
using MelroFen.ViewModels.Controls;
using MelroFen.Views.Windows;

namespace MelroFen.ViewModels.Windows;

public class MainWindowViewModel : ViewModelBase
{
    private string _statusText = "Ready";
    private string _title = "MelroFen IDE";
    private global::Dock.Model.Core.IFactory _factory;
    private IRootDock _layout;
    private bool _canTerminate;
    private bool _isCompiling;
    private bool _isStatusLoading;

    public global::Dock.Model.Core.IFactory Factory
    {
        get => _factory;
        set => this.RaiseAndSetIfChanged(ref _factory, value);
    }
    public IRootDock Layout
    {
        get => _layout;
        set => this.RaiseAndSetIfChanged(ref _layout, value);
    }
    public bool CanTerminate
    {
        get => _canTerminate;
        set => this.RaiseAndSetIfChanged(ref _canTerminate, value);
    }
    public bool IsCompiling
    {
        get => _isCompiling;
        set => this.RaiseAndSetIfChanged(ref _isCompiling, value);
    }
    public bool IsStatusLoading
    {
        get => _isStatusLoading;
        set => this.RaiseAndSetIfChanged(ref _isStatusLoading, value);
    }
    public string StatusText
    {
        get => _statusText;
        set => this.RaiseAndSetIfChanged(ref _statusText, value);
    }
    public string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    // Area B: the pane the File menu's project entries call.
    public ViewModels.DockViews.ProjectFilesViewModel ProjectFiles => Dock.MainDock.ProjectFiles;
    // Area D: the editor members of MainWindowViewModel.cs that the editor and the menu use.
    private ViewModels.DockViews.EditViewModelBase _currentEditor;
    private int _editorLine;
    private int _editorColumn;
    public ViewModels.DockViews.EditViewModelBase CurrentEditor
    {
        get => _currentEditor;
        set
        {
            this.RaiseAndSetIfChanged(ref _currentEditor, value);
            if (CurrentEditor?.Editor == null) return;
            EditorColumn = CurrentEditor.Editor.CodeBox.TextArea.Caret.Column;
            EditorLine = CurrentEditor.Editor.CodeBox.TextArea.Caret.Line;
            Title = "MelroFen IDE - " + value.CurrentFile.Header;
        }
    }
    public int EditorLine
    {
        get => _editorLine;
        set => this.RaiseAndSetIfChanged(ref _editorLine, value);
    }
    public int EditorColumn
    {
        get => _editorColumn;
        set => this.RaiseAndSetIfChanged(ref _editorColumn, value);
    }
    public void Save(bool all)
    {
        if (!all) CurrentEditor?.SaveAsync();
        else foreach (var pair in Dock.MainDock.OpenDocuments) pair.Value.SaveAsync();
    }

    // Area C: the main menu's "Create VHDL", as MainWindowViewModel.cs has it.
    public async System.Threading.Tasks.Task CreateVhdpAsync() =>
        await Create.CompileHelper.CompileVhdlAsync(Dock.MainDock.ProjectFiles.ActiveProject, createVhdpOnly: true);
    // Area F: the main menu's "Simulation Assistant", as MainWindowViewModel.cs has it.
    private ReactiveCommand<Unit, Unit>? _createSimulationCommand;
    public ReactiveCommand<Unit, Unit> CreateSimulationCommand => _createSimulationCommand ??= ReactiveCommand.CreateFromTask(
        CreateSimulationFromAnalyzableAsync, this.WhenAnyValue(x => x.CurrentEditor, editor => editor?.CurrentFile is Analyze.IAnalyzable));
    private async Task CreateSimulationFromAnalyzableAsync()
    {
        var activeProject = (CurrentEditor?.CurrentFile?.HasRoot == true ? CurrentEditor.CurrentFile.Root : null) ?? Dock.MainDock.ProjectFiles.ActiveProject;
        if (activeProject is null)
        {
            Tools.ThrowError("No active project!");
            return;
        }
        await Create.CompileHelper.CompileVhdlAsync(activeProject, createVhdpOnly: true);
        var window = new SimulatorSetupWindowGhdp
        {
            DataContext = new SimulatorSetupGhdpViewModel(activeProject) { SimulatingFile = CurrentEditor?.CurrentFile as Analyze.IAnalyzable },
            Title = "Simulation Assistant"
        };
        await window.ShowDialog(App.MainWindow);
    }
    // Area K/L members, as ViewModels/Windows/MainWindowViewModel.cs has them.
    private Branch _headBranch;
    private int _pullCommits;
    private int _pushCommits;
    private bool _gitIconAnimation;
    public ObservableCollection<MenuItemViewModel> AvailableBranchesMenu { get; } = new();
    public Branch HeadBranch
    {
        get => _headBranch;
        set => this.RaiseAndSetIfChanged(ref _headBranch, value);
    }
    public int PullCommits
    {
        get => _pullCommits;
        set => this.RaiseAndSetIfChanged(ref _pullCommits, value);
    }
    public int PushCommits
    {
        get => _pushCommits;
        set => this.RaiseAndSetIfChanged(ref _pushCommits, value);
    }
    public bool GitIconAnimation
    {
        get => _gitIconAnimation;
        set => this.RaiseAndSetIfChanged(ref _gitIconAnimation, value);
    }
    public ReactiveCommand<Unit, Unit> NewTerminalCommand { get; }

    public MainWindowViewModel()
    {
        NewTerminalCommand = ReactiveCommand.Create(NewTerminal);
    }

    public async Task LoginAsync() => await new LoginWindow().ShowDialog(App.MainWindow);

    public async Task ActivateAsync() => await new ActivateWindow().ShowDialog(App.MainWindow);

    public void ShowWindow(Type windowType)
    {
        if (Activator.CreateInstance(windowType) is not Window window)
            throw new Exception("undefined window");
        window.Show();
    }

    public async Task ShowWindowDialogAsync(Type windowType)
    {
        if (Activator.CreateInstance(windowType) is not Window window)
            throw new Exception("undefined window");
        await window.ShowDialog(App.MainWindow);
    }

    public void OpenSettings(string parameter)
    {
        new SettingsWindow().Show();
        if(!string.IsNullOrEmpty(parameter))
            Global.SettingsViewModel.SelectedPage = Global.SettingsViewModel.SettingPages.FirstOrDefault(x => x.Header == parameter) as SettingsPageModel;
    }

    private void NewTerminal()
    {
        string pwsh = null;
        string startPath = MainDock.ProjectFiles.ActiveProject?.FolderPath ?? Global.ProjectsDirectory;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            pwsh = "powershell.exe -NoExit Set-Location '" + startPath?.Replace("'", "''") + "'";
        Global.Factory.AddTerminal("Terminal", pwsh, RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "" : startPath);
    }

    public void Exit() => App.Exit();

    public void DecreaseFont() => Data.Global.Options.EditorFontSize--;

    public void IncreaseFont() => Data.Global.Options.EditorFontSize++;
}
