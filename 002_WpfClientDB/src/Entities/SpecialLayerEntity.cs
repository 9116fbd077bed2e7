using System.ComponentModel.DataAnnotations.Schema;

namespace WpfClientDB.Entities
{
    public class SpecialLayerEntity
    {
        /// <summary>
        /// id of the layer, given by the server
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }

        public string Name { get; set; }
    }
}
