/*
 * Observable holder tying a theme name to its Avalonia IStyle and owning ThemeManager; each
 * property raises PropertyChanged only when its value actually changes.
 */
using Avalonia.Styling;
using ReactiveUI;

namespace MelroFen.Data;

public class Theme : ReactiveObject
{
    private ThemeManager _manager;
    private string _name;

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    private IStyle _style;

    public IStyle Style
    {
        get => _style;
        set => this.RaiseAndSetIfChanged(ref _style, value);
    }

    public ThemeManager Manager
    {
        get => _manager;
        set => this.RaiseAndSetIfChanged(ref _manager, value);
    }
}
