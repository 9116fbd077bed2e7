/*
 * A WPF control that drives music playback through a MediaPlayerService and opens a modal video
 * window when video or slideshow layers have files on disk. A null mediaPlayerService means
 * stopped: the Play button toggles between StartMediaService and StopMediaService, and
 * ClearMediaPlayer resets every control and releases the service. While the service runs, a 100 ms
 * DispatcherTimer polls GetProgress and repaints the seek bar, times, track text and button
 * states. The volume slider and VolumeManager update each other, and each side detaches the
 * other's handler while it writes. Service errors and video downloads arrive from other threads
 * and are passed to the dispatcher before they touch the UI.
 */
using Velverix.MediaSync.WpfClient40.Code;
using Velverix.MediaSync.WpfClient40.Database;
using Velverix.MediaSync.WpfClient40.Player;
using Velverix.MediaSync.WpfClient40.ViewModels;
using log4net;
using MahApps.Metro.Controls.Dialogs;
using MediaPlayer;
using MediaPlayer.Windows;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Velverix.MediaSync.WpfClient40.Properties;
using System.Threading.Tasks;
using WpfClientDB.Entities;
using System.Collections.Generic;
using NAudio.Wave;

namespace Velverix.MediaSync.WpfClient40.Views
{
    /// <summary>
    /// Interakční logika pro PlayerView.xaml
    /// </summary>
    public partial class PlayerView : UserControl
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public string Message
        {
            set
            {
                // Invoke runs the assignment on the UI thread and blocks the caller until it is
                // done, so any thread may set the status text.
                this.Dispatcher.Invoke(() => statusBarTextBlock.Text = value);
            }
        }

        /// <summary>
        /// A non-null value means playback is running, and IsMediaPlayerPlaying reports only this.
        /// ClearService is the only place that sets it back to null.
        /// </summary>
        private MediaPlayerService mediaPlayerService;
        private DispatcherTimer progressTimer;
        /// <summary>
        /// While true, the timer does not overwrite seekBar.Value and seekBar_ValueChanged does not
        /// seek. The seek happens once, in seekBar_DragCompleted.
        /// </summary>
        private bool isProgressDragging = false;
        /// <summary>
        /// While true, VolumeManager_Changed leaves the slider alone, so outside volume updates do
        /// not fight the user's drag.
        /// </summary>
        private bool isVolumeDragging = false;

        /// <summary>
        /// Holds the open modal video window. The WindowClosed handler clears it, and UpdateVideo
        /// checks it to choose between reinitializing a window and opening one.
        /// </summary>
        private MediaPlayerView _mediaPlayerView;


        private static readonly string EMPTY_PLACEHOLDER = "...";

        private static readonly string EMPTY_TIME_PLACEHOLDER = "    :    ";


        public PlayerView()
        {
            InitializeComponent();

            // The timer starts disabled and is only switched on by StartMediaService.
            progressTimer = new DispatcherTimer();
            progressTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            progressTimer.Tick += progressTimer_Tick;
            progressTimer.IsEnabled = false;

            // The slider runs at ten times the VolumeManager scale: a Volume of 0.5 shows as 5.
            // volumeBar_ValueChanged divides by 10 on the way back.
            volumeBar.Value = VolumeManager.Instance.Volume * 10;
            VolumeManager.Instance.Changed += VolumeManager_Changed;

            // The service is still null here, so this call only puts the controls into the stopped
            // state.
            ClearMediaPlayer();

            UpdateManager.VideoMediaDownloaded += UpdateManager_VideoMediaDownloaded;
            this.Loaded += PlayerView_Loaded;            
        }

        private void UpdateManager_VideoMediaDownloaded(object sender, EventArgs e)
        {
            // Queued, not waited for: UpdateVideo may open the modal video window, and the
            // update thread that raised this must go on meanwhile.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                UpdateVideo();
            });            
        }

        private void PlayerView_Loaded(object sender, RoutedEventArgs e)
        {
            // The window opens on load only when the database lists video or slideshow layers and
            // at least one of their files is on disk.
            if (AnyVideoMediaToPlay() && AnyVideoMediaFileExists())
            {
                StartVideo();
            }
        }

        private void progressTimer_Tick(object sender, EventArgs e)
        {
            // GetProgress may return null, and HandleProgress then changes nothing.
            HandleProgress(mediaPlayerService.GetProgress());
        }

        /// <summary>
        /// The buttons are first enabled, then later rules disable them again. The order matters:
        /// favourite, then jingle, then BlockPlaylistChange, and the last rule wins.
        /// </summary>
        private void HandleProgress(MediaPlayerService.MediaProgress progress)
        {
            if (progress != null)
            {
                buttonDislike.IsEnabled = true;
                buttonLike.IsEnabled = true;
                buttonMute.IsEnabled = true;
                buttonNext.IsEnabled = true;
                // A MaxPosition of -1 leaves the seek bar and both time labels as they were.
                if (progress.MaxPosition != -1)
                {
                    // The handler is detached so that writing Value does not reach
                    // seekBar_ValueChanged, which would seek the player to the position it already
                    // reports.
                    seekBar.ValueChanged -= seekBar_ValueChanged;
                    seekBar.Maximum = progress.MaxPosition;
                    if (!isProgressDragging)
                    {
                        seekBar.Value = progress.Position;
                    }
                    seekBar.ValueChanged += seekBar_ValueChanged;

                    // Positions are treated as seconds and shown as minutes:seconds, so 125
                    // becomes 02:05. With no hours field, 3725 also shows as 02:05.
                    TimeSpan currentTime = new TimeSpan(0, 0, progress.Position);
                    TimeSpan totalTime = new TimeSpan(0, 0, progress.MaxPosition);
                    seekBarCurrentTime.Text = currentTime.ToString(@"mm\:ss");
                    seekBarTotalTime.Text = totalTime.ToString(@"mm\:ss");

                }
                // The icon shows the action the button will take: a muted player shows the unmute
                // image.
                if (progress.IsMuted)
                {
                    ((Image)buttonMute.Content).Source = new BitmapImage(new Uri("pack://application:,,,/Resources/ic_unmute.png"));
                }
                else
                {
                    ((Image)buttonMute.Content).Source = new BitmapImage(new Uri("pack://application:,,,/Resources/ic_mute.png"));
                }

                // A favourite track cannot be liked again, so Like is disabled and the favourite
                // label is shown.
                if (progress.Media.IsFavourite == 1)
                {
                    buttonLike.IsEnabled = false;
                    favouriteLabel.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    buttonLike.IsEnabled = true;
                    favouriteLabel.Visibility = System.Windows.Visibility.Hidden;
                }

                // A jingle blanks the genre, artist and title, but the playlist text is left as it
                // was. Like and dislike are both switched off.
                if (progress.Media.MediaType == MediaType.Jingle)
                {
                    climateText.Text = EMPTY_PLACEHOLDER;
                    artistText.Text = EMPTY_PLACEHOLDER;
                    titleText.Text = EMPTY_PLACEHOLDER;

                    buttonLike.IsEnabled = false;
                    buttonDislike.IsEnabled = false;
                }
                else
                {
                    climateText.Text = string.IsNullOrEmpty(progress.Media.Genre) ? EMPTY_PLACEHOLDER : progress.Media.Genre;
                    artistText.Text = string.IsNullOrEmpty(progress.Media.Artist) ? EMPTY_PLACEHOLDER : progress.Media.Artist;
                    titleText.Text = string.IsNullOrEmpty(progress.Media.Title) ? EMPTY_PLACEHOLDER : progress.Media.Title;
                    playlistText.Text = string.IsNullOrEmpty(progress.PlaylistName) ? EMPTY_PLACEHOLDER : progress.PlaylistName;

                    buttonDislike.IsEnabled = true;
                }


                // This check comes last so that it overrides every enable above it.
                if (Settings.Default.BlockPlaylistChange)
                {
                    buttonDislike.IsEnabled = false;
                    buttonLike.IsEnabled = false;
                }
            }
        }


        /// <summary>
        /// The play UI is switched on before StartService runs. If StartService throws, the error
        /// is shown only when the main window can be activated, and ClearMediaPlayer then releases
        /// the half-started service and reverts the UI. A second call while a service exists only
        /// logs a warning.
        /// </summary>
        public void StartMediaService()
        {
            if (mediaPlayerService == null)
            {
                mediaPlayerService = new MediaPlayerService(mediaPlayerService_StopError);
                progressTimer.IsEnabled = true;
                ((Image)buttonPlay.Content).Source = new BitmapImage(new Uri("pack://application:,,,/Resources/ic_pause_button.png"));
                seekBar.IsEnabled = true;
                MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
                try
                {
                    mediaPlayerService.StartService();
                    mainWindow.StartedPlaying();
                }
                catch (Exception ex)
                {
                    if (mainWindow.Activate())
                    {
                        mainWindow.ShowMessageAsync(Localization.PlayingFailed, ex.Message);
                    }
                    ClearMediaPlayer();
                }
            }
            else
            {
                Log.Warn("MediaService already running!");
            }
        }

        public void StopMediaService()
        {
            ClearMediaPlayer();
        }

        private bool AnyVideoMediaToPlay()
        {
            // This only checks the database for layers. AnyVideoMediaFileExists checks whether
            // their files are on disk.
            return DbAdapter.AnyVideoLayerToPlay() || DbAdapter.AnySlideshowLayerToPlay();
        }

        /// <summary>
        /// Kontroluje, jestli ale jeden z videoMediaToPlay existuje jako soubor
        /// </summary>
        private bool AnyVideoMediaFileExists()
        {
            // Kontrolujeme jestli je sobour videoLayer ve FileManageru
            List<VideoLayerEntity> videoLayerEntities = DbAdapter.GetVideoLayerEntities();
            // Each path is MediaPath plus the stored FileName, with the extension taken from
            // OriginalName. For FileName "abc" and OriginalName "clip.mp4" the path is
            // MediaPath\abc.mp4. The method returns at the first file that exists.
            foreach(VideoLayerEntity videoLayerEntity in videoLayerEntities)
            {
                string filePath = Path.Combine(FileManager.MediaPath, videoLayerEntity.MediaEntity.FileName) + Path.GetExtension(videoLayerEntity.MediaEntity.OriginalName);
                if (File.Exists(filePath))
                {
                    return true;
                }
            }

            // Kontrolujeme jestli je sobour slideshowLayer ve FileManageru
            List<SlideshowsLayerEntity> slideshowsLayerEntities = DbAdapter.GetSlideshowsLayerEntities();
            // Every image of every slideshow layer is checked, and one existing image is enough.
            foreach (SlideshowsLayerEntity slideshowsLayerEntity in slideshowsLayerEntities)
            {
                foreach (SlideshowsImagesLayerEntity slideshowsImagesLayerEntity in slideshowsLayerEntity.SlideshowsImagesLayerEntities)
                {
                    string filePath = Path.Combine(FileManager.MediaPath, slideshowsImagesLayerEntity.MediaEntity.FileName) + Path.GetExtension(slideshowsImagesLayerEntity.MediaEntity.OriginalName);
                    if (File.Exists(filePath))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private void buttonPlay_Click(object sender, RoutedEventArgs e)
        {
            Log.Debug("Pressed play button");
            Log.Debug("SoundDevice: " + Settings.Default.SoundDeviceVersion);

            if (mediaPlayerService == null)
            {
                // The video button is only considered after playback start has been attempted, and
                // it is enabled only when both video checks pass.
                StartMediaService();

                if (AnyVideoMediaToPlay())
                {
                    if (AnyVideoMediaFileExists())
                    {
                        buttonVideo.IsEnabled = true;
                    }
                }
            }
            else
            {
                StopMediaService();
            }
        }

        private void buttonMute_Click(object sender, RoutedEventArgs e)
        {
            Log.Debug("Pressed mute button");

            if (mediaPlayerService != null)
            {
                // The toggle follows the service's own mute state, not the button icon.
                if (mediaPlayerService.IsMuted())
                {
                    mediaPlayerService.Unmute();
                }
                else
                {
                    mediaPlayerService.Mute();
                }
            }
        }

        private void buttonNext_Click(object sender, RoutedEventArgs e)
        {
            Log.Debug("Pressed next button");

            if (mediaPlayerService != null)
            {
                mediaPlayerService.NextTrack();
            }
        }

        private void buttonLike_Click(object sender, RoutedEventArgs e)
        {
            Log.Debug("Pressed like button");

            if (mediaPlayerService != null)
            {
                // Progress is read before AddToFavourites so that the file name posted is the
                // track playing when the button was pressed. The post runs on a background task
                // that is not awaited.
                var progress = mediaPlayerService.GetProgress();
                mediaPlayerService.AddToFavourites();
                Task likeTask = new Task(() => UpdateManager.PostLike(progress.Media.FileName, true));
                likeTask.Start();
            }
        }

        private void buttonDislike_Click(object sender, RoutedEventArgs e)
        {
            Log.Debug("Pressed dislike button");

            if (mediaPlayerService != null)
            {
                var progress = mediaPlayerService.GetProgress();

                // Dislike acts only on music. A favourite is removed from favourites instead of
                // being disliked, and both cases post a "false" like.
                if (progress.Media.MediaType == MediaType.Music)
                {
                    if (progress.Media.IsFavourite == 1)
                    {
                        mediaPlayerService.RemoveFromFavourites();
                    }
                    else
                    {
                        mediaPlayerService.Dislike();
                    }

                    Task dislikeTask = new Task(() => UpdateManager.PostLike(progress.Media.FileName, false));

                    dislikeTask.Start();
                }
            }
        }

        // Video **********************************************************************************************************

        private void buttonVideo_Click(object sender, RoutedEventArgs e)
        {
            Log.Debug("Pressed video button");
            StartVideo();
        }

        private void StartVideo()
        {
            // The video stack is built from the inside out: the player, then the display view
            // model, then the library view model, then the app view model.
            MediaPlayer.Windows.WindowsMediaPlayer mediaPlayer = new MediaPlayer.Windows.WindowsMediaPlayer();
            MediaPlayer.Windows.WindowsDisplayViewModel mediaDisplayViewModel = new MediaPlayer.Windows.WindowsDisplayViewModel(mediaPlayer);
            MediaPlayer.MediaPlayerViewModel mediaPlayerViewModel = new MediaPlayer.MediaPlayerViewModel(mediaPlayer, mediaDisplayViewModel);
            ViewModels.MediaPlayerViewModel viewModel = new ViewModels.MediaPlayerViewModel(mediaPlayerViewModel);

            _mediaPlayerView = new MediaPlayerView(viewModel);
            _mediaPlayerView.WindowClosed += _mediaPlayerView_WindowClosed;
            // ShowDialog blocks until the window closes, so the caller waits here. The callers are
            // the Loaded handler, the video button, or the queued UpdateVideo.
            _mediaPlayerView.ShowDialog();
        }

        private void _mediaPlayerView_WindowClosed(object sender, EventArgs e)
        {
            // Clearing the field lets the next UpdateVideo open a new window instead of
            // reinitializing a closed one.
            _mediaPlayerView = null;
        }

        public void UpdateVideo()
        {
            // When video is available, an open window is reinitialized. Otherwise a new window is
            // opened only if UpdateManager.IsAnythingToPlayBeforeUpdate is false. When video is
            // not available, any open window is closed and the button is disabled.
            if (AnyVideoMediaToPlay() && AnyVideoMediaFileExists())
            {
                if (_mediaPlayerView != null)
                {
                    _mediaPlayerView.ReInitialize();
                }
                else
                {
                    if (!UpdateManager.IsAnythingToPlayBeforeUpdate)
                    {
                        StartVideo();
                    }
                }
                // When StartVideo opened the window, this line runs only after that modal window
                // has closed.
                buttonVideo.IsEnabled = true;
            }
            else
            {
                if (_mediaPlayerView != null)
                {
                    _mediaPlayerView.CloseWindow();
                }
                buttonVideo.IsEnabled = false;
            }
        }


        private void mediaPlayerService_StopError(object sender, MediaPlayerError error, String message)
        {
            // The service raises this callback, so Invoke moves the work to the UI thread.
            // ClearMediaPlayer runs first, which detaches this handler and releases the failed
            // service.
            this.Dispatcher.Invoke(() =>
            {

                ClearMediaPlayer();

                MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;

                switch (error)
                {
                    case MediaPlayerError.EmptyPlaylist:

                        //zkusit vygenerovat playlist znovu po 3 minutach;
                        MyExtensions.DelayInvoke(this.Dispatcher, TimeSpan.FromMinutes(3), () =>
                        {
                            StartMediaService();
                        });

                        mainWindow.ShowMessageAsync(Localization.EmptyPlaylist, Localization.EmptyPlaylistMessage);
                        break;
                    case MediaPlayerError.Unknown:
                        // An Unknown error with no message is not shown. Error values other than
                        // the two handled here show nothing.
                        if (message != null) mainWindow.ShowMessageAsync(Localization.PlayingErrorMessage, message);
                        break;
                }
            });
        }



        private void seekBar_DragStarted(object sender, DragStartedEventArgs e)
        {
            isProgressDragging = true;
        }

        private void seekBar_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (mediaPlayerService != null)
            {
                // The slider value is cast to int, which truncates: 42.7 seeks to 42.
                mediaPlayerService.SeekTo((int)seekBar.Value);
            }
            isProgressDragging = false;
        }


        void seekBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // A value change outside a drag, such as a click on the track, seeks at once by
            // reusing the drag-completed handler. Timer updates cannot reach this handler because
            // HandleProgress detaches it while it writes.
            if (!isProgressDragging)
            {
                seekBar_DragCompleted(null, null);
            }
        }


        private void volumeBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Every slider change, including each step of a drag, is written to VolumeManager.
            VolumeManager.Instance.Volume = volumeBar.Value / 10;
        }

        private void volumeBar_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            isVolumeDragging = false;
        }

        private void volumeBar_DragStarted(object sender, DragStartedEventArgs e)
        {
            isVolumeDragging = true;
        }

        private void VolumeManager_Changed(object sender, VolumeEventArgs e)
        {
            if (!isVolumeDragging)
            {
                // The event may come from any thread, so the update goes through Invoke. The
                // ValueChanged handler is detached so this write is not sent back to
                // VolumeManager.
                this.Dispatcher.Invoke(() =>
                {
                    volumeBar.ValueChanged -= volumeBar_ValueChanged;
                    volumeBar.Value = e.Volume * 10;
                    volumeBar.ValueChanged += volumeBar_ValueChanged;
                });
            }
        }

        private void ClearMediaPlayer()
        {
            // The service is released first, so the ValueChanged raised by resetting seekBar.Value
            // finds a null service and does not seek.
            ClearService();
            progressTimer.IsEnabled = false;
            seekBar.Value = 0;
            seekBar.Maximum = 1;
            seekBar.IsEnabled = false;
            ((Image)buttonPlay.Content).Source = new BitmapImage(new Uri("pack://application:,,,/Resources/ic_play_button.png"));
            seekBarTotalTime.Text = EMPTY_TIME_PLACEHOLDER;
            seekBarCurrentTime.Text = EMPTY_TIME_PLACEHOLDER;
            artistText.Text = EMPTY_PLACEHOLDER;
            climateText.Text = EMPTY_PLACEHOLDER;
            titleText.Text = EMPTY_PLACEHOLDER;
            playlistText.Text = EMPTY_PLACEHOLDER;
            favouriteLabel.Visibility = System.Windows.Visibility.Hidden;
            buttonDislike.IsEnabled = false;
            buttonLike.IsEnabled = false;
            buttonMute.IsEnabled = false;
            buttonNext.IsEnabled = false;
            buttonVideo.IsEnabled = false;
        }

        public void ClearService()
        {
            if (mediaPlayerService != null)
            {
                // The handler is detached before Release, so StopError raised from this point on
                // does not reach this control.
                mediaPlayerService.StopError -= this.mediaPlayerService_StopError;
                mediaPlayerService.Release();
                mediaPlayerService = null;

            }
        }

        public void ScheduleChanged()
        {
            Log.Debug("Schedule changed...");
            // The playlist is only regenerated while playback is running; when stopped, nothing
            // happens.
            if (mediaPlayerService != null)
            {
                Log.Debug("Generating new playlist...");
                mediaPlayerService.GeneratePlaylist();
            }
        }

        public bool IsMediaPlayerPlaying()
        {
            return (mediaPlayerService != null);
        }
    }
}
