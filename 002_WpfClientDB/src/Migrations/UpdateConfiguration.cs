/*
 * Entity Framework initializer that brings the MediaSyncDbContext database up to the latest
 * migration defined by Configuration.
 */
using System.Data.Entity;
using WpfClientDB.Entities;

namespace WpfClientDB.Migrations
{
    internal sealed class UpdateConfiguration : MigrateDatabaseToLatestVersion<MediaSyncDbContext, Configuration>
    {
        public UpdateConfiguration()
        {
        }

    }
}
