/*
 * A music climate row: the server's id as key, a name, and its linked media, a list that starts
 * empty.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace WpfClientDB.Entities
{
    public class MusicClimateEntity
    {
        public MusicClimateEntity()
        {
            MediaEntities = new List<MediaEntity>();
        }

        /// <summary>
        /// id of the climate, given by the server
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Being virtual lets EF proxies load the linked media lazily.
        /// </summary>
        public virtual List<MediaEntity> MediaEntities { get; set; }
    }
}
