/*
 * Declares player event delegates: one takes plain EventArgs, the other carries VolumeEventArgs.
 */
using System;

namespace Velverix.MediaSync.WpfClient40.Player
{
    public delegate void MediaPlayerEventHandler(System.Object sender, EventArgs e);
    public delegate void VolumeEventHandler(System.Object sender, VolumeEventArgs e);
}
