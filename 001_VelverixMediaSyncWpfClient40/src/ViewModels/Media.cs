namespace Velverix.MediaSync.WpfClient40.ViewModels
{
    /// <summary>
    /// One video or slideshow image for the full-screen player. An item with an ImageDuration
    /// above zero is shown as an image; any other item is played as a video.
    /// </summary>
    public class Media
    {
        /// <summary>
        /// Full path of the file on disk.
        /// </summary>
        public string Url { get; set; }

        public int? Order { get; set; }

        public bool IsMuted { get; set; }

        /// <summary>
        /// Id of the video layer or slideshow image entity the item was made from.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// How long an image stays on screen, in milliseconds; 0 for videos.
        /// </summary>
        public int ImageDuration { get; set; }

        /// <summary>
        /// Whether the switch after this item fades through black.
        /// </summary>
        public bool Fade { get; set; }

        /// <summary>
        /// Minutes between repeats of an interval item; null when it does not repeat.
        /// </summary>
        public int? MinutesInterval { get; set; }
    }
}
