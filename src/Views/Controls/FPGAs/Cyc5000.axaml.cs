using Avalonia.Controls;

namespace MelroFen.Views.Controls.FPGAs;

public partial class Cyc5000 : UserControl
{
}
