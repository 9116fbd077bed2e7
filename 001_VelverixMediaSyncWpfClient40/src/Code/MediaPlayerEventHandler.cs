/*
 * Defines the player error codes, whose zero value is EmptyPlaylist rather than None, and a
 * handler that receives a code with a message.
 */
namespace Velverix.MediaSync.WpfClient40.Code
{
    public enum MediaPlayerError
    {
        EmptyPlaylist,
        None,
        Unknown
    }

    public delegate void ErrorEventHandler(object sender, MediaPlayerError error, string message);
}
