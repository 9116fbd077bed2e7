using Velverix.MediaSync.WpfClient40.Code;
using Velverix.MediaSync.WpfClient40.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using WpfClientDB;
using WpfClientDB.Entities;

namespace Velverix.MediaSync.WpfClient40.Models
{
    public class MediaLayerJSON : MLayerJSON
    {
        public long Id { get; set; }

        public bool RandomPlay { get; set; }

        public List<long> FileIds { get; set; }

        public MediaLayerJSON()
            : base()
        {

        }

        /// <summary>
        /// Times are stored as milliseconds since midnight, e.g. 30600000 becomes 08:30. Only files
        /// whose media row still exists are listed.
        /// </summary>
        public MediaLayerJSON(MediaLayerEntity entity)
            : base()
        {
            if (entity.StartDate.HasValue)
            {
                StartDate = entity.StartDate.Value.GetDateTime();
            }
            if (entity.EndDate.HasValue)
            {
                EndDate = entity.EndDate.Value.GetDateTime();
            }
            if (entity.StartTime.HasValue)
            {
                StartTime = TimeSpan.FromMilliseconds(entity.StartTime.Value);
            }
            if (entity.EndTime.HasValue)
            {
                EndTime = TimeSpan.FromMilliseconds(entity.EndTime.Value);
            }
            this.Id = entity.Id;
            this.HowOftenMedia = entity.HowOftenMedia;
            // Any value other than 0 reads as true.
            this.RandomPlay = entity.RandomPlay != 0;
            this.FileIds = DbAdapter.GetMediaLayerMediaIds(entity);
        }

        /// <summary>
        /// Builds a new row with a link per known file, adds it and saves at once, so every call
        /// inserts another record. File ids without a media row are skipped; a missing
        /// HowOftenMedia is stored as 0.
        /// </summary>
        public MediaLayerEntity GetEntity(MediaSyncDbContext db)
        {
            var e = new MediaLayerEntity();
            if (StartDate.HasValue)
            {
                e.StartDate = StartDate.Value.GetJavaTime();
            }
            if (EndDate.HasValue)
            {
                e.EndDate = EndDate.Value.GetJavaTime();
            }
            if (StartTime.HasValue)
            {
                // The cast drops any fraction of a millisecond.
                e.StartTime = (long)StartTime.Value.TotalMilliseconds;
            }
            if (EndTime.HasValue)
            {
                e.EndTime = (long)EndTime.Value.TotalMilliseconds;
            }
            e.HowOftenMedia = HowOftenMedia ?? 0;
            e.RandomPlay = RandomPlay ? 1 : 0;

            if (FileIds != null && FileIds.Count > 0)
            {
                List<long> fileIds = FileIds;
                var knownIds = new HashSet<long>(db.MediaEntities
                    .Where(x => fileIds.Contains(x.FileId))
                    .Select(x => x.FileId));

                // The links hang on the new layer before it is added, so Add takes them along even
                // when the caller has turned automatic change detection off.
                foreach (long fileId in fileIds.Where(knownIds.Contains))
                {
                    e.MediaToMediaLayerEntities.Add(new MediaToMediaLayerEntity()
                    {
                        MediaId = fileId,
                        MediaLayerEntity = e
                    });
                }
            }

            db.MediaLayerEntities.Add(e);
            db.SaveChanges();

            return e;
        }

        /// <summary>
        /// The shared date, time and HowOftenMedia fields are checked by the base first. Files must
        /// then match in the same order; a missing list counts as empty.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!base.Equals(obj))
                return false;

            if (obj == null)
                return false;

            var e = obj as MediaLayerJSON;
            if (e == null)
                return false;

            if (this.RandomPlay != e.RandomPlay)
                return false;
            if (!(FileIds ?? new List<long>()).SameItemsSameOrder(e.FileIds ?? new List<long>()))
                return false;

            return true;
        }
    }
}
