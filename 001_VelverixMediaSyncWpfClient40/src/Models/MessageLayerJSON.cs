/*
 * Message-layer schedule entry that converts between the database MessageLayerEntity and its JSON
 * form. The entity constructor reads a stored row into these fields. GetEntity builds a new entity
 * from them, inserts it and saves at once. Stored times are whole milliseconds and OncePlay is an
 * int flag.
 */
using Velverix.MediaSync.WpfClient40.Code;
using System;
using WpfClientDB;
using WpfClientDB.Entities;

namespace Velverix.MediaSync.WpfClient40.Models
{
    public class MessageLayerJSON : MLayerJSON
    {
        public long FileId { get; set; }

        public long? HowOftenMinutes { get; set; }

        public bool OncePlay { get; set; }

        public long StartStopDays { get; set; }

        public MessageLayerJSON()
            : base()
        {

        }

        /// <summary>
        /// entity must not be null; unset dates and times stay null here rather than taking a
        /// default.
        /// </summary>
        public MessageLayerJSON(MessageLayerEntity entity)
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
            this.FileId = entity.MediaId;
            // A missing frequency becomes 0 here, and GetEntity turns 0 back into null, so null
            // survives a round trip while a stored 0 comes back as null.
            this.HowOftenMedia = entity.HowOftenMedia.HasValue ? entity.HowOftenMedia : 0;
            this.HowOftenMinutes = entity.HowOftenMinutes.HasValue ? entity.HowOftenMinutes : 0;
            // Only the value 1 means true; 0, 2 or any other number reads as false.
            this.OncePlay = entity.OncePlay == 1;
            this.StartStopDays = entity.StartStopDays;
        }

        public MessageLayerEntity GetEntity(MediaSyncDbContext db)
        {

            var e = new MessageLayerEntity();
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
                // The cast truncates sub-millisecond parts, e.g. 1.9 ms is stored as 1.
                e.StartTime = (long)StartTime.Value.TotalMilliseconds;
            }
            if (EndTime.HasValue)
            {
                e.EndTime = (long)EndTime.Value.TotalMilliseconds;
            }
            e.HowOftenMedia = (HowOftenMedia.HasValue && HowOftenMedia == 0) ? null : HowOftenMedia;
            e.HowOftenMinutes = (HowOftenMinutes.HasValue && HowOftenMinutes == 0) ? null : HowOftenMinutes;
            e.OncePlay = OncePlay ? 1 : 0;
            e.StartStopDays = StartStopDays;
            e.MediaId = FileId;

            // Each call inserts and commits a new row, so calling it twice on the same object
            // stores two rows.
            db.MessageLayerEntities.Add(e);
            db.SaveChanges();

            return e;
        }

        public override bool Equals(object obj)
        {
            // The base check already rejects null and objects that are not MLayerJSON; a plain
            // MLayerJSON still passes it, so the cast below returns false for it.
            if (!base.Equals(obj))
                return false;

            if (obj == null)
                return false;

            var e = obj as MessageLayerJSON;
            if (e == null)
                return false;

            if (this.FileId != e.FileId)
                return false;
            if (!(HowOftenMinutes.NullableEquals(e.HowOftenMinutes)))
                return false;
            if (this.OncePlay != e.OncePlay)
                return false;
            if (this.StartStopDays != e.StartStopDays)
                return false;

            return true;
        }
    }
}
