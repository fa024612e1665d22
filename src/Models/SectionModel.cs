using System.Collections.ObjectModel;
using ReactiveUI;

namespace MelroFen.Models;

/// <summary>
/// One entry of the Sections outline: a section's header, its offset in the file and its children.
/// </summary>
public class SectionModel : ReactiveObject
{
    private string _header;
    private int _index;
    private bool _isExpanded = true;

    public SectionModel(string header, int index)
    {
        _header = header;
        _index = index;
    }

    public string Header
    {
        get => _header;
        set => this.RaiseAndSetIfChanged(ref _header, value);
    }

    /// <summary>
    /// Offset of the section in the file's text.
    /// </summary>
    public int Index
    {
        get => _index;
        set => this.RaiseAndSetIfChanged(ref _index, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => this.RaiseAndSetIfChanged(ref _isExpanded, value);
    }

    public ObservableCollection<SectionModel> Sections { get; } = new();
}
