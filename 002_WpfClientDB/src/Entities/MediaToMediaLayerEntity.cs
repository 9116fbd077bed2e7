namespace WpfClientDB.Entities
{
    public class MediaToMediaLayerEntity
    {
        public long Id { get; set; }
        public long MediaLayerId { get; set; }
        public long MediaId { get; set; }

        public virtual MediaEntity MediaEntity { get; set; }
        public virtual MediaLayerEntity MediaLayerEntity { get; set; }
    }
}
