using System.Collections.Generic;

namespace Velverix.MediaSync.WpfClient40.Models
{
    /// <summary>
    /// Device options set on the server and applied to the local settings on every update.
    /// </summary>
    public class DeviceSettings
    {
        /// <summary>
        /// Minutes between updates.
        /// </summary>
        public int FrequencyUpdate { get; set; }

        public bool UpdateHistory { get; set; }

        public bool ValidationDate { get; set; }

        public bool SendLogs { get; set; }

        /// <summary>
        /// When false the play days are ignored and the stored ones are cleared.
        /// </summary>
        public bool HaveStartStop { get; set; }

        public List<PlayDayJSON> DeviceDaysPlay { get; set; }

        /// <summary>
        /// Only the first entry is used, as the window in which files may be downloaded.
        /// </summary>
        public List<PlayDayJSON> DownloadHours { get; set; }
    }
}
