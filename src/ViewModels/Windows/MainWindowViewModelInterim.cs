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

    public void Exit() => App.Exit();

    public void DecreaseFont() => Data.Global.Options.EditorFontSize--;

    public void IncreaseFont() => Data.Global.Options.EditorFontSize++;
}
