/*
 * Runs the scheduled jobs from one shared one-second System.Timers.Timer. The constructor creates
 * the play-day and volume jobs, then UpdateTimer has each job reload its schedule. Every tick is
 * passed to each job's Timer_Elapsed, and both paths end in CheckIfShouldRun, which keeps the
 * shared timer running only while some job reports Enabled. One lock serializes ticks, which
 * arrive on pool threads, with reloads.
 */
using System.Collections.Generic;
using System.Timers;

namespace Velverix.MediaSync.WpfClient40.Code.Timers
{
    class MediaSyncTimer
    {
        private MainWindow mainWindow;
        private Timer mainTimer;

        private List<ITimer> timers;

        private readonly object lockObject = new object();

        public MediaSyncTimer(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;

            // Left off here; CheckIfShouldRun at the end of the constructor turns it on once a job
            // has a pending event.
            this.mainTimer = new Timer(1000);
            mainTimer.Elapsed += timer_Elapsed;
            mainTimer.Enabled = false;

            timers = new List<ITimer>();
            timers.Add(new PlayDayTimer(mainWindow));
            timers.Add(new VolumeTimer());

            UpdateTimer();
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (lockObject)
            {
                foreach (ITimer timer in timers)
                {
                    timer.Timer_Elapsed();
                }

                CheckIfShouldRun();
            }
        }

        public void UpdateTimer()
        {
            lock (lockObject)
            {
                foreach (ITimer timer in timers)
                {
                    timer.UpdateTimer();
                }

                CheckIfShouldRun();
            }
        }

        private void CheckIfShouldRun()
        {
            bool shouldRun = false;

            foreach (ITimer timer in timers)
            {
                if (timer.Enabled)
                {
                    shouldRun = true;
                    break;
                }
            }

            if (mainTimer.Enabled != shouldRun)
            {
                mainTimer.Enabled = shouldRun;
            }
        }
    }
}
