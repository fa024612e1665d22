using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace MelroFen.Views.Windows;

public enum MessageBoxMode
{
    OnlyOk,
    NoCancel,
    AllButtons
}

public enum MessageBoxIcon
{
    Info,
    Warning,
    Error
}

public enum MessageBoxStatus
{
    None,
    Ok,
    Yes,
    No,
    Cancel
}

/// <summary>
/// A dialog with a text and the buttons of its mode. BoxStatus holds the answer after it closed
/// (None when it was closed without one).
/// </summary>
public class MessageBoxWindow : AdvancedWindow
{
    public MessageBoxStatus BoxStatus { get; private set; } = MessageBoxStatus.None;

    public MessageBoxWindow() : this("", "", MessageBoxMode.OnlyOk, MessageBoxIcon.Info)
    {
    }

    public MessageBoxWindow(string title, string text, MessageBoxMode mode, MessageBoxIcon icon)
    {
        Title = title;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CustomIcon = App.Current?.FindResource(icon == MessageBoxIcon.Info ? "VsImageLib.StatusInformation16X" : "VsImageLib.StatusWarning16X") as IImage;

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, HorizontalAlignment = HorizontalAlignment.Right };
        switch (mode)
        {
            case MessageBoxMode.OnlyOk:
                buttons.Children.Add(CreateButton("Ok", MessageBoxStatus.Ok));
                break;
            case MessageBoxMode.NoCancel:
                buttons.Children.Add(CreateButton("Yes", MessageBoxStatus.Yes));
                buttons.Children.Add(CreateButton("No", MessageBoxStatus.No));
                break;
            case MessageBoxMode.AllButtons:
                buttons.Children.Add(CreateButton("Yes", MessageBoxStatus.Yes));
                buttons.Children.Add(CreateButton("No", MessageBoxStatus.No));
                buttons.Children.Add(CreateButton("Cancel", MessageBoxStatus.Cancel));
                break;
        }

        var panel = new DockPanel { Margin = new Avalonia.Thickness(10) };
        DockPanel.SetDock(buttons, Avalonia.Controls.Dock.Bottom);
        panel.Children.Add(buttons);
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 0, 0, 10) });
        Content = panel;
    }

    private Button CreateButton(string label, MessageBoxStatus status)
    {
        var button = new Button { Content = label, MinWidth = 70, HorizontalContentAlignment = HorizontalAlignment.Center };
        button.Click += (_, _) =>
        {
            BoxStatus = status;
            Close();
        };
        return button;
    }
}
