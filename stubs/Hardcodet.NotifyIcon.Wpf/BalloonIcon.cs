// Stand-in for Hardcodet.NotifyIcon.Wpf's BalloonIcon: the symbol shown in a balloon tip.
namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error
    }
}
