namespace Velverix.MediaSync.WpfClient40.Code
{
    /// <summary>
    /// Outcome of one update run; Message is shown to the user, as an error when IsError is set.
    /// </summary>
    public class UpdateResult
    {
        public string Message { get; set; }

        public bool IsError { get; set; }
    }
}
