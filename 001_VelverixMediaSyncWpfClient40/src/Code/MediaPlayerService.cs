using Velverix.MediaSync.WpfClient40.Database;
using Velverix.MediaSync.WpfClient40.Models;
using Velverix.MediaSync.WpfClient40.Properties;
using Velverix.MediaSync.WpfClient40.ViewModels;
using Velverix.MediaSync.WpfClient40.Utility;
using Hardcodet.Wpf.TaskbarNotification;
using log4net;
using System;
using System.Collections.Generic;
using System.Windows.Media;
using WpfClientDB.Entities;
using System.Linq;
using Velverix.MediaSync.WpfClient40.Player;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;

namespace Velverix.MediaSync.WpfClient40.Code
{
    /// <summary>
    /// Connects the fading player to the schedule, the database and the volume settings, and
    /// reports fatal stops through StopError.
    /// </summary>
    public class MediaPlayerService : FadingMediaPlayer.OnFadingMediaPlayer
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public class MediaProgress
        {
            public int Position { get; private set; }
            public int MaxPosition { get; private set; }
            public MediaEntity Media { get; private set; }
            public string PlaylistName { get; private set; }
            public bool IsMuted { get; private set; }
            public MediaProgress(int position, int maxPosition, MediaEntity media, string playlistName, bool isMuted)
            {
                Position = position;
                MaxPosition = maxPosition;
                Media = media;
                PlaylistName = playlistName;
                IsMuted = isMuted;
            }
        }

        public event ErrorEventHandler StopError;

        private FadingMediaPlayer fadingMediaPlayer;
        private PlaylistManager playlistManager;
        private PlaylistEntity currentPlaylist;
        private SimpleCipher cipher;

        public MediaPlayerService(ErrorEventHandler handler)
        {
            StopError = handler;
            cipher = new SimpleCipher();
            fadingMediaPlayer = new FadingMediaPlayer(this);
        }

        public void StartService()
        {
            fadingMediaPlayer.StartPlaying();
        }

        public void Release()
        {
            fadingMediaPlayer.StopPlaying();
        }

        private void StopSelf()
        {
            if (StopError != null)
            {
                StopError(this, MediaPlayerError.None, null);
            }
        }

        public void Clock()
        {
            MediaEntity announcement = playlistManager.Clock();
            if (announcement != null)
            {
                fadingMediaPlayer.Announce(announcement);
            }
        }

        public MediaEntity GetNextTrack(bool onlyCheck)
        {
            // The playlist is built on first request; when it cannot be built, callers get null
            // and playback does not start.
            if (playlistManager == null)
            {
                if (!GeneratePlaylist())
                {
                    return null;
                }
            }

            MediaEntity nextMedia;
            if (onlyCheck)
            {
                // onlyCheck peeks without advancing, so the following real request gets the same
                // track.
                nextMedia = playlistManager.CheckNextTrack();
            }
            else
            {
                nextMedia = playlistManager.NextTrack();
            }

            if (nextMedia == null)
            {
                Log.Error("GetNextTrack got null from playlistManager.");
                return null;
            }

            return nextMedia;
        }

        public void StartedPlaying(MediaEntity media)
        {
            HistoryEntity history = new HistoryEntity();
            history.FileId = media.FileId;
            // Stored as Java-style time rather than a .NET DateTime.
            history.Date = DateTime.Now.GetJavaTime();
            DbAdapter.InsertHistory(history);
        }

        public void OnError(EventArgs e)
        {
            if (StopError != null)
            {
                if (e.GetType() == typeof(ExceptionEventArgs))
                {
                    ExceptionEventArgs exe = (ExceptionEventArgs)e;
                    StopError(this, MediaPlayerError.Unknown, exe.ErrorException.Message);
                }
                else
                {
                    StopError(this, MediaPlayerError.Unknown, e.ToString());
                }
            }
        }

        // Creates a new playlist manager from the schedule
        public bool GeneratePlaylist()
        {
            // Throws instead of returning false, so an inactive device stops playback with an
            // exception.
            if (!UpdateManager.CheckValidity())
            {
                throw new UpdateException(Localization.NotActiveDevice, UpdateExceptionCode.NOT_ACTIVE);
            }

            Schedule schedule = DbAdapter.GetSchedule();

            List<MediaEntity> mediaList = DbAdapter.GetPlaylistFiles(schedule.DefaultPlaylist);
            currentPlaylist = DbAdapter.GetPlaylist(schedule.DefaultPlaylist);

            // A missing playlist reports EmptyPlaylist through StopError; an existing one that
            // filters down to empty only returns false.
            if (currentPlaylist == null)
            {
                EmptyPlaylist();
                return false;
            }


            playlistManager = new PlaylistManager(FilterMainPlaylist(mediaList), this, currentPlaylist);

            if (playlistManager.IsEmpty())
            {
                return false;
                // Can be caused by the case when default playlist consists from child playlists and child playlist set only with playlists
            }

            return true;
        }

        private List<MediaEntity> FilterMainPlaylist(List<MediaEntity> mainPlaylist)
        {
            bool filtersOn = Settings.Default.PrefFilter;
            bool typeFilterOn = Settings.Default.PrefFilterTypeCheck;
            // The stored list index is 0-based while MusicType starts at 1, so -1, no selection,
            // gives 0 and turns the type filter off.
            int typeFilter = Settings.Default.PrefFilterTypeList + 1;
            if (typeFilter == 0) typeFilterOn = false;
            bool climateFilterOn = Settings.Default.PrefFilterClimateCheck;
            // A bit mask: a track passes if it shares at least one mood bit with it, and 0 means
            // no moods selected.
            int climateFilter = Settings.Default.PrefFilterClimateMultiList;
            if (climateFilter == 0) climateFilterOn = false;

            // A playlist with FiltrationBlocked set is always played unfiltered.
            if (filtersOn && (climateFilterOn || typeFilterOn) && currentPlaylist != null && currentPlaylist.FiltrationBlocked == 0 )
            {
                List<MediaEntity> filteredPlaylist = new List<MediaEntity>();
                foreach (MediaEntity media in mainPlaylist)
                {
                    bool inPlaylist = true;
                    if (typeFilterOn && media.MusicType != typeFilter)
                    {
                        inPlaylist = false;
                    }
                    if (climateFilterOn && (media.MusicClimateMask() & climateFilter) == 0)
                    {
                        inPlaylist = false;
                    }
                    if (inPlaylist)
                    {
                        filteredPlaylist.Add(media);
                    }
                }
                return filteredPlaylist;
            }

            return mainPlaylist;
        }

        public MediaProgress GetProgress()
        {
            MediaProgress progress = null;
            MediaEntity media = fadingMediaPlayer.GetPlayingMedia();
            if (media != null)
            {
                // Messages show their own original name in place of the playlist name.
                if (media.MediaType == MediaType.MESSAGE)
                {
                    progress = new MediaProgress(fadingMediaPlayer.GetCurrentPosition(), fadingMediaPlayer.GetDuration(), media,
                    media.OriginalName, IsMuted());
                }
                else
                {
                    progress = new MediaProgress(fadingMediaPlayer.GetCurrentPosition(), fadingMediaPlayer.GetDuration(), media,
                        currentPlaylist.Name, IsMuted());
                }
            }
            return progress;
        }

        public void NextTrack()
        {
            fadingMediaPlayer.SkipTrack();
        }

        public void SeekTo(int position)
        {
            fadingMediaPlayer.SeekTo(position);
        }

        public void AddToFavourites()
        {
            MediaEntity media = fadingMediaPlayer.GetPlayingMedia();
            // A null current media, while idle or stopped, makes this throw.
            if (media.MediaType == MediaType.SONG)
            {
                DbAdapter.AddToFavourites(media);
            }
        }

        public void RemoveFromFavourites()
        {
            MediaEntity media = fadingMediaPlayer.GetPlayingMedia();
            if (media.MediaType == MediaType.SONG)
            {
                DbAdapter.RemoveFromFavourites(media);
                // Only in playlist 0 does removing a favourite also drop the track from the
                // running playlist.
                if (currentPlaylist.Id == 0)
                {
                    playlistManager.Dislike(media);
                }
            }
        }

        public void Dislike()
        {
            MediaEntity media = fadingMediaPlayer.GetPlayingMedia();
            if (media.MediaType == MediaType.SONG)
            {
                // Skipped first so the track stops before it is removed from the playlist.
                fadingMediaPlayer.SkipTrack();
                playlistManager.Dislike(media);
                DbAdapter.RemoveMediaFromPlaylist(currentPlaylist, media);
            }
        }

        // Mutes the player if not muted
        public void Mute()
        {
            VolumeManager.Instance.IsMuted = true;
        }

        // Unmutes the player if not unmuted
        public void Unmute()
        {
            VolumeManager.Instance.IsMuted = false;
        }

        // Returns true if player is muted
        public bool IsMuted()
        {
            return VolumeManager.Instance.IsMuted;
        }

        public bool FileExists(string fileName)
        {
            string filePath = fileName.GetPathFromFileName();
            return File.Exists(filePath);
        }

        public virtual bool FileExists(MediaEntity media)
        {
            return FileExists(media.FileName);
        }

        public virtual void EmptyPlaylist()
        {
            StopError?.Invoke(this, MediaPlayerError.EmptyPlaylist, null);
        }
    }
}
