namespace WpfClientDB.Entities
{
    /// <summary>
    /// A scheduled message; dates are Java milliseconds, times milliseconds from midnight, and a
    /// null bound leaves that side open.
    /// </summary>
    public class MessageLayerEntity
    {
        public long Id { get; set; }
        public long MediaId { get; set; }
        public long? StartDate { get; set; }
        public long? EndDate { get; set; }
        public long? StartTime { get; set; }
        public long? EndTime { get; set; }
        public long? HowOftenMedia { get; set; }
        public long? HowOftenMinutes { get; set; }
        public long OncePlay { get; set; }

        /// <summary>
        /// Monday is bit 1 through Sunday bit 64.
        /// </summary>
        public long StartStopDays { get; set; }

        public virtual MediaEntity MediaEntity { get; set; }
    }
}
