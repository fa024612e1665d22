using Avalonia.Controls;
using Avalonia.Data;
using AvalonStudio.Terminals;

namespace MelroFen.Views.DockViews;

/// <summary>
/// Shows a TerminalViewModel's session.
/// </summary>
public class TerminalView : UserControl
{
    public TerminalView()
    {
        var control = new TerminalControl();
        control.Bind(TerminalControl.SessionProperty, new Binding("Session"));
        control.Bind(TerminalControl.FontFamilyProperty, this.GetResourceObservable("EditorFont"));
        Content = control;
        AttachedToVisualTree += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => control.Focus(), Avalonia.Threading.DispatcherPriority.Loaded);
    }
}
