// Stand-in for MahApps.Metro's FlyoutsControl: holds the window's flyouts in one Grid cell so they overlay each other.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public class FlyoutsControl : ItemsControl
    {
        public FlyoutsControl()
        {
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(Grid)));
            Focusable = false;
        }
    }
}
