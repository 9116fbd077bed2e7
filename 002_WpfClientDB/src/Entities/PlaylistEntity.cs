using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace WpfClientDB.Entities
{
    public class PlaylistEntity
    {
        public PlaylistEntity()
        {
            MediaToPlaylistEntities = new List<MediaToPlaylistEntity>();
        }

        /// <summary>
        /// id of the playlist, given by the server
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// 0 normal, 1 empty playlist
        /// </summary>
        public long Properties { get; set; }

        /// <summary>
        /// Kept as long rather than bool, so the column stays an integer.
        /// </summary>
        public long FiltrationBlocked { get; set; }

        public virtual List<MediaToPlaylistEntity> MediaToPlaylistEntities { get; set; }
    }
}
