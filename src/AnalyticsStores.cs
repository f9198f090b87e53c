/*
 * Declares the persistence contracts for saved charts and dashboards. Every operation takes the
 * acting user's id alongside any record id. Get, Update and Duplicate return nullable results and
 * Delete a boolean, which lets an implementation report that no record was acted on.
 */
using Stingray.Analytics.Contracts;

namespace Stingray.Analytics.Server;

public interface IAnalyticsChartStore
{
    Task<IReadOnlyList<AnalyticsChartSummary>> ListAsync(Guid userId, CancellationToken cancellationToken = default);
    Task<AnalyticsChartDefinition?> GetAsync(Guid userId, Guid chartId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Create returns a non-null definition, unlike Update, whose result may be null.
    /// </summary>
    Task<AnalyticsChartDefinition> CreateAsync(Guid userId, CreateAnalyticsChartRequest request, CancellationToken cancellationToken = default);
    Task<AnalyticsChartDefinition?> UpdateAsync(Guid userId, Guid chartId, UpdateAnalyticsChartRequest request, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(Guid userId, Guid chartId, CancellationToken cancellationToken = default);
}

public interface IAnalyticsDashboardStore
{
    Task<IReadOnlyList<AnalyticsDashboardSummary>> ListAsync(Guid userId, CancellationToken cancellationToken = default);
    Task<AnalyticsDashboard?> GetAsync(Guid userId, Guid dashboardId, CancellationToken cancellationToken = default);
    Task<AnalyticsDashboard> CreateAsync(Guid userId, CreateAnalyticsDashboardRequest request, CancellationToken cancellationToken = default);
    Task<AnalyticsDashboard?> UpdateAsync(Guid userId, Guid dashboardId, UpdateAnalyticsDashboardRequest request, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(Guid userId, Guid dashboardId, CancellationToken cancellationToken = default);
    /// <summary>
    /// ShowNumbers in the request is nullable, so a copy need not state it, while Name must be
    /// given.
    /// </summary>
    Task<AnalyticsDashboard?> DuplicateAsync(Guid userId, Guid dashboardId, DuplicateAnalyticsDashboardRequest request, CancellationToken cancellationToken = default);
}
