/*
 * Supplies tracks one at a time for either a media layer or a single message layer. A media-layer
 * instance loads the layer's linked media from the database and shuffles them when RandomPlay is
 * nonzero; a message-layer instance holds only that layer's media. NextTrack first checks the
 * schedule, then walks mediaList from the stored position, wrapping and reshuffling at the end and
 * skipping items the parent service reports as missing.
 */
using Velverix.MediaSync.WpfClient40.Code;
using System;
using System.Collections.Generic;
using System.Linq;
using WpfClientDB;
using WpfClientDB.Entities;

namespace Velverix.MediaSync.WpfClient.Code
{
    class SequentialPlaylist : MediaLayerEntity
    {
        private MediaPlayerService parentService;
        private List<MediaEntity> mediaList;
        private int position = 0;

        /// <summary>
        /// Set only by the message-layer constructor; when null, NextTrack validates this object's
        /// copied schedule fields instead.
        /// </summary>
        public MessageLayerEntity MessageLayer { get; private set; }

        public SequentialPlaylist(MediaLayerEntity mediaLayer, MediaPlayerService parentService)
        {
            StartDate = mediaLayer.StartDate;
            EndDate = mediaLayer.EndDate;
            StartTime = mediaLayer.StartTime;
            EndTime = mediaLayer.EndTime;
            RandomPlay = mediaLayer.RandomPlay;
            HowOftenMedia = mediaLayer.HowOftenMedia;

            using (var context = new MediaSyncDbContext())
            {
                // Joins media to link rows on FileId = MediaId, keeps the rows of this layer and
                // takes each row's media.
                mediaList = context.MediaEntities
                            .Join(context.MediaToMediaLayerEntities, m => m.FileId, it => it.MediaId, (m, it) => it)
                            .Where(it => it.MediaLayerId == mediaLayer.Id)
                            .Select(it => it.MediaEntity)
                            .ToList();
            }

            if (RandomPlay != 0) // If media should be played randomly - reorder the list.
            {
                var rnd = new Random();
                mediaList = mediaList.OrderBy(item => rnd.Next()).ToList();
            }
            this.parentService = parentService;
        }

        public SequentialPlaylist(MessageLayerEntity messageLayer, MediaPlayerService parentService)
        {
            position = 0;

            MessageLayer = messageLayer;
            using (var context = new MediaSyncDbContext())
            {
                context.MessageLayerEntities.Attach(messageLayer);
                mediaList = new List<MediaEntity>();
                mediaList.Add(messageLayer.MediaEntity);
            }

            StartDate = messageLayer.StartDate;
            EndDate = messageLayer.EndDate;
            StartTime = messageLayer.StartTime;
            EndTime = messageLayer.EndTime;
            RandomPlay = 0;
            // Needs HowOftenMedia to have a value; .Value throws InvalidOperationException when it
            // is null.
            HowOftenMedia = messageLayer.HowOftenMedia.Value;
            this.parentService = parentService;
        }

        public MediaEntity NextTrack()
        {
            bool canReadMessage = MessageLayer != null ? MessageLayer.ValidateDate() :  this.ValidateDate();

            if (canReadMessage)
            {
                // At most Count tries per call: with 3 items and position 2, a missing item 2
                // leads to tries at 0 and 1, and if all fail, null is returned with position back
                // at 2; an empty list returns null at once.
                for (int i = 0; i < mediaList.Count; i++)
                {
                    if (position >= mediaList.Count)
                    {
                        if (RandomPlay != 0) // If media should be played randomly - reorder the list.
                        {
                            var rnd = new Random();
                            mediaList = mediaList.OrderBy(item => rnd.Next()).ToList();
                        }
                        position = 0;
                    }
                    // Post-increment leaves position on the following item, so the next call
                    // resumes after the one returned.
                    var item = mediaList.ElementAt(position++);
                    if (parentService.FileExists(item)) return item;
                }
            }
            return null;
        }
    }
}
