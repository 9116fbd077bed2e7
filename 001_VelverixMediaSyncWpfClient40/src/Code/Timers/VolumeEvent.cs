/*
 * Holds a scheduled volume change. The day comes from date and the whole-second time of day from
 * miliTime, and the stored level is divided by ten, so 7 gives 0.7.
 */
using System;

namespace Velverix.MediaSync.WpfClient40.Code.Timers
{
    class VolumeEvent
    {
        public DateTime EventDate { get; private set; }
        public double Volume { get; private set; }

        public VolumeEvent(DateTime date, long miliTime, long volumeLevel)
        {
            TimeSpan timeOfDay = miliTime.GetDateTime().TimeOfDay;
            EventDate = new DateTime(date.Year, date.Month, date.Day, timeOfDay.Hours, timeOfDay.Minutes, timeOfDay.Seconds);
            Volume = volumeLevel / 10.0;
        }
    }
}
