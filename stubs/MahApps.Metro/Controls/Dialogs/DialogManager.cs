// Stand-in for MahApps.Metro's DialogManager: shows message and progress dialogs as plain windows owned by the MetroWindow.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls.Dialogs
{
    public static class DialogManager
    {
        /// <summary>
        /// Shows a separate modal window through ShowDialog, unlike MahApps, which overlays the
        /// dialog inside the MetroWindow; closing it by its title bar gives Negative.
        /// </summary>
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            if (settings == null)
            {
                settings = new MetroDialogSettings();
            }

            return window.Dispatcher.InvokeAsync(() =>
            {
                MessageDialogResult result = MessageDialogResult.Negative;
                StackPanel buttons = new StackPanel();
                buttons.Orientation = Orientation.Horizontal;
                buttons.HorizontalAlignment = HorizontalAlignment.Right;
                Window dialog = CreateDialog(window, title, message, buttons);

                AddButton(buttons, dialog, settings.AffirmativeButtonText, () => result = MessageDialogResult.Affirmative).IsDefault = true;
                if (style != MessageDialogStyle.Affirmative)
                {
                    AddButton(buttons, dialog, settings.NegativeButtonText, () => result = MessageDialogResult.Negative).IsCancel = true;
                }
                if (style == MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary)
                {
                    AddButton(buttons, dialog, settings.FirstAuxiliaryButtonText, () => result = MessageDialogResult.FirstAuxiliary);
                }

                dialog.ShowDialog();
                return result;
            }).Task;
        }

        /// <summary>
        /// Settings are ignored here, and cancelable only lets the user close the window; MahApps
        /// shows a Cancel button and applies the settings.
        /// </summary>
        public static Task<ProgressDialogController> ShowProgressAsync(this MetroWindow window, string title, string message,
            bool isCancelable = false, MetroDialogSettings settings = null)
        {
            return window.Dispatcher.InvokeAsync(() =>
            {
                ProgressBar progressBar = new ProgressBar();
                progressBar.IsIndeterminate = true;
                progressBar.Height = 16;
                Window dialog = CreateDialog(window, title, message, progressBar);
                ProgressDialogController controller = new ProgressDialogController(dialog);
                if (!isCancelable)
                {
                    // Only the controller may close a progress dialog that is not cancelable.
                    dialog.Closing += (sender, e) => e.Cancel = !controller.IsClosing;
                }

                dialog.Show();
                return controller;
            }).Task;
        }

        private static Window CreateDialog(MetroWindow owner, string title, string message, UIElement bottom)
        {
            TextBlock text = new TextBlock();
            text.Text = message;
            text.TextWrapping = TextWrapping.Wrap;
            text.Margin = new Thickness(0, 0, 0, 16);

            StackPanel panel = new StackPanel();
            panel.Margin = new Thickness(16);
            panel.Children.Add(text);
            panel.Children.Add(bottom);

            Window dialog = new Window();
            dialog.Title = title;
            dialog.Content = panel;
            dialog.Width = 420;
            dialog.SizeToContent = SizeToContent.Height;
            dialog.ResizeMode = ResizeMode.NoResize;
            dialog.ShowInTaskbar = false;
            if (owner.IsVisible)
            {
                dialog.Owner = owner;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            return dialog;
        }

        private static Button AddButton(Panel buttons, Window dialog, string text, System.Action choose)
        {
            Button button = new Button();
            button.Content = text;
            button.MinWidth = 80;
            button.Margin = new Thickness(8, 0, 0, 0);
            button.Padding = new Thickness(8, 2, 8, 2);
            button.Click += (sender, e) =>
            {
                choose();
                dialog.Close();
            };
            buttons.Children.Add(button);
            return button;
        }
    }
}
