using System;
using System.ComponentModel.DataAnnotations;

namespace WpfClientDB.Entities
{
    public class LikeQueueEntity
    {
        /// <summary>
        /// Queue order: likes are sent and removed up to an Id.
        /// </summary>
        public Int64 Id { get; set; }

        /// <summary>
        /// 1 for a like, 0 for a dislike.
        /// </summary>
        public Int64 Type { get; set; }

        /// <summary>
        /// Required makes validation reject a queued entry with a null file name before saving.
        /// </summary>
        [Required]
        public String FileName { get; set; }
    }
}
