// Stand-in for MahApps.Metro's ProgressDialogController: closes the progress window it was handed.
using System.Threading.Tasks;
using System.Windows;

namespace MahApps.Metro.Controls.Dialogs
{
    /// <summary>
    /// Only closes; MahApps' controller also sets progress, message and cancel state.
    /// </summary>
    public class ProgressDialogController
    {
        private readonly Window dialog;
        private bool closed;

        internal ProgressDialogController(Window dialog)
        {
            this.dialog = dialog;
            dialog.Closed += (sender, e) => closed = true;
        }

        internal bool IsClosing { get; private set; }

        public Task CloseAsync()
        {
            return dialog.Dispatcher.InvokeAsync(() =>
            {
                if (!closed)
                {
                    IsClosing = true;
                    dialog.Close();
                }
            }).Task;
        }
    }
}
