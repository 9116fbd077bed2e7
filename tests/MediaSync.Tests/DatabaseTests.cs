/*
 * Tests the client's database layer: the SQLite migration initializer and DbAdapter's replace,
 * compare and queue methods for music, playlists, schedules, history, likes, play days, volume
 * layers and the video schedule. Each test opens a TestDatabase for the length of a using block
 * and makes its DbAdapter or MediaSyncDbContext calls inside it. Settings.Default is shared by
 * every test in the process. Tests that change it save the old value first and put it back in a
 * finally block. Small builders at the end turn plain ids into the entities and JSON objects the
 * adapter takes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velverix.MediaSync.WpfClient40.Code;
using Velverix.MediaSync.WpfClient40.Database;
using Velverix.MediaSync.WpfClient40.Models;
using Velverix.MediaSync.WpfClient40.Properties;
using WpfClientDB;
using WpfClientDB.Entities;
using Xunit;

namespace MediaSync.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Checks the migration history in three steps. A new database holds exactly versions 1 to
        /// 4. Running the initializer again adds nothing. After the history rows are deleted,
        /// running it again restores 1 to 4 with no duplicates.
        /// </summary>
        [Fact]
        public void NewDatabaseRecordsEveryMigrationOnceAndResumesAfterAnEmptyHistory()
        {
            using (var database = new TestDatabase())
            using (var context = new MediaSyncDbContext())
            {
                // These versions are already present before this test calls the initializer, so
                // opening the new database has recorded every migration.
                Assert.Equal(new long[] { 1, 2, 3, 4 }, context.SchemaInfoEntities.Select(x => x.Version).ToArray());
                new SqliteChangesInitializer(context).InitializeDatabase();
                // The count is still 4, so an initializer run on an up-to-date database adds no
                // rows.
                Assert.Equal(4, context.SchemaInfoEntities.Count());

                // A start stopped between a script and its history row leaves the history empty.
                context.SchemaInfoEntities.RemoveRange(context.SchemaInfoEntities);
                // Without SaveChanges the rows would still be in the database the initializer
                // queries, and the empty-history case would not be reached.
                context.SaveChanges();
                new SqliteChangesInitializer(context).InitializeDatabase();
                // The history is rebuilt to exactly 1, 2, 3, 4 in order, so an empty history does
                // not stop later starts.
                Assert.Equal(new long[] { 1, 2, 3, 4 }, context.SchemaInfoEntities.Select(x => x.Version).ToArray());
            }
        }

        /// <summary>
        /// Replaces music {1, 2} with {1, 3}. File 2 no longer comes back from GetMusic, file 1
        /// takes the new title, and file 1's favourite flag survives the replace.
        /// </summary>
        [Fact]
        public void ReplaceMusicDeactivatesMissingFilesUpdatesListedOnesAndKeepsFavourites()
        {
            using (new TestDatabase())
            {
                DbAdapter.ReplaceMusic(Medias(1, 2));
                // Marked between the two replaces. The incoming MediaEntity for file 1 does not
                // set IsFavourite, so the check below shows that the stored flag is kept rather
                // than overwritten.
                DbAdapter.SetAsFavourites(new List<long> { 1 });

                var update = Medias(1, 3);
                update[0].Title = "New title";
                DbAdapter.ReplaceMusic(update);

                var music = DbAdapter.GetMusic().OrderBy(x => x.FileId).ToList();
                Assert.Equal(new long[] { 1, 3 }, music.Select(x => x.FileId));
                Assert.Equal("New title", music[0].Title);
                // IsFavourite is numeric: 1 for file 1, and 0 for file 3, which arrived new in the
                // second replace.
                Assert.Equal(1, music[0].IsFavourite);
                Assert.Equal(0, music[1].IsFavourite);
            }
        }

        /// <summary>
        /// Checks four things about ReplacePlaylists: links only to known music, leaves playlists
        /// marked EMPTY out of GetAllPlaylists, drops playlists missing from a later call, and
        /// returns whether the set of playlists changed.
        /// </summary>
        [Fact]
        public void ReplacePlaylistsLinksServerFilesListsNormalOnesAndReportsAddedOrDeletedPlaylists()
        {
            using (new TestDatabase())
            {
                DbAdapter.ReplaceMusic(Medias(1, 2, 3));

                var empty = Playlist(30);
                empty.Properties = PlaylistJSON.EMPTY;
                // Playlist 10 lists file 99, which is not in the music. The call still succeeds,
                // and playlist 10 ends up linked to {1, 2} only.
                Assert.True(DbAdapter.ReplacePlaylists(new List<PlaylistJSON> { Playlist(10, 1, 2, 99), Playlist(20, 3), empty }));
                Assert.Equal(new long[] { 1, 2 }, PlaylistFileIds(10));
                Assert.Equal(new long[] { 3 }, PlaylistFileIds(20));
                // Playlist 30 was sent with Properties EMPTY, yet only 10 and 20 are listed.
                Assert.Equal(new long[] { 10, 20 }, DbAdapter.GetAllPlaylists().Select(x => x.Id).OrderBy(x => x));

                var renamed = Playlist(10, 2, 3);
                renamed.Name = "Renamed";
                // Playlists 20 and 30 are left out this time, so the call reports a change.
                // Playlist 10's name and files are replaced in the same call.
                Assert.True(DbAdapter.ReplacePlaylists(new List<PlaylistJSON> { renamed }));
                Assert.Equal(new long[] { 2, 3 }, PlaylistFileIds(10));
                Assert.Equal("Renamed", DbAdapter.GetPlaylist(10).Name);
                // GetPlaylist gives null for a playlist the latest replace dropped.
                Assert.Null(DbAdapter.GetPlaylist(20));

                // Same id and files, but the name goes from "Renamed" back to "Playlist 10". The
                // call returns false, so a new name alone does not count as a change.
                Assert.False(DbAdapter.ReplacePlaylists(new List<PlaylistJSON> { Playlist(10, 2, 3) }));
            }
        }

        /// <summary>
        /// CheckSchedule compares an incoming schedule with the one ReplaceSchedule stored. It
        /// returns true only when the two match.
        /// </summary>
        [Fact]
        public void CheckScheduleComparesWithTheReplacedSchedule()
        {
            // Saved and restored in finally because other tests read this shared setting.
            var defaultPlaylistId = Settings.Default.DefaultPlaylistId;
            try
            {
                using (new TestDatabase())
                {
                    // Matches the DefaultPlaylist of 7 that NewSchedule builds.
                    Settings.Default.DefaultPlaylistId = 7;
                    DbAdapter.ReplaceMusic(Medias(1, 2));
                    // Stores message file 100 so the message layer in NewSchedule refers to a
                    // known file.
                    DbAdapter.ReplaceMessage(Medias(100));
                    DbAdapter.ReplaceSchedule(NewSchedule(new List<long> { 1, 2 }, 30));

                    // Identical content gives true. One music id fewer gives false, and message
                    // minutes 45 instead of 30 gives false. So the comparison looks at layer file
                    // ids and layer fields, not just at how many layers there are.
                    Assert.True(DbAdapter.CheckSchedule(NewSchedule(new List<long> { 1, 2 }, 30)));
                    Assert.False(DbAdapter.CheckSchedule(NewSchedule(new List<long> { 1 }, 30)));
                    Assert.False(DbAdapter.CheckSchedule(NewSchedule(new List<long> { 1, 2 }, 45)));

                    var layers = new List<MediaLayerEntity> { new MediaLayerEntity { Id = 1 }, new MediaLayerEntity { Id = 2 } };
                    // SameIds ignores order: {1, 2} against {2, 1} is true, and against {1} it is
                    // false.
                    Assert.True(layers.SameIds(new List<MediaLayerEntity> { new MediaLayerEntity { Id = 2 }, new MediaLayerEntity { Id = 1 } }));
                    Assert.False(layers.SameIds(new List<MediaLayerEntity> { new MediaLayerEntity { Id = 1 } }));
                }
            }
            finally
            {
                Settings.Default.DefaultPlaylistId = defaultPlaylistId;
            }
        }

        /// <summary>
        /// With PostHistory on, a history row waits in GetNotSentHistories until SetSentHistory is
        /// called. With it off, a new row is still stored but already has Sent = 1, so it is never
        /// queued.
        /// </summary>
        [Fact]
        public void HistoryIsQueuedUntilSentUnlessPostingIsOff()
        {
            var postHistory = Settings.Default.PostHistory;
            try
            {
                using (new TestDatabase())
                {
                    DbAdapter.ReplaceMusic(Medias(1));
                    // Set explicitly because the saved value may be either.
                    Settings.Default.PostHistory = true;
                    DbAdapter.InsertHistory(new HistoryEntity { Date = 1000, FileId = 1 });

                    var notSent = DbAdapter.GetNotSentHistories();
                    Assert.Equal(1000, Assert.Single(notSent).Date);
                    // The list GetNotSentHistories returned is passed back to mark exactly those
                    // rows.
                    DbAdapter.SetSentHistory(notSent);
                    Assert.Empty(DbAdapter.GetNotSentHistories());

                    Settings.Default.PostHistory = false;
                    DbAdapter.InsertHistory(new HistoryEntity { Date = 2000, FileId = 1 });
                    Assert.Empty(DbAdapter.GetNotSentHistories());
                    using (var context = new MediaSyncDbContext())
                    {
                        // A fresh context reads the row straight from the database, showing the
                        // insert was stored as sent rather than skipped.
                        Assert.Equal(1, context.HistoryEntities.Single(x => x.Date == 2000).Sent);
                    }
                }
            }
            finally
            {
                Settings.Default.PostHistory = postHistory;
            }
        }

        /// <summary>
        /// RemoveLikes takes the highest id that was read. A like inserted after GetLikes, here
        /// c.mp3, must survive the removal.
        /// </summary>
        [Fact]
        public void RemoveLikesKeepsLikesQueuedAfterMaxId()
        {
            using (new TestDatabase())
            {
                DbAdapter.InsertLike("a.mp3", true);
                DbAdapter.InsertLike("b.mp3", false);
                var likes = DbAdapter.GetLikes();
                // Likes come back in insertion order, with Type 1 for a like and 0 for a dislike.
                Assert.Equal(new[] { "a.mp3:1", "b.mp3:0" }, likes.Select(x => x.FileName + ":" + x.Type));

                DbAdapter.InsertLike("c.mp3", true);
                // The id passed is b.mp3's, from the earlier read. c.mp3 was inserted after that
                // read and is expected to remain.
                DbAdapter.RemoveLikes(likes.Last().Id);

                Assert.Equal("c.mp3", Assert.Single(DbAdapter.GetLikes()).FileName);
            }
        }

        /// <summary>
        /// Both change checks compare contents regardless of order.
        /// </summary>
        [Fact]
        public void PlayDaysAndVolumeLayersReportWhetherTheyChanged()
        {
            using (new TestDatabase())
            {
                DbAdapter.ReplacePlayDays(new List<PlayDayJSON> { PlayDay(1, 16), PlayDay(2, 16) });
                // Same two days in the other order: no change. Day 2 ending at 18 instead of 16:
                // change. One day fewer: change.
                Assert.False(DbAdapter.DidPlayDaysChanged(new List<PlayDayJSON> { PlayDay(2, 16), PlayDay(1, 16) }));
                Assert.True(DbAdapter.DidPlayDaysChanged(new List<PlayDayJSON> { PlayDay(1, 16), PlayDay(2, 18) }));
                Assert.True(DbAdapter.DidPlayDaysChanged(new List<PlayDayJSON> { PlayDay(1, 16) }));

                // Volume(1, 8, 5) means day 1, start 8:00 stored as 28,800,000 ms, volume 5.
                // Swapping the two entries is no change, but volume 6 instead of 7 at 12:00 is.
                DbAdapter.ReplaceVolumeLayers(new List<VolumeLayerEntity> { Volume(1, 8, 5), Volume(1, 12, 7) });
                Assert.False(DbAdapter.DidVolumeLayersChanged(new List<VolumeLayerEntity> { Volume(1, 12, 7), Volume(1, 8, 5) }));
                Assert.True(DbAdapter.DidVolumeLayersChanged(new List<VolumeLayerEntity> { Volume(1, 8, 5), Volume(1, 12, 6) }));
            }
        }

        [Fact]
        public void ReplaceVideoScheduleStoresVideosSlideshowsAndRssInOrder()
        {
            using (new TestDatabase())
            {
                DbAdapter.ReplaceVideos(Medias(500, 501));
                DbAdapter.ReplaceImages(Medias(600, 601));
                // The RSS list mixes ordered items with one that has no order, and the slideshow's
                // image list contains a null.
                DbAdapter.ReplaceVideoSchedule(new VideoScheduleJSON
                {
                    items = new VideoScheduleJSON.ItemsJSON
                    {
                        video = new List<VideoScheduleJSON.VideoJSON>
                        {
                            new VideoScheduleJSON.VideoJSON { id = 500, order = 1, mute = true },
                            new VideoScheduleJSON.VideoJSON { id = 501, order = 2 }
                        },
                        slideshows = new List<VideoScheduleJSON.SlideshowJSON>
                        {
                            new VideoScheduleJSON.SlideshowJSON { interval = 5, order = 3, images = new List<long?> { 600, null, 601 } }
                        },
                        rss = new List<VideoScheduleJSON.RssJSON>
                        {
                            new VideoScheduleJSON.RssJSON { text = "second", order = 2 },
                            new VideoScheduleJSON.RssJSON { text = "hidden" },
                            new VideoScheduleJSON.RssJSON { text = "first", order = 1 }
                        }
                    }
                });

                var videos = DbAdapter.GetVideoLayerEntities().OrderBy(x => x.Order).ToList();
                // Medias sets FileName to the id as text, so "500:True" reads as video 500, muted.
                // Video 501 never set mute and defaults to false.
                Assert.Equal(new[] { "500:True", "501:False" }, videos.Select(x => x.MediaEntity.FileName + ":" + x.Mute));

                var slideshow = Assert.Single(DbAdapter.GetSlideshowsLayerEntities());
                Assert.Equal(5, slideshow.Interval);
                // The null among 600, null, 601 is dropped, leaving two image rows.
                Assert.Equal(new[] { "600", "601" }, slideshow.SlideshowsImagesLayerEntities.Select(x => x.MediaEntity.FileName).OrderBy(x => x));

                // Sent as order 2, no order, order 1. Without any sorting here the result is
                // "first", "second", so RSS comes back by order and the unordered item is left
                // out.
                Assert.Equal(new[] { "first", "second" }, DbAdapter.GetRssLayerEntities().Select(x => x.Text));

                // A schedule whose video list is missing is refused whole: the stored one stays.
                DbAdapter.ReplaceVideoSchedule(new VideoScheduleJSON
                {
                    items = new VideoScheduleJSON.ItemsJSON
                    {
                        slideshows = new List<VideoScheduleJSON.SlideshowJSON>(),
                        rss = new List<VideoScheduleJSON.RssJSON>()
                    }
                });
                // Video, slideshow and RSS rows all stay as before, even though this schedule sent
                // empty slideshow and RSS lists.
                Assert.Equal(2, DbAdapter.GetVideoLayerEntities().Count);
                Assert.Single(DbAdapter.GetSlideshowsLayerEntities());
                Assert.Equal(new[] { "first", "second" }, DbAdapter.GetRssLayerEntities().Select(x => x.Text));
            }
        }

        /// <summary>
        /// FileName is the id as text, and Title is "Title " plus the id, so tests can map names
        /// back to ids.
        /// </summary>
        private static List<MediaEntity> Medias(params long[] fileIds)
        {
            return fileIds.Select(id => new MediaEntity { FileId = id, FileName = id.ToString(), Title = "Title " + id }).ToList();
        }

        /// <summary>
        /// Every playlist built here is NORMAL. A test sets EMPTY itself where it needs one.
        /// </summary>
        private static PlaylistJSON Playlist(long id, params long[] fileIds)
        {
            return new PlaylistJSON { Id = id, Name = "Playlist " + id, Properties = PlaylistJSON.NORMAL, FileIds = fileIds.ToList() };
        }

        private static long[] PlaylistFileIds(long playlistId)
        {
            return DbAdapter.GetPlaylistFiles(playlistId).Select(x => x.FileId).OrderBy(x => x).ToArray();
        }

        /// <summary>
        /// Builds one media layer (from 2020-01-01 UTC, 8:00 to 16:00, HowOftenMedia 3, random
        /// play) and one message layer for file 100. Only musicIds and messageMinutes vary, so a
        /// CheckSchedule difference can be pinned to one of them.
        /// </summary>
        private static Schedule NewSchedule(List<long> musicIds, long messageMinutes)
        {
            return new Schedule
            {
                DefaultPlaylist = 7,
                MediaLayer = new List<MediaLayerJSON>
                {
                    new MediaLayerJSON
                    {
                        StartDate = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                        StartTime = TimeSpan.FromHours(8),
                        EndTime = TimeSpan.FromHours(16),
                        HowOftenMedia = 3,
                        RandomPlay = true,
                        FileIds = musicIds
                    }
                },
                MessageLayer = new List<MessageLayerJSON>
                {
                    new MessageLayerJSON { FileId = 100, HowOftenMedia = 2, HowOftenMinutes = messageMinutes, StartTime = TimeSpan.FromHours(9) }
                }
            };
        }

        private static PlayDayJSON PlayDay(long day, int endHour)
        {
            return new PlayDayJSON { Day = new DayJSON { Id = day }, StartTime = TimeSpan.FromHours(8), EndTime = TimeSpan.FromHours(endHour) };
        }

        private static VolumeLayerEntity Volume(long day, int hour, long volume)
        {
            // StartTime is stored as whole milliseconds; hour 12 becomes 43,200,000.
            return new VolumeLayerEntity { DayOfWeek = day, StartTime = (long)TimeSpan.FromHours(hour).TotalMilliseconds, Volume = volume };
        }
    }
}
