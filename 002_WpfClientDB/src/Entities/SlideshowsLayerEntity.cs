using System.Collections.Generic;

namespace WpfClientDB.Entities
{
    /// <summary>
    /// A slideshow of the video schedule; each image shows for Interval seconds.
    /// </summary>
    public class SlideshowsLayerEntity
    {
        public SlideshowsLayerEntity()
        {
            SlideshowsImagesLayerEntities = new List<SlideshowsImagesLayerEntity>();
        }

        public long Id { get; set; }
        public int Interval { get; set; }
        public int? MinutesInterval { get; set; }
        public int? Order { get; set; }

        public virtual List<SlideshowsImagesLayerEntity> SlideshowsImagesLayerEntities { get; set; }
    }
}
