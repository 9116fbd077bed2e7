using System.Collections.Generic;

namespace Velverix.MediaSync.WpfClient40.Models
{
    /// <summary>
    /// The video screen schedule. Member names are lower-case to match the JSON fields.
    /// </summary>
    public class VideoScheduleJSON
    {
        public ItemsJSON items { get; set; }

        public class ItemsJSON
        {
            public List<RssJSON> rss { get; set; }

            public List<SlideshowJSON> slideshows { get; set; }

            public List<VideoJSON> video { get; set; }
        }

        /// <summary>
        /// A marquee text; the colours are strings a BrushConverter reads.
        /// </summary>
        public class RssJSON
        {
            public string background { get; set; }

            public string color { get; set; }

            public int? order { get; set; }

            public int speed { get; set; }

            public string text { get; set; }
        }

        /// <summary>
        /// Each image shows for interval seconds; null image ids are skipped when stored.
        /// </summary>
        public class SlideshowJSON
        {
            public int interval { get; set; }

            public int? minutesInterval { get; set; }

            public int? order { get; set; }

            public List<long?> images { get; set; }
        }

        /// <summary>
        /// The id is the file id of the video.
        /// </summary>
        public class VideoJSON
        {
            public long? id { get; set; }

            public int? minutesInterval { get; set; }

            public bool mute { get; set; }

            public int? order { get; set; }
        }
    }
}
