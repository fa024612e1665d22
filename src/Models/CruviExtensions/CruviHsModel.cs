/*
 * Handles the high-speed CRUVI slot of an FPGA model, building its connect menu and attaching or
 * detaching extensions. A menu command hands the name "CameraExtension" to ConnectNewAsync, and
 * ConnectNewExtension turns that name into a camera view model. Disconnect drops the extension and
 * marks compilation as out of date.
 */
using System.Linq;
using ReactiveUI;
using MelroFen.Data;
using MelroFen.ViewModels;
using MelroFen.ViewModels.Controls;
using MelroFen.ViewModels.Controls.CruviExtensions;

namespace MelroFen.Models.CruviExtensions;

public class CruviHsModel : CruviModelBase
{
    public CruviHsModel(FpgaModel parent)
        : base("CRUVIHS")
    {
        ParentFpga = parent;

        DefaultButtons();
    }

    public override void ConnectNewExtension(string extension)
    {
        // Names other than "CameraExtension" fall through, and no extension is connected.
        switch (extension)
        {
            case "CameraExtension":
                Connect(new CameraExtensionViewModel());
                break;
        }
    }

    public override void Disconnect()
    {
        Extension = null;
        // Flags the global compilation state as stale after the extension is removed.
        Global.CompilationViewModel.IsDirty = true;

        InterfaceMenu.Remove(DisconnectMenuItem);
    }

    public void DefaultButtons()
    {
        // Clearing first leaves exactly one connect item, so repeated calls do not stack
        // duplicates.
        InterfaceMenu.Clear();

        InterfaceMenu.Add(new MenuItemViewModel
        {
            Header = "Connect Camera Extension",
            Command = ReactiveCommand.CreateFromTask<string>(ConnectNewAsync),
            CommandParameter = "CameraExtension"
        });
    }
}
