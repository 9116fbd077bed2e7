/*
 * Describes a media layer with optional date and time bounds and play settings, and links it to
 * media through its MediaToMediaLayerEntities join rows.
 */
using System.Collections.Generic;

namespace WpfClientDB.Entities
{
    public class MediaLayerEntity
    {
        public MediaLayerEntity()
        {
            // The list starts empty, not null, so links can be added to a new layer without a null
            // check.
            MediaToMediaLayerEntities = new List<MediaToMediaLayerEntity>();
        }

        public long Id { get; set; }
        public long? EndDate { get; set; }
        public long? StartDate { get; set; }
        public long? StartTime { get; set; }
        public long? EndTime { get; set; }
        public long RandomPlay { get; set; }
        public long HowOftenMedia { get; set; }
        public bool? UseAsDefaultPlaylist { get; set; }

        public virtual List<MediaToMediaLayerEntity> MediaToMediaLayerEntities { get; set; }
    }
}
