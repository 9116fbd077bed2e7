namespace WpfClientDB.Entities
{
    public class HistoryEntity
    {
        public long Id { get; set; }

        /// <summary>
        /// only date without time of adding or updating
        /// </summary>
        public long Date { get; set; }

        /// <summary>
        /// Key of the media row this entry belongs to; EF maps MediaEntity below through this
        /// FileId by convention.
        /// </summary>
        public long FileId { get; set; }

        /// <summary>
        /// 0 or not set means not sent to tablet
        /// anything but 0, date but without sent time 
        /// means sent to tablet
        /// </summary>
        public long Sent { get; set; }

        /// <summary>
        /// Virtual so Entity Framework can lazy-load the related media.
        /// </summary>
        public virtual MediaEntity MediaEntity { get; set; }
    }
}
