using System;
using System.Collections.Generic;
using System.Linq;

namespace Velverix.MediaSync.WpfClient40.Version
{
    /// <summary>
    /// A dotted version such as "1.4.27", compared part by part as numbers.
    /// </summary>
    public class AppVersion
    {
        private readonly List<long> parts;

        /// <summary>
        /// The running version with its revision, the same text the client reports to the server
        /// and the server answers with in mobileApk.
        /// </summary>
        public static AppVersion CurrentVersion
        {
            get
            {
                return new AppVersion(VersionInfo.VersionWithRevision);
            }
        }

        /// <summary>
        /// Anything after the first space, such as " SANDBOX", is ignored. A part is read up to its
        /// first non-digit, and a part without digits counts as 0; null or empty text gives a
        /// version with no parts, which equals 0.
        /// </summary>
        public AppVersion(string version)
        {
            parts = new List<long>();

            if (string.IsNullOrWhiteSpace(version))
            {
                return;
            }

            string numbers = version.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[0];
            foreach (string part in numbers.Split('.'))
            {
                string digits = new string(part.TakeWhile(c => c >= '0' && c <= '9').ToArray());
                long value;
                parts.Add(long.TryParse(digits, out value) ? value : 0);
            }
        }

        /// <summary>
        /// Missing parts count as 0, so "1.4" and "1.4.0" are equal and neither is newer.
        /// </summary>
        public bool IsNewerThan(AppVersion other)
        {
            List<long> otherParts = other != null ? other.parts : new List<long>();
            int count = Math.Max(parts.Count, otherParts.Count);

            for (int i = 0; i < count; i++)
            {
                long mine = i < parts.Count ? parts[i] : 0;
                long theirs = i < otherParts.Count ? otherParts[i] : 0;
                if (mine != theirs)
                {
                    return mine > theirs;
                }
            }

            return false;
        }
    }
}
