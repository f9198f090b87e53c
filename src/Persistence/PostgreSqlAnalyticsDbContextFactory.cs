/*
 * Builds a PostgreSqlAnalyticsDbContext for EF Core design-time tools. It reads the same
 * STINGRAY_ANALYTICS_CONNECTION variable as the SQL Server factory, so that value must be a
 * PostgreSQL connection string when this factory runs. The history table location matches
 * AddPostgreSqlContext.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Stingray.Analytics.Server.Persistence;

public sealed class PostgreSqlAnalyticsDbContextFactory : IDesignTimeDbContextFactory<PostgreSqlAnalyticsDbContext>
{
    public PostgreSqlAnalyticsDbContext CreateDbContext(string[] args)
    {
        var connectionString = Environment.GetEnvironmentVariable("STINGRAY_ANALYTICS_CONNECTION")
            ?? "Host=localhost;Database=StingrayAnalyticsDesign;Username=postgres";
        var options = new DbContextOptionsBuilder<PostgreSqlAnalyticsDbContext>()
            .UseNpgsql(connectionString, sql => sql
                .MigrationsHistoryTable(
                    AnalyticsDbContext.MigrationHistoryTable,
                    AnalyticsDbContext.Schema))
            .Options;
        return new PostgreSqlAnalyticsDbContext(options);
    }
}
