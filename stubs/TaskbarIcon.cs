// Stand-in for Hardcodet.NotifyIcon.Wpf, which is not served here: the tray icon under the name
// that the app uses, handed on to the served H.NotifyIcon.Wpf, which does the tray work.
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification;

public enum BalloonIcon
{
    None,
    Info,
    Warning,
    Error
}

public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    public void ShowBalloonTip(string title, string message, BalloonIcon symbol) =>
        ShowNotification(title, message, Enum.Parse<NotificationIcon>(symbol.ToString()));
}
