/*
 * Reuses the whole AnalyticsDbContext model on PostgreSQL and replaces only the DateTime
 * convention: every DateTime goes through UtcTimestampConverter and maps to timestamp with time
 * zone.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Stingray.Analytics.Server.Persistence.Entities;

namespace Stingray.Analytics.Server.Persistence;

public sealed partial class PostgreSqlAnalyticsDbContext : AnalyticsDbContext
{
    public PostgreSqlAnalyticsDbContext(DbContextOptions<PostgreSqlAnalyticsDbContext> options)
        : base(options)
    {
    }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        => configurationBuilder.Properties<DateTime>()
            .HaveConversion<UtcTimestampConverter>()
            .HaveColumnType("timestamp with time zone");
}
