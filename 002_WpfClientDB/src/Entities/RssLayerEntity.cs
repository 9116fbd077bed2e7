namespace WpfClientDB.Entities
{
    /// <summary>
    /// A message of the marquee under the videos; the colours are strings a BrushConverter reads.
    /// </summary>
    public class RssLayerEntity
    {
        public long Id { get; set; }
        public string Background { get; set; }
        public string Color { get; set; }
        public int? Order { get; set; }
        public int Speed { get; set; }
        public string Text { get; set; }
    }
}
