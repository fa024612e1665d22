using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using MelroFen.Data;
using MelroFen.ViewModels.Controls;
using MelroFen.ViewModels.Windows;
using MelroFen.Views.Windows;

namespace MelroFen.Models.CruviExtensions;

/// <summary>
/// A CRUVI connector of a board: its pins (AvailablePins, keyed by the connector's pin name), the
/// extension board plugged into it and the menu that connects or disconnects one.
/// </summary>
public abstract class CruviModelBase : FpgaInterfaceModel
{
    private ICruviExtension? _extension;

    protected CruviModelBase(string name) : base(name)
    {
        DisconnectMenuItem = new MenuItemViewModel
        {
            Header = "Disconnect",
            Command = ReactiveCommand.Create(Disconnect)
        };
    }

    public FpgaModel ParentFpga { get; protected set; } = null!;

    public ICruviExtension? Extension
    {
        get => _extension;
        set => this.RaiseAndSetIfChanged(ref _extension, value);
    }

    public ObservableCollection<MenuItemViewModel> InterfaceMenu { get; } = [];

    public MenuItemViewModel DisconnectMenuItem { get; }

    /// <summary>
    /// Plugs the named extension in, then lets the user link groups of unconnected signals to
    /// its pins.
    /// </summary>
    public async Task ConnectNewAsync(string extension)
    {
        ConnectNewExtension(extension);
        if (Extension is null || ParentFpga.Signals.Count == 0)
            return;
        var model = new ConnectCruviViewModel(this);
        if (model.Items.Count == 0)
            return;
        var owner = CompileWindow.LastInstance is { IsVisible: true } w ? w : App.MainWindow;
        await new ConnectCruviWindow { DataContext = model }.ShowDialog(owner);
    }

    public void Connect(ICruviExtension extension)
    {
        extension.Initialize(this);
        Extension = extension;

        // Keeps the disconnect item first and prevents a duplicate when connecting repeatedly.
        if (InterfaceMenu.FirstOrDefault() != DisconnectMenuItem)
        {
            InterfaceMenu.Insert(0, DisconnectMenuItem);
        }

        // Attaching an extension changes the build, so recompilation is required.
        Global.CompilationViewModel.IsDirty = true;
    }

    public virtual void ConnectNewExtension(string extension)
    {
    }

    public virtual void Disconnect()
    {
        Extension = null;
        Global.CompilationViewModel.IsDirty = true;
        InterfaceMenu.Remove(DisconnectMenuItem);
    }
}
