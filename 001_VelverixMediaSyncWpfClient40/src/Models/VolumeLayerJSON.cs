using System;
using System.Collections.Generic;
using Velverix.MediaSync.WpfClient40.Code;
using WpfClientDB.Entities;

namespace Velverix.MediaSync.WpfClient40.Models
{
    /// <summary>
    /// A volume level that starts at StartTime on every day of the Days mask.
    /// </summary>
    public class VolumeLayerJSON
    {
        /// <summary>
        /// Monday is bit 1 through Sunday bit 64.
        /// </summary>
        public int Days { get; set; }

        public TimeSpan StartTime { get; set; }

        /// <summary>
        /// 0 - 10
        /// </summary>
        public long Volume { get; set; }

        /// <summary>
        /// One row per day of the mask. Unlike play days, the rows keep the System.DayOfWeek number,
        /// Sunday 0, because the volume timer compares with that. A mask of 0 gives no rows.
        /// </summary>
        public List<VolumeLayerEntity> GetVolumeLevels()
        {
            List<VolumeLayerEntity> result = new List<VolumeLayerEntity>();

            foreach (DayOfWeek day in Days.GetDayOfWeeks())
            {
                result.Add(new VolumeLayerEntity()
                {
                    DayOfWeek = (int)day,
                    StartTime = (long)StartTime.TotalMilliseconds,
                    Volume = Volume
                });
            }

            return result;
        }
    }
}
