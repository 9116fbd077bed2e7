// Stand-in for the MediaSync server, for tests and tries. It answers the REST calls the WPF
// client makes (UpdateManager, FileManager) from the state its caller gives, and records what
// devices post. It is not the real server: no licensing, no real accounts, one account taken from
// the state, and every device stays inactive until code calls ActivateDevices.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;

namespace MediaSyncServer
{
    /// <summary>
    /// Listens on http://127.0.0.1:{port}/api/ and answers one request at a time on a background
    /// thread. JSON answers have the shape {"Data": ..., "IsError": ..., "Message": ...}; Data is
    /// {"Message", "IsActive"} or, for update, the whole Update payload.
    /// </summary>
    public sealed class MediaSyncStandIn : IDisposable
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new WallClockConverter() }
        };

        private readonly HttpListener listener = new HttpListener();
        private readonly Thread thread;
        private readonly object sync = new object();
        private readonly List<string> devices = new List<string>();
        private readonly Dictionary<string, DateTime> activeUntil = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        private readonly List<object> posts = new List<object>();
        private DateTime? accountActivation;

        public MediaSyncStandIn(int port, StandInState state = null)
        {
            Port = port;
            State = state ?? new StandInState();
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            thread = new Thread(Listen) { IsBackground = true, Name = "MediaSyncStandIn" };
            thread.Start();
        }

        public int Port { get; }

        /// <summary>The value for the client's CustomServerUrl setting.</summary>
        public string BaseUrl => "http://127.0.0.1:" + Port + "/api/";

        /// <summary>Read on every request, so it may be changed between client calls.</summary>
        public StandInState State { get; set; }

        public IReadOnlyList<string> DeviceIds { get { lock (sync) return devices.ToList(); } }

        /// <summary>
        /// What devices posted, in arrival order, of one record type: HistoryPost, LikePost,
        /// PlaylistChoice, SpecialLayerAnswer, TutorialAck, FileStatsPost, SystemInfoPost, LogPost.
        /// </summary>
        public IReadOnlyList<T> Posted<T>()
        {
            lock (sync) return posts.OfType<T>().ToList();
        }

        /// <summary>HttpListener cannot take port 0, so a free loopback port is found first.</summary>
        public static int FindFreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Activates every device of the account, including the ones registered later; the date is
        /// the ExpirationDate they are sent.
        /// </summary>
        public void ActivateDevices(DateTime expirationDate)
        {
            lock (sync)
            {
                accountActivation = expirationDate;
                devices.ForEach(d => activeUntil[d] = expirationDate);
            }
        }

        public void Dispose()
        {
            listener.Close();
            thread.Join(2000);
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { continue; }

                try
                {
                    lock (sync) Handle(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    try { Send(context.Response, 500, "text/plain", Encoding.UTF8.GetBytes(e.ToString())); } catch (Exception) { }
                }
            }
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            // RestSharp sends "token\id" with a slash or as %5C, and FileManager doubles the slash
            // before "update", so the path is decoded, split on both slashes and "api" dropped.
            string raw = request.RawUrl ?? "/";
            int q = raw.IndexOf('?');
            string[] path = Uri.UnescapeDataString(q < 0 ? raw : raw.Substring(0, q))
                .Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)
                .SkipWhile(x => x.Equals("api", StringComparison.OrdinalIgnoreCase)).ToArray();
            string resource = path.Length > 0 ? path[0].ToLowerInvariant() : "";
            string id = path.Length > 1 ? path[1] : null;
            var p = ParseQuery(q < 0 ? "" : raw.Substring(q + 1));
            byte[] body;
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }
            string Arg(string key) => p.GetValueOrDefault(key);
            bool Flag(string key) => bool.TryParse(Arg(key), out bool b) && b;
            StandInState s = State;

            if (resource == "testconnection")
            {
                Json(response, null, false, "OK");
                return;
            }
            if (resource == "deviceid" || (resource == "token" && id != null))
            {
                bool known = Arg("login") == s.Login && Arg("password") == s.Password
                    && (resource == "deviceid" ? Arg("pin") == s.Pin : devices.Contains(id));
                if (!known)
                {
                    Json(response, null, true, "Wrong login, password, pin or device");
                    return;
                }
                string created = Guid.NewGuid().ToString("N");
                if (resource == "deviceid")
                {
                    devices.Add(id = created);
                    if (accountActivation.HasValue) activeUntil[id] = accountActivation.Value;
                }
                else
                {
                    tokens[created] = id;
                }
                Json(response, DeviceData(id, created), false, "OK");
                return;
            }

            string device = tokens.GetValueOrDefault(Arg("token") ?? "");
            bool download = resource == "apk" || (resource == "update" && p.ContainsKey("filename"));
            if (device == null)
            {
                if (download) Send(response, 403, "text/plain", Array.Empty<byte>());
                else Json(response, null, true, "Invalid token");
                return;
            }
            if (download)
            {
                MediaFile file = s.Music.Concat(s.Messages).Concat(s.Videos).Concat(s.Images).FirstOrDefault(f => f.FileName == Arg("filename"));
                byte[] content = resource == "apk" ? s.ApkBytes : file?.Content;
                Send(response, content != null ? 200 : 404, "application/octet-stream", content ?? Array.Empty<byte>());
                return;
            }

            if (resource == "token" || resource == "update")
            {
                Json(response, resource == "token" ? DeviceData(device, Arg("token")) : UpdateData(s, device, Arg), false, "OK");
                return;
            }
            IEnumerable<object> recorded = resource switch
            {
                "history" => Read<List<HistoryPost>>(body).Select(h => h with { DeviceId = device }),
                "favoritemedia" when request.HttpMethod == "POST" => Read<List<LikePost>>(body).Select(l => l with { DeviceId = device, Queued = true }),
                "favoritemedia" => new[] { new LikePost(device, Arg("fileName"), Flag("like"), false) },
                "playlist" => new[] { new PlaylistChoice(device, long.Parse(Arg("playlistId"))) },
                "speciallayer" => new[] { new SpecialLayerAnswer(device, long.Parse(id), Flag("accept")) },
                "tutorialmessage" => new[] { new TutorialAck(device, long.Parse(id)) },
                "filestats" => new[] { new FileStatsPost(device, int.Parse(Arg("filesDownloaded"))) },
                "systeminfo" => new[] { Read<SystemInfoPost>(body) with { DeviceId = device } },
                "log" => new[] { ReadUpload(device, request.ContentType, body) },
                _ => null
            };
            if (recorded == null)
            {
                Send(response, 404, "text/plain", Encoding.UTF8.GetBytes("Unknown resource " + resource));
                return;
            }
            posts.AddRange(recorded);
            Json(response, DeviceData(device, null), false, "OK");
        }

        /// <summary>
        /// Every key is always written, unchanged lists as null. The client reads "Message" and
        /// "message" into different members, and RestSharp falls back to a case-insensitive lookup
        /// that throws on that pair as soon as any member's key is missing.
        /// </summary>
        private Dictionary<string, object> UpdateData(StandInState s, string device, Func<string, string> arg)
        {
            long hash = ListHash(s.Music, s.Messages);
            bool mediaChanged = arg("hashCode") != hash.ToString();
            object Files(List<MediaFile> list, string key)
            {
                long h = ListHash(list);
                return arg(key) == h.ToString() ? null : new
                {
                    hash = h,
                    files = list.Select(f => new { title = f.Title, fileId = f.FileId, fileName = f.FileName, originalName = f.OriginalName, hash = f.Hash })
                };
            }

            var data = DeviceData(device, "OK");
            data["HashCode"] = hash;
            data["media"] = mediaChanged ? s.Music : null;
            data["message"] = mediaChanged ? s.Messages : null;
            data["MusicClimates"] = s.MusicClimates;
            data["Playlists"] = s.Playlists;
            data["Schedule"] = s.Schedule;
            data["DeviceSettings"] = s.DeviceSettings;
            data["SpecialLayers"] = s.SpecialLayers;
            data["TutorialMessages"] = s.TutorialMessages;
            data["FavoriteMedia"] = bool.TryParse(arg("getFavorites"), out bool favorites) && favorites ? s.FavoriteMedia : null;
            data["ExpirationDate"] = activeUntil.GetValueOrDefault(device);
            data["BlockOtherPlaylist"] = s.BlockOtherPlaylist;
            data["NewVersion"] = s.NewVersion;
            data["mobileApk"] = s.MobileApk;
            data["VideoSchedule"] = new { items = s.VideoSchedule };
            data["VideoFiles"] = Files(s.Videos, "videoHashCode");
            data["ImageFiles"] = Files(s.Images, "imageHashCode");
            return data;
        }

        private Dictionary<string, object> DeviceData(string deviceId, string message)
        {
            return new Dictionary<string, object> { ["Message"] = message, ["IsActive"] = activeUntil.ContainsKey(deviceId) };
        }

        /// <summary>Stable for the same lists, and never 0 or 1, the values a client without media sends.</summary>
        private static long ListHash(params List<MediaFile>[] lists)
        {
            long hash = BitConverter.ToInt64(MD5.HashData(JsonSerializer.SerializeToUtf8Bytes(lists, Options)), 0) & long.MaxValue;
            return hash < 2 ? hash + 2 : hash;
        }

        /// <summary>One multipart part: headers up to the first blank line, content up to the closing boundary.</summary>
        private static LogPost ReadUpload(string device, string contentType, byte[] body)
        {
            string boundary = "\r\n--" + Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
            string text = Encoding.Latin1.GetString(body);
            int start = text.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4;
            int end = text.IndexOf(boundary, start, StringComparison.Ordinal);
            string fileName = Regex.Match(text.Substring(0, start), "filename=\"?([^\";\r\n]+)").Groups[1].Value;
            return new LogPost(device, fileName, body[start..(end < 0 ? body.Length : end)]);
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split('=', 2);
                result[Decode(kv[0])] = kv.Length > 1 ? Decode(kv[1]) : "";
            }
            return result;
        }

        /// <summary>'+' stays '+': FileManager puts file names into the URL unencoded.</summary>
        private static string Decode(string value) => Uri.UnescapeDataString(value);

        private static T Read<T>(byte[] body) => JsonSerializer.Deserialize<T>(body, Options);

        private static void Json(HttpListenerResponse response, object data, bool isError, string message)
        {
            var result = new Dictionary<string, object> { ["Data"] = data, ["IsError"] = isError, ["Message"] = message };
            Send(response, 200, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(result, Options));
        }

        private static void Send(HttpListenerResponse response, int status, string contentType, byte[] content)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = content.Length;
            response.OutputStream.Write(content, 0, content.Length);
            response.Close();
        }

        /// <summary>
        /// Dates go out as written, without an offset: RestSharp shifts dates with an offset to
        /// UTC, which would move a local expiration date.
        /// </summary>
        private sealed class WallClockConverter : JsonConverter<DateTime>
        {
            public override DateTime Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => reader.GetDateTime();

            public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
                => writer.WriteStringValue(value.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture));
        }
    }
}
