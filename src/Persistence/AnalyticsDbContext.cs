/*
 * Defines the EF Core model for analytics storage, with analytics as the default schema. Charts,
 * dashboards and dashboard items are configured by separate configuration classes, and reference
 * labels are configured inline. Every save first runs StampTimestamps, which fills CreatedAt and
 * UpdatedAt on tracked AnalyticsStorageEntity entries. Every DateTime read back is marked as UTC
 * by a value converter. The protected constructor lets a provider-specific subclass reuse the
 * whole model with its own options type.
 */
using Microsoft.EntityFrameworkCore;
using Stingray.Analytics.Server.Persistence.Configurations;
using Stingray.Analytics.Server.Persistence.Entities;

namespace Stingray.Analytics.Server.Persistence;

public class AnalyticsDbContext : DbContext
{
    /// <summary>
    /// Also used by the registrations and design-time factories as the schema of the migrations
    /// history table, and added to AnalyticsOptions.ExcludedSchemas.
    /// </summary>
    public const string Schema = "analytics";
    public const string MigrationHistoryTable = "__EFMigrationsHistory";

    public AnalyticsDbContext(DbContextOptions<AnalyticsDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Takes non-generic options so a derived context such as PostgreSqlAnalyticsDbContext can pass
    /// its own DbContextOptions&lt;T&gt;, which the public constructor, typed to this class, cannot
    /// accept.
    /// </summary>
    protected AnalyticsDbContext(DbContextOptions options)
        : base(options)
    {
    }

    public DbSet<AnalyticsChartDefinitionEntity> AnalyticsChartDefinitions => Set<AnalyticsChartDefinitionEntity>();
    public DbSet<AnalyticsDashboardEntity> AnalyticsDashboards => Set<AnalyticsDashboardEntity>();
    public DbSet<AnalyticsDashboardItemEntity> AnalyticsDashboardItems => Set<AnalyticsDashboardItemEntity>();
    public DbSet<AnalyticsReferenceLabelEntity> AnalyticsReferenceLabels => Set<AnalyticsReferenceLabelEntity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.HasDefaultSchema(Schema);
        modelBuilder.ApplyConfiguration(new AnalyticsChartDefinitionConfiguration());
        modelBuilder.ApplyConfiguration(new AnalyticsDashboardConfiguration());
        modelBuilder.ApplyConfiguration(new AnalyticsDashboardItemConfiguration());
        modelBuilder.Entity<AnalyticsReferenceLabelEntity>(builder =>
        {
            builder.ToTable("AnalyticsReferenceLabels");
            builder.HasKey(row => row.Id);
            builder.Property(row => row.SourceSchema).IsRequired().HasMaxLength(128);
            builder.Property(row => row.SourceTable).IsRequired().HasMaxLength(128);
            builder.Property(row => row.SourceColumn).IsRequired().HasMaxLength(128);
            builder.Property(row => row.DefinitionJson).IsRequired();
            // At most one label per source column; EfAnalyticsReferenceLabelStore upper-cases all
            // three parts before writing and searching, so names differing only in case meet at
            // the same row.
            builder.HasIndex(row => new { row.SourceSchema, row.SourceTable, row.SourceColumn }).IsUnique();
        });
    }

    /// <summary>
    /// PostgreSqlAnalyticsDbContext overrides this method without calling it, so there the UTC
    /// converter is replaced rather than extended.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        => configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();

    /// <summary>
    /// EF Core's parameterless SaveChanges and the token-only SaveChangesAsync call these
    /// overloads, so every save made by the stores passes through StampTimestamps.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        StampTimestamps();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        StampTimestamps();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    /// <summary>
    /// One clock reading serves all entries, so rows added in the same save get identical CreatedAt
    /// and UpdatedAt values.
    /// </summary>
    private void StampTimestamps()
    {
        var now = DateTime.UtcNow;
        // Entries runs change detection first, so entities changed only by property assignment, as
        // the stores do, already show as Modified here; Deleted and Unchanged entries are left
        // untouched.
        foreach (var entry in ChangeTracker.Entries<AnalyticsStorageEntity>())
        {
            if (entry.State == EntityState.Added)
            {
                entry.Entity.CreatedAt = now;
                entry.Entity.UpdatedAt = now;
            }
            else if (entry.State == EntityState.Modified)
            {
                entry.Entity.UpdatedAt = now;
            }
        }
    }

    /// <summary>
    /// The ticks are never shifted in either direction: a stored 14:30 is read back as 14:30 with
    /// Kind Utc instead of Unspecified, and a Local value written would be stored as the same clock
    /// time.
    /// </summary>
    private sealed class UtcDateTimeConverter : Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTime, DateTime>
    {
        public UtcDateTimeConverter()
            : base(
                value => value,
                value => DateTime.SpecifyKind(value, DateTimeKind.Utc))
        {
        }
    }
}
