namespace Velverix.MediaSync.WpfClient40.Models
{
    /// <summary>
    /// A message shown once in a dialog; confirming it is reported back by Id.
    /// </summary>
    public class TutorialMessageJSON
    {
        public long Id { get; set; }

        public string Title { get; set; }

        public string Message { get; set; }
    }
}
