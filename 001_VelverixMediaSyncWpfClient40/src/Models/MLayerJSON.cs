/*
 * Holds the fields shared by schedule layers: optional start and end dates, optional start and end
 * times and an optional media frequency, with value equality over them.
 */
using Velverix.MediaSync.WpfClient40.Code;
using System;

namespace Velverix.MediaSync.WpfClient40.Models
{
    public class MLayerJSON
    {
        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public TimeSpan? StartTime { get; set; }

        public TimeSpan? EndTime { get; set; }

        public long? HowOftenMedia { get; set; }

        /// <summary>
        /// Equal only when obj is an MLayerJSON or a subclass and all five fields pass
        /// NullableEquals; MessageLayerJSON calls this first, then adds its own checks.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var e = obj as MLayerJSON;
            if (e == null)
                return false;

            if (!(StartDate.NullableEquals(e.StartDate)))
                return false;
            if (!(EndDate.NullableEquals(e.EndDate)))
                return false;
            if (!(StartTime.NullableEquals(e.StartTime)))
                return false;
            if (!(EndTime.NullableEquals(e.EndTime)))
                return false;
            if (!(HowOftenMedia.NullableEquals(e.HowOftenMedia)))
                return false;

            return true;
        }
    }
}
