using Avalonia;
using Avalonia.Data;

namespace MelroFen.Views.Controls;

/// <summary>
/// A number with a unit picker for a frequency in hertz.
/// </summary>
public class FreqSelectorBox : UnitSelectorBox
{
    public static readonly StyledProperty<long> HertzProperty =
        AvaloniaProperty.Register<FreqSelectorBox, long>(nameof(Hertz), defaultBindingMode: BindingMode.TwoWay);

    public FreqSelectorBox() : base(HertzProperty, ("Hz", 1), ("kHz", 1000), ("MHz", 1000000), ("GHz", 1000000000))
    {
    }

    public long Hertz
    {
        get => GetValue(HertzProperty);
        set => SetValue(HertzProperty, value);
    }
}
