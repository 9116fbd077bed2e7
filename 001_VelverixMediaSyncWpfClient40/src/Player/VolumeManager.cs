using log4net;
using System;
using System.Reflection;

namespace Velverix.MediaSync.WpfClient40.Player
{
    /// <summary>
    /// Holds the one player volume, 0 to 1, and the mute state for every player. VolumeTimer sets
    /// the volume from a timer thread, so Changed may be raised on any thread.
    /// </summary>
    public class VolumeManager
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly object SyncRoot = new object();
        private static VolumeManager instance;

        private double volume = 1.0;
        private bool isMuted = false;

        /// <summary>
        /// Raised outside the lock after Volume or IsMuted has changed; the args carry the current
        /// Volume, also when only IsMuted changed.
        /// </summary>
        public event VolumeEventHandler Changed;

        public static VolumeManager Instance
        {
            get
            {
                lock (SyncRoot)
                {
                    if (instance == null)
                    {
                        instance = new VolumeManager();
                    }
                    return instance;
                }
            }
        }

        private VolumeManager()
        {
        }

        /// <summary>
        /// Values outside 0 to 1 are clamped; setting the current value raises nothing.
        /// </summary>
        public double Volume
        {
            get
            {
                lock (SyncRoot)
                {
                    return volume;
                }
            }
            set
            {
                double newVolume = Math.Max(0.0, Math.Min(1.0, value));
                lock (SyncRoot)
                {
                    if (newVolume == volume)
                    {
                        return;
                    }
                    volume = newVolume;
                }
                Log.Debug("Volume: " + newVolume);
                OnChanged(newVolume);
            }
        }

        /// <summary>
        /// Muting keeps Volume as it is; players output 0 while this is true.
        /// </summary>
        public bool IsMuted
        {
            get
            {
                lock (SyncRoot)
                {
                    return isMuted;
                }
            }
            set
            {
                double currentVolume;
                lock (SyncRoot)
                {
                    if (value == isMuted)
                    {
                        return;
                    }
                    isMuted = value;
                    currentVolume = volume;
                }
                Log.Debug("Muted: " + value);
                OnChanged(currentVolume);
            }
        }

        private void OnChanged(double newVolume)
        {
            VolumeEventHandler handler = Changed;
            if (handler != null)
            {
                handler(this, new VolumeEventArgs(newVolume));
            }
        }
    }
}
