using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace WpfClientDB
{
    /// <summary>
    /// Code-based configuration found by EF beside the context: registers the System.Data.SQLite
    /// provider and switches EF's own initializer off, because the schema comes from the
    /// program's migration scripts.
    /// </summary>
    public class MediaSyncDbConfiguration : DbConfiguration
    {
        public MediaSyncDbConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
            SetDatabaseInitializer<MediaSyncDbContext>(null);
        }
    }
}
