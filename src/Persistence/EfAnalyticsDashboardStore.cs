using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Stingray.Analytics.Contracts;
using Stingray.Analytics.Server.Persistence.Entities;

namespace Stingray.Analytics.Server.Persistence;

/// <summary>
/// Dashboards are per user through CreatedBy. Items keep their order through SortOrder.
/// </summary>
public sealed class EfAnalyticsDashboardStore(AnalyticsDbContext analyticsDb) : IAnalyticsDashboardStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Sorted in memory after conversion. A row without UpdatedAt gets the current time and so
    /// sorts first.
    /// </summary>
    public async Task<IReadOnlyList<AnalyticsDashboardSummary>> ListAsync(Guid userId, CancellationToken cancellationToken = default)
        => (await analyticsDb.AnalyticsDashboards.AsNoTracking()
            .Where(dashboard => dashboard.CreatedBy == userId)
            .ToListAsync(cancellationToken))
            .Select(dashboard => new AnalyticsDashboardSummary(
                dashboard.Id,
                dashboard.Name,
                dashboard.Description,
                AsDateTimeOffset(dashboard.UpdatedAt)))
            .OrderByDescending(dashboard => dashboard.UpdatedAt)
            .ToList();

    public async Task<AnalyticsDashboardDefinition?> GetAsync(Guid userId, Guid dashboardId, CancellationToken cancellationToken = default)
    {
        var dashboard = await OwnedDashboard(userId, dashboardId).AsNoTracking().SingleOrDefaultAsync(cancellationToken);
        return dashboard is null ? null : await ToContractAsync(dashboard, cancellationToken);
    }

    public async Task<AnalyticsDashboardDefinition> CreateAsync(
        Guid userId,
        CreateAnalyticsDashboardRequest request,
        CancellationToken cancellationToken = default)
    {
        var dashboard = new AnalyticsDashboardEntity
        {
            Id = Guid.NewGuid(),
            Name = request.Name.Trim(),
            Description = CleanOptional(request.Description),
            CreatedBy = userId,
            UpdatedBy = userId
        };
        // SortOrder is the item's index in the request, 0 for the first. Items must not be null.
        for (var i = 0; i < request.Items.Count; i++)
        {
            // ChartId is not checked here. The item is saved through the dashboard's navigation
            // when the dashboard is added.
            dashboard.Items.Add(new AnalyticsDashboardItemEntity
            {
                Id = Guid.NewGuid(),
                DashboardId = dashboard.Id,
                ChartId = request.Items[i].ChartId,
                LayoutJson = JsonSerializer.Serialize(request.Items[i].Layout, JsonOptions),
                SortOrder = i,
                CreatedBy = userId,
                UpdatedBy = userId
            });
        }
        analyticsDb.AnalyticsDashboards.Add(dashboard);
        await analyticsDb.SaveChangesAsync(cancellationToken);
        // Items are already in memory, so the contract needs no reload.
        return await ToContractAsync(dashboard, cancellationToken);
    }

    /// <summary>
    /// Only name and description change; items are returned as they are.
    /// </summary>
    public async Task<AnalyticsDashboardDefinition?> UpdateAsync(
        Guid userId,
        Guid dashboardId,
        UpdateAnalyticsDashboardRequest request,
        CancellationToken cancellationToken = default)
    {
        var dashboard = await OwnedDashboard(userId, dashboardId).SingleOrDefaultAsync(cancellationToken);
        if (dashboard is null) return null;
        dashboard.Name = request.Name.Trim();
        dashboard.Description = CleanOptional(request.Description);
        dashboard.UpdatedBy = userId;
        await analyticsDb.SaveChangesAsync(cancellationToken);
        return await ToContractAsync(dashboard, cancellationToken);
    }

    public async Task<bool> DeleteAsync(Guid userId, Guid dashboardId, CancellationToken cancellationToken = default)
    {
        var dashboard = await OwnedDashboard(userId, dashboardId).SingleOrDefaultAsync(cancellationToken);
        if (dashboard is null) return false;
        analyticsDb.AnalyticsDashboards.Remove(dashboard);
        await analyticsDb.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Includes Items because ToContractAsync reads them from the entity.
    /// </summary>
    private IQueryable<AnalyticsDashboardEntity> OwnedDashboard(Guid userId, Guid dashboardId)
        => analyticsDb.AnalyticsDashboards.Include(dashboard => dashboard.Items)
            .Where(dashboard => dashboard.Id == dashboardId && dashboard.CreatedBy == userId);

    private async Task<AnalyticsDashboardDefinition> ToContractAsync(
        AnalyticsDashboardEntity dashboard,
        CancellationToken cancellationToken)
    {
        var items = new List<AnalyticsDashboardItemDefinition>();
        // Runs one existence query per item. The flag is false once the referenced chart no longer
        // exists.
        foreach (var item in dashboard.Items.OrderBy(item => item.SortOrder))
        {
            items.Add(new AnalyticsDashboardItemDefinition(
                item.Id,
                item.ChartId,
                await analyticsDb.AnalyticsChartDefinitions.AsNoTracking().AnyAsync(chart => chart.Id == item.ChartId, cancellationToken),
                JsonSerializer.Deserialize<AnalyticsDashboardItemLayout>(item.LayoutJson, JsonOptions)
                    ?? new AnalyticsDashboardItemLayout()));
        }
        return new(dashboard.Id, dashboard.Name, dashboard.Description, items,
            AsDateTimeOffset(dashboard.CreatedAt), AsDateTimeOffset(dashboard.UpdatedAt));
    }

    private static DateTimeOffset AsDateTimeOffset(DateTime? value)
        => new(DateTime.SpecifyKind(value ?? DateTime.UtcNow, DateTimeKind.Utc));

    private static string? CleanOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
