/*
 * Declares a delegate for events that carry a sender and plain EventArgs.
 */
using System;

namespace Velverix.MediaSync.WpfClient40.Code
{
    public delegate void GodModeEventHandler(System.Object sender, EventArgs e);
}
