using log4net;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using Velverix.MediaSync.WpfClient40.Properties;
using System.Reflection;
using Velverix.MediaSync.WpfClient40.Utility;
using WpfClientDB.Entities;

namespace Velverix.MediaSync.WpfClient40.Database
{
    /// <summary>
    /// Applies the embedded migration scripts in order and records each applied step as a
    /// SchemaInfo row, so a restart resumes after the last recorded version.
    /// </summary>
    public class SqliteChangesInitializer
    {
        private DbContext context;

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Order matters: the stored version N means the first N scripts have run, so new scripts
        /// must only be appended, never inserted or reordered.
        /// </summary>
        private static readonly String[] migrations = { Resources.migration_1, Resources.migration_2, Resources.migration_3, Resources.migration_4 };

        public SqliteChangesInitializer(DbContext context)
        {
            this.context = context;
        }

        public void InitializeDatabase()
        {
            string databasePath = GetDatabasePathFromContext();
            bool databaseExists = File.Exists(databasePath);
            long version = 0;

            // A missing file only needs its folder created; the first migration is expected to
            // create the schema, starting from version 0.
            if (!databaseExists)
            {
                FileInfo fileInfo = new FileInfo(databasePath);
                fileInfo.Directory.Create();
            }
            else
            {
                // Assumes the last row returned is the highest version. An empty table, left by a
                // stop before the first history row was saved, starts again from version 0; the
                // scripts skip the tables and indexes that already exist.
                SchemaInfoEntity entity = GetLastHistoryRecord();
                version = entity != null ? entity.Version : 0;
            }

            long startVersion = version;

            // Example: stored version 2 with four scripts runs migration_3 and migration_4,
            // recording versions 3 and 4 after each.
            while (version < migrations.Length)
            {
                context.Database.ExecuteSqlCommand(migrations[version++], new object[0]);
                // Recording after every script means a failure midway leaves the history at the
                // last script that succeeded.
                AddToHistory(version);
            }

            // Logs only when at least one script ran.
            if (version != startVersion)
            {
                Log.Info("Migrating database from " + startVersion + " to " + version);
            }
        }

        private void AddToHistory(long version)
        {
            SchemaInfoEntity info = new SchemaInfoEntity();
            // The version doubles as the key, so recording the same version twice fails on save.
            info.Id = version;
            info.CreateDate = DateTime.Now;
            info.Version = version;
            context.Set<SchemaInfoEntity>().Add(info);
            context.SaveChanges();
        }

        private SchemaInfoEntity GetLastHistoryRecord()
        {
            var query = context.Set<SchemaInfoEntity>().AsNoTracking();
            var records = query.AsEnumerable();
            return records.LastOrDefault();
        }

        private string GetDatabasePathFromContext()
        {
            return ConnectionStringParser.GetDataSource(context.Database.Connection.ConnectionString);
        }
    }
}
