namespace WpfClientDB.Entities
{
    public class MediaToPlaylistEntity
    {
        public long Id { get; set; }
        public long PlaylistId { get; set; }
        public long MediaId { get; set; }

        public virtual MediaEntity MediaEntity { get; set; }
        public virtual PlaylistEntity PlaylistEntity { get; set; }
    }
}
