using System.Reflection;
using log4net;

namespace Velverix.MediaSync.WpfClient40.ViewModels
{
    /// <summary>
    /// Plays the items the full-screen view hands over, one at a time, and publishes the file on
    /// screen so the file cleanup and the update balloons can stay clear of it.
    /// </summary>
    public class MediaPlayerViewModel
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Media _nextMedia;

        /// <summary>
        /// Path of the file now shown; null while nothing plays.
        /// </summary>
        public static string CurrentPlayingFilePath { get; private set; }

        public global::MediaPlayer.MediaPlayerViewModel Player { get; private set; }

        public MediaPlayerViewModel(global::MediaPlayer.MediaPlayerViewModel player)
        {
            Player = player;
        }

        /// <summary>
        /// Remembers the item the next Start plays.
        /// </summary>
        public void SetNextMedia(Media media)
        {
            _nextMedia = media;
        }

        /// <summary>
        /// Plays the item given to SetNextMedia.
        /// </summary>
        public void Start()
        {
            if (_nextMedia == null)
            {
                Log.Warn("Start called with no media set.");
                return;
            }

            // The path is published before playing, so a cleanup running meanwhile already keeps
            // the file.
            CurrentPlayingFilePath = _nextMedia.Url;
            Player.Player.Play(_nextMedia);
        }

        public void Stop()
        {
            Player.Player.Stop();
            CurrentPlayingFilePath = null;
        }
    }
}
