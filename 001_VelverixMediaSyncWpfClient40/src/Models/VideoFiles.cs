using System.Collections.Generic;

namespace Velverix.MediaSync.WpfClient40.Models
{
    /// <summary>
    /// The video files with the hash the client sends back as videoHashCode. Member names are
    /// lower-case to match the JSON fields.
    /// </summary>
    public class VideoFiles
    {
        public long hash { get; set; }

        public List<MediaFileJSON> files { get; set; }
    }

    /// <summary>
    /// A video or image file; hash is the MD5 of its bytes, checked after download.
    /// </summary>
    public class MediaFileJSON
    {
        public string title { get; set; }

        public long? fileId { get; set; }

        public string fileName { get; set; }

        public string originalName { get; set; }

        public string hash { get; set; }
    }
}
