// Stand-in for MahApps.Metro's MetroWindow: a Window that shows a top bar with the right window commands
// above its content and overlays its flyouts on the content.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        private readonly DockPanel root = new DockPanel();
        private readonly ContentControl commandsHost = new ContentControl();
        private readonly ContentControl contentHost = new ContentControl();
        private readonly ContentControl flyoutsHost = new ContentControl();
        private WindowCommands rightWindowCommands;
        private FlyoutsControl flyouts;

        public MetroWindow()
        {
            commandsHost.HorizontalAlignment = HorizontalAlignment.Right;
            commandsHost.Focusable = false;
            contentHost.Focusable = false;
            flyoutsHost.Focusable = false;
            flyoutsHost.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            flyoutsHost.VerticalContentAlignment = VerticalAlignment.Stretch;

            DockPanel.SetDock(commandsHost, Dock.Top);
            Grid body = new Grid();
            body.Children.Add(contentHost);
            body.Children.Add(flyoutsHost);
            root.Children.Add(commandsHost);
            root.Children.Add(body);
            Content = root;
        }

        public WindowCommands RightWindowCommands
        {
            get { return rightWindowCommands; }
            set
            {
                rightWindowCommands = value;
                commandsHost.Content = value;
            }
        }

        public FlyoutsControl Flyouts
        {
            get { return flyouts; }
            set
            {
                flyouts = value;
                flyoutsHost.Content = value;
            }
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            if (newContent == root)
            {
                return;
            }

            // Content set by the caller goes below the command bar; the window keeps the wrapping panel.
            Content = root;
            contentHost.Content = newContent;
        }
    }
}
