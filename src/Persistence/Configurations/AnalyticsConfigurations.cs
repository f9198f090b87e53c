/*
 * Maps the chart, dashboard and dashboard item entities onto tables in the analytics schema
 * through Entity Framework's fluent configuration: keys, required columns, length limits, indexes
 * on the creator, and the relationships that tie each dashboard item to its dashboard and to an
 * optional saved chart.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Stingray.Analytics.Server.Persistence.Entities;

namespace Stingray.Analytics.Server.Persistence.Configurations;

public sealed class AnalyticsChartDefinitionConfiguration : IEntityTypeConfiguration<AnalyticsChartDefinitionEntity>
{
    public void Configure(EntityTypeBuilder<AnalyticsChartDefinitionEntity> builder)
    {
        builder.ToTable("AnalyticsChartDefinitions", AnalyticsDbContext.Schema);
        builder.HasKey(row => row.Id);
        builder.Property(row => row.Name).IsRequired().HasMaxLength(200);
        builder.Property(row => row.NameAr).HasMaxLength(200);
        builder.Property(row => row.QueryJson).IsRequired();
        builder.Property(row => row.PresentationJson).IsRequired();
        // Indexes CreatedBy, so rows can be found by their creator without a full scan.
        builder.HasIndex(row => row.CreatedBy);
    }
}

public sealed class AnalyticsDashboardConfiguration : IEntityTypeConfiguration<AnalyticsDashboardEntity>
{
    public void Configure(EntityTypeBuilder<AnalyticsDashboardEntity> builder)
    {
        builder.ToTable("AnalyticsDashboards", AnalyticsDbContext.Schema);
        builder.HasKey(row => row.Id);
        builder.Property(row => row.Name).IsRequired().HasMaxLength(200);
        builder.Property(row => row.NameAr).HasMaxLength(200);
        builder.HasIndex(row => row.CreatedBy);
        // Deleting a dashboard deletes its items with it.
        builder.HasMany(row => row.Items).WithOne().HasForeignKey(item => item.DashboardId).OnDelete(DeleteBehavior.Cascade);
    }
}

public sealed class AnalyticsDashboardItemConfiguration : IEntityTypeConfiguration<AnalyticsDashboardItemEntity>
{
    public void Configure(EntityTypeBuilder<AnalyticsDashboardItemEntity> builder)
    {
        builder.ToTable("AnalyticsDashboardItems", AnalyticsDbContext.Schema);
        builder.HasKey(row => row.Id);
        builder.Property(row => row.Title).IsRequired().HasMaxLength(300);
        // Seven characters fit a # followed by six hex digits.
        builder.Property(row => row.TitleColor).IsRequired().HasMaxLength(7);
        builder.Property(row => row.TitleFontWeight).IsRequired().HasMaxLength(10);
        builder.Property(row => row.TitleFontFamily).IsRequired().HasMaxLength(100);
        // Deleting a saved chart keeps the dashboard items that used it and sets their
        // ChartDefinitionId to null.
        builder.HasOne(row => row.ChartDefinition).WithMany().HasForeignKey(row => row.ChartDefinitionId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
