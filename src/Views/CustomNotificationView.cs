using Avalonia.Controls;
using Avalonia.Controls.Notifications;

namespace MelroFen.Views;

/// <summary>
/// The host in which the main window shows its notifications.
/// </summary>
public class CustomNotificationView : UserControl
{
    public CustomNotificationView()
    {
        Content = new WindowNotificationManager { Position = NotificationPosition.BottomRight, MaxItems = 3 };
    }
}
