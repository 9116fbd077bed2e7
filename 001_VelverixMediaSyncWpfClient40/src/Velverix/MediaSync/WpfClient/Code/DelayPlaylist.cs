using Velverix.MediaSync.WpfClient40.Code;
using WpfClientDB;
using WpfClientDB.Entities;

namespace Velverix.MediaSync.WpfClient.Code
{
    /// <summary>
    /// Playlist that plays a single message layer's media.
    /// </summary>
    class DelayPlaylist :  MessageLayerEntity
    {
        /// <summary>
        /// Copies the schedule fields, the once-only flag and the media of the message layer, so
        /// ValidateDate checks them all.
        /// </summary>
        public DelayPlaylist(MessageLayerEntity messageLayer)
        {
            MediaEntity = messageLayer.MediaEntity;
            MediaId = messageLayer.MediaId;
            OncePlay = messageLayer.OncePlay;
            StartDate = messageLayer.StartDate;
            EndDate = messageLayer.EndDate;
            StartTime = messageLayer.StartTime;
            EndTime = messageLayer.EndTime;
            HowOftenMinutes = messageLayer.HowOftenMinutes;
            StartStopDays = messageLayer.StartStopDays;
        }

        /// <summary>
        /// Returns the single media while the schedule allows it, otherwise null. File existence is
        /// not checked here.
        /// </summary>
        public MediaEntity NextTrack()
        {
            bool canReadMessage = this.ValidateDate();
            if (canReadMessage)
            {
                return MediaEntity;
            }

            return null;
        }
    }

}
