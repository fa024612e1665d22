namespace MelroFen.ViewModels.Controls.CruviExtensions;

/// <summary>
/// CSI camera on the high-speed connector; its pins keep the connector's names.
/// </summary>
public class CameraExtensionViewModel() : CruviExtensionViewModelBase("CameraExtension");
