using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MelroFen.Dock;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.Views.Controls;

/// <summary>
/// The in-place name editor of a project tree entry. It registers itself with the entry it shows;
/// StartRename shows it with the name selected, Enter or leaving it renames the entry (on disk
/// too), Escape cancels.
/// </summary>
public class RenamingTextBox : TextBox
{
    private ProjectEntry? _entry;
    private string _oldName = "";

    protected override Type StyleKeyOverride => typeof(TextBox);

    public RenamingTextBox()
    {
        IsVisible = false;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; _ = CommitAsync(); }
            else if (e.Key == Key.Escape) { e.Handled = true; Cancel(); }
        };
        LostFocus += (_, _) => _ = CommitAsync();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is ProjectEntry entry) entry.RenamingTextBox = this;
    }

    public void StartRename(ProjectEntry entry)
    {
        _entry = entry;
        _oldName = entry.Header;
        Text = entry.Header;
        IsVisible = true;
        Focus();
        var dot = entry is ProjectFile ? _oldName.LastIndexOf('.') : -1;
        SelectionStart = 0;
        SelectionEnd = dot > 0 ? dot : _oldName.Length;
    }

    private void Cancel()
    {
        _entry = null;
        IsVisible = false;
    }

    private async System.Threading.Tasks.Task CommitAsync()
    {
        if (_entry is not { } entry) return;
        _entry = null;
        IsVisible = false;
        if (string.IsNullOrWhiteSpace(Text) || Text == _oldName) return;
        entry.Header = Text;
        await MainDock.ProjectFiles.RenameAsync(entry, _oldName);
    }
}
