/*
 * Keeps the device in sync with a REST server: it authorizes, fetches an update package, writes
 * each section into the local database and settings, downloads media, and reports likes, history,
 * file stats, logs and system info back. DoWork drives one pass. It calls Authorize,
 * PostQueuedLikes and GetUpdate in that order, applies every non-null section of the update, saves
 * settings, refreshes the views and raises UpdateCompleted. It then downloads files through
 * FileManager if allowed, posts history, and finally checks validity. Settings.Default is the
 * shared state: token, hashes, playlist id and encrypted tick dates live there. The static cipher
 * encrypts and decrypts the secret and date values. Each request is built by GetRestClient, and
 * the device id, token and update calls pass their responses through CheckResponseErrors, which
 * turns failures into UpdateException codes.
 */
using RestSharp;
using Velverix.MediaSync.WpfClient40.Database;
using Velverix.MediaSync.WpfClient40.Models;
using Velverix.MediaSync.WpfClient40.Properties;
using Velverix.MediaSync.WpfClient40.Version;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Hardcodet.Wpf.TaskbarNotification;
using System.Threading.Tasks;
using WpfClientDB.Entities;
using System.IO;
using System.Reflection;
using System.Windows.Threading;

namespace Velverix.MediaSync.WpfClient40.Code
{
    /// <summary>
    /// Instance members run one update pass against a given MainWindow. Static members are single
    /// server calls that other parts of the client can invoke without an instance.
    /// </summary>
    class UpdateManager
    {
        /// <summary>
        /// Besides normal logging, PostLogs walks this logger's repository to find the rolling log
        /// file it uploads.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly MainWindow mainWindow;
        /// <summary>
        /// DoWork resets this before each download phase, so FileDownloading shows its balloon at
        /// most once per phase.
        /// </summary>
        private bool showedDownloadBalloon;

        /// <summary>
        /// Sent as the updateType parameter of every update request built in GetUpdate.
        /// </summary>
        public static readonly int UPDATE_TYPE = 2;
        /// <summary>
        /// Shared by all static methods: it decrypts the stored password and device id, and
        /// encrypts the device id and the LastDate and ValidityDate tick strings.
        /// </summary>
        private static SimpleCipher cipher = new SimpleCipher();

        /// <summary>
        /// Captured at the very start of DoWork, before any table is replaced, so it describes the
        /// state before this update. It is true when at least one video or slideshow layer was
        /// playable.
        /// </summary>
        public static bool IsAnythingToPlayBeforeUpdate;

        public UpdateManager(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
        }

        /// <summary>
        /// Runs one full update pass synchronously. downloadFiles may be switched off by the
        /// server's download hours. UpdateExceptions from authorization, the update request or the
        /// final validity check are not caught here and reach the caller.
        /// </summary>
        public void DoWork(bool downloadFiles)
        {
            IsAnythingToPlayBeforeUpdate = DbAdapter.AnyVideoLayerToPlay() || DbAdapter.AnySlideshowLayerToPlay();

            mainWindow.playerView.Message = Localization.Update;

            // May register a device id first. Throws NO_CREDENTIALS when username, password, or
            // both device id and PIN are missing.
            string token = Authorize();

            // Queued likes are posted with the fresh token. A non-200 status leaves them queued
            // for a later pass.
            PostQueuedLikes(token);

            Update update = GetUpdate(token);

            // Stored as encrypted ticks of the current time. CheckValidity throws TIME_BACKWARDS
            // if it later finds the clock earlier than this value.
            Settings.Default.LastDate = cipher.Encrypt(DateTime.Now.Ticks.ToString());

            // NewVersionName holds the offered version only when the server flags a new version
            // and that version is strictly newer than the running one. In every other case it is
            // cleared, so an older offer does not linger.
            if (update.NewVersion)
            {
                AppVersion currentVersion = AppVersion.CurrentVersion;
                AppVersion updateVersion = new AppVersion(update.Version);
                if (updateVersion.IsNewerThan(currentVersion))
                {
                    Settings.Default.NewVersionName = update.Version;
                }
                else
                {
                    Settings.Default.NewVersionName = string.Empty;
                }
            }
            else
            {
                Settings.Default.NewVersionName = string.Empty;
            }

            FileManager fileManager = new FileManager(this);
            // Set by every section that changes what is displayed. At the end it makes the player,
            // playlist and filter views reload the schedule.
            bool refreshView = false;

            if (update.MusicClimates != null)
            {
                DbAdapter.AddMusicClimates(update.MusicClimates);
            }

            // A null list means the server sent nothing for this section. The stored music is then
            // loaded into update.MediaList, so the playlist lookup, download, cleanup and log
            // counts further down still have a list to work with.
            if (update.MediaList != null)
            {
                DbAdapter.ReplaceMusic(update.MediaList);
                refreshView = true;
            }
            else
            {
                update.MediaList = DbAdapter.GetMusic();
            }

            // Same rule as for music: when no messages are sent, the stored ones are reused.
            if (update.MessageList != null)
            {
                DbAdapter.ReplaceMessage(update.MessageList);
                refreshView = true;
            }
            else
            {
                update.MessageList = DbAdapter.GetMessage();
            }

            if (update.VideoFiles != null)
            {
                // Files without a fileId are dropped, because the entity takes fileId.Value. For
                // example, three files where one id is null store two rows.
                DbAdapter.ReplaceVideos(update.VideoFiles.files.Where(x => x.fileId != null)
                    .Select(x => new MediaEntity
                    {
                        Title = x.title,
                        FileId = x.fileId.Value,
                        FileName = x.fileName,
                        OriginalName = x.originalName,
                        Hash = x.hash
                    }).ToList());
                refreshView = true;
            }

            if (update.ImageFiles != null)
            {
                // Same mapping and null-id filter as for videos, applied to slideshow images.
                DbAdapter.ReplaceImages(update.ImageFiles.files.Where(x => x.fileId != null)
                    .Select(x => new MediaEntity
                    {
                        Title = x.title,
                        FileId = x.fileId.Value,
                        FileName = x.fileName,
                        OriginalName = x.originalName,
                        Hash = x.hash
                    }).ToList());
                refreshView = true;
            }

            // Once favorites have arrived, GetFavoriteMedia is cleared, so GetUpdate stops sending
            // getFavorites=true.
            if (update.FavoriteMedia != null)
            {
                DbAdapter.SetAsFavourites(update.FavoriteMedia);
                Settings.Default.GetFavoriteMedia = false;
            }

            // These three hashes are what GetUpdate sends on the next pass. HashCode is always
            // overwritten, while the video and image hashes keep their previous values when their
            // section is absent.
            Settings.Default.HashCode = update.HashCode;
            Settings.Default.VideoHashCode = update.VideoFiles?.hash ?? Settings.Default.VideoHashCode;
            Settings.Default.ImageHashCode = update.ImageFiles?.hash ?? Settings.Default.ImageHashCode;

            if (update.VideoSchedule != null)
            {
                DbAdapter.ReplaceVideoSchedule(update.VideoSchedule);
            }

            if (update.Schedule != null)
            {
                // If the local default playlist was edited later than the server's copy, the local
                // choice wins. It is written into the received schedule and posted back.
                // PostDevicePlaylist authorizes again before sending.
                if (update.Schedule.EditDefaultPlaylistDate < Settings.Default.PlaylistEditDate)
                {
                    long updatedDefaultPlaylistId = Settings.Default.DefaultPlaylistId;
                    update.Schedule.DefaultPlaylist = updatedDefaultPlaylistId;
                    PostDevicePlaylist(updatedDefaultPlaylistId);
                }

                // The schedule is rewritten when an earlier section already changed data, or when
                // CheckSchedule reports that the stored schedule differs from the received one.
                if (refreshView
                    || !DbAdapter.CheckSchedule(update.Schedule))
                {
                    DbAdapter.ReplaceSchedule(update.Schedule);
                    refreshView = true;
                    // A new default playlist is considered only when its id differs from the
                    // current setting.
                    if (update.Schedule.DefaultPlaylist != Settings.Default.DefaultPlaylistId)
                    {
                        PlaylistJSON updatedPlaylist = update.Playlists.Where(p => p.Id == update.Schedule.DefaultPlaylist).First();
                        if (updatedPlaylist != null)
                        {
                            // File ids in MediaList must be unique, and every id of the playlist
                            // must appear among them. Otherwise ToDictionary or the indexer below
                            // throws.
                            Dictionary<long, string> medias = update.MediaList.ToDictionary(m => m.FileId, m => m.FileName);
                            var fileNames = updatedPlaylist.FileIds.Select(id => medias[id]).ToList();
                            // Evaluated only if the first two conditions below hold. It returns
                            // true as soon as one playlist file exists at its local path.
                            Func<bool> isAnyPlaylistFileDownloaded = () =>
                            {
                                foreach (string fileName in fileNames)
                                {
                                    if (System.IO.File.Exists(fileName.GetPathFromFileName()))
                                    {
                                        return true;
                                    }
                                }
                                return false;
                            };

                            // The switch is held back only when the playlist has non-empty
                            // properties, media is currently playing, and none of its files is on
                            // disk yet. In that case the current media keeps playing and
                            // DefaultPlaylistId is left unchanged.
                            if (updatedPlaylist.Properties != PlaylistJSON.EMPTY
                                && mainWindow.playerView.IsMediaPlayerPlaying()
                                && !isAnyPlaylistFileDownloaded.Invoke())
                            {
                                Log.Debug("playlist change blocked!");
                            }

                            else
                            {
                                // Adopting the new playlist turns off the preference filter and
                                // its climate and type checks before the new id is stored.
                                Settings.Default.PrefFilter = false;
                                Settings.Default.PrefFilterClimateCheck = false;
                                Settings.Default.PrefFilterTypeCheck = false;

                                Settings.Default.DefaultPlaylistId = update.Schedule.DefaultPlaylist;
                            }
                        }
                    }
                }

                // Reached when nothing so far forced a refresh. The stored files of the default
                // playlist are compared with the server's list after sorting both, so only a
                // change in membership triggers a refresh. Example: stored [3,1] and received
                // [1,3] match; [1,3] and [1,4] do not.
                if(!refreshView)
                {
                    // Check if playlist is actually the same as default one
                    List<long> currentDefaultPlaylistIds = DbAdapter.GetPlaylistFiles(update.Schedule.DefaultPlaylist).Select(x => x.FileId).ToList();
                    currentDefaultPlaylistIds.Sort();
                    PlaylistJSON newDefaultPlaylist = update.Playlists.FirstOrDefault(x => x.Id == update.Schedule.DefaultPlaylist);

                    if (newDefaultPlaylist != null)
                    {
                        // This sorts the server's list in place, so the same playlist inside
                        // update.Playlists is later stored with its ids in ascending order.
                        newDefaultPlaylist.FileIds.Sort();
                        if (!currentDefaultPlaylistIds.SameItemsSameOrder(newDefaultPlaylist.FileIds))
                        {
                            refreshView = true;
                        }
                    }
                }

                // Volume layers are replaced only when the database reports a difference. The
                // timers are then rebuilt through the window's Dispatcher, which runs the call on
                // the window's thread.
                if(update.Schedule.VolumeLayer != null)
                {
                    List<VolumeLayerEntity> newVolumeLayers = update.Schedule.GetVolumeLayerEntities();

                    if (DbAdapter.DidVolumeLayersChanged(newVolumeLayers))
                    {
                        Log.Debug("volumeLayers changed");
                        DbAdapter.ReplaceVolumeLayers(newVolumeLayers);

                        this.mainWindow.Dispatcher.Invoke(() =>
                        {
                            this.mainWindow.UpdateTimers();
                        });
                    }
                }
            }

            // ReplacePlaylists reports whether anything changed, and only a change forces a
            // refresh.
            if (update.Playlists != null)
            {
                if (DbAdapter.ReplacePlaylists(update.Playlists))
                {
                    refreshView = true;
                }
            }

            if (update.SpecialLayers != null)
            {
                DbAdapter.ReplaceSpecialLayerMessages(update.SpecialLayers);
            }

            if (update.DeviceSettings != null)
            {
                // The frequency, history and date-validation flags are taken as sent. PostHistory
                // and CheckValidity read the last two later in this pass.
                Settings.Default.UpdateFrequency = update.DeviceSettings.FrequencyUpdate;
                Settings.Default.PostHistory = update.DeviceSettings.UpdateHistory;
                Settings.Default.DateValidation = update.DeviceSettings.ValidationDate;

                // Uploads the current rolling log file with the token already obtained, so it does
                // not authorize again.
                if (update.DeviceSettings.SendLogs)
                {
                    PostLogs(token);
                }

                List<PlayDayJSON> newPlayDays;
                // Without start/stop, an empty list is compared and stored, which removes any
                // earlier play days once the database reports the change.
                if (update.DeviceSettings.HaveStartStop)
                {
                    newPlayDays = update.DeviceSettings.DeviceDaysPlay;
                }
                else
                {
                    newPlayDays = new List<PlayDayJSON>();
                }

                if (DbAdapter.DidPlayDaysChanged(newPlayDays))
                {
                    Log.Debug("startStopDays changed");
                    DbAdapter.ReplacePlayDays(newPlayDays);

                    this.mainWindow.Dispatcher.Invoke(() =>
                    {
                        this.mainWindow.UpdateTimers();
                    });
                }

                // Only the first download window is used. For 08:00–18:00, downloading is skipped
                // before 08:00 or after 18:00. For a window crossing midnight such as 22:00–06:00,
                // it is skipped only between 06:00 and 22:00. Equal start and end never block
                // downloads.
                if (update.DeviceSettings.DownloadHours != null)
                {
                    PlayDayJSON playDay = update.DeviceSettings.DownloadHours.FirstOrDefault();
                    TimeSpan now = DateTime.Now.TimeOfDay;

                    if (playDay.StartTime < playDay.EndTime)
                    {
                        if (now < playDay.StartTime || now > playDay.EndTime)
                        {
                            downloadFiles = false;
                        }
                    }
                    else
                    {
                        if (now < playDay.StartTime && now > playDay.EndTime)
                        {
                            downloadFiles = false;
                        }
                    }
                }
            }

            // The server's expiration is stored as encrypted ticks. An inactive device overwrites
            // it with zero ticks, so CheckValidity returns false whenever DateValidation is on.
            Settings.Default.ValidityDate = cipher.Encrypt(update.ExpirationDate.Ticks.ToString());

            if (!update.IsActive)
            {
                long ticks = 0;
                Settings.Default.ValidityDate = cipher.Encrypt(ticks.ToString());
                refreshView = true;
            }

            // The server decides whether switching to other playlists is blocked. The flag is
            // stored as sent.
            Settings.Default.BlockPlaylistChange = update.BlockOtherPlaylist;

            // Saved before the views refresh and the downloads start, so everything received so
            // far persists even if the download phase throws.
            Settings.Default.Save();

            if (refreshView)
            {
                mainWindow.playerView.ScheduleChanged();
                mainWindow.playlistView.ScheduleChanged();
                mainWindow.filterView.ScheduleChanged();
            }

            mainWindow.CloseFirstUpdateDialog(Localization.DownloadingFiles);
            // Raised with null sender and arguments once the database and settings are updated,
            // which is before any file is downloaded.
            UpdateCompleted(null, null);

            if (downloadFiles)
            {
                showedDownloadBalloon = false;

                // Files of the default playlist are queued first (see SortMediaToDownload). The
                // returned counts feed the file stats and the debug log.
                int mediaUpdated = fileManager.UpdateMediaFiles(SortMediaToDownload(update), mainWindow);

                int messageUpdated = fileManager.UpdateMediaFiles(update.MessageList, mainWindow);

                // Only scheduled videos and slideshows that have an interval or an order are
                // downloaded. Null image ids inside slideshows are skipped.
                var videoIds = update.VideoSchedule.items.video
                                     .Where(x => x.minutesInterval != null || x.order != null)
                                     .Select(x => x.id)
                                     .ToList();

                var imageIds = update.VideoSchedule.items.slideshows
                                     .Where(x => x.minutesInterval != null || x.order != null)
                                     .SelectMany(x => x.images.Where(y => y != null).Select(y => y.Value))
                                     .ToList();

                var videoMedias = DbAdapter.GetVideoMediaEntitiesBy(videoIds);

                var imageMedias = DbAdapter.GetImageMediaEntitiesBy(imageIds);


                fileManager.UpdateMediaFiles(imageMedias, mainWindow);

                fileManager.UpdateMediaFiles(videoMedias, mainWindow);

                mainWindow.playerView.Message = Localization.Update;

                // CleanFiles receives the same music, message, image and video lists that were
                // just passed to UpdateMediaFiles.
                fileManager.CleanFiles(update.MediaList, update.MessageList, videoMedias, imageMedias);

                // Only the music count is reported to the server; the message count is logged but
                // not sent.
                PostFileStats(mediaUpdated);

                // Logs the two update counts over the total number of music and message entries.
                // For example, 10 + 2 out of 12 + 3 entries logs "12/15".
                Log.Debug($"Downloaded {mediaUpdated + messageUpdated}/{update.MediaList.Count + update.MessageList.Count}");
            }

            List<HistoryEntity> unsentHistory = DbAdapter.GetNotSentHistories();

            Log.Debug("UpdateTask: done");

            // History goes out only when DeviceSettings arrived in this update with UpdateHistory
            // on, and at least one unsent entry exists.
            if (update.DeviceSettings != null && update.DeviceSettings.UpdateHistory && unsentHistory.Count > 0)
            {
                PostHistory(token, unsentHistory);
            }

            // Checked last, after the new LastDate and ValidityDate were written. An expired or
            // deactivated device therefore throws NOT_ACTIVE after all data has been stored, and
            // UpdateDone is not reached.
            if (!CheckValidity())
            {
                Log.Warn("No longer valid");
                throw new UpdateException(Localization.NotActiveDevice, UpdateExceptionCode.NOT_ACTIVE);
            }

            Settings.Default.Save();

            mainWindow.UpdateDone(update);
        }

        #region PublicMethods

        /// <summary>
        /// Static bridge that lets other classes raise VideoMediaDownloaded, with a null sender and
        /// empty arguments.
        /// </summary>
        public static void FileDownloaded()
        {
            VideoMediaDownloaded(null, new EventArgs());
        }

        /// <summary>
        /// Each request gets a new client for the host URL. A proxy is set only when both server
        /// and port are non-empty, joined as "server:port".
        /// </summary>
        public static RestClient GetRestClient()
        {
            RestClient client = new RestClient(VersionInfo.HostUrl);
            if (!string.IsNullOrEmpty(Settings.Default.ProxyServer) && !string.IsNullOrEmpty(Settings.Default.ProxyPort))
            {
                WebProxy proxy = new WebProxy(Settings.Default.ProxyServer + ":" + Settings.Default.ProxyPort);
                client.Proxy = proxy;
            }
            return client;
        }

        /// <summary>
        /// Credentials come from settings, with the password and device id decrypted. Without a
        /// device id, the PIN registers one, and PostSystemInfo is then sent once the token is
        /// known. The stored token is tried first. Only an AUTHORIZATION failure leads to a new
        /// login, and any other UpdateException propagates.
        /// </summary>
        public static string Authorize()
        {
            string username = Settings.Default.Username;
            string password = cipher.Decrypt(Settings.Default.Password);
            string deviceId = cipher.Decrypt(Settings.Default.DeviceId);
            string pin = Settings.Default.Pin;

            bool deviceIdChanged = false;

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                throw new UpdateException(Localization.NoCredentials, UpdateExceptionCode.NO_CREDENTIALS);

            if (string.IsNullOrEmpty(deviceId))
            {
                if (string.IsNullOrEmpty(pin))
                    throw new UpdateException(Localization.NoCredentials, UpdateExceptionCode.NO_CREDENTIALS);

                deviceId = GetDeviceId(username, password, pin);
                deviceIdChanged = true;
            }

            string token = null;

            try
            {
                token = CheckToken();
            }
            catch (UpdateException ex)
            {
                if (ex.Code != UpdateExceptionCode.AUTHORIZATION)
                    throw ex;
                token = GetToken(username, password, deviceId);
            }

            if (deviceIdChanged)
            {
                PostSystemInfo();
            }

            return token;
        }

        /// <summary>
        /// The device id is stored encrypted and saved immediately, so later calls to Authorize
        /// skip registration.
        /// </summary>
        private static string GetDeviceId(string user, string pass, string pin)
        {
            RestClient client = GetRestClient();
            RestRequest request = new RestRequest("deviceid");
            request.AddParameter("login", user);
            request.AddParameter("password", pass);
            request.AddParameter("pin", pin);

            // CheckResponseErrors throws before Data is read, so the line below only runs when
            // Data is present.
            var response = client.Execute<OperationResult<DeviceResponse>>(request);
            var body = response.Data;
            CheckResponseErrors(body);

            string deviceId = response.Data.Data.Message;

            Settings.Default.DeviceId = cipher.Encrypt(deviceId);
            Settings.Default.Save();

            return deviceId;
        }

        private static string GetToken(string login, string pass, string deviceId)
        {
            Log.Debug("Getting new token...");

            RestClient client = GetRestClient();
            // The device id is part of the request path, while login and password are parameters.
            RestRequest request = new RestRequest("token\\" + deviceId);
            request.AddParameter("login", login);
            request.AddParameter("password", pass);

            var response = client.Execute<OperationResult<DeviceResponse>>(request);
            var body = response.Data;
            CheckResponseErrors(body);

            string token = body.Data.Message;

            Settings.Default.Token = token;
            Settings.Default.Save();

            Log.Debug("Token received");

            return token;
        }

        /// <summary>
        /// Validates the stored token. If the server returns a value in Message, that value
        /// replaces the token; otherwise the old token is kept and saved again. An error response
        /// surfaces as AUTHORIZATION through CheckResponseErrors, which Authorize catches.
        /// </summary>
        private static string CheckToken()
        {
            RestClient client = GetRestClient();
            RestRequest request = new RestRequest("token");

            string token = Settings.Default.Token;
            request.AddParameter("token", token);
            Log.Debug("Checking token...");

            var response = client.Execute<OperationResult<DeviceResponse>>(request);
            var body = response.Data;
            CheckResponseErrors(body);

            if (body.Data.Message != null)
            {
                token = body.Data.Message;
            }
            Settings.Default.Token = token;
            Settings.Default.Save();
            Log.Debug("Token received");
            return token;
        }

        /// <summary>
        /// With no media stored locally, hashCode is sent as 1 instead of the saved value. The
        /// video and image hashes are always sent as saved.
        /// </summary>
        private static Update GetUpdate(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                throw new UpdateException(Localization.NoCredentials, UpdateExceptionCode.NO_CREDENTIALS);
            }

            long hash = Settings.Default.HashCode;
            if (DbAdapter.GetMediaCount() == 0)
                hash = 1;

            long videoHash = Settings.Default.VideoHashCode;
            long imageHash = Settings.Default.ImageHashCode;

            RestClient client = GetRestClient();
            RestRequest request = new RestRequest("update");
            request.AddParameter("hashCode", hash);
            request.AddParameter("token", token);
            request.AddParameter("version", "Windows " + VersionInfo.VersionWithRevision);
            request.AddParameter("updateType", UPDATE_TYPE);
            request.AddParameter("videoHashCode", videoHash);
            request.AddParameter("imageHashCode", imageHash);
            // Favorites are requested only while GetFavoriteMedia is set. DoWork clears it once
            // they arrive.
            if (Settings.Default.GetFavoriteMedia)
            {
                request.AddParameter("getFavorites", true);
            }

            Log.Debug("hashCode: " + hash + ", videoHashCode: " + videoHash + ", imageHashcode: " + imageHash + ", version: " + VersionInfo.VersionWithRevision);
            var response = client.Execute<OperationResult<Update>>(request);
            var body = response.Data;

            CheckResponseErrors(body);

            return body.Data;
        }

        /// <summary>
        /// Does nothing without a token. Entries are marked sent only on HTTP 200 with no error
        /// flag; otherwise they stay unsent and are picked up by a later pass.
        /// </summary>
        private static void PostHistory(string token, List<HistoryEntity> list)
        {
            if (string.IsNullOrEmpty(token))
                return;

            RestClient client = GetRestClient();
            RestRequest request = new RestRequest("History?token=" + token, Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(list.GetJSON());
            var response = client.Execute<OperationResult<DeviceResponse>>(request);

            if (response.StatusCode == HttpStatusCode.OK && !response.Data.IsError)
            {
                DbAdapter.SetSentHistory(list);
            }
        }

        /// <summary>
        /// The extension is removed before sending, so the server receives only the base name. Any
        /// exception, including from Authorize, stores the like locally for PostQueuedLikes to send
        /// later.
        /// </summary>
        public static void PostLike(string fileNameWithExtension, bool like)
        {
            string fileName = Path.GetFileNameWithoutExtension(fileNameWithExtension);
            try
            {
                string token = Authorize();

                RestClient client = GetRestClient();
                RestRequest request = new RestRequest("FavoriteMedia");
                request.AddParameter("fileName", fileName);
                request.AddParameter("like", like);
                request.AddParameter("token", token);

                client.Execute<OperationResult<DeviceResponse>>(request);
            }
            catch
            {
                DbAdapter.InsertLike(fileName, like);
            }
        }


        /// <summary>
        /// A queued Type of 1 is sent as a like and any other value as a dislike. On HTTP 200,
        /// RemoveLikes receives the largest id of the batch just sent.
        /// </summary>
        public static void PostQueuedLikes(string token)
        {
            List<LikeQueueEntity> list = DbAdapter.GetLikes();

            if (list.Count > 0)
            {
                IList<MediaFavorite> likeList = list.Select(x => new MediaFavorite(x.FileName, x.Type == 1)).ToList();
                RestClient client = GetRestClient();
                RestRequest request = new RestRequest("FavoriteMedia?token=" + token, Method.POST);
                request.RequestFormat = DataFormat.Json;
                request.AddBody(likeList);
                var response = client.Execute<OperationResult<DeviceResponse>>(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    DbAdapter.RemoveLikes(list.Max(x => x.Id));
                }
            }
        }

        /// <summary>
        /// Uses the stored token without authorizing and sends newId as playlistId to the same
        /// Playlist endpoint as PostDevicePlaylist. The response is not checked.
        /// </summary>
        public static void PostDeviceId(int newId)
        {
            string token = Settings.Default.Token;
            RestClient client = GetRestClient();
            RestRequest request = new RestRequest("Playlist");
            request.AddParameter("playlistId", newId);
            request.AddParameter("token", token);
            client.Execute<OperationResult<DeviceResponse>>(request);
        }

        /// <summary>
        /// Sends the decision on a special layer with the stored token. The id goes into the path,
        /// and the response is not checked.
        /// </summary>
        public static void PostSpecialLayer(long id, bool accept)
        {
            string token = Settings.Default.Token;
            RestClient client = GetRestClient();
            RestRequest request = new RestRequest("SpecialLayer\\" + id);
            request.AddParameter("accept", accept);
            request.AddParameter("token", token);
            client.Execute<OperationResult<DeviceResponse>>(request);
        }

        /// <summary>
        /// Sends the tutorial message id in the path with the stored token, without checking the
        /// response.
        /// </summary>
        public static void PostTutorialMessage(long id)
        {
            string token = Settings.Default.Token;
            RestClient client = GetRestClient();
            RestRequest request = new RestRequest("TutorialMessage\\" + id);
            request.AddParameter("token", token);
            client.Execute<OperationResult<DeviceResponse>>(request);
        }

        /// <summary>
        /// Reports the number of downloaded files with the stored token. DoWork passes only the
        /// music count.
        /// </summary>
        public static void PostFileStats(int filesDownloaded)
        {
            string token = Settings.Default.Token;
            RestClient client = GetRestClient();
            RestRequest request = new RestRequest("FileStats");
            request.AddParameter("token", token);
            request.AddParameter("filesDownloaded", filesDownloaded);
            client.Execute<OperationResult<DeviceResponse>>(request);
        }

        /// <summary>
        /// A 200 status returns normally. A transport failure rethrows RestSharp's exception. Any
        /// other status becomes a CONNECTION UpdateException whose message carries the status name,
        /// for example "NotFound".
        /// </summary>
        public async Task TestConnection()
        {
            var client = GetRestClient();
            var request = new RestRequest("TestConnection");

            var response = await client.ExecuteTaskAsync(request);

            if (response.StatusCode == HttpStatusCode.OK) return;

            if (response.ErrorException != null)
            {
                throw response.ErrorException;
            }

            string message = string.Format("{0}, status: \"{1}\"", Localization.NoConnection, response.StatusCode.ToString());
            throw new UpdateException(message, UpdateExceptionCode.CONNECTION);
        }

        /// <summary>
        /// Unlike PostDeviceId, this authorizes first, so it may refresh the token or register the
        /// device.
        /// </summary>
        public static void PostDevicePlaylist(long playlistId)
        {
            string token = Authorize();
            RestClient client = GetRestClient();
            RestRequest request = new RestRequest("Playlist");
            request.AddParameter("playlistId", playlistId);
            request.AddParameter("token", token);
            client.Execute<OperationResult<DeviceResponse>>(request);
        }

        /// <summary>
        /// Authorizes only when no token is passed. The whole file of the first rolling file
        /// appender is read into memory and uploaded under a random GUID name.
        /// </summary>
        public static void PostLogs(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                token = Authorize();
            }

            log4net.Appender.RollingFileAppender rollingFileAppender =
            Log.Logger.Repository.GetAppenders().OfType<log4net.Appender.RollingFileAppender>().FirstOrDefault();
            string fileName = rollingFileAppender.File;

            byte[] fileData = File.ReadAllBytes(fileName);
            Guid guid = Guid.NewGuid();

            RestClient client = GetRestClient();
            RestRequest request = new RestRequest("Log?token=" + token, Method.POST);
            request.AddFile("file", fileData, guid.ToString(), "application/octet-stream");
            client.Execute<OperationResult<DeviceResponse>>(request);
        }

        /// <summary>
        /// Does nothing without a stored token. The token is sent both in the query string and
        /// inside the JSON body.
        /// </summary>
        public static void PostSystemInfo()
        {
            string token = Settings.Default.Token;

            if (string.IsNullOrEmpty(token))
                return;

            RestClient client = GetRestClient();

            RestRequest request = new RestRequest("SystemInfo?token=" + token, Method.POST);

            request.RequestFormat = DataFormat.Json;

            SystemInfo systemInfo = new SystemInfo();
            systemInfo.Token = token;
            systemInfo.Info = App.GetSystemInfo();

            request.AddBody(systemInfo);

            client.Execute<OperationResult<DeviceResponse>>(request);
        }

        #endregion

        /// <summary>
        /// Orders update.MediaList so files of the default playlist come first and the rest follow,
        /// each group keeping its original order. Example: media [A(1), B(2), C(3)] with default
        /// playlist {3,1} gives [A, C, B]. Without a matching playlist, the list is returned
        /// unchanged.
        /// </summary>
        private static List<MediaEntity> SortMediaToDownload(Update update)
        {
            PlaylistJSON defaultPlaylist = update.Playlists.Where(x => x.Id == update.Schedule.DefaultPlaylist).FirstOrDefault();

            if (defaultPlaylist != null)
            {
                HashSet<long> defaultPlaylistSet = new HashSet<long>(defaultPlaylist.FileIds);

                List<MediaEntity> list = update.MediaList.Where(x => defaultPlaylistSet.Contains(x.FileId)).ToList();
                list.AddRange(update.MediaList.Where(x => !defaultPlaylistSet.Contains(x.FileId)));

                return list;
            }
            else
            {
                return update.MediaList;
            }
        }


        #region HELPERS

        /// <summary>
        /// Returns true without checks when DateValidation is off. An empty decrypted string is
        /// read as tick zero. A clock earlier than LastDate throws TIME_BACKWARDS instead of
        /// returning false. Otherwise the device is valid while now is before the expiration date.
        /// </summary>
        public static bool CheckValidity()
        {
            if (Settings.Default.DateValidation)
            {
                string validityTicksString = cipher.Decrypt(Settings.Default.ValidityDate);
                DateTime expirationDate = new DateTime(validityTicksString != "" ? long.Parse(validityTicksString) : 0);

                string lastTicksString = cipher.Decrypt(Settings.Default.LastDate);
                DateTime lastDate = new DateTime(lastTicksString != "" ? long.Parse(lastTicksString) : 0);

                DateTime now = DateTime.Now;

                if (now < lastDate)
                {
                    throw new UpdateException(Localization.DateChangedMessage, UpdateExceptionCode.TIME_BACKWARDS);
                }

                return now < expirationDate;
            }
            else
            {
                return true;
            }
        }



        /// <summary>
        /// The order of checks matters. A null body means no connection. An inactive device is
        /// reported as NOT_ACTIVE even when the response is also an error. Only after that do an
        /// error flag or missing data become AUTHORIZATION, which Authorize treats as a cue to log
        /// in again. The inactive case also clears ValidityDate in memory without saving.
        /// </summary>
        private static void CheckResponseErrors<T>(OperationResult<T> body)
            where T : DeviceResponse
        {
            if (body == null)
            {
                throw new UpdateException(Localization.NoConnection, UpdateExceptionCode.CONNECTION);
            }

            if (body.Data != null && !body.Data.IsActive)
            {
                Settings.Default.ValidityDate = "";
                throw new UpdateException(Localization.NotActiveDevice, UpdateExceptionCode.NOT_ACTIVE);
            }

            if (body.IsError || body.Data == null)
            {
                Log.Warn("Update error: " + body.Message);
                throw new UpdateException(Localization.AuthorizationError, UpdateExceptionCode.AUTHORIZATION);
            }
        }

        #endregion

        #region NOTIFICATIONS

        /// <summary>
        /// Shows the tray balloon at most once per download phase. DoWork resets the flag before
        /// downloading.
        /// </summary>
        public void FileDownloading()
        {
            if (!showedDownloadBalloon)
            {
                showedDownloadBalloon = true;
                mainWindow.mediaSyncNotifyIcon.ShowBalloonTip(Localization.DownloadingFiles, Localization.Update, BalloonIcon.Info);
            }
        }

        #endregion

        #region EVENTS

        /// <summary>
        /// Raised by DoWork with null sender and arguments after database and settings are updated.
        /// </summary>
        public static event EventHandler UpdateCompleted;

        /// <summary>
        /// Raised only through FileDownloaded.
        /// </summary>
        public static event EventHandler VideoMediaDownloaded;

        #endregion

        #region CLASSES
        /// <summary>
        /// Item of the JSON body posted by PostQueuedLikes. Its property names are serialized as
        /// the field names.
        /// </summary>
        public class MediaFavorite
        {
            public string fileName { get; set; }
            public bool like { get; set; }

            public MediaFavorite(string fileName, bool like)
            {
                this.fileName = fileName;
                this.like = like;
            }
        }
        #endregion
    }
}
