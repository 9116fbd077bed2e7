/*
 * Plays a looping sequence of videos and slideshow images in a window and lets items that are due
 * on a minute interval cut in between them. It also scrolls text messages loaded from the database
 * across an info bar. The constructor loads the message and media lists, then defers AllLoaded to
 * the Loaded dispatcher priority; AllLoaded hooks MediaEnded, starts the marquee, creates the
 * one-second timer and plays the first item. Each MediaEnded goes through TransitionToNextMedia to
 * PlayNextMedia, which plays a queued interval item if there is one, otherwise the next existing
 * file of the ordered loop. The timer thread counts minutes of loop play and hands MinuteElapsed
 * to the UI thread to fill the queue, while ReInitialize reloads both lists and keeps the current
 * positions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Timers;
using Velverix.MediaSync.WpfClient40.Code;
using WpfClientDB.Entities;
using Velverix.MediaSync.WpfClient40.ViewModels;
using Velverix.MediaSync.WpfClient40.Database;

namespace Velverix.MediaSync.WpfClient40.Views
{
    public partial class MediaPlayerView : Window
    {
        /// <summary>
        /// Whole minutes of loop play already handled by MinuteElapsed; it is only ever incremented
        /// and never reset here, not even by CloseWindow.
        /// </summary>
        private int _minutes = 0;
        public event EventHandler WindowClosed;
        private System.Timers.Timer _timer;
        private Stopwatch _stopWatch;
        /// <summary>
        /// Index of the next message SetNextMarquee shows; StartMarquee advances it after starting
        /// one, so the message on screen sits at _msgIndex - 1.
        /// </summary>
        private int _msgIndex = 0;
        /// <summary>
        /// Index in _files of the next loop item; PlayNextMedia advances and wraps it, so the item
        /// last taken from the loop sits at _mediaIndex - 1.
        /// </summary>
        private int _mediaIndex = 0;
        // falg to indicate if fadein has to be trigered between files
        private bool _fade = false;
        /// <summary>
        /// True from the first StartMarquee that has messages until SetNextMarquee finds the list
        /// empty; ReInitialize reads it to restart a stopped marquee.
        /// </summary>
        private bool _marqueeStarted = false;
        /// <summary>
        /// One animation instance is reused for every message; its Completed handler shows and
        /// starts the next message, which keeps the marquee cycling.
        /// </summary>
        private DoubleAnimation _doubleAnimation;
        private List<RssLayerEntity> _messages;
        private List<Media> _files;
        /// <summary>
        /// Interval items waiting to cut in; PlayNextMedia drains it before it takes the next loop
        /// item.
        /// </summary>
        private Queue<Media> _filesQueue = new Queue<Media>();
        private List<Media> _slideshowsEntitiesToRepeatOnInterval =
            new List<Media>();
        /// <summary>
        /// Every video with a MinutesInterval, whether or not it also has an Order, so such a video
        /// plays both in the loop and on its interval.
        /// </summary>
        private List<Media> _videoEntitiesToRepeatOnInterval;

        #region ctor and window initialization
        /// <summary>
        /// Null when DataContext is not a MediaPlayerViewModel.
        /// </summary>
        private MediaPlayerViewModel ViewModel
        {
            get { return DataContext as MediaPlayerViewModel; }
        }

        public MediaPlayerView(MediaPlayerViewModel mvm)
        {
            InitializeComponent();
            // The lists are loaded before the view model is attached, so AllLoaded finds them
            // filled.
            Initialize();
            DataContext = mvm;
            // The display is cast to the Windows display view model, whose VideoBrush paints the
            // video into videoRectangle.
            this.videoRectangle.Fill = (mvm.Player.Display as MediaPlayer.Windows.WindowsDisplayViewModel).VideoBrush;

            // esapce to close
            this.PreviewKeyDown += MainMediaPlayerView_PreviewKeyDown;

            // We need to wait filling up all entities
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
                new Action(() =>
                {
                    // Queued at Loaded priority so it runs after layout, when ActualWidth, which
                    // StartMarquee reads, has been set.
                    AllLoaded();
                }
            ));
        }
        private void MainMediaPlayerView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CloseWindow();
            }
        }

        #region close window
        /// <summary>
        /// Stops the view model, the timer and the stopwatch before closing, then raises
        /// WindowClosed with a null sender; Escape, PlayNextMedia and ReInitialize all call it.
        /// </summary>
        public void CloseWindow()
        {
            ViewModel.Stop();

            _timer.Stop();
            _stopWatch.Stop();
            _stopWatch.Reset();

            Close();
            WindowClosed(null, new EventArgs());
        }
        #endregion

        #region reinitialize

        /// <summary>
        /// Reloads messages and media from the database and moves both indexes so that playback
        /// resumes just after the item now showing, matched by text for messages and by Url for
        /// media.
        /// </summary>
        public void ReInitialize()
        {
            // save current rss message
            var i = _msgIndex - 1;
            // The message on screen is the one before _msgIndex; when _msgIndex is 0 it is the
            // last one.
            i = i < 0 ? _messages.Count - 1 : i;

            #region reinitialize rss
            if (_messages.Any())
            {
                i = i < 0 ? 0 : i;
                var currentMessageText = _messages[i].Text;

                _messages = DbAdapter.GetRssLayerEntities();

                #region Set next index

                // For example, if B is showing and the reloaded list is [X, A, B], B's index 2
                // gives _msgIndex 3, which SetNextMarquee wraps to 0; a text that is no longer
                // present restarts at 0.
                var currentMessageEntity = _messages.FirstOrDefault(x => x.Text == currentMessageText);

                var messageIndex = -1;

                if (currentMessageEntity != null)
                {
                    messageIndex = _messages.IndexOf(currentMessageEntity);
                }

                _msgIndex = messageIndex != -1
                    ? messageIndex + 1
                    : 0;
                #endregion
            }
            else
            {
                // With no messages before, the animation and the list are built anew.
                InitializeRss();
            }

            // A marquee stops when SetNextMarquee finds the list empty at the end of an animation,
            // so messages added since then must restart it here.
            if (_messages.Any() && !_marqueeStarted)
            {
                SetNextMarquee();
                StartMarquee();
            }
            #endregion

            // save current media filename
            var ind = _mediaIndex - 1;
            // The item last taken from the loop; while a queued item is playing, this is still the
            // loop item that played before it.
            ind = ind < 0 ? _files.Count - 1 : ind;

            var currentMediaUrl = _files[ind].Url;

            InitializeVideoAndSlideshows();

            #region Set next index
            // video and slideshows are reinitialized 
            // it means that next video can has different list index now
            // set new list index
            var currentMediaEntity = _files.FirstOrDefault(x => x.Url == currentMediaUrl);

            var mediaIndex = -1;

            // For example, if the current Url is now at index 2 of the rebuilt list, the next loop
            // item is index 3.
            if (_files.Any(x => x.Url == currentMediaUrl))
            {
                mediaIndex = _files.IndexOf(currentMediaEntity);
            }
            
            // the list has just have gotten smaller so check the index
            _mediaIndex = mediaIndex != -1
                ? mediaIndex + 1
                : 0;


            // it can happen that after reinitialization
            // there is no video and no slideshows so close 
            // the window
            if (_files.Count == 0)
            {
                // With no loop items left the window closes; the index checks below still run.
                CloseWindow();
            }

            // For example, if the current item is now last of 5, _mediaIndex becomes 5 and is
            // wrapped to 0.
            if (_mediaIndex >= _files.Count)
            {
                _mediaIndex = 0;
            }
            #endregion
        }
        #endregion

        #region initialization 
        private void Initialize()
        {
            // fill all data
            InitializeRss();
            InitializeVideoAndSlideshows();
        }

        private void InitializeRss()
        {
            // Each call builds a new animation and subscribes its Completed handler.
            _doubleAnimation = new DoubleAnimation();
            _doubleAnimation.Completed += DoubleAnimation_Completed;
            _messages = DbAdapter.GetRssLayerEntities();
        }

        private void InitializeVideoAndSlideshows()
        {
            // Loop videos are those with an Order, sorted by it.
            var videoEntityItems = DbAdapter.GetVideoLayerEntities()
                .Where(x => x.Order != null).OrderBy(x => x.Order);
            // Slideshows that have an Order or a MinutesInterval; those with neither are left out.
            var slideshowsItems = DbAdapter.GetSlideshowsLayerEntities()
                .Where(x => x.MinutesInterval != null || x.Order != null).OrderBy(x => x.Order);

            // Each path is the stored FileName under FileManager.MediaPath with the extension of
            // OriginalName appended.
            var videos = videoEntityItems.Select(x =>
                new Media()
                {
                    Url = Path.Combine(FileManager.MediaPath, x.MediaEntity.FileName) + Path.GetExtension(x.MediaEntity.OriginalName),
                    Order = x.Order,
                    IsMuted = x.Mute,
                    Id = x.Id
                }).ToList();

            var slides = new List<Media>();
            _slideshowsEntitiesToRepeatOnInterval.Clear();

            foreach (var item in slideshowsItems)
            {
                foreach (var imageEntity in item.SlideshowsImagesLayerEntities)
                {
                    // ImageDuration is Interval times 1000, so 5 gives 5000, and images fade only
                    // when their slideshow holds more than one; a slideshow that has both Order
                    // and MinutesInterval goes only into the loop.
                    var media = new Media()
                    {
                        Url = Path.Combine(FileManager.MediaPath, imageEntity.MediaEntity.FileName) + Path.GetExtension(imageEntity.MediaEntity.OriginalName),
                        ImageDuration = item.Interval * 1000,
                        Fade = item.SlideshowsImagesLayerEntities.Count > 1,
                        Order = item.Order,
                        MinutesInterval = item.MinutesInterval,
                        IsMuted = true,
                        Id = imageEntity.Id
                    };

                    // Images of slideshows with no Order play only from the interval queue, never
                    // in the loop.
                    if (!item.Order.HasValue)
                    {
                        _slideshowsEntitiesToRepeatOnInterval.Add(media);
                    }
                    else
                    {
                        slides.Add(media);
                    }
                }
            }

            // Union yields the videos ahead of the slides and OrderBy is stable, so on an equal
            // Order a video plays before a slide image.
            _files = videos.Union(slides).OrderBy(x => x.Order).ToList();

            // Replaced on each call, while the slideshow interval list is cleared and refilled.
            _videoEntitiesToRepeatOnInterval = DbAdapter.GetVideoLayerEntities()
                .Where(x => x.MinutesInterval != null).Select(x => new Media()
                {
                    Url = Path.Combine(FileManager.MediaPath, x.MediaEntity.FileName) + Path.GetExtension(x.MediaEntity.OriginalName),
                    IsMuted = x.Mute,
                    MinutesInterval = x.MinutesInterval,
                    Id = x.Id
                }).ToList();
        }
        #endregion

        // start player after all entities are filled
        private void AllLoaded()
        {
            // Subscribed only after the lists are loaded; every ended item then leads to
            // TransitionToNextMedia.
            ViewModel.Player.Player.MediaEnded += PlayerMediaEnded;
            ViewModel.Player.Player.Rectangle = this.videoRectangle;

            if (_messages.Any())
            {
                SetNextMarquee();
                StartMarquee();
            }

            #region repeating objects
            // The stopwatch starts out stopped and PlayNextMedia starts it only when a loop item
            // plays; the stopwatch and the timer must exist before PlayNextMedia and CloseWindow
            // use them.
            _stopWatch = new Stopwatch();

            _timer = new System.Timers.Timer(1000);
            _timer.AutoReset = true;
            _timer.Elapsed += TimerElapsed;

            _timer.Start();
            #endregion

            PlayNextMedia();
        }
        #endregion

        #region Timer
        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The timer ticks every second on a worker thread. A minute counts once the whole
            // minutes on the stopwatch pass the count so far, so 60 s is minute 1 even when a late
            // tick reads 61 s. The stopwatch is paused while interval items play, so `_minutes`
            // measures time spent in the ordered loop only. The lists and the queue belong to the
            // UI thread, so the minute's work runs there.
            var sec = _stopWatch.ElapsedMilliseconds / 1000;

            if (sec / 60 > _minutes)
            {
                _minutes++;
                // BeginInvoke does not wait, so the timer thread returns at once.
                Dispatcher.BeginInvoke(new Action(MinuteElapsed));
            }
        }

        /// <summary>
        /// Enqueues each interval item whose MinutesInterval divides the minute count, so an
        /// interval of 5 queues the item at minutes 5, 10 and 15; videos are queued ahead of
        /// slideshow images.
        /// </summary>
        private void MinuteElapsed()
        {
            int? minutesRemainder;

            foreach (var video in _videoEntitiesToRepeatOnInterval)
            {
                minutesRemainder = _minutes % video.MinutesInterval;

                if (minutesRemainder == 0)
                {
                    // Matching on Id and file keeps at most one pending copy of each item in the
                    // queue, even if its interval comes round again before it plays.
                    if (!_filesQueue.Any(x => x.Id == video.Id && x.Url == video.Url))
                    {
                        _filesQueue.Enqueue(video);
                    }
                }
            }

            foreach (var slideshow in _slideshowsEntitiesToRepeatOnInterval)
            {
                minutesRemainder = _minutes % slideshow.MinutesInterval;

                if (minutesRemainder == 0)
                {
                    if (!_filesQueue.Any(x => x.Id == slideshow.Id && x.Url == slideshow.Url))
                    {
                        _filesQueue.Enqueue(slideshow);
                    }
                }
            }
        }
        #endregion

        #region fade in / out animation
        /// <summary>
        /// Takes the opacity of the fade element from 1 to 0 in 300 ms; TransitionToNextMedia runs
        /// it once WindowsMediaPlayer's ManualResetEvent is set.
        /// </summary>
        private void FadeIn()
        {
            var fadeIn = new DoubleAnimation();

            fadeIn.From = 1;
            fadeIn.To = 0;
            fadeIn.Duration = new Duration(TimeSpan.FromMilliseconds(300));

            fade.BeginAnimation(OpacityProperty, fadeIn);
        }

        /// <summary>
        /// Takes the opacity of the fade element from 0 to 1 in 300 ms and runs the callback from
        /// Completed.
        /// </summary>
        private void FadeOut(Action animationCompletedCallback)
        {
            var fadeOut = new DoubleAnimation();

            fadeOut.From = 0;
            fadeOut.To = 1;
            fadeOut.Duration = new Duration(TimeSpan.FromMilliseconds(300));

            fadeOut.Completed += (s, e) => animationCompletedCallback();

            fade.BeginAnimation(OpacityProperty, fadeOut);

        }

        #endregion

        #region events
        /// <summary>
        /// Uses _fade, which is set only when a loop item is picked, so after a queued item the
        /// value of the last loop item applies.
        /// </summary>
        private void PlayerMediaEnded(object sender, EventArgs e)
        {
            TransitionToNextMedia(_fade);
        }
        #endregion

        #region Media handling
        /// <summary>
        /// Fade out, play next media, than fade in in another thread (if needed)
        /// </summary>
        private void TransitionToNextMedia(bool withFadeInBetween)
        {
            if (!withFadeInBetween)
            {
                PlayNextMedia();
            }
            else
            {
                FadeOut(() =>
                {
                    // Reset before the waiting thread starts, so only a Set made after this point
                    // releases it.
                    MediaPlayer.Windows.WindowsMediaPlayer.ManualResetEvent.Reset();

                    // A separate thread does the waiting so the UI thread stays free to start the
                    // next item; FadeIn is sent back to the dispatcher because the animation
                    // belongs to the UI thread.
                    new Thread(() =>
                    {
                        MediaPlayer.Windows.WindowsMediaPlayer.ManualResetEvent.WaitOne();

                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            FadeIn();
                        }));
                    }
                    ).Start();

                    // Runs right after the thread starts, while the fade element is still at the
                    // opacity of 1 that FadeOut left.
                    PlayNextMedia();
                });
            }
        }

        /// <summary>
        /// take from the queue if it is not empty
        /// otherwise take next from the list
        /// </summary>
        private void PlayNextMedia()
        {
            // exclude missing files; with none of the list's files on disk the window closes
            int missingFiles = 0;
            // For example, with files [A, B, C], index 0 and A missing, missingFiles becomes 1 and
            // the index 1, B exists and the loop stops; at most Count steps are taken, and an
            // empty list skips the loop with missingFiles 0.
            while (missingFiles < _files.Count && !File.Exists(_files[_mediaIndex].Url))
            {
                missingFiles++;
                _mediaIndex++;
                if (_mediaIndex >= _files.Count)
                {
                    _mediaIndex = 0;
                }
            }

            // Also true for an empty _files, since 0 equals 0.
            if (missingFiles == _files.Count)
            {
                CloseWindow();
                return;
            }

            // Queued items play before the loop; a queued file that does not exist is dropped and
            // the next one is tried.
            while (_filesQueue.Any())
            {
                // Stopping the stopwatch keeps interval playback out of the minute count.
                _timer.Stop();
                _stopWatch.Stop();

                var media = _filesQueue.Dequeue();

                // check if exuits
                if (File.Exists(media.Url))
                {
                    ViewModel.SetNextMedia(media);
                    ViewModel.Start();
                    // Returns with _mediaIndex unchanged, so the loop resumes where it left off
                    // once the queue is empty.
                    return;
                }
            }

            _fade = _files[_mediaIndex].Fade;
            ViewModel.SetNextMedia(_files[_mediaIndex++]);

            if (_mediaIndex >= _files.Count)
            {
                _mediaIndex = 0;
            }

            // Restarts minute counting for loop play.
            _stopWatch.Start();
            _timer.Start();

            ViewModel.Start();
        }

        /// <summary>
        /// Wraps _msgIndex to 0 past the end, then applies the text, text colour and bar colour of
        /// that message, parsing the Color and Background strings with BrushConverter.
        /// </summary>
        private void SetNextMarquee()
        {
            if (_messages.Any())
            {
                if (_msgIndex >= _messages.Count)
                {
                    _msgIndex = 0;
                }

                marquee.Text = _messages[_msgIndex].Text;
                marquee.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(_messages[_msgIndex].Color);
                infoBar.Fill = (SolidColorBrush)new BrushConverter().ConvertFrom(_messages[_msgIndex].Background);
            }
            else
            {
                // With no messages the bar is blanked and the marquee marked stopped, so the check
                // in StartMarquee ends the chain.
                _marqueeStarted = false;

                marquee.Text = string.Empty;
                marquee.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("transparent");
                infoBar.Fill = (SolidColorBrush)new BrushConverter().ConvertFrom("transparent");
            }
        }

        private void StartMarquee()
        {
            if (_messages.Any())
            {
                // x pixels down to zero level
                int fromPixel = (int)ActualWidth;
                // y pixels left till next message starts
                var textWidth = MeasureStringWidth();
                // The text scrolls from the right edge of the window until its right end leaves
                // the left edge, a distance of window width plus text width.
                var delta = fromPixel + textWidth;
                // speed
                var speedFactor = _messages[_msgIndex].Speed * 0.02;
                // For example, Speed 10 gives a factor of 0.2 and 273.2 pixels per second; with a
                // width of 1366 and text 600 wide, 1966 / 273.2 is about 7.2 s.
                var pixelsPerSecond = 1366 * speedFactor;

                var duration = delta / pixelsPerSecond;
                // Advanced after Speed is read, so the next SetNextMarquee shows the following
                // message.
                _msgIndex++;

                _doubleAnimation.From = fromPixel;
                _doubleAnimation.To = -textWidth;
                _doubleAnimation.Duration = new Duration(TimeSpan.FromSeconds(duration));

                _marqueeStarted = true;
                marquee.BeginAnimation(Canvas.LeftProperty, _doubleAnimation);
            }
        }
        #endregion

        #region Marquee
        /// <summary>
        /// Chains the messages: each finished scroll shows and starts the next one.
        /// </summary>
        private void DoubleAnimation_Completed(object sender, EventArgs e)
        {
            SetNextMarquee();
            StartMarquee();
        }

        private double MeasureStringWidth()
        {
            // Measures marquee.Text with the control's own font settings in Display mode, so the
            // width matches what the marquee renders.
            var formattedText = new FormattedText(marquee.Text,
                CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(marquee.FontFamily, marquee.FontStyle, marquee.FontWeight, marquee.FontStretch),
                marquee.FontSize, Brushes.Black, new NumberSubstitution(),TextFormattingMode.Display);

            return formattedText.Width;
        }
        #endregion
    }
}
