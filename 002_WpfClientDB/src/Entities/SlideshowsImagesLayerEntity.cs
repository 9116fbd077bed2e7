/*
 * One image of a slideshow: by EF naming, the non-nullable SlideshowsLayerEntityId is the required
 * key to its slideshow; FileId may be null.
 */
namespace WpfClientDB.Entities
{
    public class SlideshowsImagesLayerEntity
    {
        public long Id { get; set; }
        public long? FileId { get; set; }
        public long SlideshowsLayerEntityId { get; set; }

        public virtual MediaEntity MediaEntity { get; set; }
        public virtual SlideshowsLayerEntity SlideshowsLayerEntity { get; set; }
    }
}
