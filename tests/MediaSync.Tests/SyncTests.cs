/*
 * Runs the client's update code end to end against a local HTTP server that each test starts on
 * its own port. The tests cover device registration and token reuse, the refusal cases, parsing of
 * a full update, offline like queueing, validity checks and the connection test. Every test reads
 * and writes Settings.Default, which is shared by the whole process, so UseServer resets each
 * setting the tests touch before a scenario. Register and GetUpdate wrap client calls that cannot
 * be made directly here. FullState supplies the server data that the update assertions trace back
 * to.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MediaSyncServer;
using Velverix.MediaSync.WpfClient40.Code;
using Velverix.MediaSync.WpfClient40.Database;
using Velverix.MediaSync.WpfClient40.Properties;
using Xunit;
using Models = Velverix.MediaSync.WpfClient40.Models;

namespace MediaSync.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// Writes settings in the encrypted form the client reads back, and decrypts what the
        /// client stores; for example, DeviceId is compared only after Decrypt.
        /// </summary>
        private static readonly SimpleCipher Cipher = new SimpleCipher();

        [Fact]
        public void AuthorizeRegistersTheDeviceOnceAndReusesIt()
        {
            using (var server = new MediaSyncStandIn(MediaSyncStandIn.FindFreePort()))
            {
                // Without activation Authorize throws NOT_ACTIVE, as the next test shows, so
                // registration could not finish.
                server.ActivateDevices(DateTime.Today.AddDays(30));
                UseServer(server.BaseUrl);

                string token = Register();

                // Single() also asserts that exactly one device was registered. The stored
                // DeviceId must differ from the raw id and match it only after decryption.
                string deviceId = server.DeviceIds.Single();
                Assert.NotEqual(deviceId, Settings.Default.DeviceId);
                Assert.Equal(deviceId, Cipher.Decrypt(Settings.Default.DeviceId));
                Assert.False(string.IsNullOrEmpty(token));
                Assert.Equal(token, Settings.Default.Token);

                // Called directly rather than through Register: with DeviceId and Token already
                // stored, the call must return the same token without registering a second device.
                Assert.Equal(token, UpdateManager.Authorize());
                Assert.Single(server.DeviceIds);
                Assert.Equal(deviceId, Cipher.Decrypt(Settings.Default.DeviceId));
            }
        }

        [Fact]
        public void AuthorizeRefusesInactiveDevicesAndMissingCredentials()
        {
            using (var server = new MediaSyncStandIn(MediaSyncStandIn.FindFreePort()))
            {
                UseServer(server.BaseUrl);
                // Gives the device a stored expiry 30 days ahead, so the next assertion can show
                // that a NOT_ACTIVE answer clears it to an empty string.
                Settings.Default.ValidityDate = Cipher.Encrypt(DateTime.Today.AddDays(30).Ticks.ToString());

                Assert.Equal(UpdateExceptionCode.NOT_ACTIVE, Assert.Throws<UpdateException>(() => UpdateManager.Authorize()).Code);
                Assert.Equal("", Settings.Default.ValidityDate);

                // Pin and Password are each emptied alone, with UseServer restoring Pin in
                // between, so each missing credential must raise NO_CREDENTIALS by itself.
                Settings.Default.Pin = "";
                Assert.Equal(UpdateExceptionCode.NO_CREDENTIALS, Assert.Throws<UpdateException>(() => UpdateManager.Authorize()).Code);
                UseServer(server.BaseUrl);
                Settings.Default.Password = "";
                Assert.Equal(UpdateExceptionCode.NO_CREDENTIALS, Assert.Throws<UpdateException>(() => UpdateManager.Authorize()).Code);
            }
        }

        [Fact]
        public void GetUpdateReadsTheWholeUpdate()
        {
            DateTime expiration = DateTime.Today.AddDays(30);
            // The usings dispose in reverse order, so the server stops before the temporary
            // database is deleted.
            using (new TestDatabase())
            using (var server = new MediaSyncStandIn(MediaSyncStandIn.FindFreePort(), FullState()))
            {
                server.ActivateDevices(expiration);
                UseServer(server.BaseUrl);

                Models.Update update = GetUpdate(Register());

                Assert.True(update.IsActive);
                Assert.Equal(expiration, update.ExpirationDate);
                Assert.NotEqual(0, update.HashCode);
                // Media keep the server's order of FileId 1 then 2, and the hash is compared with
                // the one the server computed for song-1's content.
                Assert.Equal(new long[] { 1, 2 }, update.MediaList.Select(m => m.FileId));
                Assert.Equal(new[] { "song-1", "Artist", "Pop", server.State.Music[0].Hash },
                    new[] { update.MediaList[0].FileName, update.MediaList[0].Artist, update.MediaList[0].Genre, update.MediaList[0].Hash });
                Assert.Equal(3, update.MediaList[1].MusicClimate);
                Assert.Equal("Opening", update.MessageList.Single().Title);

                Models.PlaylistJSON playlist = update.Playlists.Single();
                Assert.Equal((5L, "Day", true), (playlist.Id, playlist.Name, playlist.BlockFiltration));
                // The playlist keeps its file order 2, 1 as given, not sorted.
                Assert.Equal(new long[] { 2, 1 }, playlist.FileIds);

                Assert.Equal(5, update.Schedule.DefaultPlaylist);
                Models.MediaLayerJSON media = update.Schedule.MediaLayer.Single();
                Assert.Equal((7L, true, TimeSpan.FromHours(8), new DateTime(2030, 1, 2)),
                    (media.Id, media.RandomPlay, media.StartTime.Value, media.StartDate.Value));
                Assert.Equal(new long[] { 1 }, media.FileIds);
                Models.MessageLayerJSON message = update.Schedule.MessageLayer.Single();
                // StartStopDays arrives unchanged as the combined flags from FullState: 1 | 64 =
                // 65.
                Assert.Equal((10L, 30L, 65L), (message.FileId, message.HowOftenMinutes.Value, message.StartStopDays));
                Models.VolumeLayerJSON volume = update.Schedule.VolumeLayer.Single();
                Assert.Equal((2, new TimeSpan(9, 30, 0), 7L), (volume.Days, volume.StartTime, volume.Volume));

                Models.DeviceSettings settings = update.DeviceSettings;
                Assert.Equal((45, true, true), (settings.FrequencyUpdate, settings.ValidationDate, settings.HaveStartStop));
                Models.PlayDayJSON day = settings.DeviceDaysPlay.Single();
                Assert.Equal((4L, TimeSpan.FromHours(8), TimeSpan.FromHours(20)), (day.Day.Id, day.StartTime, day.EndTime));

                // The lower-case members come from the video schedule model as declared; ids,
                // intervals and images are nullable, hence .Value and long?[].
                Models.VideoScheduleJSON.VideoJSON video = update.VideoSchedule.items.video.Single();
                Assert.Equal((20L, true, 15), (video.id.Value, video.mute, video.minutesInterval.Value));
                Assert.Equal(new long?[] { 30 }, update.VideoSchedule.items.slideshows.Single().images);
                Assert.Equal("News", update.VideoSchedule.items.rss.Single().text);
                Assert.NotEqual(0, update.VideoFiles.hash);
                Models.MediaFileJSON file = update.VideoFiles.files.Single();
                Assert.Equal((20L, "clip", server.State.Videos[0].Hash), (file.fileId.Value, file.fileName, file.hash));
                Assert.Equal(30, update.ImageFiles.files.Single().fileId);
            }
        }

        [Fact]
        public void LikesAreQueuedOfflineAndSentLater()
        {
            using (new TestDatabase())
            using (var server = new MediaSyncStandIn(MediaSyncStandIn.FindFreePort()))
            {
                // Nothing listens at this URL, so each PostLike fails to send and is queued in the
                // database. The stored name drops the ".mp3" extension, and true and false become
                // Type 1 and 0.
                UseServer(NoServerUrl());
                UpdateManager.PostLike("song-1.mp3", true);
                UpdateManager.PostLike("song-2.mp3", false);
                Assert.Equal(new[] { ("song-1", 1L), ("song-2", 0L) }, DbAdapter.GetLikes().Select(l => (l.FileName, l.Type)));

                server.ActivateDevices(DateTime.Today.AddDays(30));
                UseServer(server.BaseUrl);
                // Once the server is reachable, the queued likes are sent in insertion order with
                // the registered device id, and the queue must then be empty.
                UpdateManager.PostQueuedLikes(Register());

                string deviceId = server.DeviceIds.Single();
                Assert.Equal(new[] { new LikePost(deviceId, "song-1", true, true), new LikePost(deviceId, "song-2", false, true) },
                    server.Posted<LikePost>());
                Assert.Empty(DbAdapter.GetLikes());
            }
        }

        [Fact]
        public void CheckValidityHonoursExpiryClockAndSetting()
        {
            // CheckValidity needs no server; the call only resets the settings.
            UseServer(NoServerUrl());
            Settings.Default.DateValidation = true;
            // LastDate a day in the past and ValidityDate a day ahead is the valid case.
            Settings.Default.LastDate = Cipher.Encrypt(DateTime.Now.AddDays(-1).Ticks.ToString());
            Settings.Default.ValidityDate = Cipher.Encrypt(DateTime.Now.AddDays(1).Ticks.ToString());
            Assert.True(UpdateManager.CheckValidity());

            // Expiry one minute ago and an empty expiry both give false rather than an exception.
            Settings.Default.ValidityDate = Cipher.Encrypt(DateTime.Now.AddMinutes(-1).Ticks.ToString());
            Assert.False(UpdateManager.CheckValidity());
            Settings.Default.ValidityDate = "";
            Assert.False(UpdateManager.CheckValidity());

            // A LastDate later than now means the clock went backwards, which throws
            // TIME_BACKWARDS instead of returning false.
            Settings.Default.LastDate = Cipher.Encrypt(DateTime.Now.AddDays(1).Ticks.ToString());
            Assert.Equal(UpdateExceptionCode.TIME_BACKWARDS, Assert.Throws<UpdateException>(() => UpdateManager.CheckValidity()).Code);

            // With DateValidation off the result is true, even though LastDate is still in the
            // future and ValidityDate is empty.
            Settings.Default.DateValidation = false;
            Assert.True(UpdateManager.CheckValidity());
        }

        [Fact]
        public async Task TestConnectionNeedsTheServer()
        {
            // Creates the instance without running any constructor; TestConnection then depends
            // only on the settings that UseServer sets.
            var manager = (UpdateManager)RuntimeHelpers.GetUninitializedObject(typeof(UpdateManager));
            using (var server = new MediaSyncStandIn(MediaSyncStandIn.FindFreePort()))
            {
                UseServer(server.BaseUrl);
                await manager.TestConnection();
            }
            // After the server is disposed, a URL with nothing listening must make TestConnection
            // throw.
            UseServer(NoServerUrl());
            await Assert.ThrowsAnyAsync<Exception>(() => manager.TestConnection());
        }

        /// <summary>
        /// Authorize after registering calls PostSystemInfo, which needs WPF (App's base class) and
        /// fails here; DeviceId and Token are stored by then, so the token is read back from them.
        /// </summary>
        private static string Register()
        {
            // Only the missing WPF assembly is caught, so any other FileNotFoundException or
            // failure still fails the test.
            try
            {
                return UpdateManager.Authorize();
            }
            catch (FileNotFoundException e) when (e.FileName.StartsWith("PresentationFramework,"))
            {
                return Settings.Default.Token;
            }
        }

        private static Models.Update GetUpdate(string token)
        {
            // GetUpdate is private, so it is found by name. If it is renamed or made non-static,
            // method is null and the Invoke call throws. Exceptions thrown inside it arrive
            // wrapped in TargetInvocationException.
            MethodInfo method = typeof(UpdateManager).GetMethod("GetUpdate", BindingFlags.NonPublic | BindingFlags.Static);
            return (Models.Update)method.Invoke(null, new object[] { token });
        }

        /// <summary>
        /// Uses a port from FindFreePort with no server started on it, so requests to this URL
        /// fail.
        /// </summary>
        private static string NoServerUrl() => "http://127.0.0.1:" + MediaSyncStandIn.FindFreePort() + "/api/";

        /// <summary>
        /// Clears DeviceId, Token, dates and hash codes so the next Authorize registers anew and no
        /// earlier test's state leaks in. The credentials demo, demo and 1234 are restored, with
        /// the password stored encrypted.
        /// </summary>
        private static void UseServer(string url)
        {
            Settings s = Settings.Default;
            s.CustomServerUrl = url;
            s.ProxyServer = "";
            s.Username = "demo";
            s.Password = Cipher.Encrypt("demo");
            s.Pin = "1234";
            s.DeviceId = "";
            s.Token = "";
            s.ValidityDate = "";
            s.LastDate = "";
            s.DateValidation = true;
            s.HashCode = 0;
            s.VideoHashCode = 0;
            s.ImageHashCode = 0;
            s.GetFavoriteMedia = false;
        }

        /// <summary>
        /// Ids differ across kinds (music 1 and 2, message 10, video 20, image 30, playlist 5,
        /// layer 7), so every assertion in GetUpdateReadsTheWholeUpdate can tell which field it
        /// came from.
        /// </summary>
        private static StandInState FullState()
        {
            return new StandInState
            {
                Music =
                {
                    new MediaFile { FileId = 1, FileName = "song-1", Title = "One", Artist = "Artist", Genre = "Pop", Content = new byte[] { 1 } },
                    new MediaFile { FileId = 2, FileName = "song-2", Title = "Two", MusicClimate = 3, Content = new byte[] { 2 } }
                },
                Messages = { new MediaFile { FileId = 10, FileName = "message-10", Title = "Opening" } },
                Videos = { new MediaFile { FileId = 20, FileName = "clip", Title = "Clip", Content = new byte[] { 3 } } },
                Images = { new MediaFile { FileId = 30, FileName = "picture", Title = "Picture" } },
                Playlists = { new Playlist { Id = 5, Name = "Day", BlockFiltration = true, FileIds = { 2, 1 } } },
                Schedule = new Schedule
                {
                    DefaultPlaylist = 5,
                    MediaLayer =
                    {
                        new MediaLayer { Id = 7, RandomPlay = true, StartDate = new DateTime(2030, 1, 2), StartTime = TimeSpan.FromHours(8), FileIds = { 1 } }
                    },
                    MessageLayer = { new MessageLayer { FileId = 10, HowOftenMinutes = 30, StartStopDays = 1 | 64 } },
                    VolumeLayer = { new VolumeLayer { Days = 2, StartTime = new TimeSpan(9, 30, 0), Volume = 7 } }
                },
                DeviceSettings = new DeviceSettings
                {
                    FrequencyUpdate = 45,
                    ValidationDate = true,
                    HaveStartStop = true,
                    DeviceDaysPlay = { new PlayDay { DayId = 4, StartTime = TimeSpan.FromHours(8), EndTime = TimeSpan.FromHours(20) } }
                },
                VideoSchedule = new VideoSchedule
                {
                    Rss = { new RssItem { Text = "News", Speed = 3 } },
                    Slideshows = { new SlideshowItem { Interval = 5, Order = 1, Images = { 30 } } },
                    Video = { new VideoItem { Id = 20, MinutesInterval = 15, Mute = true } }
                }
            };
        }
    }
}
