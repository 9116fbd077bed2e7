using System;
using System.Windows;
using System.Windows.Media;

namespace MediaPlayer.Windows
{
    /// <summary>
    /// Owns the brush that paints the player's video.
    /// </summary>
    public class WindowsDisplayViewModel
    {
        private readonly VideoDrawing _videoDrawing;

        /// <summary>
        /// Brush showing the current video, kept at the video's aspect ratio.
        /// </summary>
        public DrawingBrush VideoBrush { get; private set; }

        public WindowsDisplayViewModel(WindowsMediaPlayer player)
        {
            _videoDrawing = new VideoDrawing();
            _videoDrawing.Player = player.InnerPlayer;
            _videoDrawing.Rect = new Rect(0, 0, 16, 9);

            VideoBrush = new DrawingBrush(_videoDrawing);
            VideoBrush.Stretch = Stretch.Uniform;

            // The player puts this brush back on its surface when a video follows an image.
            player.VideoBrush = VideoBrush;
            player.InnerPlayer.MediaOpened += InnerPlayer_MediaOpened;
        }

        private void InnerPlayer_MediaOpened(object sender, EventArgs e)
        {
            // The drawing takes the video's own size, so Uniform stretch letterboxes it instead of
            // distorting it into 16:9.
            System.Windows.Media.MediaPlayer player = (System.Windows.Media.MediaPlayer)sender;

            if (player.NaturalVideoWidth > 0 && player.NaturalVideoHeight > 0)
            {
                _videoDrawing.Rect = new Rect(0, 0, player.NaturalVideoWidth, player.NaturalVideoHeight);
            }
        }
    }
}
