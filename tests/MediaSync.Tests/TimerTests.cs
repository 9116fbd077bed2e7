/*
 * Checks that VolumeTimer reads volume layers from the temporary database. A layer due shortly
 * today sets VolumeManager's shared volume and raises Changed, and the layer's stored volume 7
 * becomes 0.7. With no layers the timer stays disabled, and a layer whose time today has already
 * passed still enables it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Velverix.MediaSync.WpfClient40.Code.Timers;
using Velverix.MediaSync.WpfClient40.Database;
using Velverix.MediaSync.WpfClient40.Player;
using WpfClientDB.Entities;
using Xunit;

namespace MediaSync.Tests
{
    public class TimerTests
    {
        [Fact]
        public void VolumeTimerSetsTheDueLayersVolume()
        {
            using (new TestDatabase())
            {
                VolumeManager.Instance.Volume = 1.0;
                DateTime now = DateTime.Now;
                DbAdapter.ReplaceVolumeLayers(new List<VolumeLayerEntity>
                {
                    new VolumeLayerEntity { DayOfWeek = (int)now.DayOfWeek, StartTime = (long)now.TimeOfDay.TotalMilliseconds + 200, Volume = 7 }
                });
                double changedTo = -1;
                VolumeEventHandler handler = (sender, e) => changedTo = e.Volume;
                VolumeManager.Instance.Changed += handler;
                try
                {
                    var timer = new VolumeTimer();
                    Assert.True(timer.Enabled);

                    // Waits until the layer is due, then calls the elapsed handler directly
                    // instead of relying on the timer's own firing.
                    Thread.Sleep(1200);
                    timer.Timer_Elapsed();

                    Assert.Equal(0.7, VolumeManager.Instance.Volume, 3);
                    Assert.Equal(0.7, changedTo, 3);
                }
                finally
                {
                    // Removed in finally because VolumeManager.Instance outlives the test and
                    // would otherwise keep this handler.
                    VolumeManager.Instance.Changed -= handler;
                }
            }
        }

        [Fact]
        public void VolumeTimerTakesTodaysPassedLayerAWeekAheadAndStaysOffWithNone()
        {
            using (new TestDatabase())
            {
                Assert.False(new VolumeTimer().Enabled);

                // StartTime 0 is midnight today, which has already passed.
                DbAdapter.ReplaceVolumeLayers(new List<VolumeLayerEntity>
                {
                    new VolumeLayerEntity { DayOfWeek = (int)DateTime.Now.DayOfWeek, StartTime = 0, Volume = 3 }
                });
                Assert.True(new VolumeTimer().Enabled);
            }
        }
    }
}
