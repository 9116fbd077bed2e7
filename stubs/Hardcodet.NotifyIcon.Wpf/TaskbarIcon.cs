// Stand-in for Hardcodet.NotifyIcon.Wpf's TaskbarIcon: an invisible element that shows balloon tips
// through a Windows Forms tray icon, created on first use and removed when the element unloads or the app exits.
using System;
using System.Windows;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : FrameworkElement
    {
        private System.Windows.Forms.NotifyIcon notifyIcon;

        public TaskbarIcon()
        {
            Visibility = Visibility.Collapsed;
            Unloaded += (sender, e) => DisposeNotifyIcon();
            Dispatcher.ShutdownStarted += (sender, e) => DisposeNotifyIcon();
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => ShowBalloonTip(title, message, symbol)));
                return;
            }

            // The tray icon appears only with the first balloon tip and uses the generic
            // application icon, whereas Hardcodet's TaskbarIcon shows its IconSource in the tray
            // from the start.
            if (notifyIcon == null)
            {
                Window window = Window.GetWindow(this);
                string text = window != null && !string.IsNullOrEmpty(window.Title) ? window.Title : "MediaSync";
                notifyIcon = new System.Windows.Forms.NotifyIcon();
                notifyIcon.Icon = System.Drawing.SystemIcons.Application;
                notifyIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
                notifyIcon.Visible = true;
            }

            // Windows Forms refuses an empty balloon text.
            string tipText = string.IsNullOrEmpty(message) ? " " : message;
            notifyIcon.ShowBalloonTip(5000, title ?? string.Empty, tipText, ToToolTipIcon(symbol));
        }

        private static System.Windows.Forms.ToolTipIcon ToToolTipIcon(BalloonIcon symbol)
        {
            switch (symbol)
            {
                case BalloonIcon.Info:
                    return System.Windows.Forms.ToolTipIcon.Info;
                case BalloonIcon.Warning:
                    return System.Windows.Forms.ToolTipIcon.Warning;
                case BalloonIcon.Error:
                    return System.Windows.Forms.ToolTipIcon.Error;
                default:
                    return System.Windows.Forms.ToolTipIcon.None;
            }
        }

        private void DisposeNotifyIcon()
        {
            if (notifyIcon != null)
            {
                notifyIcon.Visible = false;
                notifyIcon.Dispose();
                notifyIcon = null;
            }
        }
    }
}
