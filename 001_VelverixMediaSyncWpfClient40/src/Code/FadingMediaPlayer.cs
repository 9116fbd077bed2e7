using Velverix.MediaSync.WpfClient40.Models;
using Velverix.MediaSync.WpfClient40.Player;
using log4net;
using System;
using System.Reflection;
using System.Windows.Threading;
using WpfClientDB.Entities;
using System.Windows.Media;
using System.Security.Cryptography;
using System.IO;

namespace Velverix.MediaSync.WpfClient40.Code
{
    using MediaPlayer = Velverix.MediaSync.WpfClient40.Player.MediaPlayer;

    /// <summary>
    /// Drives one main player and at most one announcement player, fading songs in and out and
    /// pausing the song while an announcement plays.
    /// </summary>
    class FadingMediaPlayer
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public interface OnFadingMediaPlayer
        {
            void Clock();

            MediaEntity GetNextTrack(bool onlyCheck);

            void StartedPlaying(MediaEntity media);

            void OnError(EventArgs e);
        }

        private static readonly string MEDIA_FILE_EXCEPTION = "Cannot find the media file.";
        /// <summary>
        /// Caps both consecutive missing-file skips in mp_Error and setup attempts in
        /// PlayNextTrack.
        /// </summary>
        private static readonly int FAILED_MEDIA_COUNT = 3;

        private int failedToPlayMedias = 0;

        private enum FadingMediaPlayerState
        {
            IDLE,
            PLAYLIST,
            ANNOUNCING,
            ENDED
        }

        private MediaPlayerFactory factory;
        private OnFadingMediaPlayer listener;
        private DispatcherTimer clock;
        private FadingMediaPlayerState state;
        private MediaPlayer mainPlayer;
        private MediaPlayer announcePlayer;
        /// <summary>
        /// Time in milliseconds, assuming clockDelay and fadeInterval are in ms, that the end of a
        /// song needs for its fade-out and the last few clock ticks; SeekTo keeps seeks clear of
        /// this tail.
        /// </summary>
        private readonly int StopCountingInterval = 4 * PlaylistManager.clockDelay + MediaPlayer.fadeTicks * MediaPlayer.fadeInterval;

        public FadingMediaPlayer(OnFadingMediaPlayer listener)
        {
            this.listener = listener;
            factory = new MediaPlayerFactory();
            clock = new DispatcherTimer();
            clock.Interval = TimeSpan.FromMilliseconds(PlaylistManager.clockDelay);
            clock.Tick += clock_Tick;
            clock.IsEnabled = false;
            state = FadingMediaPlayerState.IDLE;
        }

        public MediaPlayer SetupPlayer(MediaEntity media)
        {
            try
            {
                MediaPlayer mp = factory.GetMediaPlayer(media);
                mp.FadedIn += mp_FadedIn;
                mp.FadedOut += mp_FadedOut;
                // Only songs raise ReachingEnd, so only songs cross-fade into the next track;
                // messages and other media just complete.
                if (media.MediaType == MediaType.SONG)
                {
                    mp.ReachingEnd += mp_ReachingEnd;
                }
                mp.Completed += mp_Completed;
                mp.Error += mp_Error;
                return mp;
            }
            catch (FileNotFoundException e)
            {
                // does not happen if file's checked for existence before
                Log.Error("MediaPlayer file error: " + e.Message);
                return null;
            }
            catch (InvalidOperationException e)
            {
                // does not happen if file's checked for existence before
                Log.Error("MediaPlayer invalid operation error: " + e.Message);
                return null;
            }
            catch (CryptographicException e)
            {
                // auth error
                Log.Error("Decryption operation error: " + e.Message);
                return null;
            }
            catch (Exception e)
            {
                Log.Error("Unknown exception: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The clock runs only while the main player is fully faded in, so listener.Clock cannot
        /// start an announcement during a fade.
        /// </summary>
        private void mp_FadedIn(object sender, EventArgs e)
        {
            MediaPlayer mp = (MediaPlayer)sender;
            LogPlayer("mp_FadedIn", mp);
            if (mp == mainPlayer)
            {
                clock.IsEnabled = true;
            }
        }

        private void mp_FadedOut(object sender, EventArgs e)
        {
            MediaPlayer mp = (MediaPlayer)sender;
            LogPlayer("mp_FadedOut", mp);
            if (mp == mainPlayer)
            {
                // FadedOut is handled only when Announce set AwaitingAnnouncement; the
                // end-of-track fade-out unsubscribes first so it never gets here.
                if (mp.AwaitingAnnouncement != null)
                {
                    mp.Pause();
                    PlayAnnouncement(mp.AwaitingAnnouncement);
                }
                else
                {
                    Log.Error("Awaiting announcement is null!");
                }
            }
            else
            {
                Log.Debug("Strange media player has faded out.");
            }
        }

        private void mp_ReachingEnd(object sender, EventArgs e)
        {
            MediaPlayer mp = (MediaPlayer)sender;
            LogPlayer("mp_ReachingEnd", mp);
            if (mp == mainPlayer)
            {
                // Stops ticks so no announcement is started while the outgoing track fades.
                clock.IsEnabled = false;
                // Peeks without advancing, so PlayNextTrack below still takes the same track; with
                // no next track this player just completes.
                MediaEntity nextTrack = listener.GetNextTrack(true);
                // Unsubscribed so this fade-out is not taken as the start of an announcement.
                mp.FadedOut -= mp_FadedOut;
                mp.FadeOut();
                // Only a following song starts now and overlaps the fade; anything else waits for
                // this player's Completed event.
                if (nextTrack != null && nextTrack.MediaType == MediaType.SONG) // prepare!
                {
                    PlayNextTrack();
                }
            }
            else
            {
                Log.Debug("Strange media player is reaching end.");
            }
        }

        private void mp_Completed(object sender, EventArgs e)
        {
            // Any completion, including the forced one from mp_Error, resets the failure count;
            // mp_Error restores its own count afterwards.
            failedToPlayMedias = 0;
            MediaPlayer mp = (MediaPlayer)sender;
            LogPlayer("mp_Completed", mp);
            if (mp == mainPlayer)
            {
                PlayNextTrack();
            }
            else if (mp == announcePlayer)
            {
                // After an announcement the paused main player is resumed with a fade rather than
                // starting a new track.
                announcePlayer = null;
                state = FadingMediaPlayerState.PLAYLIST;
                mainPlayer.FadeIn();
            }

            // Every finished player goes back to the factory, including one whose successor has
            // already started after ReachingEnd.
            factory.ReturnMediaPlayer(mp);
        }

        private void mp_Error(object sender, EventArgs e)
        {
            if (e.GetType() == typeof(ExceptionEventArgs))
            {
                ExceptionEventArgs ex = (ExceptionEventArgs)e;
                // Up to three missing files in a row are skipped as if completed; the next failure
                // is passed to the listener as an error.
                if (ex.ErrorException.Message == MEDIA_FILE_EXCEPTION && failedToPlayMedias < FAILED_MEDIA_COUNT)
                {
                    int failedMediaCount = ++failedToPlayMedias;
                    mp_Completed(sender, e);
                    // mp_Completed reset the counter to zero, so the incremented value is put back
                    // to keep counting consecutive failures.
                    failedToPlayMedias = failedMediaCount;
                    return;
                }
            }
            if (listener != null)
            {
                listener.OnError(e);
            }
        }

        private void clock_Tick(object sender, EventArgs e)
        {
            // Ticks can still arrive after StopPlaying has run.
            if (state == FadingMediaPlayerState.ENDED)
            { // The player is released
                Log.Warn("Player is done and clock is still ticking.");
                clock.IsEnabled = false; // stop it
            }
            else if (state == FadingMediaPlayerState.PLAYLIST)
            {
                if (mainPlayer != null)
                {
                    mainPlayer.Clock();
                    // Only songs let the listener schedule announcements; messages played from the
                    // playlist only advance their own player.
                    if (listener != null && mainPlayer.Media.MediaType == MediaType.SONG)
                    {
                        listener.Clock();
                    }
                }
                else
                {
                    Log.Error("There is no main player!");
                }
            }
            else
            {
                Log.Warn("Clock is wasting.");
            }
        }

        public void StartPlaying()
        {
            Log.Debug("startPlaying");
            PlayNextTrack();
        }

        public void StopPlaying()
        {
            Log.Debug("stopPlaying");
            clock.IsEnabled = false;
            state = FadingMediaPlayerState.ENDED;
            if (mainPlayer != null)
            {
                factory.ReturnMediaPlayer(mainPlayer);
                mainPlayer = null;
            }
            if (announcePlayer != null)
            {
                factory.ReturnMediaPlayer(announcePlayer);
                announcePlayer = null;
            }
        }

        private void PlayNextTrack()
        {
            // Tries up to three tracks whose player cannot be set up, so one unreadable file does
            // not stop playback.
            for(int i = 0; i < FAILED_MEDIA_COUNT; i++)
            {
                MediaEntity track = listener.GetNextTrack(false);
                if (track != null)
                {
                    mainPlayer = SetupPlayer(track);
                    if (mainPlayer != null)
                    {
                        if (track.MediaType == MediaType.MESSAGE)
                        {
                            // Messages start at full volume and switch the clock on at once,
                            // because no FadedIn event will follow.
                            mainPlayer.Play(fadeIn: false);
                            clock.IsEnabled = true;
                        }
                        else
                        {
                            mainPlayer.FadeIn();
                        }
                        if (listener != null)
                        {
                            listener.StartedPlaying(track);
                        }
                        state = FadingMediaPlayerState.PLAYLIST;
                        return;
                    }
                }
                else
                {
                    // A null track ends the attempts, since asking again would also return null.
                    Log.Error("PlayNextTrack: got null");
                    return;
                }
            }
            Log.Error("PlayNextTrack: unable to play next track");
        }

        /// <summary>
        /// Returns the player matching the state, or null in IDLE and ENDED, so the public getters
        /// below return null or -1.
        /// </summary>
        private MediaPlayer GetCurrentPlayer()
        {
            if (state == FadingMediaPlayerState.ANNOUNCING)
            {
                if (announcePlayer != null)
                {
                    return announcePlayer;
                }
                Log.Error("There is no announcing player!");
            }
            else if (state == FadingMediaPlayerState.PLAYLIST)
            {
                if (mainPlayer != null)
                {
                    return mainPlayer;
                }
                Log.Error("There is no main player!");
            }
            else
            {
                Log.Error("Wrong state!");
            }
            return null;
        }

        private void PlayAnnouncement(MediaEntity message)
        {
            state = FadingMediaPlayerState.ANNOUNCING;
            announcePlayer = SetupPlayer(message);
            if (announcePlayer != null)
            {
                announcePlayer.Play(fadeIn: false);
                if (listener != null)
                {
                    listener.StartedPlaying(message);
                }
            }
            else
            {
                // If the announcement cannot be set up, the paused song fades back in so playback
                // does not stall.
                state = FadingMediaPlayerState.PLAYLIST;
                mainPlayer.FadeIn();
            }
        }

        public void Announce(MediaEntity message)
        {
            Log.Debug("announce: " + message.FileName);
            // Announcements are accepted only during playlist playback with a main player; one
            // arriving mid-announcement is dropped.
            if (state == FadingMediaPlayerState.PLAYLIST && mainPlayer != null)
            {
                clock.IsEnabled = false;
                mainPlayer.AwaitingAnnouncement = message;
                mainPlayer.FadeOut();
            }
            else
            {
                Log.Error("Can not announce, wrong state!");
            }
        }

        public void SkipTrack()
        {
            MediaPlayer current = GetCurrentPlayer();
            if (current != null)
            {
                // Skipping is handled as a normal completion, so it advances the playlist or ends
                // the announcement the same way.
                mp_Completed(current, null);
            }
        }

        public void SeekTo(int position)
        {
            MediaPlayer current = GetCurrentPlayer();
            if (current != null)
            {
                if (state == FadingMediaPlayerState.ANNOUNCING)
                {
                    current.SeekTo(position);
                }
                else if (state == FadingMediaPlayerState.PLAYLIST)
                {
                    int duration = mainPlayer.GetDuration();
                    // Keeps seeks out of the final fade zone so ReachingEnd still fires in time;
                    // assuming durations are in seconds, 180 with a 10 s margin gives a limit of
                    // 170, and short tracks go to 0.
                    int seekPositionLimit = Math.Max(duration - (StopCountingInterval + 12 * PlaylistManager.clockDelay) / 1000, 0);
                    current.SeekTo(Math.Min(position, seekPositionLimit));
                }
            }
        }

        public MediaEntity GetPlayingMedia()
        {
            MediaPlayer current = GetCurrentPlayer();
            if (current != null)
            {
                return current.Media;
            }
            return null;
        }

        public int GetCurrentPosition()
        {
            MediaPlayer current = GetCurrentPlayer();
            if (current != null)
            {
                return current.GetCurrentPosition();
            }
            return -1;
        }

        public int GetDuration()
        {
            MediaPlayer current = GetCurrentPlayer();
            if (current != null)
            {
                return current.GetDuration();
            }
            return -1;
        }

        public bool IsPlaying()
        {
            return state == FadingMediaPlayerState.ANNOUNCING || state == FadingMediaPlayerState.PLAYLIST;
        }

        private void LogPlayer(string message, MediaPlayer mp)
        {
            if (mp != null && mp.Media != null)
            {
                Log.Debug(String.Format("{0, -15}({1})", message, mp.Media.FileId));
            }
            else
            {
                Log.Debug(message);
            }
        }
    }
}
