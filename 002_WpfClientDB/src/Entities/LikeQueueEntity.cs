using System;
using System.ComponentModel.DataAnnotations;

namespace WpfClientDB.Entities
{
    public class LikeQueueEntity
    {
        /// <summary>
        /// id of the file
        /// </summary>
        public Int64 Id { get; set; }

        /// <summary>
        /// Required makes validation reject a queued entry with a null file name before saving.
        /// </summary>
        public Int64 Type { get; set; }

        [Required]
        public String FileName { get; set; }
    }
}
