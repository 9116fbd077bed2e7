/*
 * Shows the localized version text including the revision, and counts clicks on an image through
 * the GodMode singleton, whose counter MainWindow resets each time the About button is pressed.
 */
using System.Windows.Controls;
using Velverix.MediaSync.WpfClient40.Code;
using Velverix.MediaSync.WpfClient40.Properties;
using Velverix.MediaSync.WpfClient40.Version;
using System.Windows.Input;

namespace Velverix.MediaSync.WpfClient40.Views {
    /// <summary>
    /// Interaction logic for AboutView.xaml
    /// </summary>
    public partial class AboutView : UserControl {

        public AboutView() {
            InitializeComponent();
            versionTextBlock.Text = Localization.Version + VersionInfo.VersionWithRevision;
        }

        private void Image_MouseUp(object sender, MouseButtonEventArgs e) {
            GodMode.Instance.AddClick();
        }

    }
}
