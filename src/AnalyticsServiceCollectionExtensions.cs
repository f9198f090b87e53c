using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Stingray.Analytics.Server.Persistence;
using Stingray.Analytics.Server.Viewing;

namespace Stingray.Analytics.Server;

public static class AnalyticsServiceCollectionExtensions
{
    /// <summary>
    /// Registers the query services and then host storage; initializeStorageOnStartup is passed
    /// through unchanged.
    /// </summary>
    public static IServiceCollection AddStingrayAnalytics<TDbContext>(this IServiceCollection services,
                                                                      string storageConnectionString,
                                                                      Action<AnalyticsOptions>? configure = null,
                                                                      bool initializeStorageOnStartup = true)
        where TDbContext : DbContext
    {
        return services
            .AddStingrayAnalytics<TDbContext>(configure)
            .AddStingrayAnalyticsHostStorage<TDbContext>(storageConnectionString, initializeStorageOnStartup);
    }

    public static IServiceCollection AddStingrayAnalytics<TDbContext>(this IServiceCollection services,
                                                                      Action<AnalyticsOptions>? configure = null)
        where TDbContext : DbContext
    {
        services.AddOptions<AnalyticsOptions>();
        services.AddHttpContextAccessor();
        // Without a delegate, AddOptions still makes default AnalyticsOptions resolvable.
        if (configure is not null)
            services.Configure(configure);

        // Scoped so the accessor shares the request's TDbContext; TDbContext must be registered,
        // or GetRequiredService throws at resolution.
        services.AddScoped<IAnalyticsDbContextAccessor>(serviceProvider => new AnalyticsDbContextAccessor<TDbContext>(serviceProvider.GetRequiredService<TDbContext>()));
        services.AddScoped<IAnalyticsService, RelationalAnalyticsService>();
        services.AddScoped<AnalyticsViewerService>();

        return services;
    }
}
