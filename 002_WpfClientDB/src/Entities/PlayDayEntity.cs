namespace WpfClientDB.Entities
{
    public class PlayDayEntity
    {
        public long Id { get; set; }

        /// <summary>
        /// Monday 1, Tuesday 2, Wednesday 4 ... Sunday 64
        /// </summary>
        public long DayOfWeek { get; set; }

        /// <summary>
        /// Start and end of playing, milliseconds from midnight
        /// </summary>
        public long StartTime { get; set; }
        public long EndTime { get; set; }
    }
}
