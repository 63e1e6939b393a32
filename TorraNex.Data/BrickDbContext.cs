using TorraNex.Core.Entities;
using TorraNex.Core.Enums;
using Microsoft.EntityFrameworkCore;

namespace TorraNex.Data
{
    /// <summary>
    /// The EF Core model of the SQLite database. Services create short-lived instances through the
    /// context factory registered in AppComposition.
    /// </summary>
    public sealed class BrickDbContext : DbContext
    {
        public BrickDbContext(DbContextOptions<BrickDbContext> options)
            : base(options)
        {
        }

        public DbSet<User> Users => Set<User>();

        public DbSet<Company> Companies => Set<Company>();

        public DbSet<CompanyMembership> CompanyMemberships => Set<CompanyMembership>();

        public DbSet<Category> Categories => Set<Category>();

        public DbSet<Site> Sites => Set<Site>();

        public DbSet<Item> Items => Set<Item>();

        public DbSet<ItemSiteQuantity> ItemSiteQuantities => Set<ItemSiteQuantity>();

        public DbSet<StockMovement> StockMovements => Set<StockMovement>();

        public DbSet<AuditEvent> AuditEvents => Set<AuditEvent>();

        public DbSet<AppPreference> AppPreferences => Set<AppPreference>();

        public DbSet<UserLegalAcceptance> UserLegalAcceptances => Set<UserLegalAcceptance>();

        /// <summary>
        /// Write-ahead logging is kept in the database file itself; foreign keys are switched on by
        /// EF Core for every connection it opens.
        /// </summary>
        public void ConfigureSqlitePragmas() => Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<AppPreference>(b =>
            {
                // Preferences are keyed by a plain string, so adding a second row with an existing
                // key fails on save.
                b.HasKey(x => x.Key);
                b.Property(x => x.Key).HasMaxLength(128);
                b.Property(x => x.Value).HasMaxLength(4096);
            });

            modelBuilder.Entity<User>(b =>
            {
                b.Property(x => x.EmailOrUsername).HasMaxLength(256);
                b.Property(x => x.PasswordHash).HasMaxLength(512);
                b.Property(x => x.RecoveryKeyHash).HasMaxLength(512);
                // Unique only under SQLite's default byte-for-byte text comparison, so two values
                // that differ only in case are both accepted.
                b.HasIndex(x => x.EmailOrUsername).IsUnique();
            });

            modelBuilder.Entity<Company>(b =>
            {
                b.Property(x => x.Name).HasMaxLength(256);
                // Not unique: two companies may share a name.
                b.HasIndex(x => x.Name);
                // A user cannot be deleted while they own a company.
                b.HasOne(x => x.Owner).WithMany().HasForeignKey(x => x.OwnerUserId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<CompanyMembership>(b =>
            {
                // One membership, and so one role, per user and company.
                b.HasKey(x => new { x.UserId, x.CompanyId });
                // Stored as text; the filter below and any SQL that reads the column rely on these
                // exact values.
                b.Property(x => x.Role).HasMaxLength(32).HasConversion(
                    r => r == UserRole.SuperUser ? "super_user" : r == UserRole.Admin ? "admin" : "operator",
                    s => s == "super_user" ? UserRole.SuperUser : s == "admin" ? UserRole.Admin : UserRole.Operator);
                // At most one super user per company.
                b.HasIndex(x => x.CompanyId).IsUnique().HasFilter("[Role] = 'super_user'");
            });

            modelBuilder.Entity<Category>(b =>
            {
                b.Property(x => x.Name).HasMaxLength(256);
                // This database rule is case-sensitive; CatalogAppService adds the
                // case-insensitive check.
                b.HasIndex(x => new { x.CompanyId, x.Name }).IsUnique();
            });

            modelBuilder.Entity<Site>(b =>
            {
                b.Property(x => x.Name).HasMaxLength(256);
                // Not unique in the database; site names are kept unique per company only by
                // CatalogAppService.
                b.HasIndex(x => new { x.CompanyId, x.Name });
            });

            modelBuilder.Entity<Item>(b =>
            {
                b.Property(x => x.Code).HasMaxLength(128);
                b.Property(x => x.Name).HasMaxLength(512);
                b.Property(x => x.UnitOfMeasure).HasMaxLength(32);
                b.Property(x => x.Barcode).HasMaxLength(128);
                // Precision and scale are recorded in the model, but SQLite stores these decimals
                // in TEXT columns, as the migrations show.
                b.Property(x => x.ReorderMin).HasPrecision(18, 4);
                b.Property(x => x.ReorderMax).HasPrecision(18, 4);
                b.HasIndex(x => new { x.CompanyId, x.Code }).IsUnique();
                // A category cannot be deleted while items still use it.
                b.HasOne(x => x.Category).WithMany(x => x.Items).HasForeignKey(x => x.CategoryId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<ItemSiteQuantity>(b =>
            {
                // One quantity row per item and site.
                b.HasKey(x => new { x.ItemId, x.SiteId });
                b.Property(x => x.Quantity).HasPrecision(18, 4);
            });

            modelBuilder.Entity<StockMovement>(b =>
            {
                b.Property(x => x.Quantity).HasPrecision(18, 4);
                // Movements go with their item; a site or user with movements cannot be deleted.
                b.HasOne(x => x.FromSite).WithMany().HasForeignKey(x => x.FromSiteId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.ToSite).WithMany().HasForeignKey(x => x.ToSiteId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.Actor).WithMany().HasForeignKey(x => x.ActorUserId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<AuditEvent>(b =>
            {
                b.Property(x => x.ActionType).HasMaxLength(128);
                b.Property(x => x.EntityType).HasMaxLength(128);
                b.Property(x => x.Summary).HasMaxLength(1024);
                // Lets a company's events be filtered and ordered by time through one index.
                b.HasIndex(x => new { x.CompanyId, x.OccurredAtUtc });
                // Audit rows outlive the company and the user they name.
                b.HasOne(x => x.Company).WithMany(x => x.AuditEvents).HasForeignKey(x => x.CompanyId).OnDelete(DeleteBehavior.SetNull);
                b.HasOne(x => x.Actor).WithMany(x => x.AuditEvents).HasForeignKey(x => x.ActorUserId).OnDelete(DeleteBehavior.SetNull);
            });

            // One legal acceptance row per user and company.
            modelBuilder.Entity<UserLegalAcceptance>().HasIndex(x => new { x.UserId, x.CompanyId }).IsUnique();
        }
    }
}
