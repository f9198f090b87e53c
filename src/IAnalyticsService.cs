using Stingray.Analytics.Contracts;

namespace Stingray.Analytics.Server;

public interface IAnalyticsService
{
    Task<AnalyticsCatalog> GetCatalogAsync(CancellationToken cancellationToken = default);

    Task<AnalyticsDataFrame> QueryAsync(AnalyticsQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// The default returns a faulted task, so NotSupportedException surfaces when the call is
    /// awaited, not when it is made.
    /// </summary>
    public Task<AnalyticsFilterValuesPage> GetFilterValuesAsync(AnalyticsFilterValuesRequest request,
                                                                CancellationToken cancellationToken = default)
        => Task.FromException<AnalyticsFilterValuesPage>(new NotSupportedException("This analytics service does not support filter value lookup."));
}

public sealed class AnalyticsValidationException(string message) : Exception(message);
