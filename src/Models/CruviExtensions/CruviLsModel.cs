/*
 * Builds the menu of the low-speed CRUVI connector and turns a chosen menu entry into an extension
 * view model. The constructor adds one menu item per entry of Extensions, each running the base
 * class's ConnectNewAsync with the entry's name. ConnectNewAsync calls ConnectNewExtension, which
 * maps that name to a new view model and hands it to Connect.
 */
using System.Linq;
using ReactiveUI;
using MelroFen.Data;
using MelroFen.ViewModels.Controls;
using MelroFen.ViewModels.Controls.CruviExtensions;

namespace MelroFen.Models.CruviExtensions;

/// <summary>
/// The low-speed CRUVI connector (SCL, SDA, SEL, CLK, D0-D3).
/// </summary>
public class CruviLsModel : CruviModelBase
{
    /// <summary>
    /// Extension names with the menu text that connects them.
    /// </summary>
    public static readonly (string Name, string Header)[] Extensions =
    [
        ("AudioExtension", "Connect Audio Extension"),
        ("EnvironmentExtension", "Connect Environment Extension"),
        ("MotorExtension", "Connect Motor Extension"),
        ("WifiExtension", "Connect Wifi Extension"),
        ("LevelShifterExtension", "Connect Level Shifter Extension"),
        ("GenericCruviLsExtension", "Connect Cruvi to PMOD Extension")
    ];

    public CruviLsModel(FpgaModel parent) : base("CRUVILS")
    {
        // ConnectNewAsync reads ParentFpga.Signals, so the parent must be set before any menu
        // command can run.
        ParentFpga = parent;
        // Items follow the order of Extensions; Connect later inserts Disconnect at index 0 above
        // them.
        foreach (var (name, header) in Extensions)
            InterfaceMenu.Add(new MenuItemViewModel
            {
                Header = header,
                Command = ReactiveCommand.CreateFromTask<string>(ConnectNewAsync),
                CommandParameter = name
            });
    }

    public override void ConnectNewExtension(string extension)
    {
        // Each name here must match a Name in Extensions, or its menu entry connects nothing.
        CruviExtensionViewModelBase? model = extension switch
        {
            "AudioExtension" => new AudioExtensionViewModel(),
            "EnvironmentExtension" => new EnvironmentExtensionViewModel(),
            "MotorExtension" => new MotorExtensionViewModel(),
            "WifiExtension" => new WifiExtensionViewModel(),
            "LevelShifterExtension" => new LevelShifterExtensionViewModel(),
            "GenericCruviLsExtension" => new GenericCruviLsExtensionViewModel(),
            _ => null
        };
        // An unknown name gives null and leaves Extension as it was.
        if (model is not null)
            Connect(model);
    }
}
