/*
 * Hosts the main window that drives periodic synchronisation. On first render it makes sure the
 * media folder is writable, starts a repeating timer whose ticks call NetWorker.DoUpdate, and can
 * start playback. The dialogController field holds at most one progress dialog at a time:
 * TestConnection, DoUpdate and TestUpdate open one only when it is null, and TestConnection's
 * finally block, NetWorker_TestUpdateCompleted and CloseFirstUpdateDialog close it and reset it to
 * null. UpdateDone runs on the UI thread after an update to ask questions, show messages, adjust
 * the timer and refresh the video, while the toolbar buttons switch between four flyouts that are
 * never open together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Velverix.MediaSync.WpfClient40.Code;
using Velverix.MediaSync.WpfClient40.Code.Timers;
using Velverix.MediaSync.WpfClient40.Database;
using Velverix.MediaSync.WpfClient40.Models;
using Velverix.MediaSync.WpfClient40.Player;
using Velverix.MediaSync.WpfClient40.Properties;
using Velverix.MediaSync.WpfClient40.Views;
using log4net;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using WpfClientDB.Entities;

namespace Velverix.MediaSync.WpfClient40 {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public NetWorker NetWorker { get; private set; }

        /// <summary>
        /// A System.Timers.Timer, so Elapsed is raised on a thread-pool thread rather than the UI
        /// thread.
        /// </summary>
        private Timer updateTimer;
        private ProgressDialogController dialogController;
        /// <summary>
        /// Created in MetroWindow_ContentRendered; UpdateTimers relies on that having happened.
        /// </summary>
        private MediaSyncTimer playDayTimer;
        /// <summary>
        /// True only while the progress dialog opened by DoUpdate for a device with no id is
        /// showing, so CloseFirstUpdateDialog leaves dialogs opened by TestConnection or TestUpdate
        /// alone.
        /// </summary>
        private bool isFirstUpdateDialogOpen;

        public MainWindow() {
            // Settings.Upgrade copies user settings from the previous application version's
            // configuration; clearing the flag and saving makes this run only once per upgrade.
            if (Properties.Settings.Default.SettingsUpgradeRequired) {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.SettingsUpgradeRequired = false;
                Properties.Settings.Default.Save();
            }
            this.NetWorker = new NetWorker(this);
            // Subscribed once for the window's lifetime so every finished test update reaches
            // NetWorker_TestUpdateCompleted.
            this.NetWorker.TestUpdateCompleted += NetWorker_TestUpdateCompleted;
            InitializeComponent();
        }

        #region Events

        private void updateTimer_Elapsed(object sender, ElapsedEventArgs e) {
            // Called off the UI thread when raised by the timer, so any UI work that follows an
            // update has to be marshalled, as UpdateDone does.
            this.NetWorker.DoUpdate();
        }

        private void MetroWindow_ContentRendered(object sender, EventArgs e) {
            // The media path is checked before the timer starts, so the first update runs only
            // after the folder dialog loop has ended.
            playDayTimer = new MediaSyncTimer(this);
            CheckMediaPath();
            // Interval in milliseconds from UpdateFrequency in minutes, e.g. 15 gives 15 * 60 *
            // 1000 = 900000 ms.
            updateTimer = new Timer(Properties.Settings.Default.UpdateFrequency * 60 * 1000);
            updateTimer.Elapsed += updateTimer_Elapsed;
            updateTimer.Enabled = true;
            // Runs the first update at once instead of waiting a full interval; this call is on
            // the UI thread.
            updateTimer_Elapsed(null, null);
            if (Settings.Default.AutoplayOnStart) {
                playerView.StartMediaService();
            }
        }

        private void settingsBarButton_Click(object sender, RoutedEventArgs e) {
            ToggleFlyout(settingsFlyout);
        }

        private void aboutBarButton_Click(object sender, RoutedEventArgs e) {
            // Resets the GodMode click counter each time the About button is pressed, so clicks
            // counted by AboutView's image start again from zero.
            GodMode.Instance.ResetClicks();
            ToggleFlyout(aboutFlyout);
        }

        private void playlistBarButton_Click(object sender, RoutedEventArgs e) {
            // The playlist flyout opens only when changing playlists is not blocked and nothing is
            // playing; otherwise the click is ignored.
            if (!Settings.Default.BlockPlaylistChange && !playerView.IsMediaPlayerPlaying()) {
                ToggleFlyout(playlistFlyout);
            }
        }

        private void filterBarButton_Click(object sender, RoutedEventArgs e) {
            var isFiltrationBlocked = false;
            // A missing default playlist counts as not blocked; any non-zero FiltrationBlocked
            // value blocks the filter flyout.
            var playlist = DbAdapter.GetPlaylist(Settings.Default.DefaultPlaylistId);
            if (playlist != null) {
                isFiltrationBlocked = playlist.FiltrationBlocked != 0;
            }
            if (!Settings.Default.BlockPlaylistChange && !isFiltrationBlocked && !playerView.IsMediaPlayerPlaying()) {
                ToggleFlyout(filterFlyout);
            }
        }

        #endregion Events
        #region Methods

        /// <summary>
        /// Closes or opens a given Flyout and closes all other Flyouts
        /// </summary>
        /// <param name="flyout"></param>
        private void ToggleFlyout(Flyout flyout) {
            // The state is read before closing everything, so clicking the button of an already
            // open flyout closes it. For example, with settings open, clicking settings leaves all
            // four closed, while clicking about closes settings and opens about.
            var wasOpen = flyout.IsOpen;
            CloseAllFlyouts();
            if (!wasOpen) {
                flyout.IsOpen = true;
            }
        }

        /// <summary>
        /// Closes all Flyouts
        /// </summary>
        private void CloseAllFlyouts() {
            playlistFlyout.IsOpen = false;
            filterFlyout.IsOpen = false;
            settingsFlyout.IsOpen = false;
            aboutFlyout.IsOpen = false;
        }

        /// <summary>
        /// Checks whether a media path is specified, sets it if needed and checks write access.
        /// </summary>
        private void CheckMediaPath() {
            // An empty path falls back to the entry assembly's folder and is saved right away.
            if (string.IsNullOrEmpty(Settings.Default.MediaPath)) {
                Settings.Default.MediaPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                Settings.Default.Save();
            }
            // Keeps asking for a folder until one is writable; cancelling the dialog ends the loop
            // and leaves the last path saved even if it is not writable.
            while (!CheckDirectoryForWriteAccess(Settings.Default.MediaPath)) {

                var dialog = new System.Windows.Forms.FolderBrowserDialog();
                dialog.SelectedPath = Settings.Default.MediaPath;
                dialog.Description = Localization.PickDirectory;
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) break;
                Settings.Default.MediaPath = dialog.SelectedPath;
                Settings.Default.Save();
            }          
        }

        /// <summary>
        /// Checks the given path for write access by simply attempting to open a file stream on the given path.
        /// </summary>
        /// <param name="path">The directory to be checked</param>
        /// <returns>True if a filestream could be opend</returns>
        private bool CheckDirectoryForWriteAccess(string path) {
            // The probe file is named "tmp" in the given directory; FileMode.Create overwrites an
            // existing file of that name.
            var testFile = path + "\\tmp";
                try {
                    using (FileStream fs = new FileStream(testFile, FileMode.Create)) {
                        using (TextWriter writer = new StreamWriter(fs)) {
                            writer.WriteLine("test");
                        }
                    }
                    File.Delete(testFile);
                    return true;
                } catch (Exception) {
                    return false;
                }
        }

        /// <summary>
        /// Is called when a update has been completed.
        /// Sends UpdateFeedbacks for SpecialLayers and shows tutorial messages.
        /// Handles updates for app and the videoview
        /// </summary>
        /// <param name="update">The update from the server</param>
        public void UpdateDone(Update update) {
            // this is needed because this method gets called from async tasks which do not have direct access to UI
            Dispatcher.Invoke(new Action(async () => {
                // These Yes/No/Cancel button texts are shared by every special-layer dialog in the
                // loop below.
                MetroDialogSettings settings = new MetroDialogSettings();

                #region Special Layers

                settings.AffirmativeButtonText = Localization.Yes;
                settings.NegativeButtonText = Localization.No;
                settings.FirstAuxiliaryButtonText = Localization.Cancel;

                // The questions come from the local database, not from the update argument.
                List<SpecialLayerEntity> specialLayers = DbAdapter.GetSpecialLayerMessages();

                string title;
                string message;
                foreach (var specialLayer in specialLayers) {
                    title = Localization.SpecialLayer;
                    message = String.Format(Localization.SpecialLayerMessage, specialLayer.Name);

                    // Each dialog is awaited, so the questions appear one after another and the
                    // rest of the method waits until all are answered.
                    MessageDialogResult result = await DialogManager.ShowMessageAsync(this, title, message, MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary, settings);

                    switch (result) {
                        case MessageDialogResult.Affirmative: {
                                UpdateManager.PostSpecialLayer(specialLayer.Id, true);
                                break;
                            }
                        case MessageDialogResult.Negative: {
                                UpdateManager.PostSpecialLayer(specialLayer.Id, false);
                                break;
                            }
                        default: {
                                // do nothing, we will ask again on the next update
                                break;
                            }
                    }
                }

                #endregion Special Layers

                // Fresh settings so the tutorial dialogs show only an OK button.
                settings = new MetroDialogSettings();
                settings.AffirmativeButtonText = Localization.OK;

                // A tutorial message is reported back only when it was confirmed with the
                // affirmative button.
                foreach (var tutorialMessage in update.TutorialMessages) {
                    var result = await DialogManager.ShowMessageAsync(this, tutorialMessage.Title, tutorialMessage.Message, MessageDialogStyle.Affirmative, settings);
                    if (result == MessageDialogResult.Affirmative) {
                        UpdateManager.PostTutorialMessage(tutorialMessage.Id);
                    }
                }

                // Picks up a changed UpdateFrequency; the check avoids assigning the same value,
                // since setting Interval on a System.Timers.Timer restarts its countdown.
                if (updateTimer.Interval != Settings.Default.UpdateFrequency * 60 * 1000) {
                    updateTimer.Interval = Settings.Default.UpdateFrequency * 60 * 1000;
                }

                #region Update App

                // A non-empty NewVersionName means a newer app version is offered for download.
                if (!string.IsNullOrEmpty(Properties.Settings.Default.NewVersionName)) {
                    var downloadAppDialogSettings = new MetroDialogSettings();
                    downloadAppDialogSettings.AffirmativeButtonText = Localization.Yes;
                    downloadAppDialogSettings.NegativeButtonText = Localization.No;

                    title = Localization.AppUpdate;
                    message = String.Format(Localization.AppUpdateMessage, Properties.Settings.Default.NewVersionName);
                    MessageDialogResult result = await DialogManager.ShowMessageAsync(this, title, message, MessageDialogStyle.AffirmativeAndNegative, downloadAppDialogSettings);
                    if (result == MessageDialogResult.Affirmative) {
                        // Proposes setup.msi in the media folder; the download starts only if the
                        // user confirms a path.
                        Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
                        dialog.Filter = "Application|*.msi";
                        dialog.InitialDirectory = Properties.Settings.Default.MediaPath;
                        dialog.FileName = "setup.msi";
                        dialog.Title = Localization.AppUpdateDirectory;
                        var pathResult = dialog.ShowDialog();
                        if (pathResult.HasValue && pathResult.Value) {
                            var path = dialog.FileName;
                            DownloadUpdate(path);
                        }
                    }
                }

                #endregion Update App

                // Runs last, after every awaited dialog above has been dismissed.
                playerView.UpdateVideo();
            }));
        }

        public async Task TestConnection() {
            // Does nothing if another progress dialog is already showing; the finally block always
            // closes the dialog and then shows either the success text or the exception message.
            if (dialogController == null) {
                dialogController =
                    await DialogManager.ShowProgressAsync(this, Localization.PleaseWait, Localization.CheckingConnection, false, null);
                string state = Localization.EstablishedConnection;
                try {
                    var service = new UpdateManager(this);
                    await service.TestConnection();
                } catch (Exception ex) {
                    Log.Debug("Caught exception: " + ex.ToString());
                    state = ex.Message;
                } finally {
                    await dialogController.CloseAsync();
                    dialogController = null;
                    await DialogManager.ShowMessageAsync(this, Localization.Information, state, MessageDialogStyle.Affirmative);
                }
            }
        }

        /// <summary>
        /// async void, so callers cannot await it. The progress dialog is shown only for a device
        /// without an id, and the update runs after it opens whether or not a dialog was shown.
        /// </summary>
        public async void DoUpdate() {
            string deviceID = Properties.Settings.Default.DeviceId;
            if (string.IsNullOrEmpty(deviceID)) {
                if (dialogController == null) {
                    dialogController = await DialogManager.ShowProgressAsync(this, Localization.Update, Localization.PleaseWait, false, null);
                    this.isFirstUpdateDialogOpen = true;
                }
            }

            this.NetWorker.DoUpdate();
        }

        public void CloseFirstUpdateDialog(string message) {
            // Called from outside the UI thread, hence the Dispatcher; it closes the dialog and
            // then shows the given message.
            if (this.isFirstUpdateDialogOpen) {
                this.Dispatcher.Invoke(new Action(async () => {
                    await dialogController.CloseAsync();
                    dialogController = null;
                    this.isFirstUpdateDialogOpen = false;
                    await DialogManager.ShowMessageAsync(this, Localization.Information, message, MessageDialogStyle.Affirmative, null);
                }));
            }
        }

        public async void TestUpdate() {
            if (dialogController == null) {
                var id = Settings.Default.DeviceId;
                var username = Settings.Default.Username;
                var password = Settings.Default.Password;
                var pin = Settings.Default.Pin;
                // Either a device id or all three credentials are needed. For example, an empty id
                // with a username set but an empty pin shows NoCredentials and opens no progress
                // dialog.
                if (string.IsNullOrEmpty(id) && (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(pin))) {
                    await DialogManager.ShowMessageAsync(this, Localization.Information, Localization.NoCredentials, MessageDialogStyle.Affirmative);
                    return;
                }
                dialogController = await DialogManager.ShowProgressAsync(this, Localization.PleaseWait, Localization.CheckingConnection, false, null);

                // The progress dialog stays open until NetWorker_TestUpdateCompleted closes it.
                this.NetWorker.TestConnection();
            }
        }

        public async void DownloadUpdate(string path) {
            using (WebClient client = new WebClient()) {                
                var token = Settings.Default.Token;
                // The URL is built from the host URL, the stored token and
                // UpdateManager.UPDATE_TYPE.
                string url = Version.VersionInfo.HostUrl + "/Apk?token=" + token + "&&updateType=" + UpdateManager.UPDATE_TYPE;                
                playerView.Message = Localization.AppUpdateDownloading;
                try {
                    await client.DownloadFileTaskAsync(url, path);
                    // On success Explorer opens with the downloaded file selected.
                    Process.Start("explorer.exe", string.Format("/select,\"{0}\"", path));
                } catch (WebException ex) {
                    Log.Warn("Update download error: " + ex.Message);
                    mediaSyncNotifyIcon.ShowBalloonTip(Localization.AppUpdateDownloading, Localization.AppUpdateDownloadError, Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Warning);
                    // On a download error the user gets a warning balloon and the file at the
                    // chosen path is deleted.
                    File.Delete(path);
                } finally {
                    // The status message set before the download is cleared whether or not the
                    // download succeeded.
                    playerView.Message = string.Empty;
                }
            }
        }

        /// <summary>
        /// Called whenever the NetWorker finished a test update.
        /// </summary>
        private void NetWorker_TestUpdateCompleted(object sender, NetWorkerEventArgs e) {
            // The event is ignored when no progress dialog is open.
            if (dialogController != null) {
                // this is needed because this method gets called from async tasks which do not have direct access to UI
                this.Dispatcher.Invoke(new Action(async () => {
                    await dialogController.CloseAsync();
                    dialogController = null;

                    // A message equal to Localization.Update is shown as UpdateSuccessful; any
                    // other text, such as an error message, is shown as it is.
                    var message = e.Message == Localization.Update ? Localization.UpdateSuccessful : e.Message;
                    await DialogManager.ShowMessageAsync(this, Localization.Information, message, MessageDialogStyle.Affirmative, null);
                }));
            }
        }

        public void StartedPlaying() {
            // Closes the two flyouts that the toolbar buttons refuse to open while the player is
            // playing.
            playlistFlyout.IsOpen = false;
            filterFlyout.IsOpen = false;
        }

        public void UpdateTimers() {
            // Forwards to playDayTimer, so it throws if called before MetroWindow_ContentRendered
            // has created it.
            playDayTimer.UpdateTimer();
        }

        #endregion Methods

        #region MetroWindow

        private void MetroWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            // Clears the player service while the window closes.
            playerView.ClearService();
        }

        #endregion MetroWindow
    }
}
