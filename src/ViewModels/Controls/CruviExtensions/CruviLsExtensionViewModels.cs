namespace MelroFen.ViewModels.Controls.CruviExtensions;

// Extension boards of the low-speed connector (pins SCL, SDA, SEL, CLK, D0-D3, in this order);
// each is shown by the view of the same name in Views/Controls/CruviExtensions.

public class AudioExtensionViewModel() : CruviExtensionViewModelBase("AudioExtension");

public class EnvironmentExtensionViewModel() : CruviExtensionViewModelBase("EnvironmentExtension");

public class MotorExtensionViewModel() : CruviExtensionViewModelBase("MotorExtension",
    "O1.1", "O1.2", "O2.1", "O2.2", "E1.1", "E1.2", "E2.1", "E2.2");

public class WifiExtensionViewModel() : CruviExtensionViewModelBase("WifiExtension",
    "SCL", "SDA", "SEL", "CLK", "TXD", "RXD");

public class LevelShifterExtensionViewModel() : CruviExtensionViewModelBase("LevelShifterExtension",
    "H1", "H2", "H3", "H4", "H5", "H6", "H7", "H8");

public class GenericCruviLsExtensionViewModel() : CruviExtensionViewModelBase("GenericCruviLsExtension",
    "1", "2", "3", "4", "5", "6", "7", "8");
