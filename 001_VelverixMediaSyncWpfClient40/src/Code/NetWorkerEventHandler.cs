/*
 * Declares the delegate for events that carry a sender and a NetWorkerEventArgs payload.
 */
using System;

namespace Velverix.MediaSync.WpfClient40.Code
{
    public delegate void NetWorkerEventHandler(System.Object sender, NetWorkerEventArgs e);
}
