/*
 * Tests how MediaPlayerService picks tracks, using a real test database and one-byte files on
 * disk. Each test stores music and playlist 1 through DbAdapter, writes files for the tracks that
 * should count as present, and reads FileIds from GetNextTrack. The service is created without
 * running its constructor. Its private playlistManager is reached by reflection so Dislike and
 * Clock can be called directly. The constructor writes the settings of a valid, activated device.
 * Dispose deletes the written files, reloads Settings.Default to drop every change, and disposes
 * the database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Velverix.MediaSync.WpfClient40.Code;
using Velverix.MediaSync.WpfClient40.Database;
using Velverix.MediaSync.WpfClient40.Models;
using Velverix.MediaSync.WpfClient40.Properties;
using WpfClientDB.Entities;
using Xunit;

namespace MediaSync.Tests
{
    public class PlaylistTests : IDisposable
    {
        /// <summary>
        /// Kept apart from the music ids 1 to 12, so an announced message is easy to tell from a
        /// track.
        /// </summary>
        private const long MessageId = 100;
        /// <summary>
        /// LastDate and ValidityDate are stored as tick counts encrypted with this cipher.
        /// </summary>
        private static readonly SimpleCipher Cipher = new SimpleCipher();

        private readonly TestDatabase database = new TestDatabase();
        /// <summary>
        /// A new GUID for each test instance keeps the written file names from clashing with other
        /// tests or leftover files.
        /// </summary>
        private readonly string prefix = "playlist-tests-" + Guid.NewGuid().ToString("N") + "-";
        private readonly List<string> files = new List<string>();
        /// <summary>
        /// Collects the MediaPlayerError values raised through StopError.
        /// </summary>
        private readonly List<MediaPlayerError> errors = new List<MediaPlayerError>();

        public PlaylistTests()
        {
            // What an activated device's update leaves: validation on, valid until tomorrow.
            Settings.Default.DateValidation = true;
            // The last date was a day ago and validity ends a day ahead, so now falls inside the
            // window. ExpiredDeviceIsRefusedBeforeAnyTrack moves ValidityDate one minute into the
            // past.
            Settings.Default.LastDate = Cipher.Encrypt(DateTime.Now.AddDays(-1).Ticks.ToString());
            Settings.Default.ValidityDate = Cipher.Encrypt(DateTime.Now.AddDays(1).Ticks.ToString());
            Settings.Default.DefaultPlaylistId = 1;
            Settings.Default.PrefFilter = false;
        }

        public void Dispose()
        {
            files.ForEach(File.Delete);
            // Reload discards the unsaved changes this class and its tests made to
            // Settings.Default.
            Settings.Default.Reload();
            database.Dispose();
        }

        [Fact]
        public void DefaultPlaylistPlaysEachPresentFileOncePerRound()
        {
            // Five files are in the playlist but only four exist on disk. Twelve draws split into
            // three rounds of four, each round holding 1 to 4 exactly once in some order; file 5
            // never plays.
            Music(Songs(1, 2, 3, 4, 5));
            Playlist(1, 2, 3, 4, 5);
            Present(1, 2, 3, 4);

            var tracks = Play(Service(), 12);

            for (int round = 0; round < 3; round++)
            {
                Assert.Equal(new long[] { 1, 2, 3, 4 }, tracks.Skip(round * 4).Take(4).OrderBy(id => id));
            }
        }

        [Fact]
        public void PlaylistZeroPlaysTheFavourites()
        {
            Music(Songs(1, 2, 3, 4));
            Playlist(1, 2, 3, 4);
            Present(1, 2, 3, 4);
            DbAdapter.SetAsFavourites(new List<long> { 2, 3 });
            // Playlist id 0 takes the favourites instead of playlist 1: over 6 draws only files 2
            // and 3 appear.
            Settings.Default.DefaultPlaylistId = 0;

            Assert.Equal(new long[] { 2, 3 }, Play(Service(), 6).Distinct().OrderBy(id => id));
        }

        /// <summary>
        /// Songs are (id, type, climate): 1(1,1), 2(2,1), 3(2,2), 4(2,3), 5(1,3). Type index 1
        /// keeps type 2, giving {2,3,4}. Index -1 with mask 1|4 applies no type filter and keeps
        /// climates 1 and 3, giving {1,2,4,5}. Both filters together give {2,4}, and
        /// BlockFiltration ignores them all.
        /// </summary>
        [Theory]
        [InlineData(1, 0, false, new long[] { 2, 3, 4 })]
        [InlineData(-1, 1 | 4, false, new long[] { 1, 2, 4, 5 })]
        [InlineData(1, 1 | 4, false, new long[] { 2, 4 })]
        [InlineData(1, 1 | 4, true, new long[] { 1, 2, 3, 4, 5 })]
        public void PreferenceFiltersNarrowTheListUnlessThePlaylistBlocksThem(int typeIndex, int climateMask, bool blocked, long[] expected)
        {
            Music(new List<MediaEntity> { Song(1, 1, 1), Song(2, 2, 1), Song(3, 2, 2), Song(4, 2, 3), Song(5, 1, 3) });
            Playlist(blocked, 1, 2, 3, 4, 5);
            Present(1, 2, 3, 4, 5);
            Settings.Default.PrefFilter = true;
            Settings.Default.PrefFilterTypeCheck = true;
            Settings.Default.PrefFilterTypeList = typeIndex;
            Settings.Default.PrefFilterClimateCheck = true;
            Settings.Default.PrefFilterClimateMultiList = climateMask;

            Assert.Equal(expected, Play(Service(), 10).Distinct().OrderBy(id => id));
        }

        [Fact]
        public void MediaLayerPutsOneOfItsTracksAfterEveryTwoMainTracks()
        {
            // With HowOftenMedia 2 and a window around now, draws 2, 5, 8 and 11 (0-based) come
            // from the layer, alternating 11 and 12. All the others come from playlist files 1 to
            // 4.
            var tracks = Play(WithMediaLayer(DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1)), 12);

            Assert.Equal(new long[] { 11, 12, 11, 12 }, tracks.Where((id, i) => i % 3 == 2));
            Assert.All(tracks.Where((id, i) => i % 3 != 2), id => Assert.InRange(id, 1, 4));
        }

        [Fact]
        public void OutOfDateMediaLayerPutsNone()
        {
            // The window ended yesterday, so the layer adds nothing.
            var tracks = Play(WithMediaLayer(DateTime.Now.AddDays(-3), DateTime.Now.AddDays(-1)), 12);

            Assert.All(tracks, id => Assert.InRange(id, 1, 4));
        }

        [Fact]
        public void MessageLayerIsAnnouncedAfterEveryMinuteOfTicks()
        {
            var service = WithMessageLayer(oncePlay: false);

            // HowOftenMinutes is 1, and over 250 Clock calls the message comes at calls 120 and
            // 240, i.e. once every 120 calls.
            Assert.Equal(new[] { 120, 240 }, Announcements(service, 250));
        }

        [Fact]
        public void OnceOnlyMessageIsNotAnnouncedAgainOnceInTheHistory()
        {
            var service = WithMessageLayer(oncePlay: true);

            Assert.Equal(new[] { 120 }, Announcements(service, 120));
            // Reporting the message as started puts it in the history, so a OncePlay message is
            // not announced in the next 250 calls.
            service.StartedPlaying(DbAdapter.GetMessage().Single());
            Assert.Empty(Announcements(service, 250));
        }

        [Fact]
        public void DislikeRemovesTheTrack()
        {
            Music(Songs(1, 2, 3, 4));
            Playlist(1, 2, 3, 4);
            Present(1, 2, 3, 4);
            var service = Service();
            // This first track is disliked through the manager. The next nine draws must avoid it
            // and cover the other three files.
            var disliked = service.GetNextTrack(true);

            Manager(service).Dislike(disliked);

            var tracks = Play(service, 9);
            Assert.DoesNotContain(disliked.FileId, tracks);
            Assert.Equal(3, tracks.Distinct().Count());
        }

        [Fact]
        public void ExpiredDeviceIsRefusedBeforeAnyTrack()
        {
            Music(Songs(1, 2));
            Playlist(1, 2);
            Present(1, 2);
            Settings.Default.ValidityDate = Cipher.Encrypt(DateTime.Now.AddMinutes(-1).Ticks.ToString());

            // An expired ValidityDate makes the very first GetNextTrack throw NOT_ACTIVE.
            Assert.Equal(UpdateExceptionCode.NOT_ACTIVE, Assert.Throws<UpdateException>(() => Service().GetNextTrack(false)).Code);
        }

        [Fact]
        public void PlaylistWhoseFilesAreAllMissingGivesNull()
        {
            Music(Songs(1, 2));
            Playlist(1, 2);

            // No file is on disk, so the result is null and no StopError is raised.
            Assert.Null(Service().GetNextTrack(false));
            Assert.Empty(errors);
        }

        [Fact]
        public void MissingDefaultPlaylistReportsEmptyPlaylist()
        {
            Music(Songs(1, 2));
            Playlist(1, 2);
            Present(1, 2);
            Settings.Default.DefaultPlaylistId = 7;

            // Playlist 7 does not exist, so the result is null and exactly one EmptyPlaylist error
            // is raised.
            Assert.Null(Service().GetNextTrack(false));
            Assert.Equal(new[] { MediaPlayerError.EmptyPlaylist }, errors);
        }

        private MediaPlayerService WithMediaLayer(DateTime start, DateTime end)
        {
            Music(Songs(1, 2, 3, 4, 11, 12));
            Playlist(1, 2, 3, 4);
            Present(1, 2, 3, 4, 11, 12);
            Schedule(new MediaLayerJSON { StartDate = start, EndDate = end, HowOftenMedia = 2, FileIds = new List<long> { 11, 12 } });
            return Service();
        }

        private MediaPlayerService WithMessageLayer(bool oncePlay)
        {
            Music(Songs(1));
            DbAdapter.ReplaceMessage(new List<MediaEntity> { Song(MessageId) });
            Playlist(1);
            Present(1, MessageId);
            // StartStopDays 127 is 1+2+4+8+16+32+64, every day bit set.
            Schedule(message: new MessageLayerJSON { FileId = MessageId, HowOftenMinutes = 1, OncePlay = oncePlay, StartStopDays = 127 });
            var service = Service();
            // The first track is taken before returning, so Announcements reads the manager the
            // service holds after that call.
            Assert.Equal(1, service.GetNextTrack(false).FileId);
            return service;
        }

        private MediaEntity Song(long id, long? type = null, long? climate = null)
        {
            return new MediaEntity { FileId = id, FileName = prefix + id + ".mp3", MusicType = type, MusicClimate = climate };
        }

        private List<MediaEntity> Songs(params long[] ids)
        {
            return ids.Select(id => Song(id)).ToList();
        }

        private static void Music(List<MediaEntity> songs)
        {
            DbAdapter.ReplaceMusic(songs);
        }

        private static void Playlist(params long[] ids)
        {
            Playlist(false, ids);
        }

        private static void Playlist(bool blocked, params long[] ids)
        {
            DbAdapter.ReplacePlaylists(new List<PlaylistJSON>
            {
                new PlaylistJSON { Id = 1, Name = "Main", BlockFiltration = blocked, FileIds = ids.ToList() }
            });
        }

        private static void Schedule(MediaLayerJSON media = null, MessageLayerJSON message = null)
        {
            DbAdapter.ReplaceSchedule(new Schedule
            {
                MediaLayer = media == null ? new List<MediaLayerJSON>() : new List<MediaLayerJSON> { media },
                MessageLayer = message == null ? new List<MessageLayerJSON>() : new List<MessageLayerJSON> { message }
            });
        }

        private void Present(params long[] ids)
        {
            foreach (long id in ids)
            {
                // GetPathFromFileName gives the path under which the service looks for the file,
                // so writing there makes the track present.
                string path = (prefix + id + ".mp3").GetPathFromFileName();
                // One zero byte is enough here; these tests never read the content.
                File.WriteAllBytes(path, new byte[1]);
                files.Add(path);
            }
        }

        private MediaPlayerService Service()
        {
            // GetUninitializedObject skips the constructor, so every field starts at its default
            // value.
            var service = (MediaPlayerService)RuntimeHelpers.GetUninitializedObject(typeof(MediaPlayerService));
            service.StopError += (sender, error, message) => errors.Add(error);
            return service;
        }

        private static List<long> Play(MediaPlayerService service, int count)
        {
            // Reads FileId of every result, so Play is used only where a track is expected on
            // every draw.
            return Enumerable.Range(0, count).Select(i => service.GetNextTrack(false).FileId).ToList();
        }

        private static PlaylistManager Manager(MediaPlayerService service)
        {
            // playlistManager is private, so a rename of that field breaks these tests at run
            // time, not at compile time.
            return (PlaylistManager)typeof(MediaPlayerService)
                .GetField("playlistManager", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(service);
        }

        /// <summary>
        /// Ticks the manager the service built, as MediaPlayerService.Clock does; handing the
        /// message on to FadingMediaPlayer.Announce needs WPF, so the ticks at which a message
        /// was announced are returned instead.
        /// </summary>
        private static List<int> Announcements(MediaPlayerService service, int ticks)
        {
            var manager = Manager(service);
            var announced = new List<int>();
            for (int tick = 1; tick <= ticks; tick++)
            {
                // Clock gives the message due on this call, or null when none is due.
                var message = manager.Clock();
                if (message != null)
                {
                    Assert.Equal(MessageId, message.FileId);
                    announced.Add(tick);
                }
            }
            return announced;
        }
    }
}
