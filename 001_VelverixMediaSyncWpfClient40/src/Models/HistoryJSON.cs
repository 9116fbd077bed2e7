namespace Velverix.MediaSync.WpfClient40.Models
{
    /// <summary>
    /// One play sent to the server, with the date as Java milliseconds.
    /// </summary>
    public class HistoryJSON
    {
        public long Date { get; set; }

        public long FileId { get; set; }
    }
}
