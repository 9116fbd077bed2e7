namespace Velverix.MediaSync.WpfClient40.Models
{
    /// <summary>
    /// Description of the machine, posted once after a device id is registered.
    /// </summary>
    public class SystemInfo
    {
        public string Token { get; set; }

        public string Info { get; set; }
    }
}
