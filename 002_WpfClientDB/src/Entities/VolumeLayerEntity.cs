namespace WpfClientDB.Entities
{
    public class VolumeLayerEntity
    {
        public long Id { get; set; }

        /// <summary>
        /// System.DayOfWeek number, Sunday 0
        /// </summary>
        public long DayOfWeek { get; set; }

        /// <summary>
        /// milliseconds from midnight
        /// </summary>
        public long StartTime { get; set; }

        /// <summary>
        /// 0 - 10
        /// </summary>
        public long Volume { get; set; }
    }
}
