using System;
using System.Data.Common;
using System.IO;

namespace Velverix.MediaSync.WpfClient40.Utility
{
    /// <summary>
    /// Reads parts of a SQLite connection string.
    /// </summary>
    public static class ConnectionStringParser
    {
        private const string DataDirectory = "|DataDirectory|";

        /// <summary>
        /// Path of the database file, with |DataDirectory| replaced the way SQLite replaces it:
        /// by the application domain's DataDirectory, or the base directory when it is not set.
        /// </summary>
        public static string GetDataSource(string connectionString)
        {
            var builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            string dataSource = (string)builder["data source"];

            if (dataSource.StartsWith(DataDirectory, StringComparison.OrdinalIgnoreCase))
            {
                string directory = AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? AppDomain.CurrentDomain.BaseDirectory;
                string fileName = dataSource.Substring(DataDirectory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                dataSource = Path.Combine(directory, fileName);
            }

            return dataSource;
        }
    }
}
