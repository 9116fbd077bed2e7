using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace MediaSyncServer
{
    /// <summary>
    /// What the stand-in serves, given by its caller and read again on every request. Property
    /// names are the JSON keys the client reads. Lists the client reads without checks start empty.
    /// </summary>
    public class StandInState
    {
        public string Login { get; set; } = "demo";
        public string Password { get; set; } = "demo";
        public string Pin { get; set; } = "1234";
        public List<MediaFile> Music { get; set; } = new List<MediaFile>();
        public List<MediaFile> Messages { get; set; } = new List<MediaFile>();
        public List<MediaFile> Videos { get; set; } = new List<MediaFile>();
        public List<MediaFile> Images { get; set; } = new List<MediaFile>();
        public List<MusicClimate> MusicClimates { get; set; } = new List<MusicClimate>();
        public List<Playlist> Playlists { get; set; } = new List<Playlist>();
        public Schedule Schedule { get; set; } = new Schedule();
        public DeviceSettings DeviceSettings { get; set; } = new DeviceSettings();
        public VideoSchedule VideoSchedule { get; set; } = new VideoSchedule();
        public List<SpecialLayer> SpecialLayers { get; set; } = new List<SpecialLayer>();
        public List<TutorialMessage> TutorialMessages { get; set; } = new List<TutorialMessage>();
        /// <summary>Sent only when the client asks with getFavorites=true.</summary>
        public List<long> FavoriteMedia { get; set; } = new List<long>();
        public bool BlockOtherPlaylist { get; set; }
        public bool NewVersion { get; set; }
        /// <summary>The offered version, e.g. "1.4.28", sent as "mobileApk".</summary>
        public string MobileApk { get; set; }
        public byte[] ApkBytes { get; set; } = Array.Empty<byte>();
    }

    /// <summary>
    /// A served file, downloaded by FileName. Hash is the lower-case MD5 hex of Content, which the
    /// client checks after the download.
    /// </summary>
    public class MediaFile
    {
        public long FileId { get; set; }
        public string FileName { get; set; }
        public string OriginalName { get; set; }
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Genre { get; set; }
        public long? MusicType { get; set; }
        public long? MusicClimate { get; set; }
        public string Hash => Convert.ToHexStringLower(MD5.HashData(Content ?? Array.Empty<byte>()));
        [JsonIgnore] public byte[] Content { get; set; } = Array.Empty<byte>();
    }

    public class MusicClimate { public long Id { get; set; } public string Name { get; set; } }

    /// <summary>Properties: 0 normal, 1 empty playlist.</summary>
    public class Playlist
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long Properties { get; set; }
        public bool BlockFiltration { get; set; }
        public List<long> FileIds { get; set; } = new List<long>();
    }

    public class Schedule
    {
        public long DefaultPlaylist { get; set; }
        public DateTime EditDefaultPlaylistDate { get; set; }
        public List<MediaLayer> MediaLayer { get; set; } = new List<MediaLayer>();
        public List<MessageLayer> MessageLayer { get; set; } = new List<MessageLayer>();
        public List<VolumeLayer> VolumeLayer { get; set; } = new List<VolumeLayer>();
    }

    /// <summary>Times go out as "hh:mm:ss", dates as ISO-8601 without an offset.</summary>
    public class LayerTimes
    {
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public TimeSpan? StartTime { get; set; }
        public TimeSpan? EndTime { get; set; }
        public long? HowOftenMedia { get; set; }
    }

    public class MediaLayer : LayerTimes
    {
        public long Id { get; set; }
        public bool RandomPlay { get; set; }
        public List<long> FileIds { get; set; } = new List<long>();
    }

    /// <summary>StartStopDays: Monday bit 1 through Sunday bit 64.</summary>
    public class MessageLayer : LayerTimes
    {
        public long FileId { get; set; }
        public long? HowOftenMinutes { get; set; }
        public bool OncePlay { get; set; }
        public long StartStopDays { get; set; }
    }

    /// <summary>Days: Monday bit 1 through Sunday bit 64; Volume 0 - 10.</summary>
    public class VolumeLayer { public int Days { get; set; } public TimeSpan StartTime { get; set; } public long Volume { get; set; } }

    /// <summary>
    /// DownloadHours stays null unless set: the client reads the first entry of a non-null list
    /// without checking that there is one. ValidationDate is on unless the caller's state turns it
    /// off, so the client's validity check stays in force.
    /// </summary>
    public class DeviceSettings
    {
        public int FrequencyUpdate { get; set; } = 15;
        public bool UpdateHistory { get; set; }
        public bool ValidationDate { get; set; } = true;
        public bool SendLogs { get; set; }
        public bool HaveStartStop { get; set; }
        public List<PlayDay> DeviceDaysPlay { get; set; } = new List<PlayDay>();
        public List<PlayDay> DownloadHours { get; set; }
    }

    /// <summary>DayId: Monday 1, Tuesday 2, Wednesday 4 ... Sunday 64, sent as "Day": {"Id": ...}.</summary>
    public class PlayDay
    {
        [JsonIgnore] public long DayId { get; set; }
        public object Day => new { Id = DayId };
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
    }

    /// <summary>Sent as "items" with the lower-case keys the client reads.</summary>
    public class VideoSchedule
    {
        [JsonPropertyName("rss")] public List<RssItem> Rss { get; set; } = new List<RssItem>();
        [JsonPropertyName("slideshows")] public List<SlideshowItem> Slideshows { get; set; } = new List<SlideshowItem>();
        [JsonPropertyName("video")] public List<VideoItem> Video { get; set; } = new List<VideoItem>();
    }

    public class RssItem
    {
        [JsonPropertyName("background")] public string Background { get; set; }
        [JsonPropertyName("color")] public string Color { get; set; }
        [JsonPropertyName("order")] public int? Order { get; set; }
        [JsonPropertyName("speed")] public int Speed { get; set; }
        [JsonPropertyName("text")] public string Text { get; set; }
    }

    /// <summary>Images are FileIds of StandInState.Images.</summary>
    public class SlideshowItem
    {
        [JsonPropertyName("interval")] public int Interval { get; set; }
        [JsonPropertyName("minutesInterval")] public int? MinutesInterval { get; set; }
        [JsonPropertyName("order")] public int? Order { get; set; }
        [JsonPropertyName("images")] public List<long?> Images { get; set; } = new List<long?>();
    }

    /// <summary>Id is the FileId of a video in StandInState.Videos.</summary>
    public class VideoItem
    {
        [JsonPropertyName("id")] public long? Id { get; set; }
        [JsonPropertyName("minutesInterval")] public int? MinutesInterval { get; set; }
        [JsonPropertyName("mute")] public bool Mute { get; set; }
        [JsonPropertyName("order")] public int? Order { get; set; }
    }

    public class SpecialLayer { public long Id { get; set; } public string Name { get; set; } }

    public class TutorialMessage { public long Id { get; set; } public string Title { get; set; } public string Message { get; set; } }

    // What devices posted, read with MediaSyncStandIn.Posted<T>(); DeviceId comes from the token.
    public record HistoryPost(string DeviceId, long Date, long FileId);
    /// <summary>Queued: sent in the posted list rather than as a single like.</summary>
    public record LikePost(string DeviceId, string FileName, bool Like, bool Queued);
    public record PlaylistChoice(string DeviceId, long PlaylistId);
    public record SpecialLayerAnswer(string DeviceId, long LayerId, bool Accept);
    public record TutorialAck(string DeviceId, long MessageId);
    public record FileStatsPost(string DeviceId, int FilesDownloaded);
    public record SystemInfoPost(string DeviceId, string Token, string Info);
    public record LogPost(string DeviceId, string FileName, byte[] Content);
}
