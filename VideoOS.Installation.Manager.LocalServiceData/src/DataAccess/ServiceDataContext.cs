/*
 * Defines the Entity Framework Core model for site, product component, patch and package data.
 * Both save paths stamp LastModified with a single UTC time on every added or modified SiteInfo
 * and PackageProperties entry before saving. The model configuration sets cascade deletes, a
 * many-to-many link and Version-to-text conversions.
 */
using Microsoft.EntityFrameworkCore;

using VideoOS.Installation.Manager.LocalServiceData.Models;

namespace VideoOS.Installation.Manager.LocalServiceData.DataAccess
{
    public class ServiceDataContext : DbContext
    {
        public DbSet<PatchInstallProperties> PatchInstallProperties { get; set; }
        public DbSet<ProductComponent> ProductComponents { get; set; }
        public DbSet<PackageProperties> PackageProperties { get; set; }
        public DbSet<SiteInfo> SiteInfo { get; set; }

        public ServiceDataContext()
        {
        }

        /// <summary>
        /// DualBufferDatabase's CtorCache looks up and compiles this constructor when no context
        /// factory is passed.
        /// </summary>
        public ServiceDataContext(DbContextOptions<ServiceDataContext> options) : base(options)
        {
        }


        /// <summary>
        /// One timestamp is taken per save, so all entries saved together get the same
        /// LastModified. SaveChangesAsync does the same stamping before its base call.
        /// </summary>
        public override int SaveChanges()
        {
            var timestamp = DateTime.UtcNow;
            foreach (var entry in ChangeTracker.Entries().Where(e => e.Entity is SiteInfo && (e.State == EntityState.Added || e.State == EntityState.Modified)))
            {
                ((SiteInfo)entry.Entity).LastModified = timestamp;
            }
            foreach (var entry in ChangeTracker.Entries().Where(e => e.Entity is PackageProperties && (e.State == EntityState.Added || e.State == EntityState.Modified)))
            {
                ((PackageProperties)entry.Entity).LastModified = timestamp;
            }
            return base.SaveChanges();
        }

        public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            var timestamp = DateTime.UtcNow;
            foreach (var entry in ChangeTracker.Entries().Where(e => e.Entity is SiteInfo && (e.State == EntityState.Added || e.State == EntityState.Modified)))
            {
                ((SiteInfo)entry.Entity).LastModified = timestamp;
            }
            foreach (var entry in ChangeTracker.Entries().Where(e => e.Entity is PackageProperties && (e.State == EntityState.Added || e.State == EntityState.Modified)))
            {
                ((PackageProperties)entry.Entity).LastModified = timestamp;
            }
            return await base.SaveChangesAsync(cancellationToken);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Apply entity configurations here
            modelBuilder.Entity<SiteInfo>(entity =>
            {
                // Deleting a SiteInfo deletes its ProductComponents, which are linked to it only
                // through their SiteInfoId column.
                entity.HasMany(a => a.ProductComponents)
                    .WithOne() // Not navigating from child to parent
                    .HasForeignKey(fk => fk.SiteInfoId)
                    .OnDelete(DeleteBehavior.Cascade);

            });
            // Stores Version as text and parses it back, so new Version(1, 2, 3) is saved as
            // "1.2.3" and read back as an equal Version.
            var convertVersion = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<Version, string>(
            v => v.ToString(),
            v => Version.Parse(v));
            modelBuilder.Entity<ProductComponent>(entity =>
            {
                entity.Property(e => e.Version)
                      .HasConversion(convertVersion);

                entity.HasMany(a => a.AvailableNewerPackages)
                      .WithMany(); // Many-to-many join (no navigation property back)
                // Deleting a PatchInstallProperties row deletes the ProductComponents that refer
                // to it through PatchInstallPropertiesId.
                entity.HasOne(x => x.PatchInstallProperties)
                .WithMany()
                .HasForeignKey(fk => fk.PatchInstallPropertiesId)
                .OnDelete(DeleteBehavior.Cascade);
            });
            modelBuilder.Entity<PatchInstallProperties>()
                .Property(e => e.Version)
                .HasConversion(convertVersion);
            // This second converter's to-store lambda writes an empty string for a null Version.
            // PackageProperties uses it in place of convertVersion.
            var nullableVersionConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<Version, string>(
                v => v == null ? string.Empty : v.ToString(),
                v => Version.Parse(v));
            modelBuilder.Entity<PackageProperties>(entity =>
            {
                entity.Property(e => e.Version)
                      .HasConversion(nullableVersionConverter);
            });

        }
    }

}
