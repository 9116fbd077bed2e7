// Stand-in for MahApps.Metro's ToggleSwitch: a check box that raises IsCheckedChanged whenever IsChecked changes.
using System;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// Looks like a plain check box, not MahApps' sliding switch with On and Off labels.
    /// </summary>
    public class ToggleSwitch : CheckBox
    {
        public event EventHandler IsCheckedChanged;

        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);
            RaiseIsCheckedChanged();
        }

        protected override void OnUnchecked(RoutedEventArgs e)
        {
            base.OnUnchecked(e);
            RaiseIsCheckedChanged();
        }

        protected override void OnIndeterminate(RoutedEventArgs e)
        {
            base.OnIndeterminate(e);
            RaiseIsCheckedChanged();
        }

        private void RaiseIsCheckedChanged()
        {
            EventHandler handler = IsCheckedChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
