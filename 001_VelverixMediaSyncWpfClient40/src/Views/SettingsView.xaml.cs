/*
 * Ties a settings panel to the stored application settings. The constructor copies each value into
 * its control, and each change handler writes the edited value back and saves at once. The device
 * id and password are stored enciphered with SimpleCipher and deciphered only for display, while
 * the pin and proxy port are filtered to digits before they are stored. A finished update
 * refreshes the shown device id, GodMode activation reveals the codec choice, and the buttons
 * clear account state or pass work to the main window.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using log4net;
using Velverix.MediaSync.WpfClient40.Code;
using Velverix.MediaSync.WpfClient40.Player;
using Velverix.MediaSync.WpfClient40.Properties;
using Microsoft.Win32;
using NAudio.Wave;

namespace Velverix.MediaSync.WpfClient40.Views
{
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private SimpleCipher cipher = new SimpleCipher();
        
        public SettingsView()
        {
            InitializeComponent();
            textBoxPin.Text = Settings.Default.Pin;
            // An empty deciphered id is replaced by the localized none text, so the box is not
            // left blank.
            textBoxId.Text = cipher.Decrypt(Settings.Default.DeviceId);
            if (string.IsNullOrEmpty(textBoxId.Text))
            {
                textBoxId.Text = Localization.None;
            }
            textBoxUser.Text = Settings.Default.Username;
            textBoxPass.Password = cipher.Decrypt(Settings.Default.Password);
            textBoxServer.Text = Settings.Default.ProxyServer;
            textBoxPort.Text = Settings.Default.ProxyPort;

            // Rereads DeviceId after each completed update, so the box shows whatever id the
            // update stored.
            UpdateManager.UpdateCompleted += (sender, e) => UpdateDeviceId();

            autoplayCheckBox.IsChecked = Settings.Default.AutoplayOnStart;

            // Items are added in WaveOut device order, so a list index equals the NAudio device
            // number saved as SoundDeviceId.
            for (int i = 0; i < WaveOut.DeviceCount; i++)
            {
                WaveOutCapabilities deviceInfo = WaveOut.GetCapabilities(i);
                soundDeviceComboBox.Items.Add(deviceInfo.ProductName);
            }

            soundDeviceComboBox.SelectedIndex = Settings.Default.SoundDeviceId;

            // Enum names appear in declaration order, and the selected index, not the name, is
            // stored as SoundDeviceVersion.
            foreach (string playerName in System.Enum.GetNames(typeof(MediaPlayerFactory.MediaPlayerImplementation)))
            {
                codecComboBox.Items.Add(playerName);
            }

            codecComboBox.SelectedIndex = Settings.Default.SoundDeviceVersion;

            // The codec grid stays hidden until GodMode.Instance raises Activated.
            codecGrid.Visibility = Visibility.Hidden;
            GodMode.Instance.Activated += (sender, e) => codecGrid.Visibility = Visibility.Visible;
        }

        private void textBoxPin_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Filtering runs first, so only digits reach the stored Pin.
            ValidateNumericInput(textBoxPin);
            Settings.Default.Pin = textBoxPin.Text;
            Settings.Default.Save();
        }

        private void textBoxUser_TextChanged(object sender, TextChangedEventArgs e)
        {
            Settings.Default.Username = textBoxUser.Text;
            Settings.Default.Save();
        }

        private void textBoxPass_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Only the enciphered form is written to settings.
            Settings.Default.Password = cipher.Encrypt(textBoxPass.Password);
            Settings.Default.Save();
        }

        private void textBoxServer_TextChanged(object sender, TextChangedEventArgs e)
        {
            Settings.Default.ProxyServer = textBoxServer.Text;
            Settings.Default.Save();
        }

        private void textBoxPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateNumericInput(textBoxPort);
            Settings.Default.ProxyPort = textBoxPort.Text;
            Settings.Default.Save();
        }

        private void resetButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the account, device, token, hash and date settings and sets UpdateFrequency
            // back to 5. The proxy, autoplay, sound device and codec settings are kept.
            Settings.Default.DefaultPlaylistId = 0;
            Settings.Default.DeviceId = "";
            Settings.Default.HashCode = 0;
            Settings.Default.VideoHashCode = 0;
            Settings.Default.ImageHashCode = 0;
            Settings.Default.Password = "";
            Settings.Default.Pin = "";
            Settings.Default.Token = "";
            Settings.Default.UpdateFrequency = 5;
            Settings.Default.Username = "";
            Settings.Default.ValidityDate = "";
            Settings.Default.LastDate = "";
            Settings.Default.Save();
        }

        private async void connectionTestButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Debug("Connection test button pressed.");
            MainWindow mainWindow = (MainWindow) Application.Current.MainWindow;
            // The cast expects the application's main window to be a MainWindow. Awaiting the test
            // keeps the UI thread free while it runs.
            await mainWindow.TestConnection();
        }

        private void updateButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Debug("Update button pressed.");
            MainWindow mainWindow = (MainWindow) Application.Current.MainWindow;
            mainWindow.DoUpdate();
        }

        private void UpdateDeviceId()
        {
            // Dispatcher.Invoke runs the refresh on the view's UI thread whichever thread raised
            // UpdateCompleted, because WPF controls may only be changed from that thread.
            this.Dispatcher.Invoke((() =>
            {
                textBoxId.Text = cipher.Decrypt(Settings.Default.DeviceId);
                if (string.IsNullOrEmpty(textBoxId.Text))
                {
                    textBoxId.Text = Localization.None;
                }
            }));
        }

        /// <summary>
        /// Removes every non-digit and keeps the caret beside the same kept characters, since each
        /// removed character before the caret moves it one place left. For 12a3 with the caret at
        /// 4, the a at index 2 is dropped, giving 123 with the caret at 3.
        /// </summary>
        private void ValidateNumericInput(TextBox textBox)
        {
            string validText = string.Empty;
            int selectionStart = textBox.SelectionStart;

            int index = 0;
            foreach (char c in textBox.Text)
            {
                if (Char.IsDigit(c))
                {
                    validText += c;
                }
                else if (index < selectionStart)
                {
                    selectionStart--;
                }
                index++;
            }

            textBox.Text = validText;
            textBox.SelectionStart = selectionStart;
        }

        private void autoplayCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            Settings.Default.AutoplayOnStart = autoplayCheckBox.IsChecked.Value;
            Settings.Default.Save();
        }

        private void soundDeviceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Settings.Default.SoundDeviceId = soundDeviceComboBox.SelectedIndex;
            Settings.Default.Save();
        }

        private void codecComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Settings.Default.SoundDeviceVersion = codecComboBox.SelectedIndex;
            Settings.Default.Save();

            // Index 0, the first player implementation, is the only choice that shows the sound
            // device picker. Any other index collapses it.
            soundDeviceGrid.Visibility = Settings.Default.SoundDeviceVersion == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }
}
