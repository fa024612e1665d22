using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ReactiveUI;
using MelroFen.Models;
using MelroFen.Models.CruviExtensions;
using MelroFen.ViewModels.Controls;

namespace MelroFen.ViewModels.Controls.CruviExtensions;

/// <summary>
/// An extension board plugged into a CRUVI connector. TranslatedCruviPins names the connector's
/// pins as the board labels them; without own labels the connector's names are kept.
/// </summary>
public abstract class CruviExtensionViewModelBase : ReactiveObject, ICruviExtension
{
    private readonly string[] _pinNames;
    private Dictionary<string, CompilePinModel> _translatedCruviPins = [];

    /// <param name="pinNames">The board's labels for the connector pins, in connector order.</param>
    protected CruviExtensionViewModelBase(string name, params string[] pinNames)
    {
        Name = name;
        _pinNames = pinNames;
    }

    public string Name { get; }

    public CruviModelBase Parent { get; private set; } = null!;

    public ObservableCollection<MenuItemViewModel> InterfaceMenu => Parent.InterfaceMenu;

    public Dictionary<string, CompilePinModel> TranslatedCruviPins
    {
        get => _translatedCruviPins;
        private set => this.RaiseAndSetIfChanged(ref _translatedCruviPins, value);
    }

    public void Initialize(CruviModelBase parent)
    {
        Parent = parent;
        TranslatedCruviPins = _pinNames.Length == 0
            ? new Dictionary<string, CompilePinModel>(parent.AvailablePins)
            : _pinNames.Zip(parent.AvailablePins.Values).ToDictionary(x => x.First, x => x.Second);
    }
}
