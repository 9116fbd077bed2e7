using System;
using WpfClientDB.Entities;

namespace Velverix.MediaSync.WpfClient40.Models
{
    /// <summary>
    /// Opening hours of one day. Times are read as "hh:mm:ss" and stored as milliseconds from
    /// midnight.
    /// </summary>
    public class PlayDayJSON
    {
        public DayJSON Day { get; set; }

        public TimeSpan StartTime { get; set; }

        public TimeSpan EndTime { get; set; }

        /// <summary>
        /// The day keeps the MediaSync value, so Monday is stored as 1 and Sunday as 64. The casts
        /// drop any fraction of a millisecond.
        /// </summary>
        public PlayDayEntity GetEntity()
        {
            var e = new PlayDayEntity();
            e.DayOfWeek = Day.Id;
            e.StartTime = (long)StartTime.TotalMilliseconds;
            e.EndTime = (long)EndTime.TotalMilliseconds;

            return e;
        }

        /// <summary>
        /// Compares the day and both times with a stored row, at whole milliseconds like GetEntity.
        /// </summary>
        public bool IsEqual(PlayDayEntity entity)
        {
            if (entity == null || Day == null)
                return false;

            return Day.Id == entity.DayOfWeek
                && (long)StartTime.TotalMilliseconds == entity.StartTime
                && (long)EndTime.TotalMilliseconds == entity.EndTime;
        }
    }

    /// <summary>
    /// Id is the MediaSync day value: Monday 1, Tuesday 2, Wednesday 4 and so on up to Sunday 64.
    /// </summary>
    public class DayJSON
    {
        public long Id { get; set; }
    }
}
