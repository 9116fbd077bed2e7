/*
 * Gives each test its own database: a new folder becomes DataDirectory and is initialised the way
 * the client does. The assembly attribute runs tests one at a time, because this process-wide
 * setting and the shared Settings would otherwise clash.
 */
using System;
using System.IO;
using Velverix.MediaSync.WpfClient40.Database;
using WpfClientDB;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MediaSync.Tests
{
    /// <summary>
    /// Points |DataDirectory| at a new temporary folder and creates the database there as App does.
    /// </summary>
    public class TestDatabase : IDisposable
    {
        public string Directory { get; }

        public TestDatabase()
        {
            Directory = Path.Combine(Path.GetTempPath(), "mediasync-tests", Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Directory);
            AppDomain.CurrentDomain.SetData("DataDirectory", Directory);
            using (var context = new MediaSyncDbContext())
            {
                new SqliteChangesInitializer(context).InitializeDatabase();
            }
        }

        public void Dispose()
        {
            // Clears the pooled SQLite connections so their file handles close before the delete.
            // A remaining lock is ignored rather than failing the test.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
        }
    }
}
