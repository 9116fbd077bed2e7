namespace Velverix.MediaSync.WpfClient40.Models
{
    /// <summary>
    /// The device part of every server answer. Registration and token requests return the new
    /// device id or token in Message.
    /// </summary>
    public class DeviceResponse
    {
        public string Message { get; set; }

        /// <summary>
        /// False makes the client stop with NOT_ACTIVE, whatever else the answer holds.
        /// </summary>
        public bool IsActive { get; set; }
    }
}
