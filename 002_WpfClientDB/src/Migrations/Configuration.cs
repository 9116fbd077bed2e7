using System.Data.Entity.Migrations;

namespace WpfClientDB.Migrations
{
    /// <summary>
    /// Migrations configuration of the context; the schema itself comes from the program's
    /// migration scripts, so nothing migrates automatically.
    /// </summary>
    internal sealed class Configuration : DbMigrationsConfiguration<MediaSyncDbContext>
    {
        public Configuration()
        {
            AutomaticMigrationsEnabled = false;
        }
    }
}
