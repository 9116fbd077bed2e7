namespace WpfClientDB.Entities
{
    /// <summary>
    /// A video of the video schedule, played in Order or every MinutesInterval minutes.
    /// </summary>
    public class VideoLayerEntity
    {
        public long Id { get; set; }
        public long? FileId { get; set; }
        public int? MinutesInterval { get; set; }
        public bool Mute { get; set; }
        public int? Order { get; set; }

        public virtual MediaEntity MediaEntity { get; set; }
    }
}
