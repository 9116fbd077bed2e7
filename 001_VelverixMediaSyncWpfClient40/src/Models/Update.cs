/*
 * Extends DeviceResponse with everything a device update carries: settings, schedule, media and
 * message files, playlists, special layers, tutorials, music climates, favourites, expiry, version
 * data, and video and image files. RestSharp fills it by property name, except where DeserializeAs
 * names the field.
 */
using RestSharp.Deserializers;
using System;
using System.Collections.Generic;
using WpfClientDB.Entities;

namespace Velverix.MediaSync.WpfClient40.Models
{
    public class Update : DeviceResponse
    {
        public DeviceSettings DeviceSettings
        {
            get;
            set;
        }

        public Schedule Schedule
        {
            get;
            set;
        }

        /// <summary>
        /// Read from the JSON field named media rather than from the property name.
        /// </summary>
        [DeserializeAs(Name = "media")]
        public List<MediaEntity> MediaList
        {
            get;
            set;
        }

        /// <summary>
        /// Message files come from the message field and use the same MediaEntity type as the media
        /// list.
        /// </summary>
        [DeserializeAs(Name = "message")]
        public List<MediaEntity> MessageList
        {
            get;
            set;
        }

        public List<PlaylistJSON> Playlists
        {
            get;
            set;
        }

        public List<SpecialLayerEntity> SpecialLayers
        {
            get;
            set;
        }

        public List<TutorialMessageJSON> TutorialMessages
        {
            get;
            set;
        }
        public List<MusicClimateEntity> MusicClimates
        {
            get;
            set;
        }

        public List<long> FavoriteMedia
        {
            get;
            set;
        }

        public DateTime ExpirationDate
        {
            get;
            set;
        }

        public bool BlockOtherPlaylist { get; set; }
        public long HashCode { get; set; }

        public bool NewVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Version is read from the mobileApk field instead of a field named after the property.
        /// </summary>
        [DeserializeAs(Name = "mobileApk")]
        public string Version
        {
            get;
            set;
        }

        public VideoScheduleJSON VideoSchedule
        {
            get;
            set;
        }

        public VideoFiles VideoFiles
        {
            get;
            set;
        }

        public ImageFiles ImageFiles
        {
            get;
            set;
        }
    }
}
