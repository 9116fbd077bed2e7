/*
 * Maps the client's media-sync tables onto Entity Framework 6 sets and defines how their rows
 * relate. Each DbSet property exposes one table for LINQ queries and saves. OnModelCreating runs
 * when the model is first built and sets the foreign keys between the entities. Media sits at the
 * centre, linked to history, media layers, playlists and message layers, while slideshow layers
 * own their images.
 */
using System.Data.Entity;
using WpfClientDB.Entities;

namespace WpfClientDB
{
    public class MediaSyncDbContext : DbContext
    {
        /// <summary>
        /// The base argument is looked up as a connection string name in the application config; if
        /// no entry has that name, EF uses the text as a database name instead.
        /// </summary>
        public MediaSyncDbContext()
            : base("MSConnectionString")
        {
            // With lazy loading on, reading a virtual navigation property runs a query while the
            // context is alive; doing so after disposal throws.
            Configuration.LazyLoadingEnabled = true;
        }

        public DbSet<HistoryEntity> HistoryEntities { get; set; }
        public DbSet<LikeQueueEntity> LikeQueueEntities { get; set; }
        public DbSet<MediaEntity> MediaEntities { get; set; }
        public DbSet<MediaLayerEntity> MediaLayerEntities { get; set; }
        public DbSet<MediaToMediaLayerEntity> MediaToMediaLayerEntities { get; set; }
        public DbSet<MediaToPlaylistEntity> MediaToPlaylistEntities { get; set; }
        public DbSet<MessageLayerEntity> MessageLayerEntities { get; set; }
        public DbSet<MusicClimateEntity> MusicClimateEntities { get; set; }
        public DbSet<PlayDayEntity> PlayDayEntities { get; set; }
        public DbSet<PlaylistEntity> PlaylistEntities { get; set; }
        public DbSet<PopupMessageEntity> PopupMessageEntities { get; set; }
        public DbSet<SchemaInfoEntity> SchemaInfoEntities { get; set; }
        public DbSet<SpecialLayerEntity> SpecialLayerEntities { get; set; }
        public DbSet<VolumeLayerEntity> VolumeLayerEntities { get; set; }
        public DbSet<RssLayerEntity> RssLayerEntities { get; set; }
        public DbSet<VideoLayerEntity> VideoLayerEntities { get; set; }
        public DbSet<SlideshowsLayerEntity> SlideshowsLayerEntities { get; set; }
        public DbSet<SlideshowsImagesLayerEntity> SlideshowsImagesLayerEntities { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // No foreign key is named here, so EF finds it by convention; every history row must
            // point at a media row, and under EF6 defaults required links cascade deletes from the
            // principal.
            modelBuilder.Entity<MediaEntity>()
                .HasMany(e => e.HistoryEntities)
                .WithRequired(e => e.MediaEntity);
            modelBuilder.Entity<MediaEntity>()
                .HasMany(e => e.MediaToMediaLayerEntities)
                .WithRequired(e => e.MediaEntity)
                .HasForeignKey(e => e.MediaId);
            modelBuilder.Entity<MediaEntity>()
                .HasMany(e => e.MediaToPlaylistEntities)
                .WithRequired(e => e.MediaEntity)
                .HasForeignKey(e => e.MediaId);
            modelBuilder.Entity<MediaEntity>()
                .HasMany(e => e.MessageLayerEntities)
                .WithRequired(e => e.MediaEntity)
                .HasForeignKey(e => e.MediaId);
            modelBuilder.Entity<MediaLayerEntity>()
                .HasMany(e => e.MediaToMediaLayerEntities)
                .WithRequired(e => e.MediaLayerEntity)
                .HasForeignKey(e => e.MediaLayerId);
            // MusicClimate is the foreign key on media, and the link is optional, so a media row
            // may have no climate and the relationship does not cascade deletes.
            modelBuilder.Entity<MusicClimateEntity>()
                .HasMany(e => e.MediaEntities)
                .WithOptional(e => e.MusicClimateEntity)
                .HasForeignKey(e => e.MusicClimate);
            modelBuilder.Entity<PlaylistEntity>()
                .HasMany(e => e.MediaToPlaylistEntities)
                .WithRequired(e => e.PlaylistEntity)
                .HasForeignKey(e => e.PlaylistId);
            // Each image row refers to its owning slideshow layer through SlideshowsLayerEntityId
            // and cannot exist without one.
            modelBuilder.Entity<SlideshowsLayerEntity>()
                .HasMany(e => e.SlideshowsImagesLayerEntities)
                .WithRequired(e => e.SlideshowsLayerEntity)
                .HasForeignKey(e => e.SlideshowsLayerEntityId);
        }
    }
}
