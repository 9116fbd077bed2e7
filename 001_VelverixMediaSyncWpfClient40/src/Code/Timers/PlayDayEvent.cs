/*
 * Holds one scheduled start or stop moment. The calendar day comes from date, and the time of day
 * comes from miliTime after GetDateTime.
 */
using System;

namespace Velverix.MediaSync.WpfClient40.Code.Timers
{
    class PlayDayEvent
    {
        public enum EventType
        {
            Start,
            Stop
        }

        public DateTime EventDate {get; private set;}
        public EventType Type { get; private set; }

        public PlayDayEvent(DateTime date, long miliTime, EventType type)
        {
            TimeSpan timeOfDay = miliTime.GetDateTime().TimeOfDay;
            // Milliseconds are dropped, so a time of 08:00:00.500 gives an event at 08:00:00.
            EventDate = new DateTime(date.Year, date.Month, date.Day, timeOfDay.Hours, timeOfDay.Minutes, timeOfDay.Seconds);
            Type = type;
        }

        public override string ToString()
        {
            return EventDate.ToString() + " " + ((Type == EventType.Start) ? "START" : "STOP");
        }
    }
}
