using System.Linq;
using Velverix.MediaSync.WpfClient40.Database;
using WpfClientDB;
using Xunit;

namespace MediaSync.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void NewDatabaseRecordsEveryMigrationOnce()
        {
            using (var database = new TestDatabase())
            using (var context = new MediaSyncDbContext())
            {
                Assert.Equal(new long[] { 1, 2, 3, 4 }, context.SchemaInfoEntities.Select(x => x.Version).ToArray());
                new SqliteChangesInitializer(context).InitializeDatabase();
                Assert.Equal(4, context.SchemaInfoEntities.Count());
            }
        }
    }
}
