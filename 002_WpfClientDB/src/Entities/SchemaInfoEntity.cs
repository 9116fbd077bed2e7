using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace WpfClientDB.Entities
{
    /// <summary>
    /// One applied migration script; the version is the key.
    /// </summary>
    public class SchemaInfoEntity
    {
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }

        public DateTime CreateDate { get; set; }

        public long Version { get; set; }
    }
}
