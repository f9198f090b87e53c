/*
 * Builds a SQL Server AnalyticsDbContext for EF Core design-time tools. The connection string
 * comes from the STINGRAY_ANALYTICS_CONNECTION environment variable, with a built-in local design
 * database as the fallback. The migrations assembly and history table match
 * AddStingrayAnalyticsSqlServerStorage, so generated migrations match what runs at startup.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Stingray.Analytics.Server.Persistence;

public sealed class AnalyticsDbContextFactory : IDesignTimeDbContextFactory<AnalyticsDbContext>
{
    public AnalyticsDbContext CreateDbContext(string[] args)
    {
        var connectionString = Environment.GetEnvironmentVariable("STINGRAY_ANALYTICS_CONNECTION")
            ?? "Server=localhost;Database=StingrayAnalyticsDesign;Integrated Security=true;TrustServerCertificate=true";

        var options = new DbContextOptionsBuilder<AnalyticsDbContext>()
            .UseSqlServer(connectionString, sql => sql
                .MigrationsAssembly(typeof(AnalyticsDbContext).Assembly.GetName().Name)
                .MigrationsHistoryTable(AnalyticsDbContext.MigrationHistoryTable, AnalyticsDbContext.Schema))
            .Options;

        return new AnalyticsDbContext(options);
    }
}
