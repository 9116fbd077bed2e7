using MediaPlayer.Windows;

namespace MediaPlayer
{
    /// <summary>
    /// Pairs the player with the display that shows its video.
    /// </summary>
    public class MediaPlayerViewModel
    {
        public WindowsMediaPlayer Player { get; private set; }

        public WindowsDisplayViewModel Display { get; private set; }

        public MediaPlayerViewModel(WindowsMediaPlayer player, WindowsDisplayViewModel display)
        {
            Player = player;
            Display = display;
        }
    }
}
