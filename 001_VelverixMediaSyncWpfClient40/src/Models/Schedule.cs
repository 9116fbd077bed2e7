/*
 * Groups a device schedule's media, message and volume layers with its default playlist and the
 * time that playlist was last edited.
 */
using System;
using System.Collections.Generic;
using WpfClientDB.Entities;

namespace Velverix.MediaSync.WpfClient40.Models
{
    public class Schedule
    {
        public List<MediaLayerJSON> MediaLayer
        {
            get;
            set;
        }

        public List<MessageLayerJSON> MessageLayer
        {
            get;
            set;
        }

        public List<VolumeLayerJSON> VolumeLayer
        {
            get;
            set;
        }

        public long DefaultPlaylist
        {
            get;
            set;
        }

        public DateTime EditDefaultPlaylistDate { get; set; }

        /// <summary>
        /// Concatenates every volume layer's levels in layer order; an empty VolumeLayer gives an
        /// empty list, and a null one makes the foreach throw.
        /// </summary>
        public List<VolumeLayerEntity> GetVolumeLayerEntities()
        {
            List<VolumeLayerEntity> volumeLayers = new List<VolumeLayerEntity>();

            foreach (var volumeLayer in VolumeLayer)
            {
                volumeLayers.AddRange(volumeLayer.GetVolumeLevels());
            }

            return volumeLayers;
        }
    }
}
