/*
 * Stores dashboards and their items per owner, with filters, item queries and presentations held
 * as JSON text. Reads rebuild each item from its linked chart definition when that chart is
 * loaded, and from the item's own stored copy otherwise. UpdateAsync checks that every referenced
 * chart belongs to the caller, then replaces the whole item list in one transaction, renumbering
 * item order from zero. DuplicateAsync copies a dashboard with fresh ids and rewrites filter
 * targets through one old-to-new item id map.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Stingray.Analytics.Contracts;
using Stingray.Analytics.Server.Persistence.Entities;

namespace Stingray.Analytics.Server.Persistence;

/// <summary>
/// Dashboards are per user through CreatedBy. Items keep their order through their layout Order.
/// </summary>
public sealed class EfAnalyticsDashboardStore : IAnalyticsDashboardStore
{
    /// <summary>
    /// Web defaults: camelCase on write and case-insensitive on read, used for filters, queries and
    /// presentations alike.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private AnalyticsDbContext _db;

    public EfAnalyticsDashboardStore(AnalyticsDbContext db)
        => _db = db;

    public async Task<IReadOnlyList<AnalyticsDashboardSummary>> ListAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        // The projection is translated to SQL, so ItemCount is counted by the database and no item
        // rows are loaded.
        var dashboards = await _db.AnalyticsDashboards
            .AsNoTracking()
            .Where(dashboard => dashboard.CreatedBy == userId)
            .OrderByDescending(dashboard => dashboard.UpdatedAt)
            .Select(dashboard => new
            {
                dashboard.Id,
                dashboard.Name,
                dashboard.NameAr,
                ItemCount = dashboard.Items.Count,
                dashboard.UpdatedAt
            })
            .ToListAsync(cancellationToken);

        return dashboards
            .Select(dashboard => new AnalyticsDashboardSummary(dashboard.Id, dashboard.Name, dashboard.NameAr, dashboard.ItemCount, AsDateTimeOffset(dashboard.UpdatedAt)))
            .ToList();
    }

    public async Task<AnalyticsDashboard?> GetAsync(Guid userId, Guid dashboardId, CancellationToken cancellationToken = default)
    {
        // Items and each item's ChartDefinition are included so ToContract can show the linked
        // chart's current kind, query and presentation.
        var dashboard = await OwnedDashboard(userId, dashboardId)
            .AsNoTracking()
            .Include(entity => entity.Items)
                .ThenInclude(item => item.ChartDefinition)
            .SingleOrDefaultAsync(cancellationToken);
        return dashboard is null ? null : ToContract(dashboard);
    }

    public async Task<AnalyticsDashboard> CreateAsync(Guid userId, CreateAnalyticsDashboardRequest request, CancellationToken cancellationToken = default)
    {
        // A new dashboard has no items and no FiltersJson; ToContract reads the null filters as an
        // empty list.
        var dashboard = new AnalyticsDashboardEntity
        {
            Id = Guid.NewGuid(),
            Name = request.Name.Trim(),
            NameAr = CleanOptional(request.NameAr),
            ShowNumbers = request.ShowNumbers,
            CreatedBy = userId,
            UpdatedBy = userId
        };

        _db.AnalyticsDashboards.Add(dashboard);
        await _db.SaveChangesAsync(cancellationToken);

        return ToContract(dashboard);
    }

    public async Task<AnalyticsDashboard?> UpdateAsync(Guid userId, Guid dashboardId, UpdateAnalyticsDashboardRequest request, CancellationToken cancellationToken = default)
    {
        // Tracked together with its current items, since those items are removed further down.
        var dashboard = await OwnedDashboard(userId, dashboardId)
            .Include(entity => entity.Items)
            .SingleOrDefaultAsync(cancellationToken);
        if (dashboard is null)
        {
            return null;
        }

        dashboard.Name = request.Name.Trim();
        dashboard.NameAr = CleanOptional(request.NameAr);
        dashboard.ShowNumbers = request.ShowNumbers;
        dashboard.FiltersJson = JsonSerializer.Serialize(request.Filters, JsonOptions);
        dashboard.UpdatedBy = userId;

        // Distinct stops repeated uses of one chart from skewing the comparison. Example: items on
        // charts A, A and B give [A, B]; if the user owns only A, ownedCount is 1 against 2, and
        // the exception is thrown before anything is saved.
        var chartIds = request.Items
            .Where(item => item.ChartId is not null)
            .Select(item => item.ChartId!.Value)
            .Distinct()
            .ToList();
        if (chartIds.Count > 0)
        {
            // The owned charts are loaded into the context, so they are fixed up onto the new items
            // and ToContract below shows their definitions as GetAsync does.
            var ownedCount = (await _db.AnalyticsChartDefinitions
                .Where(chart => chartIds.Contains(chart.Id) && chart.CreatedBy == userId)
                .ToListAsync(cancellationToken)).Count;
            if (ownedCount != chartIds.Count)
            {
                throw new AnalyticsValidationException("A dashboard can only use charts owned by the current user.");
            }
        }

        // OrderBy is stable, so ties keep request order, and the index then replaces the layout
        // order. Example: items with layout orders 5, 2 and 9, in that request order, are stored
        // with orders 1, 0 and 2.
        var items = request.Items
            .OrderBy(item => item.Layout.Order)
            .Select((item, order) => ToEntity(dashboard.Id, item, order, userId))
            .ToList();

        // Removals are saved before the new items are added because saved deletions stop being
        // tracked, so new items reusing the request's item Ids can then be tracked without a key
        // clash. The first save also writes the dashboard field changes. The transaction makes
        // both saves commit together; if the second save fails, disposing the uncommitted
        // transaction rolls back everything.
        await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);
        _db.AnalyticsDashboardItems.RemoveRange(dashboard.Items);
        await _db.SaveChangesAsync(cancellationToken);

        // Keeps the navigation in step with the database so ToContract returns the new items, not
        // the removed ones.
        dashboard.Items.Clear();
        dashboard.Items.AddRange(items);
        _db.AnalyticsDashboardItems.AddRange(items);
        await _db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return ToContract(dashboard);
    }

    public async Task<bool> DeleteAsync(Guid userId, Guid dashboardId, CancellationToken cancellationToken = default)
    {
        // Returns false alike for a missing dashboard and for one owned by another user.
        var dashboard = await OwnedDashboard(userId, dashboardId).SingleOrDefaultAsync(cancellationToken);
        if (dashboard is null)
        {
            return false;
        }

        _db.AnalyticsDashboards.Remove(dashboard);
        await _db.SaveChangesAsync(cancellationToken);
        return true;
    }

    public async Task<AnalyticsDashboard?> DuplicateAsync(Guid userId, Guid dashboardId, DuplicateAnalyticsDashboardRequest request, CancellationToken cancellationToken = default)
    {
        // Read without tracking, so clones with new keys can be added to the context beside the
        // source data without a conflict.
        var existing = await OwnedDashboard(userId, dashboardId)
            .AsNoTracking()
            .Include(entity => entity.Items)
            .SingleOrDefaultAsync(cancellationToken);
        if (existing is null)
        {
            return null;
        }

        // Tracked charts are fixed up onto the clones when they are added, as for UpdateAsync.
        await _db.AnalyticsChartDefinitions
            .Where(chart => existing.Items.Select(item => item.ChartDefinitionId).Contains(chart.Id))
            .LoadAsync(cancellationToken);
        var duplicateId = Guid.NewGuid();
        // One new id per source item, shared by CloneEntity and DuplicateFilters so the copied
        // filters target the copied items.
        var itemIdMap = existing.Items.ToDictionary(item => item.Id, _ => Guid.NewGuid());
        // A null ShowNumbers in the request keeps the source's value; the names always come from
        // the request.
        var duplicate = new AnalyticsDashboardEntity
        {
            Id = duplicateId,
            Name = request.Name.Trim(),
            NameAr = CleanOptional(request.NameAr),
            ShowNumbers = request.ShowNumbers ?? existing.ShowNumbers,
            FiltersJson = DuplicateFilters(existing.FiltersJson, itemIdMap),
            CreatedBy = userId,
            UpdatedBy = userId
        };

        // Source Order values are copied as they are, not renumbered.
        duplicate.Items = existing.Items
            .OrderBy(item => item.Order)
            .Select(item => CloneEntity(duplicateId, item, itemIdMap[item.Id], userId))
            .ToList();

        // Adding the dashboard also adds the items reachable through its Items navigation, so one
        // save inserts them all.
        _db.AnalyticsDashboards.Add(duplicate);
        await _db.SaveChangesAsync(cancellationToken);
        return ToContract(duplicate);
    }

    private IQueryable<AnalyticsDashboardEntity> OwnedDashboard(Guid userId, Guid dashboardId)
        => _db.AnalyticsDashboards.Where(dashboard => dashboard.Id == dashboardId && dashboard.CreatedBy == userId);

    /// <summary>
    /// Keeps the request's item Id, so item ids stay stable across updates; Order is the renumbered
    /// position from UpdateAsync, not Layout.Order.
    /// </summary>
    private static AnalyticsDashboardItemEntity ToEntity(Guid dashboardId, AnalyticsDashboardItem item, int order, Guid userId)
        => new()
        {
            Id = item.Id,
            DashboardId = dashboardId,
            ChartDefinitionId = item.ChartId,
            ItemKind = (int)item.ItemKind,
            Title = item.Title.Trim(),
            ChartKind = item.ChartKind is null ? null : (int)item.ChartKind.Value,
            QueryJson = item.Query is null ? null : JsonSerializer.Serialize(item.Query, JsonOptions),
            PresentationJson = item.Presentation is null ? null : JsonSerializer.Serialize(item.Presentation, JsonOptions),
            Order = order,
            Width = item.Layout.Width,
            MarginBefore = item.Layout.MarginBefore,
            MarginAfter = item.Layout.MarginAfter,
            TitleColor = item.TitleStyle.Color,
            TitleFontSize = item.TitleStyle.FontSize,
            TitleFontWeight = item.TitleStyle.FontWeight,
            TitleFontFamily = item.TitleStyle.FontFamily,
            TitleIsHidden = item.TitleStyle.IsHidden,
            CreatedBy = userId,
            UpdatedBy = userId
        };

    private static AnalyticsDashboardItemEntity CloneEntity(
        Guid dashboardId,
        AnalyticsDashboardItemEntity source,
        Guid itemId,
        Guid userId)
        => new()
        {
            Id = itemId,
            DashboardId = dashboardId,
            ChartDefinitionId = source.ChartDefinitionId,
            ItemKind = source.ItemKind,
            Title = source.Title,
            ChartKind = source.ChartKind,
            QueryJson = source.QueryJson,
            PresentationJson = source.PresentationJson,
            Order = source.Order,
            Width = source.Width,
            MarginBefore = source.MarginBefore,
            MarginAfter = source.MarginAfter,
            TitleColor = source.TitleColor,
            TitleFontSize = source.TitleFontSize,
            TitleFontWeight = source.TitleFontWeight,
            TitleFontFamily = source.TitleFontFamily,
            TitleIsHidden = source.TitleIsHidden,
            CreatedBy = userId,
            UpdatedBy = userId
        };

    /// <summary>
    /// Items are returned sorted by stored Order, whatever order the navigation holds them in.
    /// </summary>
    private static AnalyticsDashboard ToContract(AnalyticsDashboardEntity entity)
        => new(
            entity.Id,
            entity.Name,
            entity.NameAr,
            entity.ShowNumbers,
            entity.Items.OrderBy(item => item.Order).Select(ToContract).ToList(),
            DeserializeFilters(entity.FiltersJson),
            AsDateTimeOffset(entity.CreatedAt),
            AsDateTimeOffset(entity.UpdatedAt));

    /// <summary>
    /// A loaded ChartDefinition supplies the kind; for query and presentation the item's own JSON
    /// is used when the chart is absent or its column is null. Example: an item linked to chart C
    /// stores query Q1 while C stores Q2; read through GetAsync, it shows Q2. If both queries are
    /// blank, the query is null.
    /// </summary>
    private static AnalyticsDashboardItem ToContract(AnalyticsDashboardItemEntity entity)
        => new(
            entity.Id,
            (AnalyticsDashboardItemKind)entity.ItemKind,
            entity.Title,
            entity.ChartDefinitionId,
            entity.ChartDefinition is null ? entity.ChartKind is null ? null : (AnalyticsChartKind)entity.ChartKind.Value : (AnalyticsChartKind)entity.ChartDefinition.ChartKind,
            string.IsNullOrWhiteSpace(entity.ChartDefinition?.QueryJson ?? entity.QueryJson) ? null : JsonSerializer.Deserialize<AnalyticsQuery>(entity.ChartDefinition?.QueryJson ?? entity.QueryJson!, JsonOptions),
            new AnalyticsDashboardLayout(entity.Order, entity.Width, entity.MarginBefore, entity.MarginAfter),
            new AnalyticsDashboardTitleStyle(entity.TitleColor, entity.TitleFontSize, entity.TitleFontWeight, entity.TitleFontFamily, entity.TitleIsHidden),
            DeserializePresentation(entity.ChartDefinition?.PresentationJson ?? entity.PresentationJson));

    private static string? CleanOptional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Blank text and the JSON literal null both give an empty list.
    /// </summary>
    private static List<AnalyticsDashboardFilter> DeserializeFilters(string? json)
        => string.IsNullOrWhiteSpace(json)
            ? []
            : JsonSerializer.Deserialize<List<AnalyticsDashboardFilter>>(json, JsonOptions) ?? [];

    private static AnalyticsChartPresentation DeserializePresentation(string? json)
        => string.IsNullOrWhiteSpace(json)
            ? new AnalyticsChartPresentation()
            : JsonSerializer.Deserialize<AnalyticsChartPresentation>(json, JsonOptions) ?? new AnalyticsChartPresentation();

    /// <summary>
    /// Each filter gets a new Id, and targets whose item is not in the map are dropped. Example:
    /// targets [item1, itemX] with item1 mapped to n1 and itemX not in the source become [n1]; null
    /// Targets become an empty list.
    /// </summary>
    private static string DuplicateFilters(string? filtersJson, IReadOnlyDictionary<Guid, Guid> itemIdMap)
    {
        var filters = DeserializeFilters(filtersJson)
            .Select(filter => filter with
            {
                Id = Guid.NewGuid(),
                Targets = (filter.Targets ?? [])
                    .Where(target => itemIdMap.ContainsKey(target.DashboardItemId))
                    .Select(target => target with { DashboardItemId = itemIdMap[target.DashboardItemId] })
                    .ToList()
            })
            .ToList();
        return JsonSerializer.Serialize(filters, JsonOptions);
    }

    private static DateTimeOffset AsDateTimeOffset(DateTime? value)
        => new(DateTime.SpecifyKind(value ?? DateTime.UtcNow, DateTimeKind.Utc));
}
