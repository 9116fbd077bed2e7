namespace WpfClientDB.Entities
{
    /// <summary>
    /// Type of a media file; the upper-case names are the same values under the names the player
    /// code uses.
    /// </summary>
    public enum MediaType
    {
        Music = 0,
        Message = 1,
        Video = 2,
        Image = 3,
        Jingle = 4,

        SONG = Music,
        MESSAGE = Message,
        VIDEO = Video,
        IMAGE = Image
    }
}
