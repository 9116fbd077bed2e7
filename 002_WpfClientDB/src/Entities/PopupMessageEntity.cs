/*
 * Stores a popup message as nothing but its key, Id.
 */
namespace WpfClientDB.Entities
{
    public class PopupMessageEntity
    {
        public long Id { get; set; }
    }
}
