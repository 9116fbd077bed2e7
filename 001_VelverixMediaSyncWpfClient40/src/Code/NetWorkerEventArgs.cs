/*
 * Event data carrying one text message, set by the constructor and still writable afterward.
 */
using System;

namespace Velverix.MediaSync.WpfClient40.Code
{
    public class NetWorkerEventArgs : EventArgs
    {
        public string Message { get; set; }

        public NetWorkerEventArgs(string message)
        {
            Message = message;
        }
    }
}
