/*
 * Works out the API base address and a display version string from stored settings and the file
 * version of the running assembly. Both read the stored RuntimeMode through ServerConnection, so
 * one setting picks the server and also the label added to non-production versions. A non-empty
 * CustomServerUrl overrides only the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Velverix.MediaSync.WpfClient40.Properties;

namespace Velverix.MediaSync.WpfClient40.Version
{
    public static class VersionInfo
    {
        private enum ServerVersion { PROD = 0, SANDBOX, DEV }
        private static ServerVersion ServerConnection
        {
            get
            {
                // The stored number is cast straight to the enum, so a value outside 0 to 2
                // matches no case below.
                return (ServerVersion) Settings.Default.RuntimeMode;
            } 
        }

        public static string HostUrl
        {
            get
            {
                if (!string.IsNullOrEmpty(Settings.Default.CustomServerUrl))
                {
                    return Settings.Default.CustomServerUrl;
                }
                switch (ServerConnection)
                {
                    case ServerVersion.PROD:
                        return "https://api.example/api/";
                    case ServerVersion.SANDBOX:
                    case ServerVersion.DEV:
                        return "https://test.api.example/api/";
                }
                // Unmatched values get the same address as SANDBOX and DEV.
                return "https://test.api.example/api/";
            }   
        }

        public static string Version { get { return GetVersion(false); } }
        public static string VersionWithRevision { get { return GetVersion(true); } }

        private static string GetVersion(bool addRevision)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
            string version = fileVersionInfo.FileVersion;

            version = version.Remove(version.LastIndexOf('.'));
            version = version.Remove(version.LastIndexOf('.'));

            if (addRevision)
            {
                // With the revision, 1.4 becomes 1.4.27, and SANDBOX mode then gives 1.4.27
                // SANDBOX.
                version = version + "." + RevisionInfo.Number;
            }
                
            switch (ServerConnection)
            {
                case (ServerVersion.SANDBOX):
                    version += " SANDBOX";
                    break;
                case (ServerVersion.DEV):
                    version += " DEV";
                    break;
                default:
                    break;
            }
            return version;
        }
    }
}
