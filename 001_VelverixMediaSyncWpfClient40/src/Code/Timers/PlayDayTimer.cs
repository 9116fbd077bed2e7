/*
 * Starts and stops the media service on a weekly schedule of play days loaded from the database,
 * using the first entry found for each weekday. UpdateTimer reloads the schedule, computes the
 * next start or stop event, and starts the service at once if the current time lies inside today's
 * window. Each shared tick compares the pending event with the clock; once it has passed, the
 * matching service call runs on the window's UI thread through Dispatcher.Invoke, and the
 * following event is computed. Enabled tells the shared timer whether an event is pending.
 */
using Velverix.MediaSync.WpfClient40.Database;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Threading;
using WpfClientDB.Entities;

namespace Velverix.MediaSync.WpfClient40.Code.Timers
{
    class PlayDayTimer : ITimer
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private List<PlayDayEntity> playDays;
        private PlayDayEvent nextEvent;

        /// <summary>
        /// True only while nextEvent is set; Timer_Elapsed clears it before acting, and
        /// CheckNextEvent sets it again when it finds an event.
        /// </summary>
        public bool Enabled { get; set; }
        private MainWindow mainWindow;

        public PlayDayTimer(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            Enabled = false;

            // Loads the schedule immediately, so construction can already call StartMediaService
            // through the dispatcher when the current time is inside today's window.
            UpdateTimer();
        }

        public void Timer_Elapsed()
        {
            if (nextEvent != null)
            {
                DateTime now = DateTime.Now;
                // The comparison is strict and ticks come once a second, so an event fires on the
                // first tick after its second has passed, up to about a second late.
                if (nextEvent.EventDate < now)
                {
                    Enabled = false;
                    if (nextEvent.Type == PlayDayEvent.EventType.Start)
                    {
                        // Invoke blocks this pool thread, which is still inside the shared timer's
                        // lock, until the UI thread has run the call.
                        mainWindow.Dispatcher.Invoke(() =>
                        {
                            mainWindow.playerView.StartMediaService();
                        });
                    }
                    else
                    {
                        mainWindow.Dispatcher.Invoke(() =>
                        {
                            mainWindow.playerView.StopMediaService();
                        });
                    }

                    // Recomputes from the current clock: after a start this finds today's stop,
                    // and after a stop it finds the next day's start.
                    CheckNextEvent();
                }
            }
        }

        public void UpdateTimer()
        {
            playDays = DbAdapter.GetPlayDays();
            CheckNextEvent();

            // Covers a reload inside the window: the start event has already passed there, and
            // CheckNextEvent scheduled only the stop.
            if (ShouldPlayNow())
            {
                Log.Debug("should play");
                mainWindow.Dispatcher.Invoke(() =>
                {
                    mainWindow.playerView.StartMediaService();
                });
            }
            else
            {
                Log.Debug("shouldn't play");
            }
        }

        private bool ShouldPlayNow()
        {
            DateTime now = DateTime.Now;
            int currentDay = now.DayOfWeek.GetMediaSyncValue();
            PlayDayEntity playDay = playDays.Where(x => x.DayOfWeek == currentDay).FirstOrDefault();

            if (playDay != null)
            {
                TimeSpan startTime = playDay.StartTime.GetDateTime().TimeOfDay;
                TimeSpan endTime = playDay.EndTime.GetDateTime().TimeOfDay;

                // Both bounds are inclusive; with a window of 08:00–17:00, a check at exactly
                // 17:00:00 still counts as playing.
                return (now.TimeOfDay >= startTime && now.TimeOfDay <= endTime);
            }
            return false;
        }

        /// <summary>
        /// Next event today is the start if it is still ahead, otherwise the stop if that is still
        /// ahead; after that it is the next stored day's start within seven days, so a schedule of
        /// one weekday starts again a week later.
        /// </summary>
        private void CheckNextEvent()
        {
            // Cleared first, so an empty or unmatched schedule leaves no stale event and lets the
            // shared timer stop.
            Enabled = false;
            nextEvent = null;

            if (playDays.Count() > 0)
            {
                DateTime now = DateTime.Now;
                DayOfWeek dayOfWeek = now.DayOfWeek;
                PlayDayEntity playDay = playDays.Where(x => x.DayOfWeek == dayOfWeek.GetMediaSyncValue()).FirstOrDefault();

                if (playDay != null)
                {
                    TimeSpan startTime = playDay.StartTime.GetDateTime().TimeOfDay;
                    TimeSpan endTime = playDay.EndTime.GetDateTime().TimeOfDay;

                    // Example: with a window of 08:00–17:00, at 07:30 the next event is today's
                    // 08:00 start, at 12:00 it is today's 17:00 stop, and at 18:00 neither
                    // applies, so the loop below looks ahead.
                    if (startTime > now.TimeOfDay)
                    {
                        nextEvent = new PlayDayEvent(now, playDay.StartTime, PlayDayEvent.EventType.Start);
                    }
                    else if (endTime > now.TimeOfDay)
                    {
                        nextEvent = new PlayDayEvent(now, playDay.EndTime, PlayDayEvent.EventType.Stop);
                    }
                }

                if (nextEvent == null)
                {
                    for (int i = 0; i < 7; i++)
                    {
                        dayOfWeek = dayOfWeek.NextDay();
                        // now moves forward together with dayOfWeek, so the start event lands on
                        // the matching calendar date.
                        now = now.AddDays(1);
                        playDay = playDays.Where(x => x.DayOfWeek == dayOfWeek.GetMediaSyncValue()).FirstOrDefault();
                        if (playDay != null)
                        {
                            nextEvent = new PlayDayEvent(now, playDay.StartTime, PlayDayEvent.EventType.Start);
                            break;
                        }
                    }
                }

                if (nextEvent != null)
                {
                    Log.Debug("Next event: " + nextEvent.ToString());
                    Enabled = true;
                }
            }
        }
    }
}
