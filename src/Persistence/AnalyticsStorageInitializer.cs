/*
 * Hosted service whose start applies pending analytics migrations through
 * MigrateStingrayAnalyticsAsync with the host's token; stopping does nothing.
 */
using Microsoft.Extensions.Hosting;

namespace Stingray.Analytics.Server.Persistence;

internal sealed class AnalyticsStorageInitializer(IServiceProvider services) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
        => services.MigrateStingrayAnalyticsAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
