// Interim: stands in for ViewModels/Windows/MainWindowViewModel.cs, which calls into nearly every
// area, until that file compiles (issue 14). It holds only what the start and the status bar use.
using Dock.Model.Controls;
using ReactiveUI;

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

    // Area C: the main menu's "Create VHDL", as MainWindowViewModel.cs has it.
    public async System.Threading.Tasks.Task CreateVhdpAsync() =>
        await Create.CompileHelper.CompileVhdlAsync(Dock.MainDock.ProjectFiles.ActiveProject, createVhdpOnly: true);

    public void Exit() => App.Exit();

    public void DecreaseFont() => Data.Global.Options.EditorFontSize--;

    public void IncreaseFont() => Data.Global.Options.EditorFontSize++;
}
