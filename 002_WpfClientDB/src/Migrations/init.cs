/*
 * Defines the first schema migration for Entity Framework 6: Up creates eighteen tables with their
 * primary keys, eight foreign keys and an index on each foreign-key column, and Down removes all
 * of them again. Media rows sit at the centre: history rows, message layers and the two link
 * tables to media layers and playlists reference a MediaEntities FileId, while each media row may
 * point to a music climate. The migrations runner calls Up when moving a database to this
 * migration and Down when reverting past it, so the two methods must stay mirror images or a
 * revert leaves tables, keys or indexes behind. The other half of this partial class supplies the
 * migration id and the stored target model that the runner matches against.
 */
namespace WpfClientDB.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class init : DbMigration
    {
        /// <summary>
        /// Each CreateTable builds the columns from the anonymous type, then the chained
        /// PrimaryKey, ForeignKey and Index calls add to that table. Columns written as c.Long() or
        /// c.Int() with no nullable argument come out nullable, while nullable: false makes the
        /// database reject missing values. identity: true lets the database number new rows, so
        /// tables without it need the key supplied on every insert.
        /// </summary>
        public override void Up()
        {
            // Each history row must name an existing media row through FileId; with no cascade
            // delete, deleting a media row that still has history rows is refused by the database.
            CreateTable(
                "dbo.HistoryEntities",
                c => new
                    {
                        Id = c.Long(nullable: false, identity: true),
                        FileId = c.Long(nullable: false),
                        STAMP = c.Long(nullable: false),
                        EXPIRE = c.Long(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.MediaEntities", t => t.FileId)
                .Index(t => t.FileId);
            
            // FileId is not an identity column, so the application chooses each media row's key.
            // MusicClimate is a nullable foreign key: a row may have no climate, but a non-null
            // value must match a MusicClimateEntities Id.
            CreateTable(
                "dbo.MediaEntities",
                c => new
                    {
                        FileId = c.Long(nullable: false),
                        ARTIST = c.String(maxLength: 4000),
                        TITLE = c.String(maxLength: 4000),
                        ALBUM = c.String(maxLength: 4000),
                        FILE = c.String(maxLength: 4000),
                        LAST_PLAY = c.String(maxLength: 4000),
                        ICON_FILE = c.String(maxLength: 4000),
                        BPM = c.Long(nullable: false),
                        PLAY_AGAIN_TIMES = c.Long(),
                        MusicClimate = c.Long(),
                        MOODBAR = c.Long(),
                        DANCEABILITY = c.Long(nullable: false),
                        ENERGY = c.Long(nullable: false),
                    })
                .PrimaryKey(t => t.FileId)
                .ForeignKey("dbo.MusicClimateEntities", t => t.MusicClimate)
                .Index(t => t.MusicClimate);
            
            // Link table pairing media with media layers; the only key is the generated Id, so
            // nothing here stops the same media and layer pair from being stored twice.
            CreateTable(
                "dbo.MediaToMediaLayerEntities",
                c => new
                    {
                        Id = c.Long(nullable: false, identity: true),
                        MediaLayerId = c.Long(nullable: false),
                        MediaId = c.Long(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.MediaLayerEntities", t => t.MediaLayerId)
                .ForeignKey("dbo.MediaEntities", t => t.MediaId)
                .Index(t => t.MediaId)
                .Index(t => t.MediaLayerId);
            
            // The two file fade durations are required, while the four other timing columns may be
            // left null.
            CreateTable(
                "dbo.MediaLayerEntities",
                c => new
                    {
                        Id = c.Long(nullable: false, identity: true),
                        LAYER_CUT_IN = c.Long(),
                        LAYER_FADE_IN_DURATION = c.Long(),
                        LAYER_FADE_OUT_DURATION = c.Long(),
                        LAYER_CUT_OUT = c.Long(),
                        LAYER_FILE_FADE_IN_DURATION = c.Long(nullable: false),
                        LAYER_FILE_FADE_OUT_DURATION = c.Long(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            // Same shape as the media-layer link table: its own identity Id plus two required
            // foreign keys, each indexed.
            CreateTable(
                "dbo.MediaToPlaylistEntities",
                c => new
                    {
                        Id = c.Long(nullable: false, identity: true),
                        PlaylistId = c.Long(nullable: false),
                        MediaId = c.Long(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.PlaylistEntities", t => t.PlaylistId)
                .ForeignKey("dbo.MediaEntities", t => t.MediaId)
                .Index(t => t.MediaId)
                .Index(t => t.PlaylistId);
            
            // Playlist Ids are supplied by the caller rather than generated by the database.
            CreateTable(
                "dbo.PlaylistEntities",
                c => new
                    {
                        Id = c.Long(nullable: false),
                        NAME = c.String(maxLength: 4000),
                        MFCC = c.Long(),
                        GFCC = c.Long(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            // MediaId is optional here, so a message layer can exist with no media row; when it is
            // set it must match a MediaEntities FileId.
            CreateTable(
                "dbo.MessageLayerEntities",
                c => new
                    {
                        Id = c.Long(nullable: false, identity: true),
                        MediaId = c.Long(),
                        START_TIME = c.Long(),
                        END_TIME = c.Long(nullable: false),
                        MESSAGE = c.Long(),
                        IntroId = c.Long(),
                        IntroVolume = c.Long(),
                        Outro = c.Long(nullable: false),
                        OutroVolume = c.Long(nullable: false),
                        SongVolume = c.Long(),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.MediaEntities", t => t.MediaId)
                .Index(t => t.MediaId);
            
            // Lookup table referenced by MediaEntities.MusicClimate; its Id is not generated, so
            // each climate row needs an explicit key.
            CreateTable(
                "dbo.MusicClimateEntities",
                c => new
                    {
                        Id = c.Long(nullable: false),
                        NAME = c.String(maxLength: 4000),
                    })
                .PrimaryKey(t => t.Id);
            
            // MediaId is a plain column without a foreign key, so the database does not check it
            // against MediaEntities; UID is required.
            CreateTable(
                "dbo.LikeQueueEntities",
                c => new
                    {
                        Id = c.Long(nullable: false, identity: true),
                        MediaId = c.Long(nullable: false),
                        UID = c.String(nullable: false, maxLength: 4000),
                    })
                .PrimaryKey(t => t.Id);
            
            CreateTable(
                "dbo.PlayDayEntities",
                c => new
                    {
                        Id = c.Long(nullable: false, identity: true),
                        TYPE = c.Long(nullable: false),
                        DATE_FROM = c.Long(nullable: false),
                        DATE_TO = c.Long(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            // MessageId is the key and is supplied by the caller, not generated.
            CreateTable(
                "dbo.PopupMessageEntities",
                c => new
                    {
                        MessageId = c.Long(nullable: false),
                        Message = c.String(maxLength: 4000),
                        TimeToShow = c.Long(nullable: false),
                    })
                .PrimaryKey(t => t.MessageId);
            
            // Keys in this table are int rather than long, as in the slideshow and video tables.
            CreateTable(
                "dbo.RssLayerEntities",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Url = c.String(nullable: false, maxLength: 4000),
                        Message = c.String(nullable: false, maxLength: 4000),
                        TextColor = c.Int(nullable: false),
                        BackColor = c.String(nullable: false, maxLength: 4000),
                        BackgroundColor = c.Int(),
                    })
                .PrimaryKey(t => t.Id);
            
            // TimeStamp is the only DateTime column in the schema; the other time-like columns
            // elsewhere are stored as long.
            CreateTable(
                "dbo.SchemaInfoEntities",
                c => new
                    {
                        Id = c.Long(nullable: false),
                        TimeStamp = c.DateTime(nullable: false),
                        Value = c.Long(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            // The only foreign key with cascade delete: removing a SlideshowsLayerEntities row
            // also deletes its image rows. SlideshowsLayerEntityId is an int to match the int key
            // it references, and it may be null, leaving an image row attached to no slideshow.
            CreateTable(
                "dbo.SlideshowsImagesLayerEntities",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        SlideshowsLayerEntityId = c.Int(),
                        Resource = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.SlideshowsLayerEntities", t => t.SlideshowsLayerEntityId, cascadeDelete: true)
                .Index(t => t.SlideshowsLayerEntityId);
            
            CreateTable(
                "dbo.SlideshowsLayerEntities",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Paralax = c.Int(nullable: false),
                        LoopToTime = c.Int(),
                        Timeout = c.Int(),
                    })
                .PrimaryKey(t => t.Id);
            
            CreateTable(
                "dbo.SpecialLayerEntities",
                c => new
                    {
                        Id = c.Long(nullable: false),
                        Logo = c.String(nullable: false, maxLength: 4000),
                    })
                .PrimaryKey(t => t.Id);
            
            CreateTable(
                "dbo.VideoLayerEntities",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Loop = c.Boolean(nullable: false),
                        X = c.Int(),
                        Y = c.Int(),
                    })
                .PrimaryKey(t => t.Id);
            
            // Unlike the same-named columns in MediaLayerEntities, all three timing columns here
            // are required.
            CreateTable(
                "dbo.VolumeLayerEntities",
                c => new
                    {
                        Id = c.Long(nullable: false, identity: true),
                        LAYER_CUT_IN = c.Long(nullable: false),
                        LAYER_FADE_IN_DURATION = c.Long(nullable: false),
                        LAYER_FADE_OUT_DURATION = c.Long(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
        }
        
        /// <summary>
        /// Reverts Up in three passes: foreign keys first, then the indexes on their columns, then
        /// the tables.
        /// </summary>
        public override void Down()
        {
            // Constraints go first because a table still referenced by a foreign key cannot be
            // dropped; each call names the dependent table, its column and the referenced table
            // exactly as Up declared them.
            DropForeignKey("dbo.SlideshowsImagesLayerEntities", "SlideshowsLayerEntityId", "dbo.SlideshowsLayerEntities");
            DropForeignKey("dbo.MediaEntities", "MusicClimate", "dbo.MusicClimateEntities");
            DropForeignKey("dbo.MessageLayerEntities", "MediaId", "dbo.MediaEntities");
            DropForeignKey("dbo.MediaToPlaylistEntities", "MediaId", "dbo.MediaEntities");
            DropForeignKey("dbo.MediaToPlaylistEntities", "PlaylistId", "dbo.PlaylistEntities");
            DropForeignKey("dbo.MediaToMediaLayerEntities", "MediaId", "dbo.MediaEntities");
            DropForeignKey("dbo.MediaToMediaLayerEntities", "MediaLayerId", "dbo.MediaLayerEntities");
            DropForeignKey("dbo.HistoryEntities", "FileId", "dbo.MediaEntities");
            // Removes the eight indexes that Up's Index calls added on foreign-key columns;
            // DropIndex derives the index name from the column list, so it must list the same
            // columns Index used.
            DropIndex("dbo.SlideshowsImagesLayerEntities", new[] { "SlideshowsLayerEntityId" });
            DropIndex("dbo.MessageLayerEntities", new[] { "MediaId" });
            DropIndex("dbo.MediaToPlaylistEntities", new[] { "PlaylistId" });
            DropIndex("dbo.MediaToPlaylistEntities", new[] { "MediaId" });
            DropIndex("dbo.MediaToMediaLayerEntities", new[] { "MediaLayerId" });
            DropIndex("dbo.MediaToMediaLayerEntities", new[] { "MediaId" });
            DropIndex("dbo.MediaEntities", new[] { "MusicClimate" });
            DropIndex("dbo.HistoryEntities", new[] { "FileId" });
            // The drop order does not reverse creation in every case: SlideshowsLayerEntities goes
            // before SlideshowsImagesLayerEntities and MediaEntities before HistoryEntities, which
            // only succeeds because the foreign keys were already removed above.
            DropTable("dbo.VolumeLayerEntities");
            DropTable("dbo.VideoLayerEntities");
            DropTable("dbo.SpecialLayerEntities");
            DropTable("dbo.SlideshowsLayerEntities");
            DropTable("dbo.SlideshowsImagesLayerEntities");
            DropTable("dbo.SchemaInfoEntities");
            DropTable("dbo.RssLayerEntities");
            DropTable("dbo.PopupMessageEntities");
            DropTable("dbo.PlayDayEntities");
            DropTable("dbo.LikeQueueEntities");
            DropTable("dbo.MusicClimateEntities");
            DropTable("dbo.MessageLayerEntities");
            DropTable("dbo.PlaylistEntities");
            DropTable("dbo.MediaToPlaylistEntities");
            DropTable("dbo.MediaLayerEntities");
            DropTable("dbo.MediaToMediaLayerEntities");
            DropTable("dbo.MediaEntities");
            DropTable("dbo.HistoryEntities");
        }
    }
}
