using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using MelroFen.Data;

namespace MelroFen.Views.Controls;

/// <summary>
/// An underlined label that opens its Url.
/// </summary>
public class HyperLink : TextBlock
{
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<HyperLink, string?>(nameof(Label));

    public static readonly StyledProperty<string?> UrlProperty =
        AvaloniaProperty.Register<HyperLink, string?>(nameof(Url));

    static HyperLink()
    {
        // Text mirrors Label. Setting Text directly is overwritten on the next Label change.
        LabelProperty.Changed.AddClassHandler<HyperLink>((x, e) => x.Text = e.NewValue as string);
    }

    public HyperLink()
    {
        Cursor = new Cursor(StandardCursorType.Hand);
        TextDecorations = Avalonia.Media.TextDecorations.Underline;
        Foreground = Brushes.CornflowerBlue;
    }

    /// <summary>
    /// Uses the TextBlock theme, since no HyperLink style exists.
    /// </summary>
    protected override System.Type StyleKeyOverride => typeof(TextBlock);

    public string? Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string? Url
    {
        get => GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // With no Url the press is left unhandled, so it reaches parent controls.
        if (string.IsNullOrEmpty(Url)) return;
        Tools.OpenHyperLink(Url.Contains("://") ? Url : "https://" + Url);
        e.Handled = true;
    }
}
