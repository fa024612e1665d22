using System.Collections.Generic;
using System.Windows.Input;
using Avalonia.Media;
using ReactiveUI;

namespace MelroFen.ViewModels.Controls;

/// <summary>
/// An entry of a menu that is bound through the style class BindMenu.
/// </summary>
public class MenuItemViewModel : ReactiveObject
{
    private string? _header;
    private IImage? _icon;
    private ICommand? _command;
    private object? _commandParameter;
    private bool _enabled = true;
    private IList<object>? _items;

    public string? Header
    {
        get => _header;
        set => this.RaiseAndSetIfChanged(ref _header, value);
    }

    public IImage? Icon
    {
        get => _icon;
        set => this.RaiseAndSetIfChanged(ref _icon, value);
    }

    public ICommand? Command
    {
        get => _command;
        set => this.RaiseAndSetIfChanged(ref _command, value);
    }

    public object? CommandParameter
    {
        get => _commandParameter;
        set => this.RaiseAndSetIfChanged(ref _commandParameter, value);
    }

    public bool Enabled
    {
        get => _enabled;
        set => this.RaiseAndSetIfChanged(ref _enabled, value);
    }

    public IList<object>? Items
    {
        get => _items;
        set => this.RaiseAndSetIfChanged(ref _items, value);
    }
}
