using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using Dock.Model.ReactiveUI.Controls;
using ReactiveUI;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.LanguageService;
using MelroFen.Models.ProjectFiles;
using MelroFen.Views.Windows;

namespace MelroFen.ViewModels.DockViews;

/// <summary>
/// A document tab that edits one file: its text lives in CurrentDocument, which the EditView shows
/// in an AvaloniaEdit editor; Editor is the language help the view attached to it.
/// </summary>
public class EditViewModelBase : Document
{
    private ProjectFile _currentFile;
    private bool _isDirty;
    private bool _isReadOnly;
    private ITypeAssistance? _editor;
    private bool _loading;
    private bool _backupPending;

    public EditViewModelBase()
    {
        CurrentDocument.TextChanged += (_, _) =>
        {
            if (_loading) return;
            IsDirty = true;
            if (Global.Options.AutoSave && !_backupPending)
            {
                _backupPending = true;
                _ = BackupAsync();
            }
        };
    }

    /// <summary>
    /// Where Options.AutoSave keeps a copy of the unsaved text: Appdata/Backups/[project_]file.
    /// </summary>
    public string BackupPath => Path.Combine(Global.AppdataDirectory, "Backups",
        (CurrentFile.HasRoot && CurrentFile.Root != null ? CurrentFile.Root.Header + "_" : "") + CurrentFile.Header);

    /// <summary>
    /// Writes the backup Options.AutoSaveDelay seconds after the first change since the last one.
    /// </summary>
    private async Task BackupAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(Global.Options.AutoSaveDelay));
        _backupPending = false;
        if (IsDirty) await Tools.WriteTextFileAsync(BackupPath, CurrentDocument.Text);
    }

    public EditViewModelBase(ProjectFile file) : this()
    {
        Id = file.FullPath;
        Title = file.Header;
        CurrentFile = file;
    }

    public ProjectFile CurrentFile
    {
        get => _currentFile;
        set => this.RaiseAndSetIfChanged(ref _currentFile, value);
    }

    public TextDocument CurrentDocument { get; } = new();

    public bool IsDirty
    {
        get => _isDirty;
        set => this.RaiseAndSetIfChanged(ref _isDirty, value);
    }

    public bool IsReadOnly
    {
        get => _isReadOnly;
        set => this.RaiseAndSetIfChanged(ref _isReadOnly, value);
    }

    /// <summary>
    /// The language help of the editor view; null until the view has been shown.
    /// </summary>
    public ITypeAssistance? Editor
    {
        get => _editor;
        set => this.RaiseAndSetIfChanged(ref _editor, value);
    }

    public event EventHandler? FileSaved;

    /// <summary>
    /// Reads the file into the document (UTF-8); the document is clean afterwards and undo starts
    /// from the loaded text.
    /// </summary>
    public virtual async Task LoadAsync()
    {
        var text = File.Exists(CurrentFile.FullPath) ? await File.ReadAllTextAsync(CurrentFile.FullPath, Encoding.UTF8) : "";
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _loading = true;
            CurrentDocument.Text = text;
            CurrentDocument.UndoStack.ClearAll();
            _loading = false;
            IsDirty = false;
        });
    }

    /// <summary>
    /// Writes the document back to its file and raises FileSaved. A read-only tab is not written.
    /// </summary>
    public virtual async Task SaveAsync()
    {
        if (IsReadOnly) return;
        try
        {
            var text = CurrentDocument.Text;
            var dir = Path.GetDirectoryName(CurrentFile.FullPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            await File.WriteAllTextAsync(CurrentFile.FullPath, text, new UTF8Encoding(false));
            CurrentFile.LastSaveTime = File.GetLastWriteTime(CurrentFile.FullPath);
            IsDirty = false;
            if (File.Exists(BackupPath)) File.Delete(BackupPath);
            FileSaved?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception e)
        {
            Tools.ThrowError("Saving " + CurrentFile.Header + " failed: " + e.Message, e);
        }
    }

    /// <summary>
    /// Asks whether to save the changes, then closes the tab. Returns false when the user cancels
    /// (the tab stays), true when the tab was saved or discarded and closed.
    /// </summary>
    public async Task<bool> AskSaveAsync()
    {
        if (IsDirty)
        {
            var box = new MessageBoxWindow("Save changes", "Do you want to save the changes to " + CurrentFile.Header + "?",
                MessageBoxMode.AllButtons, MessageBoxIcon.Warning);
            if (App.MainWindow != null) await box.ShowDialog(App.MainWindow);
            switch (box.BoxStatus)
            {
                case MessageBoxStatus.Yes:
                    await SaveAsync();
                    break;
                case MessageBoxStatus.No:
                    break;
                default:
                    return false;
            }
            IsDirty = false;
        }
        MainDock.RemoveTab(CurrentFile);
        return true;
    }

    /// <summary>
    /// Closing a tab with unsaved changes first asks; the tab then closes from AskSaveAsync.
    /// </summary>
    public override bool OnClose()
    {
        if (IsDirty)
        {
            _ = AskSaveAsync();
            return false;
        }
        if (MainDock.OpenDocuments.TryGetValue(CurrentFile, out var doc) && doc == this)
            MainDock.OpenDocuments.Remove(CurrentFile);
        return true;
    }

    public override void OnSelected()
    {
        base.OnSelected();
        if (Global.MainWindowViewModel != null) Global.MainWindowViewModel.CurrentEditor = this;
        MainDock.Sections.CurrentFile = CurrentFile as ProjectFileVhdp;
    }

    /// <summary>
    /// Moves the caret to a 0-based line and scrolls it into view.
    /// </summary>
    public void JumpToLine(int line)
    {
        line = Math.Clamp(line + 1, 1, CurrentDocument.LineCount);
        var offset = CurrentDocument.GetLineByNumber(line).Offset;
        Select(offset, 0);
    }

    public void Select(int offset, int length)
    {
        _ = SelectAsync(offset, length);
    }

    private async Task SelectAsync(int offset, int length)
    {
        if (!await WaitForEditorReadyAsync()) return;
        var box = Editor!.CodeBox;
        offset = Math.Clamp(offset, 0, CurrentDocument.TextLength);
        length = Math.Clamp(length, 0, CurrentDocument.TextLength - offset);
        box.Select(offset, length);
        box.CaretOffset = offset + length;
        var loc = CurrentDocument.GetLocation(offset);
        box.ScrollTo(loc.Line, loc.Column);
        box.TextArea.Focus();
    }

    /// <summary>
    /// Waits up to five seconds for the view to attach its editor.
    /// </summary>
    public async Task<bool> WaitForEditorReadyAsync()
    {
        for (var i = 0; i < 100 && Editor == null; i++) await Task.Delay(50);
        return Editor != null;
    }

    /// <summary>
    /// Formats the whole text: VHDP by its brackets, other languages by their language server.
    /// </summary>
    public void AutoFormat()
    {
        (Editor as TypeAssistance)?.Format();
    }
}
