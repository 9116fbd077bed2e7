/*
 * Stores and reads all local data of the media client through short-lived Entity Framework
 * MediaSyncDbContext instances: media lists per type, schedule layers (media, message, RSS,
 * slideshow, video), playlists and their file links, play history, favourites, music climates,
 * special layers, play days, volume layers and a queue of likes. Public methods open their own
 * context in a using block and materialise results with ToList before it is disposed, so callers
 * get detached entities. Replace methods clear or deactivate what is stored, insert the incoming
 * data and save. Several of them turn off automatic change detection and call DetectChanges once
 * before the final SaveChanges. Private overloads that take a context let one replace operation
 * reuse a single context. The Did...Changed methods and CheckSchedule compare incoming data with
 * the stored rows so a caller can decide whether to replace.
 */
using WpfClientDB;
using WpfClientDB.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using Velverix.MediaSync.WpfClient40.Models;
using Velverix.MediaSync.WpfClient40.Code;
using log4net;
using System.Reflection;

namespace Velverix.MediaSync.WpfClient40.Database
{
    internal static class DbAdapter
    {
        /// <summary>
        /// Logger named after this class; only the video schedule replacement writes to it.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Medias

        /// <summary>
        /// Returns only rows with IsActive 1, so media that ReplaceData deactivated for being
        /// missing from the latest list drop out. ToList runs the query while the context is still
        /// open.
        /// </summary>
        private static List<MediaEntity> GetData(MediaType mediaType)
        {
            using (var db = new MediaSyncDbContext())
            {
                var medias = db.MediaEntities.Where(it => it.MediaType == mediaType && it.IsActive == 1).ToList();
                return medias;
            }
        }

        /// <summary>
        /// These four getters differ only in the MediaType passed to GetData, and likewise the four
        /// Replace wrappers further down with ReplaceData.
        /// </summary>
        public static List<MediaEntity> GetMusic()
        {
            return GetData(MediaType.Music);
        }

        public static List<MediaEntity> GetMessage()
        {
            return GetData(MediaType.Message);
        }

        public static List<MediaEntity> GetVideos()
        {
            return GetData(MediaType.Video);
        }

        public static List<MediaEntity> GetImages()
        {
            return GetData(MediaType.Image);
        }

        /// <summary>
        /// Upserts the incoming list for one media type, keeping each stored row's favourite flag.
        /// It then deactivates active rows of that type whose FileId is not in the list. Rows are
        /// never deleted here, only switched to IsActive 0, and an empty list deactivates every
        /// active row of the type.
        /// </summary>
        private static void ReplaceData(List<MediaEntity> medias, MediaType mediaType)
        {
            using (var db = new MediaSyncDbContext())
            {
                // With automatic detection off, Add and SetValues inside the loop skip a scan of
                // every tracked entity. The IsActive assignments in the disable loop are therefore
                // only picked up by the explicit DetectChanges before SaveChanges.
                db.Configuration.AutoDetectChangesEnabled = false;

                // Keeps the first item per FileId so each id is updated or added once. Example:
                // incoming items with FileIds 5, 5, 7 become two items, 5 (the first one) and 7.
                medias = medias.GroupBy(it => it.FileId).Select(group => group.First()).ToList();

                // Deferred sequence; EF turns its Contains into one IN query, so all matching
                // stored rows are loaded in a single round trip.
                var mediaIds = medias.Select(x => x.FileId);
                // Matches on FileId alone, whatever MediaType the stored row has, so a row stored
                // under another type is overwritten with the type being replaced.
                var dbMedias = db.MediaEntities.Where(x => mediaIds.Contains(x.FileId)).ToList();

                foreach (var media in medias)
                {
                    //set music climate
                    if (media.MusicClimate < 1)
                    {
                        // Only climates 1 to 3 are kept. For example, 0 and 4 become null and 2
                        // stays. A null value compares false with both bounds and stays null.
                        media.MusicClimate = null;
                    }
                    else if (media.MusicClimate > 3)
                    {
                        media.MusicClimate = null;
                    }

                    // Also reactivates a row that an earlier replace had set to 0.
                    media.IsActive = 1;
                    media.MediaType = mediaType; //korekta typu w bazie w przypadku zdublowania id

                    var dbMedia = dbMedias.FirstOrDefault(x => x.FileId == media.FileId);
                    if (dbMedia != null)
                    {
                        // The incoming object carries no local favourite flag, so the stored one
                        // is copied onto it first. Without this, SetValues would overwrite the
                        // stored flag with the incoming value.
                        media.IsFavourite = dbMedia.IsFavourite;
                        db.Entry(dbMedia).CurrentValues.SetValues(media);
                    }
                    else
                    {
                        // The incoming object itself becomes the tracked, added entity.
                        db.MediaEntities.Add(media);
                    }
                }


                // Uses the deduplicated list, so every FileId that was just updated or added is
                // excluded from deactivation.
                var presentIds = medias.Select(x => x.FileId);
                // Runs against the database before anything is saved, so rows added in this call
                // are not part of the result.
                var mediasToDisable = db.MediaEntities
                    .Where(it => !presentIds.Contains(it.FileId) && it.IsActive == 1 && it.MediaType == mediaType)
                    .ToList();

                foreach (var m in mediasToDisable)
                {
                    m.IsActive = 0;
                }

                // Needed because auto-detection is off; without it the IsActive changes above
                // would not be saved.
                db.ChangeTracker.DetectChanges();
                db.SaveChanges();
            }
        }

        public static void ReplaceMusic(List<MediaEntity> medias)
        {
            ReplaceData(medias, MediaType.Music);
        }

        public static void ReplaceMessage(List<MediaEntity> medias)
        {
            ReplaceData(medias, MediaType.Message);
        }

        public static void ReplaceVideos(List<MediaEntity> medias)
        {
            ReplaceData(medias, MediaType.Video);
        }

        public static void ReplaceImages(List<MediaEntity> medias)
        {
            ReplaceData(medias, MediaType.Image);
        }

        /// <summary>
        /// Favourites of any type, inactive ones included, unlike playlist id 0 in
        /// GetPlaylistFiles, which also requires IsActive 1.
        /// </summary>
        public static List<MediaEntity> GetFavourites()
        {
            using (var db = new MediaSyncDbContext())
            {
                var medias = db.MediaEntities
                    .Where(it => it.IsFavourite == 1)
                    .ToList();

                return medias;
            }
        }

        /// <summary>
        /// Runs one lookup per id; unknown ids are skipped. It only sets flags and never clears
        /// one. Auto-detection is on here, so SaveChanges sees the plain assignment.
        /// </summary>
        public static void SetAsFavourites(List<long> fileIds)
        {
            using (var db = new MediaSyncDbContext())
            {
                foreach (var fileId in fileIds)
                {
                    var music = db.MediaEntities.FirstOrDefault(x => x.FileId == fileId);
                    if (music != null)
                    {
                        music.IsFavourite = 1;
                    }
                }

                db.SaveChanges();
            }
        }



        /// <summary>
        /// Counts every stored media row, active or not.
        /// </summary>
        public static int GetMediaCount()
        {
            using (var db = new MediaSyncDbContext())
            {
                return db.MediaEntities.Count();
            }
        }

        #endregion Medias

        #region Schedule

        /// <summary>
        /// Only calls GetEntity with the shared context and discards its return value;
        /// ReplaceSchedule does the saving.
        /// </summary>
        private static void InsertMediaLayer(MediaLayerJSON mediaLayer, MediaSyncDbContext db)
        {
            mediaLayer.GetEntity(db);
        }

        /// <summary>
        /// AsEnumerable loads every row as a tracked entity so RemoveRange can mark each as
        /// deleted. Nothing leaves the database until SaveChanges.
        /// </summary>
        private static void RemoveAllMediaLayers(MediaSyncDbContext db)
        {
            var allLayers = db.MediaLayerEntities.AsEnumerable();
            db.MediaLayerEntities.RemoveRange(allLayers);
        }

        /// <summary>
        /// Converts stored rows back to JSON models so GetSchedule can be compared with an incoming
        /// schedule.
        /// </summary>
        private static List<MediaLayerJSON> GetMediaLayers(MediaSyncDbContext db)
        {
            var mediaLayerEntities = db.MediaLayerEntities.ToList();
            var layers = new List<MediaLayerJSON>(mediaLayerEntities.Count);
            foreach (var entity in mediaLayerEntities)
            {
                layers.Add(new MediaLayerJSON(entity));
            }

            return layers;
        }

        /// <summary>
        /// Joins media with the media-to-layer link table on FileId = MediaId and keeps the link
        /// rows of this layer, so links to media that are not stored are dropped. It then follows
        /// each link's MediaEntity. Only mediaLayer.Id is read.
        /// </summary>
        public static List<MediaEntity> GetMediaLayerMedias(MediaLayerEntity mediaLayer)
        {
            using (var db = new MediaSyncDbContext())
            {
                var medias = db.MediaEntities.Join(
                    db.MediaToMediaLayerEntities,
                    m => m.FileId,
                    l => l.MediaId,
                    (m, p) => p)
                    .Where(l => l.MediaLayerId == mediaLayer.Id)
                    .Select(l => l.MediaEntity);

                return medias.ToList();
            }
        }

        /// <summary>
        /// Same join as GetMediaLayerMedias, but it returns the linked ids instead of the entities.
        /// </summary>
        public static List<long> GetMediaLayerMediaIds(MediaLayerEntity mediaLayer)
        {
            using (var db = new MediaSyncDbContext())
            {
                var medias = db.MediaEntities.Join(
                                 db.MediaToMediaLayerEntities,
                                 m => m.FileId,
                                 l => l.MediaId,
                                 (m, p) => p)
                                 .Where(l => l.MediaLayerId == mediaLayer.Id)
                                 .Select(l => l.MediaId);

                return medias.ToList();
            }
        }

        public static List<MediaLayerEntity> GetMediaLayerEntities()
        {
            using (var db = new MediaSyncDbContext())
            {
                return db.MediaLayerEntities.ToList();
            }
        }

        #region loop

        /// <summary>
        /// Loads all video layers with their media and reports whether any has an Order. Layers
        /// with a null Order count as not playable.
        /// </summary>
        public static bool AnyVideoLayerToPlay()
        {
            return GetVideoLayerEntities().Any(x => x.Order != null);
        }

        /// <summary>
        /// Same test for slideshow layers, loading their images and media as well.
        /// </summary>
        public static bool AnySlideshowLayerToPlay()
        {
            return GetSlideshowsLayerEntities().Any(x => x.Order != null);
        }

        /// <summary>
        /// Null entries in ids match no row.
        /// </summary>
        public static List<MediaEntity> GetVideoMediaEntitiesBy(List<long?> ids)
        {
            using (var db = new MediaSyncDbContext())
            {
                return db.MediaEntities.Where(x => ids.Contains(x.FileId)).ToList();
            }
        }

        public static List<VideoLayerEntity> GetVideoLayerEntities()
        {
            using (var db = new MediaSyncDbContext())
            {
                // MediaEntity is loaded eagerly because the context is disposed on return and the
                // navigation could not be loaded afterwards.
                return db.VideoLayerEntities.Include("MediaEntity").ToList();
            }
        }



        /// <summary>
        /// Used at replacing schedule
        /// </summary>
        /// <param name="videoLayer"></param>
        /// <param name="db"></param>
        public static void InsertVideoLayer(VideoLayerEntity videoLayer, MediaSyncDbContext db)
        {
            // Saves at once; inside ReplaceVideoSchedule the save still belongs to the open
            // transaction and is kept only after Commit.
            db.VideoLayerEntities.Add(videoLayer);
            db.SaveChanges();
        }

        /// <summary>
        /// Used at replacing schedule
        /// </summary>
        /// <param name="db"></param>
        public static void RemoveAllVideoLayers(MediaSyncDbContext db)
        {
            // Passing the DbSet enumerates and loads every row before marking it deleted.
            db.VideoLayerEntities.RemoveRange(db.VideoLayerEntities);
            db.SaveChanges();
        }



        public static List<MediaEntity> GetImageMediaEntitiesBy(List<long> ids)
        {
            using (var db = new MediaSyncDbContext())
            {
                return db.MediaEntities.Where(x => ids.Contains(x.FileId)).ToList();
            }
        }

        public static List<SlideshowsLayerEntity> GetSlideshowsLayerEntities()
        {
            using (var db = new MediaSyncDbContext())
            {
                // Loads each slideshow's image rows and, through the second path, each image's
                // media, so both are available after the context is disposed.
                return db.SlideshowsLayerEntities.Include("SlideshowsImagesLayerEntities").Include("SlideshowsImagesLayerEntities.MediaEntity").ToList();
            }
        }

        /// <summary>
        /// Used at replacing schedule
        /// </summary>
        /// <param name="slideshowsLayer"></param>
        /// <param name="db"></param>
        public static void InsertSlideshowLayer(SlideshowsLayerEntity slideshowsLayer, MediaSyncDbContext db)
        {
            db.SlideshowsLayerEntities.Add(slideshowsLayer);
            db.SaveChanges();
        }

        /// <summary>
        /// Used at replacing schedule
        /// </summary>
        /// <param name="db"></param>
        public static void RemoveAllSlideshowsLayers(MediaSyncDbContext db)
        {
            db.SlideshowsLayerEntities.RemoveRange(db.SlideshowsLayerEntities);
            db.SaveChanges();
        }


        public static List<RssLayerEntity> GetRssLayerEntities()
        {
            using (var db = new MediaSyncDbContext())
            {
                // Layers with a null Order are left out, and the rest come sorted by Order
                // ascending.
                return db.RssLayerEntities.Where(x => x.Order != null).OrderBy(x => x.Order).ToList();
            }
        }

        /// <summary>
        /// Used at replacing schedule
        /// </summary>
        /// <param name="rssLayer"></param>
        /// <param name="db"></param>
        public static void InsertRssLayer(RssLayerEntity rssLayer, MediaSyncDbContext db)
        {
            // Saves per call, like InsertVideoLayer.
            db.RssLayerEntities.Add(rssLayer);
            db.SaveChanges();
        }

        /// <summary>
        /// Used at replacing schedule
        /// </summary>
        /// <param name="db"></param>
        public static void RemoveAllRssLayers(MediaSyncDbContext db)
        {
            // Saves at once; inside the video schedule transaction that save is undone if the
            // transaction is not committed.
            db.RssLayerEntities.RemoveRange(db.RssLayerEntities);
            db.SaveChanges();
        }


        #endregion loop

        #endregion Schedule

        #region MessageLayer

        /// <summary>
        /// Only calls GetEntity with the shared context and ignores the result; ReplaceSchedule
        /// saves afterwards.
        /// </summary>
        private static void InsertMessageLayer(MessageLayerJSON messageLayer, MediaSyncDbContext db)
        {
            messageLayer.GetEntity(db);
        }

        /// <summary>
        /// Loads all message layers and marks them deleted; they are removed only at the next
        /// SaveChanges.
        /// </summary>
        private static void RemoveAllMessageLayers(MediaSyncDbContext db)
        {
            var allLayers = db.MessageLayerEntities.AsEnumerable();
            db.MessageLayerEntities.RemoveRange(allLayers);
        }

        /// <summary>
        /// Public wrapper that gives the private overload its own context.
        /// </summary>
        public static List<MessageLayerJSON> GetMessageLayers()
        {
            using (var db = new MediaSyncDbContext())
            {
                return GetMessageLayers(db);
            }
        }

        private static List<MessageLayerJSON> GetMessageLayers(MediaSyncDbContext db)
        {
            var messageLayerEntities = db.MessageLayerEntities.ToList();
            var layers = new List<MessageLayerJSON>(messageLayerEntities.Count);
            foreach (var entity in messageLayerEntities)
            {
                layers.Add(new MessageLayerJSON(entity));
            }

            return layers;
        }

        public static List<MessageLayerEntity> GetMessageLayerEntities()
        {
            using (var db = new MediaSyncDbContext())
            {
                // Loads all message layers, then touches each MediaEntity while the context is
                // open.
                var layerEntities = db.MessageLayerEntities.ToList();
                //load nav properties
                foreach (var messageLayerEntity in layerEntities)
                {
                    // Reading the navigation property loads the media now, since it cannot be
                    // loaded after the context is disposed. The variable is never used.
                    var x = messageLayerEntity.MediaEntity;
                }
                return layerEntities;
            }
        }

        /// <summary>
        /// True when any history row for the layer's MediaId has a Date strictly after the start of
        /// today (local time), converted with GetJavaTime to the form compared against
        /// HistoryEntity.Date.
        /// </summary>
        public static bool DidPlayed(MessageLayerEntity messageLayer)
        {
            using (var db = new MediaSyncDbContext())
            {
                var today = DateTime.Now.Date.GetJavaTime();

                return db.HistoryEntities.Where(it => it.FileId == messageLayer.MediaId && it.Date > today).Any();
            }
        }
        #endregion  MessageLayer

        #region VideoSchedule

        /// <summary>
        /// Each layer kind is cleared and then re-inserted, and every insert calls SaveChanges on
        /// its own, all in one transaction. An exception part way through is logged and rolls the
        /// whole replacement back, so the previous schedule stays.
        /// </summary>
        public static void ReplaceVideoSchedule(VideoScheduleJSON videoSchedule)
        {
            try
            {
                // When items is null, nothing is removed, nothing is inserted and nothing is
                // logged.
                if (videoSchedule.items != null)
                {
                    // If any of these three lists is null, its foreach throws inside the
                    // transaction. The catch logs it, and because Commit was not reached, the
                    // earlier deletes and inserts are undone.
                    var rssLayers = videoSchedule.items.rss;
                    var slideshowsLayers = videoSchedule.items.slideshows;
                    var videoLayers = videoSchedule.items.video;

                    using (var db = new MediaSyncDbContext())
                    using (var transaction = db.Database.BeginTransaction())
                    {
                        // RSS layers are cleared and refilled first, then slideshows, then videos.
                        RemoveAllRssLayers(db);
                        foreach (var x in rssLayers)
                        {
                            var rss = new RssLayerEntity
                            {
                                Background = x.background,
                                Color = x.color,
                                Order = x.order,
                                Speed = x.speed,
                                Text = x.text
                            };
                            InsertRssLayer(rss, db);
                        }

                        RemoveAllSlideshowsLayers(db);
                        foreach (var x in slideshowsLayers)
                        {
                            var slide = new SlideshowsLayerEntity
                            {
                                Interval = x.interval,
                                MinutesInterval = x.minutesInterval,
                                Order = x.order,
                                SlideshowsImagesLayerEntities = x.images.Where(u => u.HasValue).Select(u => new SlideshowsImagesLayerEntity()
                                {
                                    FileId = u
                                }).ToList()
                            };
                            InsertSlideshowLayer(slide, db);
                        }

                        RemoveAllVideoLayers(db);
                        foreach (var x in videoLayers)
                        {
                            var video = new VideoLayerEntity
                            {
                                FileId = x.id,
                                MinutesInterval = x.minutesInterval,
                                Mute = x.mute,
                                Order = x.order
                            };
                            InsertVideoLayer(video, db);
                        }
                        // Only here do the per-insert saves become permanent; disposing the
                        // transaction without Commit rolls them back.
                        transaction.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Replacing the video schedule failed", e);
            }
        }

        #endregion VideoSchedule

        #region JsonModels

        /// <summary>
        /// Deletes all media and message layers and saves that first, then inserts the new layers
        /// and saves again. The two saves are separate, not one transaction.
        /// </summary>
        public static void ReplaceSchedule(Schedule schedule)
        {
            using (var db = new MediaSyncDbContext())
            {
                // Automatic detection is off while the layers are built; DetectChanges before the
                // final save makes up for it.
                db.Configuration.AutoDetectChangesEnabled = false;
                RemoveAllMediaLayers(db);
                RemoveAllMessageLayers(db);
                db.SaveChanges();

                foreach (var x in schedule.MediaLayer)
                {
                    InsertMediaLayer(x, db);
                }

                foreach (var x in schedule.MessageLayer)
                {
                    InsertMessageLayer(x, db);
                }

                db.ChangeTracker.DetectChanges();
                db.SaveChanges();
            }
        }

        /// <summary>
        /// DefaultPlaylist comes from application settings, not from the database; the layers come
        /// from one shared context.
        /// </summary>
        public static Schedule GetSchedule()
        {
            using (var db = new MediaSyncDbContext())
            {
                var schedule = new Schedule();
                schedule.DefaultPlaylist = Properties.Settings.Default.DefaultPlaylistId;
                schedule.MediaLayer = GetMediaLayers(db);
                schedule.MessageLayer = GetMessageLayers(db);

                return schedule;
            }
        }

        /// <summary>
        /// True only when the default playlist ids match and both CheckChanges calls on the layer
        /// lists return true.
        /// </summary>
        public static bool CheckSchedule(Schedule newSchedule)
        {
            var oldSchedule = GetSchedule();

            var defaultPlaylistsEqual = newSchedule.DefaultPlaylist == oldSchedule.DefaultPlaylist;
            var mediaLayersEqual = newSchedule.MediaLayer.CheckChanges(oldSchedule.MediaLayer);
            var messageLayersEqual = newSchedule.MessageLayer.CheckChanges(oldSchedule.MessageLayer);

            return defaultPlaylistsEqual && mediaLayersEqual && messageLayersEqual;
        }
        #endregion JsonModels

        #region History

        /// <summary>
        /// Saves immediately.
        /// </summary>
        public static void InsertHistory(HistoryEntity data)
        {
            using (var db = new MediaSyncDbContext())
            {
                // With PostHistory on, the row is stored as unsent (0) and GetNotSentHistories
                // returns it. With it off, the row is stored as already sent (1) and is never
                // queued.
                data.Sent = Properties.Settings.Default.PostHistory ? 0 : 1;
                db.HistoryEntities.Add(data);
                db.SaveChanges();
            }
        }

        public static List<HistoryEntity> GetNotSentHistories()
        {
            using (var db = new MediaSyncDbContext())
            {
                var histories = db.HistoryEntities.Where(it => it.Sent == 0).ToList();
                return histories;
            }
        }

        /// <summary>
        /// Returns the FileIds of the newest history rows by Id, newest first, at most limit of
        /// them. Because histories is a query, Count and the foreach each run it.
        /// </summary>
        public static List<long> GetLatelyPlayedIds(int limit)
        {
            using (var db = new MediaSyncDbContext())
            {
                var histories = db.HistoryEntities.OrderByDescending(h => h.Id).Take(limit);
                var ids = new List<long>(histories.Count());
                foreach (var history in histories)
                {
                    ids.Add(history.FileId);
                }

                return ids;
            }
        }

        /// <summary>
        /// Attaches detached entities as unchanged, then sets Sent. Auto-detection is on, so
        /// SaveChanges finds the change and updates only those rows.
        /// </summary>
        public static void SetSentHistory(List<HistoryEntity> histories)
        {
            using (var db = new MediaSyncDbContext())
            {
                foreach (var historyEntity in histories)
                {
                    db.HistoryEntities.Attach(historyEntity);
                    historyEntity.Sent = 1;
                }
                db.SaveChanges();
            }
        }

        #endregion History

        #region Playlist files

        public static List<MediaEntity> GetPlaylistFiles(long playlistId)
        {
            using (var db = new MediaSyncDbContext())
            {
                return GetPlaylistFiles(playlistId, db);
            }
        }

        /// <summary>
        /// Playlist id 0 means favourites: active rows with IsFavourite 1. Any other id goes
        /// through the media-to-playlist links, keeping only links whose media row exists.
        /// </summary>
        private static List<MediaEntity> GetPlaylistFiles(long playlistId, MediaSyncDbContext db)
        {
            if (playlistId == 0)
            {
                return db.MediaEntities
                    .Where(x => x.IsFavourite == 1 && x.IsActive == 1)
                    .ToList();
            }

            var files = db.MediaEntities.Join(
                db.MediaToPlaylistEntities,
                m => m.FileId,
                p => p.MediaId,
                (m, p) => p)
                .Where(p => p.PlaylistId == playlistId)
                .Select(p => p.MediaEntity);

            return files.ToList();
        }

        #endregion Playlist files

        #region playlist

        /// <summary>
        /// Get playlist by id. 0 for favourites.
        /// </summary>
        /// <param name="playlistId"></param>
        /// <returns></returns>
        public static PlaylistEntity GetPlaylist(long playlistId)
        {
            // Id 0 never touches the database and returns a new, untracked entity. For other ids,
            // Find returns null when no playlist matches.
            if (playlistId == 0)
            {
                return new PlaylistEntity()
                {
                    Id = 0,
                    Name = "Ulubione"
                };
            }

            using (var db = new MediaSyncDbContext())
            {
                var playlist = db.PlaylistEntities.Find(playlistId);
                return playlist;
            }
        }

        public static List<PlaylistEntity> GetAllPlaylists()
        {
            using (var db = new MediaSyncDbContext())
            {
                // Only normal playlists are listed; empty ones are left out.
                var playlists = db.PlaylistEntities.Where(x => x.Properties == PlaylistJSON.NORMAL).ToList();
                return playlists;
            }
        }

        /// <summary>
        /// Adds a link only when the database has none for this media and playlist. It does not
        /// save; the caller's SaveChanges does.
        /// </summary>
        private static void InsertMediaToPlaylist(PlaylistEntity playlist, MediaEntity media, MediaSyncDbContext db)
        {
            var relation = db.MediaToPlaylistEntities
                .Where(it => it.MediaId == media.FileId && it.PlaylistId == playlist.Id)
                .FirstOrDefault();
            if (relation == null)
            {
                relation = new MediaToPlaylistEntity();
                relation.MediaId = media.FileId;
                relation.PlaylistId = playlist.Id;
                db.MediaToPlaylistEntities.Add(relation);
            }
        }

        public static void RemoveMediaFromPlaylist(PlaylistEntity playlist, MediaEntity media)
        {
            using (var db = new MediaSyncDbContext())
            {
                RemoveMediaFromPlaylist(playlist, media, db);
            }
        }

        /// <summary>
        /// Saves immediately. On a shared context, as in ReplacePlaylists, this save also writes
        /// whatever explicit adds and removals are pending there.
        /// </summary>
        private static void RemoveMediaFromPlaylist(PlaylistEntity playlist, MediaEntity media, MediaSyncDbContext db)
        {
            var relation = db.MediaToPlaylistEntities
                .Where(it => it.MediaId == media.FileId && it.PlaylistId == playlist.Id)
                .FirstOrDefault();
            if (relation != null)
            {
                db.MediaToPlaylistEntities.Remove(relation);
                db.SaveChanges();
            }
        }


        #endregion playlist

        #region FAVOURITE

        /// <summary>
        /// The detached file is attached as unchanged, so only the flag set afterwards is saved.
        /// </summary>
        public static void AddToFavourites(MediaEntity file)
        {
            if (file.MediaType != MediaType.Music)
            {
                return; // only music files can be favourite
            }
            using (var db = new MediaSyncDbContext())
            {
                db.MediaEntities.Attach(file);
                file.IsFavourite = 1;
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Mirror of AddToFavourites, clearing the flag.
        /// </summary>
        public static void RemoveFromFavourites(MediaEntity file)
        {
            if (file.MediaType != MediaType.Music)
            {
                return; // only music files can be favourite
            }
            using (var db = new MediaSyncDbContext())
            {
                db.MediaEntities.Attach(file);
                file.IsFavourite = 0;
                db.SaveChanges();
            }
        }

        #endregion FAVOURITE

        #region playlist with files

        /// <summary>
        /// Updates stored playlists found in the incoming list, adds new ones, syncs each
        /// playlist's file links and deletes stored playlists that are missing. Returns true only
        /// when something was added or deleted. Example: incoming ids {1, 2} with stored {2, 3}
        /// adds 1, updates 2, deletes 3 and returns true. Incoming {2} with stored {2} returns
        /// false even if the name or files changed.
        /// </summary>
        public static bool ReplacePlaylists(List<PlaylistJSON> playlists)
        {
            using (var db = new MediaSyncDbContext())
            {
                // The Name, Properties and FiltrationBlocked assignments below are plain property
                // sets, saved only because of DetectChanges near the end.
                db.Configuration.AutoDetectChangesEnabled = false;
                bool somethingAdded = false;

                // All of these are deferred queries, run when enumerated. playlistsToAdd checks
                // each incoming id against dbPlaylistsToModifyIds, which queries the database for
                // every element.
                var playlistIds = playlists.Select(x => x.Id);
                var dbPlaylistsToModify = db.PlaylistEntities.Where(x => playlistIds.Contains(x.Id));
                var dbPlaylistsToModifyIds = dbPlaylistsToModify.Select(x => x.Id);
                var playlistsToAdd = playlists.Where(x => !dbPlaylistsToModifyIds.Contains(x.Id));
                var dbPlaylistsToDelete = db.PlaylistEntities.Where(x => !playlistIds.Contains(x.Id));


                //modyfikujemy stare
                foreach (var entity in dbPlaylistsToModify)
                {
                    // Always finds a match, since the entity was selected by an id from this list.
                    // With duplicate incoming ids, the first one wins.
                    var editedPlaylist = playlists.Find(x => x.Id == entity.Id);
                    entity.Name = editedPlaylist.Name;
                    entity.Properties = editedPlaylist.Properties;
                    entity.FiltrationBlocked = editedPlaylist.BlockFiltration ? 1 : 0;
                }

                //dodajemy nowe
                foreach (var playlist in playlistsToAdd)
                {
                    // Enumerated before any save, so every incoming id that is not yet stored is
                    // added exactly once.
                    var playlistEntity = playlist.GetEntity();
                    db.PlaylistEntities.Add(playlistEntity);
                    somethingAdded = true;
                }

                // The keys are separate entities that are never added to the context. The code
                // below reads only their Id to find and change links.
                var playlistFilesKeyValuePairs = playlists.ToDictionary(x => x.GetEntity(), y => y.FileIds);

                //dodajemy pliki do playlist
                foreach (var playlistFilesKeyValuePair in playlistFilesKeyValuePairs)
                {
                    // The id list goes into the query, so only ids that exist as media rows get a
                    // link, and unknown ids are skipped.
                    var dbFiles = db.MediaEntities.Where(x => playlistFilesKeyValuePair.Value.Any(y => y == x.FileId));
                    foreach (var dbMedia in dbFiles)
                    {
                        InsertMediaToPlaylist(playlistFilesKeyValuePair.Key, dbMedia, db);
                    }
                    // After adding, any linked file not in the incoming list is unlinked. Each
                    // removal saves at once through the private RemoveMediaFromPlaylist.
                    var jsonPlaylistFileIds = new HashSet<long>(playlistFilesKeyValuePair.Value);
                    var dbPlaylistFiles = GetPlaylistFiles(playlistFilesKeyValuePair.Key.Id, db);
                    foreach (var dbPlaylistMedia in dbPlaylistFiles)
                    {
                        if (!jsonPlaylistFileIds.Contains(dbPlaylistMedia.FileId))
                        {
                            RemoveMediaFromPlaylist(playlistFilesKeyValuePair.Key, dbPlaylistMedia, db);
                        }
                    }
                }

                // Count runs one query, and RemoveRange enumerates the same query again to mark
                // those playlists deleted.
                if (dbPlaylistsToDelete.Count() > 0)
                {
                    somethingAdded = true;
                }
                db.PlaylistEntities.RemoveRange(dbPlaylistsToDelete);
                db.ChangeTracker.DetectChanges();
                db.SaveChanges();
                return somethingAdded;
            }
        }

        #endregion playlist with files

        /// <summary>
        /// Upserts by Id: existing climates take the incoming values and new ones are added.
        /// Climates missing from the list are left untouched.
        /// </summary>
        public static void AddMusicClimates(List<MusicClimateEntity> musicClimates)
        {
            using (var db = new MediaSyncDbContext())
            {
                foreach (var climate in musicClimates)
                {
                    var dbClimate = db.MusicClimateEntities.Find(climate.Id);
                    if (dbClimate != null)
                    {
                        db.Entry(dbClimate).CurrentValues.SetValues(climate);
                    }
                    else
                    {
                        db.MusicClimateEntities.Add(climate);
                    }
                }

                db.SaveChanges();
            }
        }

        public static List<MusicClimateEntity> GetMusicClimates()
        {
            using (var db = new MediaSyncDbContext())
            {
                var climates = db.MusicClimateEntities.ToList();
                return climates;
            }
        }

        /// <summary>
        /// Clears the table and inserts the given layers, both in one SaveChanges; an empty list
        /// leaves the table empty.
        /// </summary>
        public static void ReplaceSpecialLayerMessages(List<SpecialLayerEntity> specialLayers)
        {
            using (var db = new MediaSyncDbContext())
            {
                db.SpecialLayerEntities.RemoveRange(db.SpecialLayerEntities);
                specialLayers.ForEach(x => db.SpecialLayerEntities.Add(x));
                db.SaveChanges();
            }
        }

        public static List<SpecialLayerEntity> GetSpecialLayerMessages()
        {
            using (var db = new MediaSyncDbContext())
            {
                var layers = db.SpecialLayerEntities.ToList();
                return layers;
            }
        }

        #region PlayDay

        /// <summary>
        /// Replaces all play days in one SaveChanges, building each row with GetEntity.
        /// </summary>
        public static void ReplacePlayDays(List<PlayDayJSON> playDays)
        {
            using (var db = new MediaSyncDbContext())
            {
                db.PlayDayEntities.RemoveRange(db.PlayDayEntities);

                foreach (var playDay in playDays)
                {
                    var entity = playDay.GetEntity();
                    db.PlayDayEntities.Add(entity);
                }

                db.SaveChanges();
            }
        }

        /// <summary>
        /// True when the counts differ or any pair differs under IsEqual. Stored rows are sorted by
        /// DayOfWeek and incoming ones by Day.Id, then compared by position, so the pairing needs
        /// both keys to order days the same way.
        /// </summary>
        public static bool DidPlayDaysChanged(List<PlayDayJSON> playDays)
        {
            using (var db = new MediaSyncDbContext())
            {
                var dbPlayDays = db.PlayDayEntities.OrderBy(x => x.DayOfWeek).ToList();

                if (dbPlayDays.Count != playDays.Count)
                {
                    return true;
                }

                var orderedPlayDays = playDays.OrderBy(x => x.Day.Id);

                for (int i = 0; i < playDays.Count; i++)
                {
                    var playDayJSON = orderedPlayDays.ElementAt(i);
                    var playDayEntity = dbPlayDays.ElementAt(i);
                    if (!playDayJSON.IsEqual(playDayEntity))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public static List<PlayDayEntity> GetPlayDays()    
        {
            using (var db = new MediaSyncDbContext())
            {
                var days = db.PlayDayEntities.ToList();
                return days;
            }
        }
        #endregion PlayDay

        #region VolumeLayers

        /// <summary>
        /// Replaces all volume layers in one SaveChanges; an empty list clears them.
        /// </summary>
        public static void ReplaceVolumeLayers(List<VolumeLayerEntity> volumeLayers)
        {
            using (var db = new MediaSyncDbContext())
            {
                db.VolumeLayerEntities.RemoveRange(db.VolumeLayerEntities);

                foreach (var volumeLayer in volumeLayers)
                {
                    db.VolumeLayerEntities.Add(volumeLayer);
                }

                db.SaveChanges();
            }
        }

        /// <summary>
        /// Both lists are sorted by DayOfWeek then StartTime and compared pairwise on day, start
        /// time and volume only. Example: stored (Mon 08:00 40) against incoming (Mon 08:00 50)
        /// gives true at index 0.
        /// </summary>
        public static bool DidVolumeLayersChanged(List<VolumeLayerEntity> volumeLayers)
        {
            using (var db = new MediaSyncDbContext())
            {
                var dbVolumeLayers = db.VolumeLayerEntities.OrderBy(x => x.DayOfWeek).ThenBy(x => x.StartTime).ToList();

                if (dbVolumeLayers.Count != volumeLayers.Count)
                {
                    return true;
                }


                var orderedVolumeLayers = volumeLayers.OrderBy(x => x.DayOfWeek).ThenBy(x => x.StartTime).ToList();

                for (int i = 0; i < orderedVolumeLayers.Count; i++)
                {
                    var volumeLayer = orderedVolumeLayers[i];
                    var dbVolumeLayer = dbVolumeLayers[i];
                    if (volumeLayer.DayOfWeek != dbVolumeLayer.DayOfWeek || volumeLayer.StartTime != dbVolumeLayer.StartTime || volumeLayer.Volume != dbVolumeLayer.Volume)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public static List<VolumeLayerEntity> GetVolumeLayers()
        {
            using (var db = new MediaSyncDbContext())
            {
                var layers = db.VolumeLayerEntities.ToList();
                return layers;
            }
        }

        #endregion VolumeLayers

        #region Likes
        /// <summary>
        /// Queues one row; Type is 1 for a like and 0 otherwise.
        /// </summary>
        public static void InsertLike(string fileName, bool like)
        {
            using (var db = new MediaSyncDbContext())
            {
                var likeEntity = new LikeQueueEntity() 
                { 
                    FileName = fileName,
                    Type = like ? 1 : 0
                };
                db.LikeQueueEntities.Add(likeEntity);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Sorted by Id ascending, so the last item's Id can be passed to RemoveLikes.
        /// </summary>
        public static List<LikeQueueEntity> GetLikes()
        {
            using (var db = new MediaSyncDbContext())
            {
                var likes = db.LikeQueueEntities.OrderBy(x => x.Id).ToList();
                return likes;
            }
        }

        /// <summary>
        /// Deletes every queued like up to and including maxId; likes queued later have higher ids
        /// and stay.
        /// </summary>
        public static void RemoveLikes(long maxId)
        {
            using (var db = new MediaSyncDbContext())
            {
                var dbLikes = db.LikeQueueEntities.Where(x => x.Id <= maxId);
                db.LikeQueueEntities.RemoveRange(dbLikes);
                db.SaveChanges();
            }
        }
        #endregion Likes
    }
}
