/*
 * Playlist received in JSON form, adding a filtration flag and a list of file ids to the stored
 * entity fields.
 */
using System.Collections.Generic;
using WpfClientDB.Entities;

namespace Velverix.MediaSync.WpfClient40.Models
{
    public class PlaylistJSON : PlaylistEntity
    {
        public static readonly int NORMAL = 0;
        public static readonly int EMPTY = 1;

        public bool BlockFiltration { get; set; }

        public List<long> FileIds { get; set; }

        /// <summary>
        /// Copies only Id, Name and Properties, plus BlockFiltration as 1 or 0; FileIds is not
        /// carried over.
        /// </summary>
        public new PlaylistEntity GetEntity()
        {
            var e = new PlaylistEntity();
            e.Id = base.Id;
            e.Name = base.Name;
            e.Properties = base.Properties;
            e.FiltrationBlocked = this.BlockFiltration ? 1 : 0;

            return e;
        }
    }
}
