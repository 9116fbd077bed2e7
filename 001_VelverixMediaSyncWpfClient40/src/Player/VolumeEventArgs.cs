using System;

namespace Velverix.MediaSync.WpfClient40.Player
{
    /// <summary>
    /// Carries the volume, 0 to 1, that VolumeManager.Changed reports.
    /// </summary>
    public class VolumeEventArgs : EventArgs
    {
        public double Volume { get; private set; }

        public VolumeEventArgs(double volume)
        {
            Volume = volume;
        }
    }
}
