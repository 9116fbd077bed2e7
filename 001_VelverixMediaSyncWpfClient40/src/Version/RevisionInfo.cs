/*
 * Supplies the fixed revision number that VersionInfo appends to the displayed version.
 */
using System;

namespace Velverix.MediaSync.WpfClient40.Version
{
    public static class RevisionInfo
    {
        public static string Number { get { return "27"; } }
    }
}
