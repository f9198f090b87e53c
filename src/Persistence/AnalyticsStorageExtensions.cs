/*
 * Registers analytics storage for dependency injection: a SQL Server or PostgreSQL
 * AnalyticsDbContext, the three EF-backed stores, and optionally a hosted service that applies
 * migrations at startup. Both providers keep their migrations history in the analytics schema. The
 * internal host variant registers both providers on one connection string, then replaces the
 * AnalyticsDbContext registration with a per-scope factory. Because the stores depend only on
 * AnalyticsDbContext, they get whichever provider the host's own context uses.
 * MigrateStingrayAnalyticsAsync resolves that same service, so migrations follow the same choice.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

namespace Stingray.Analytics.Server.Persistence;

public static class AnalyticsStorageExtensions
{
    /// <summary>
    /// TDbContext is the host's own context type and must be resolvable, since the factory below
    /// resolves it in every scope to read its dialect.
    /// </summary>
    internal static IServiceCollection AddStingrayAnalyticsHostStorage<TDbContext>(
        this IServiceCollection services,
        string connectionString,
        bool initializeOnStartup)
        where TDbContext : DbContext
    {
        // Runs first so that AddDbContext registers both the AnalyticsDbContext service and its
        // SQL Server options; Replace below swaps only the context service, and the SQL Server
        // branch still builds from those options.
        services.AddStingrayAnalyticsSqlServerStorage(connectionString, initializeOnStartup);
        services.AddPostgreSqlContext(connectionString);
        // Replace removes the earlier AnalyticsDbContext registration, so every later resolution
        // goes through this factory. When the dialect reported for the host context has PostgreSql
        // set, the scoped PostgreSqlAnalyticsDbContext subclass is returned; otherwise a new SQL
        // Server context is built from the registered options.
        services.Replace(ServiceDescriptor.Scoped<AnalyticsDbContext>(sp =>
        {
            var currentDialect = AnalyticsSqlDialect.For(sp.GetRequiredService<TDbContext>());
            return currentDialect.PostgreSql
                ? sp.GetRequiredService<PostgreSqlAnalyticsDbContext>()
                : new AnalyticsDbContext(sp.GetRequiredService<DbContextOptions<AnalyticsDbContext>>());
        }));
        return services;
    }

    public static IServiceCollection AddStingrayAnalyticsPostgreSqlStorage(
        this IServiceCollection services,
        string connectionString,
        bool initializeOnStartup = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        services.AddPostgreSqlContext(connectionString);
        // Forwards to the scoped PostgreSqlAnalyticsDbContext, so within one scope both service
        // types yield the same instance.
        services.AddScoped<AnalyticsDbContext>(sp => sp.GetRequiredService<PostgreSqlAnalyticsDbContext>());
        services.RegisterStores(initializeOnStartup);
        return services;
    }

    private static void AddPostgreSqlContext(this IServiceCollection services, string connectionString)
    {
        services.AddDbContext<PostgreSqlAnalyticsDbContext>(options => options.UseNpgsql(connectionString, sql => sql
            .MigrationsHistoryTable(AnalyticsDbContext.MigrationHistoryTable, AnalyticsDbContext.Schema)), ServiceLifetime.Scoped, ServiceLifetime.Scoped);
    }

    public static IServiceCollection AddStingrayAnalyticsSqlServerStorage(
        this IServiceCollection services,
        string connectionString,
        bool initializeOnStartup = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        services.AddDbContext<AnalyticsDbContext>(options => options.UseSqlServer(connectionString, sql => sql
            .MigrationsAssembly(typeof(AnalyticsDbContext).Assembly.GetName().Name)
            .MigrationsHistoryTable(AnalyticsDbContext.MigrationHistoryTable, AnalyticsDbContext.Schema)), ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        services.RegisterStores(initializeOnStartup);
        return services;
    }

    private static void RegisterStores(this IServiceCollection services, bool initializeOnStartup)
    {
        services.AddScoped<IAnalyticsChartStore, EfAnalyticsChartStore>();
        services.AddScoped<IAnalyticsDashboardStore, EfAnalyticsDashboardStore>();
        services.AddScoped<IAnalyticsReferenceLabelStore, EfAnalyticsReferenceLabelStore>();
        // Each call appends the schema to AnalyticsOptions.ExcludedSchemas once more.
        services.Configure<AnalyticsOptions>(options => options.ExcludedSchemas.Add(AnalyticsDbContext.Schema));
        if (initializeOnStartup)
        {
            services.AddHostedService<AnalyticsStorageInitializer>();
        }
    }

    public static async Task MigrateStingrayAnalyticsAsync(this IServiceProvider services, CancellationToken cancellationToken = default)
    {
        // AnalyticsDbContext is scoped, so a fresh scope is created to resolve it; disposing the
        // scope disposes the context once migration finishes.
        await using var scope = services.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<AnalyticsDbContext>().Database.MigrateAsync(cancellationToken);
    }
}
