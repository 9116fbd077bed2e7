using System.Collections.Generic;

namespace Velverix.MediaSync.WpfClient40.Models
{
    /// <summary>
    /// The image files with the hash the client sends back as imageHashCode. Member names are
    /// lower-case to match the JSON fields.
    /// </summary>
    public class ImageFiles
    {
        public long hash { get; set; }

        public List<MediaFileJSON> files { get; set; }
    }
}
