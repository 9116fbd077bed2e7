using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WpfClientDB.Entities
{
    public class MediaEntity
    {
        public MediaEntity()
        {
            // Collections start empty so code can add related rows without null checks; Entity
            // Framework fills them when loading.
            HistoryEntities = new List<HistoryEntity>();
            MediaToMediaLayerEntities = new List<MediaToMediaLayerEntity>();
            MediaToPlaylistEntities = new List<MediaToPlaylistEntity>();
            MessageLayerEntities = new List<MessageLayerEntity>();
        }

        /// <summary>
        /// id of the file
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long FileId { get; set; }

        /// <summary>
        /// artist of the track / movie / message
        /// </summary>
        public string Artist { get; set; }

        /// <summary>
        /// title of the track / movie / message
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// only file name, without path
        /// kind of like primary key of the tablet
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// genre of the track / movie or just empty
        /// </summary>
        public string Genre { get; set; }

        /// <summary>
        /// hash to identify which file is which file in different media players
        /// for like status setting and media tracking
        /// </summary>
        public string Hash { get; set; }

        /// <summary>
        /// original filename before MDSC destroys the name
        /// </summary>
        public string OriginalName { get; set; }

        /// <summary>
        /// Type of the file
        /// </summary>
        public MediaType MediaType { get; set; }

        /// <summary>
        /// Music climate id
        /// </summary>
        public long? MusicClimate { get; set; }

        /// <summary>
        /// Music tempo id
        /// </summary>
        public long? MusicTempo { get; set; }

        /// <summary>
        /// Music type id
        /// </summary>
        public long? MusicType { get; set; }

        /// <summary>
        /// Status
        /// </summary>
        public long IsFavourite { get; set; }

        /// <summary>
        /// Kept as long rather than bool, like IsFavourite, so the column stays an integer.
        /// </summary>
        public long IsActive { get; set; }

        /// <summary>
        /// All virtual navigation properties below allow lazy loading and change-tracking proxies;
        /// replacing a whole list bypasses what the constructor set up.
        /// </summary>
        public virtual List<HistoryEntity> HistoryEntities { get; set; }
        /// <summary>
        /// Nullable MusicClimate makes this relationship optional, so media without a climate still
        /// saves.
        /// </summary>
        public virtual MusicClimateEntity MusicClimateEntity { get; set; }
        public virtual List<MediaToMediaLayerEntity> MediaToMediaLayerEntities { get; set; }
        public virtual List<MediaToPlaylistEntity> MediaToPlaylistEntities { get; set; }
        public virtual List<MessageLayerEntity> MessageLayerEntities { get; set; }
    }
}
