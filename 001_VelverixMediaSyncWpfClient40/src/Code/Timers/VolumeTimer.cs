using Velverix.MediaSync.WpfClient40.Database;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using WpfClientDB.Entities;

namespace Velverix.MediaSync.WpfClient40.Code.Timers
{
    /// <summary>
    /// Holds the volume layers from the database and the single next volume change to apply.
    /// </summary>
    class VolumeTimer : ITimer
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private List<VolumeLayerEntity> volumeLayers;
        private VolumeEvent nextEvent;

        public bool Enabled { get; set; }

        public VolumeTimer()
        {
            this.Enabled = false;
            UpdateTimer();
        }

        public void Timer_Elapsed()
        {
            if (this.nextEvent != null)
            {
                DateTime now = DateTime.Now;
                if (nextEvent.EventDate < now)
                {
                    // Cleared first so that, if CheckNextEvent finds nothing, the shared timer
                    // sees no pending volume event.
                    Enabled = false;

                    Player.VolumeManager.Instance.Volume = nextEvent.Volume;

                    CheckNextEvent();
                }
            }
        }

        public void UpdateTimer()
        {
            this.volumeLayers = DbAdapter.GetVolumeLayers();
            CheckNextEvent();
        }

        /// <summary>
        /// Finds the earliest layer at or after the current time today; failing that, the earliest
        /// layer on the next seven days. Leaves Enabled false when none exists.
        /// </summary>
        private void CheckNextEvent()
        {
            Enabled = false;
            nextEvent = null;

            if (volumeLayers.Count() > 0)
            {
                DateTime now = DateTime.Now;
                DayOfWeek dayOfWeek = now.DayOfWeek;
                // StartTime is compared as milliseconds since midnight; a layer starting exactly
                // now still counts as next.
                VolumeLayerEntity nextLayer = volumeLayers.Where(x => x.DayOfWeek == (int)dayOfWeek && x.StartTime >= now.TimeOfDay.TotalMilliseconds).OrderBy(x => x.StartTime).FirstOrDefault();

                if (nextLayer != null)
                {
                    nextEvent = new VolumeEvent(now, nextLayer.StartTime, nextLayer.Volume);
                }
                else
                {
                    // Seven steps cover the rest of the week and today's weekday a week ahead,
                    // so a schedule that only has today's past layers applies them next week.
                    for (int i = 0; i < 7; i++)
                    {
                        dayOfWeek = dayOfWeek.NextDay();
                        now = now.AddDays(1);
                        nextLayer = volumeLayers.Where(x => x.DayOfWeek == (int)dayOfWeek).OrderBy(x => x.StartTime).FirstOrDefault();
                        if (nextLayer != null)
                        {
                            nextEvent = new VolumeEvent(now, nextLayer.StartTime, nextLayer.Volume);
                            break;
                        }
                    }
                }

                if (nextEvent != null)
                {
                    Log.Debug("Next volume event: " + nextEvent.EventDate + " volume: " + nextEvent.Volume);
                    Enabled = true;
                }
            }
        }
    }
}
