/*
 * Extension helpers shared across the client: list shuffling and comparison, conversion between
 * DateTime and millisecond Unix timestamps, scheduling checks for media and message layers, a
 * weekday bit mask, MD5 hex hashing, and a one-shot delayed call on a WPF dispatcher. The
 * scheduling checks chain together: each layer's ValidateDate turns its stored millisecond values
 * into a date window and a time-of-day window, and a message layer must also match today's weekday
 * bit and, when marked to play once, must not have played yet. The weekday mask uses Monday=1
 * doubling through Sunday=64, and ValidateDay, GetMediaSyncValue and GetDayOfWeeks all rely on
 * that same layout.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Threading;
using Velverix.MediaSync.WpfClient40.Database;
using Velverix.MediaSync.WpfClient40.Models;
using WpfClientDB.Entities;
using System.IO;
using Velverix.MediaSync.WpfClient40.ViewModels;

namespace Velverix.MediaSync.WpfClient40.Code
{
    public static class MyExtensions
    {
        /// <summary>
        /// Reference point for every millisecond timestamp in this class; it is UTC, so GetDateTime
        /// results have DateTimeKind.Utc.
        /// </summary>
        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Returns a new list; the input is copied first so the caller's list keeps its order and
        /// contents.
        /// </summary>
        public static List<T> Shuffle<T>(this List<T> inputList)
        {
            List<T> randomList = new List<T>();

            List<T> tempList = new List<T>(inputList);
            var r = new Random();
            int randomIndex;
            // Each pass moves one random element from the copy to the result, so every element
            // appears exactly once; an empty input gives an empty list.
            while (tempList.Count > 0)
            {
                randomIndex = r.Next(0, tempList.Count);
                randomList.Add(tempList[randomIndex]);
                tempList.RemoveAt(randomIndex);
            }

            return randomList;
        }

        public static List<HistoryJSON> GetJSON(this List<HistoryEntity> inputList)
        {
            List<HistoryJSON> resultList = new List<HistoryJSON>(inputList.Count);
            foreach (HistoryEntity historyEntity in inputList)
            {
                resultList.Add(new HistoryJSON()
                {
                    Date = historyEntity.Date,
                    FileId = historyEntity.FileId
                });
            }

            return resultList;
        }

        /// <summary>
        /// Milliseconds since the Unix epoch; a Local or Unspecified date is converted to UTC
        /// first, and the fraction is truncated, e.g. 1970-01-01 00:00:01.0007 UTC gives 1000.
        /// </summary>
        public static long GetJavaTime(this DateTime date)
        {
            return (long) ((date.ToUniversalTime() - UnixEpoch)
                .TotalMilliseconds);
        }

        /// <summary>
        /// Inverse of GetJavaTime: 1000 gives 1970-01-01 00:00:01 in UTC.
        /// </summary>
        public static DateTime GetDateTime(this long date)
        {
            return UnixEpoch.AddMilliseconds(date);
        }

        public static bool ValidateDate(this MediaLayerEntity mediaLayer)
        {
            return ValidateDate(mediaLayer.StartDate, mediaLayer.EndDate, mediaLayer.StartTime, mediaLayer.EndTime);
        }

        /// <summary>
        /// A message layer passes only when the date and time windows, today's weekday bit and, for
        /// once-play layers, DbAdapter.DidPlayed all agree.
        /// </summary>
        public static bool ValidateDate(this MessageLayerEntity messageLayer)
        {
            bool result = ValidateDate(messageLayer.StartDate, messageLayer.EndDate, messageLayer.StartTime,
                              messageLayer.EndTime) && ValidateDay(messageLayer);

            if (messageLayer.OncePlay == 1)
            {
                result = result && !DbAdapter.DidPlayed(messageLayer);
            }

            return result;
        }

        /// <summary>
        /// Maps today to its bit in StartStopDays; for example 31 covers Monday to Friday, so on
        /// Saturday 32 &amp; 31 is 0 and the check fails.
        /// </summary>
        public static bool ValidateDay(MessageLayerEntity messageLayer)
        {
            var day = DateTime.Now.DayOfWeek;
            int today = 0;
            switch (day)
            {
                case DayOfWeek.Monday:
                    today = 1;
                    break;
                case DayOfWeek.Tuesday:
                    today = 2;
                    break;
                case DayOfWeek.Wednesday:
                    today = 4;
                    break;
                case DayOfWeek.Thursday:
                    today = 8;
                    break;
                case DayOfWeek.Friday:
                    today = 16;
                    break;
                case DayOfWeek.Saturday:
                    today = 32;
                    break;
                case DayOfWeek.Sunday:
                    today = 64;
                    break;
            }

            return (today & messageLayer.StartStopDays) != 0;
        }

        /// <summary>
        /// Each window is checked separately, and a missing start or end leaves that window open;
        /// both bounds are exclusive, so a moment equal to a start or end fails.
        /// </summary>
        public static bool ValidateDate(long? longStartDate, long? longEndDate, long? longStartTime, long? longEndTime)
        {
            bool dateResult = false;
            bool timeResult = false;

            if (longStartDate == null || longEndDate == null)
            {
                dateResult = true;
            }
            else
            {
                DateTime startDate = GetDateTime(longStartDate.Value);
                DateTime endDate = GetDateTime(longEndDate.Value);
                // Dates are absolute millisecond timestamps, converted through GetDateTime.
                dateResult = DateTime.Now < endDate && DateTime.Now > startDate;
            }

            if (longStartTime == null || longEndTime == null)
            {
                timeResult = true;
            }
            else
            {
                // Times are milliseconds since midnight, e.g. 32400000 is 09:00 and 64800000 is
                // 18:00, compared against the current time of day.
                TimeSpan now = DateTime.Now.TimeOfDay;
                TimeSpan startTime = TimeSpan.FromMilliseconds(longStartTime.Value);
                TimeSpan endTime = TimeSpan.FromMilliseconds(longEndTime.Value);
                timeResult = now < endTime && now > startTime;
            }

            return dateResult && timeResult;
        }

        public static string GetPathFromFileName(this string fileName)
        {
            // Joins with a literal backslash, so fileName is expected to be a bare name relative
            // to FileManager.MediaPath.
            return FileManager.MediaPath + @"\" + fileName;
        }

        /// <summary>
        /// Compares the layer Ids in any order. Returns true when both lists hold the same Ids.
        /// </summary>
        public static bool SameIds(this List<MediaLayerEntity> list, List<MediaLayerEntity> other)
        {
            // Duplicate Ids count: [1, 1, 2] and [1, 2, 2] sort to different lists and do not
            // match.
            var ids = list.Select(it => it.Id).ToList();

            var otherIds = other.Select(it => it.Id).ToList();

            ids.Sort();
            otherIds.Sort();

            return ids.SameItemsSameOrder(otherIds);
        }

        /// <summary>
        /// Returns the 16-byte digest as 32 lowercase hex characters.
        /// </summary>
        public static string GetMd5Hash(this byte[] bytes)
        {
            using (var md5 = MD5.Create())
            using (var stream = new MemoryStream(bytes))
            {
                byte[] hash = md5.ComputeHash(stream);
                var sb = new System.Text.StringBuilder();
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Returns true only when both lists have the same length and each pair at the same
        /// position is equal by MLayerJSON's Equals, so a reordered list counts as changed.
        /// </summary>
        public static bool CheckChanges<T>(this List<T> first, List<T> second) where T: MLayerJSON
        {
            if (first.Count != second.Count) return false;

            for (int i = 0; i < first.Count; i++)
            {
                if (!first[i].Equals(second[i])) return false;
            }

            return true;
        }

        /// <summary>
        /// Two empty values are equal; an empty value and a set one are not.
        /// </summary>
        public static bool NullableEquals<T>(this T? first, T? second) where T : struct
        {
            if (first.HasValue != second.HasValue) return false;

            if (first.HasValue) return first.Value.Equals(second.Value);

            return true;
        }

        /// <summary>
        /// Same bit layout as ValidateDay and GetDayOfWeeks.
        /// </summary>
        public static int GetMediaSyncValue(this DayOfWeek dayOfWeek)
        {
            switch (dayOfWeek)
            {
                case DayOfWeek.Monday:
                    return 1;
                case DayOfWeek.Tuesday:
                    return 2;
                case DayOfWeek.Wednesday:
                    return 4;
                case DayOfWeek.Thursday:
                    return 8;
                case DayOfWeek.Friday:
                    return 16;
                case DayOfWeek.Saturday:
                    return 32;
                case DayOfWeek.Sunday:
                    return 64;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Decodes the weekday mask in Monday-first order, e.g. 65 gives Monday and Sunday; bits
        /// above 64 are ignored.
        /// </summary>
        public static List<DayOfWeek> GetDayOfWeeks(this int value)
        {
            List<DayOfWeek> result = new List<DayOfWeek>();

            if ((value & 1) != 0) result.Add(DayOfWeek.Monday);
            if ((value & 2) != 0) result.Add(DayOfWeek.Tuesday);
            if ((value & 4) != 0) result.Add(DayOfWeek.Wednesday);
            if ((value & 8) != 0) result.Add(DayOfWeek.Thursday);
            if ((value & 16) != 0) result.Add(DayOfWeek.Friday);
            if ((value & 32) != 0) result.Add(DayOfWeek.Saturday);
            if ((value & 64) != 0) result.Add(DayOfWeek.Sunday);

            return result;
        }

        /// <summary>
        /// DayOfWeek runs Sunday=0 to Saturday=6, so Saturday wraps to Sunday.
        /// </summary>
        public static DayOfWeek NextDay(this DayOfWeek dayOfWeek)
        {
            int value = (int) dayOfWeek;
            if ((++value) >= 7)
            {
                value = 0;
            }

            return (DayOfWeek) value;
        }

        public static int MusicClimateMask(this MediaEntity media)
        {
            // MusicClimate 1 sets bit 0 (mask 1), 3 sets bit 2 (mask 4); no climate gives 0.
            return media.MusicClimate != null ? 1 << (int) (media.MusicClimate.Value - 1) : 0;
        }

        /// <summary>
        /// Runs action once on the dispatcher's thread after timespan, at Background priority.
        /// </summary>
        public static void DelayInvoke(this Dispatcher dispatcher, TimeSpan timespan, Action action)
        {
            DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher);
            timer.Tick += (s, e) =>
                          {
                              // Stopping before the action keeps the timer from firing again.
                              timer.Stop();
                              action();
                          };
            timer.Interval = timespan;
            timer.Start();
        }

        /// <summary>
        /// Compares by position, so callers sort both lists first when only membership matters.
        /// Lists of different length never match; two nulls match, a null and a list do not.
        /// </summary>
        public static bool SameItemsSameOrder(this List<long> first, List<long> second)
        {
            if (first == null || second == null) return first == second;

            if (first.Count != second.Count) return false;

            for (int i = 0; i < first.Count; i++)
            {
                if (first[i] != second[i]) return false;
            }

            return true;
        }
    }
}
