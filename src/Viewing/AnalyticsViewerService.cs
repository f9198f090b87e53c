/*
 * Serves the viewer for saved charts and dashboards. It loads a definition from the per-user
 * stores, reads the analytics catalog, and works out which filters the saved queries support. It
 * then either describes how to show the view or runs the data or filter-value query. Each data
 * path validates filter selections and drill paths first. It then replays the drill path through
 * ResolveRenderedAsync to get the query now shown, and applies filter selections to that drilled
 * query before calling the analytics service. Dashboard requests share one DashboardState built by
 * ResolveDashboardAsync. Rejected input surfaces as AnalyticsValidationException, including
 * ArgumentException raised by the filter engine.
 */
namespace Stingray.Analytics.Server.Viewing;

using Stingray.Analytics.Contracts;
using Stingray.Analytics.Core.Drilldown;
using Stingray.Analytics.Core.DashboardFilters;

/// <summary>Produces bounded drill-aware chart and dashboard data.</summary>
public sealed partial class AnalyticsViewerService(IAnalyticsChartStore charts, IAnalyticsDashboardStore dashboards, IAnalyticsService analytics)
{
    /// <summary>Loads the saved chart and describes how the viewer shows it.</summary>
    public async Task<AnalyticsChartView?> GetChartViewAsync(Guid userId, Guid chartId, CancellationToken cancellationToken = default)
    {
        var chart = await charts.GetAsync(userId, chartId, cancellationToken);
        // Returns null rather than throwing when the store has no chart for this user and id.
        if (chart is null) { return null; }
        var catalog = await analytics.GetCatalogAsync(cancellationToken);
        var queries = ChartQueries(chart);
        // A standalone chart passes an empty list where a dashboard passes its saved filters, so
        // it is offered only what discovery derives from the chart's own query.
        var filters = AnalyticsDashboardFilterDiscovery.ResolveFilters([], queries, catalog);
        // The description starts at hierarchy depth 0 with an empty path. Passing false means a
        // Dashboard-mode drilldown is reported as disabled for a standalone chart.
        return new(chart.Id, chart.Name, chart.NameAr, chart.Kind, ViewerPresentation(chart.Presentation),
            DescribeDrilldown(new(chart, chart.Query, 0, []), false), DescribeFilters(filters, queries, catalog), chart.UpdatedAt);
    }

    /// <summary>Loads the saved dashboard and uses its filters in the dashboard control.</summary>
    public async Task<AnalyticsDashboardView?> GetDashboardViewAsync(Guid userId, Guid dashboardId,
        CancellationToken cancellationToken = default)
    {
        var dashboard = await dashboards.GetAsync(userId, dashboardId, cancellationToken);
        if (dashboard is null) { return null; }
        var catalog = await analytics.GetCatalogAsync(cancellationToken);
        var queries = DashboardQueries(dashboard);
        var filters = AnalyticsDashboardFilterDiscovery.ResolveFilters(dashboard.Filters, queries, catalog);
        // Items come out in Layout.Order. Only chart items get a presentation and a drill
        // description; other item kinds carry null for both.
        return new AnalyticsDashboardView(dashboard.Id, dashboard.Name, dashboard.NameAr, dashboard.ShowNumbers,
            dashboard.Items.OrderBy(item => item.Layout.Order).Select(item => new AnalyticsDashboardViewItem(item.Id,
                item.ItemKind, item.Title, item.ChartId, item.ChartKind, item.Layout, item.TitleStyle,
                item.ItemKind == AnalyticsDashboardItemKind.Chart ? ViewerPresentation(item.Presentation) : null,
                item.ItemKind == AnalyticsDashboardItemKind.Chart
                    ? DescribeDrilldown(new(ItemChart(item, dashboard), item.Query!, 0, []), true) : null)).ToList(),
            DescribeFilters(filters, queries, catalog), dashboard.CreatedAt, dashboard.UpdatedAt);
    }

    /// <summary>Loads the data of a saved chart at the requested drill path and filters.</summary>
    public async Task<AnalyticsChartData?> GetChartDataAsync(Guid userId, Guid chartId, AnalyticsChartDataRequest request,
        CancellationToken cancellationToken = default)
    {
        var chart = await charts.GetAsync(userId, chartId, cancellationToken);
        if (chart is null) { return null; }
        // This is checked after the chart lookup, so an unknown chart returns null even when the
        // request is missing.
        Require(request is not null, "Chart state is required.");
        var catalog = await analytics.GetCatalogAsync(cancellationToken);
        var filters = AnalyticsDashboardFilterDiscovery.ResolveFilters([], ChartQueries(chart), catalog);
        // Selections are checked against the chart's filters before any drill replay, so an
        // unknown filter id fails before more store or query calls.
        ValidateSelections(filters, request.Filters);
        var rendered = await ResolveRenderedAsync(userId, chart, request.DrillPath, catalog, cancellationToken);
        // Filters are applied to the drilled query, not the saved one, so targets resolve against
        // the fields the chart currently selects. The key stays the original chart id even after a
        // replacement step.
        var currentQueries = new List<AnalyticsDashboardChartQuery> { new(chart.Id, rendered.Query) };
        var query = Apply(chart.Id, rendered.Query, filters, request.Filters, currentQueries, catalog);
        // The original id is passed separately because rendered.Chart may be a replacement chart
        // with a different id.
        return ToData(chart.Id, rendered, await analytics.QueryAsync(query, cancellationToken), false);
    }

    /// <summary>Loads data for every chart on the saved dashboard at the requested drill paths.</summary>
    public async Task<AnalyticsDashboardData?> GetDashboardDataAsync(Guid userId, Guid dashboardId,
        AnalyticsDashboardDataRequest request, CancellationToken cancellationToken = default)
    {
        var dashboard = await dashboards.GetAsync(userId, dashboardId, cancellationToken);
        if (dashboard is null) { return null; }
        var state = await ResolveDashboardAsync(userId, dashboard, request, cancellationToken);
        var items = new List<AnalyticsDashboardItemData>();
        foreach (var item in dashboard.Items.OrderBy(item => item.Layout.Order))
        {
            // Rendered holds only chart items, so text and other items are skipped here.
            if (!state.Rendered.TryGetValue(item.Id, out var rendered)) { continue; }
            var query = ApplyDashboard(item.Id, rendered.Query, state, request.Filters);
            // Only a cancellation from this request's own token is rethrown. Any other
            // OperationCanceledException falls through to the general catch and becomes a
            // per-chart error.
            try
            {
                var data = await analytics.QueryAsync(query, cancellationToken);
                // A linked item reports its saved chart id; an item with no ChartId reports its
                // own item id.
                items.Add(new(item.Id, ToData(item.ChartId ?? item.Id, rendered, data, true), null));
            }
            // Preserve cancellation and validation failures. Report only data-query problems per chart.
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (AnalyticsValidationException) { throw; }
            catch (Exception) { items.Add(new(item.Id, null, new AnalyticsApiError("Chart data could not be loaded."))); }
        }
        // The result has one entry per chart item in layout order, holding either data or an
        // error.
        return new AnalyticsDashboardData(dashboard.Id, items);
    }

    /// <summary>Loads one page of values for a saved chart view filter.</summary>
    public async Task<AnalyticsFilterValuesPage?> GetChartFilterValuesAsync(Guid userId, Guid chartId, Guid filterId,
        AnalyticsChartViewFilterValuesRequest request, CancellationToken cancellationToken = default)
    {
        var chart = await charts.GetAsync(userId, chartId, cancellationToken);
        if (chart is null) { return null; }
        // The null-conditional also covers a null request, so both cases raise the same message.
        Require(request?.State is not null, "Chart state is required.");
        // Paging and search limits are checked before the catalog is loaded.
        ValidateLookup(request.Search, request.Skip, request.Take);
        var catalog = await analytics.GetCatalogAsync(cancellationToken);
        var filters = AnalyticsDashboardFilterDiscovery.ResolveFilters([], ChartQueries(chart), catalog);
        var filter = FindFilter(filters, filterId);
        ValidateSelections(filters, request.State.Filters);
        var rendered = await ResolveRenderedAsync(userId, chart, request.State.DrillPath, catalog, cancellationToken);
        var currentQueries = new List<AnalyticsDashboardChartQuery> { new(chart.Id, rendered.Query) };
        // With a single query there is at most one chart item, so the first target is the only one
        // that matters.
        var target = AnalyticsDashboardFilterEngine.ResolveTargets(filter, currentQueries, catalog).FirstOrDefault();
        Require(target is not null, "This filter is not connected to the current chart.");
        // The requested filter is left out so its own current choice does not narrow the values it
        // lists. For example, a checklist with one region ticked still lists every region allowed
        // by the other selections.
        var query = Apply(chart.Id, rendered.Query,
            filters.Where(item => item.Id != filterId).ToList(), request.State.Filters, currentQueries, catalog);
        return await analytics.GetFilterValuesAsync(new(query, target.Field, request.Search, request.Skip, request.Take), cancellationToken);
    }

    /// <summary>Loads one page of values for a saved dashboard filter.</summary>
    public async Task<AnalyticsFilterValuesPage?> GetDashboardFilterValuesAsync(Guid userId, Guid dashboardId, Guid filterId,
        AnalyticsDashboardViewFilterValuesRequest request, CancellationToken cancellationToken = default)
    {
        var dashboard = await dashboards.GetAsync(userId, dashboardId, cancellationToken);
        if (dashboard is null) { return null; }
        Require(request?.State is not null, "Dashboard state is required.");
        ValidateLookup(request.Search, request.Skip, request.Take);
        var state = await ResolveDashboardAsync(userId, dashboard, request.State, cancellationToken);
        // FindFilter throws when the id is not among the dashboard's resolved filters.
        var filter = FindFilter(state.Filters, filterId);
        var target = AnalyticsDashboardFilterEngine.ResolveTargets(filter, state.Queries, state.Catalog).FirstOrDefault();
        Require(target is not null, "This filter is not connected to any current chart.");
        // Targets come from state.Queries, which are built from the keys of Rendered, so this
        // lookup finds the target's rendered chart.
        var rendered = state.Rendered[target.DashboardItemId];
        // Values come from the first target chart's drilled query. The other filters and any point
        // selection are applied, but the requested filter itself is excluded.
        var query = ApplyDashboard(target.DashboardItemId, rendered.Query, state, request.State.Filters, filterId);
        return await analytics.GetFilterValuesAsync(new(query, target.Field, request.Search, request.Skip, request.Take), cancellationToken);
    }
    /// <summary>
    /// The chart a dashboard chart item stands for: its linked chart's id, or its own.
    /// </summary>
    private static AnalyticsChartDefinition ItemChart(AnalyticsDashboardItem item, AnalyticsDashboard dashboard) =>
        new(item.ChartId ?? item.Id, item.Title, null, item.ChartKind!.Value, item.Query!, dashboard.CreatedAt, dashboard.UpdatedAt,
            ViewerPresentation(item.Presentation));
    /// <summary>
    /// Wraps one chart as a one-entry query list keyed by the chart id, so the dashboard filter
    /// helpers can be reused for it.
    /// </summary>
    private static List<AnalyticsDashboardChartQuery> ChartQueries(AnalyticsChartDefinition chart) =>
        [new(chart.Id, chart.Query)];
    /// <summary>
    /// Only chart items that have a query, in layout order, keyed by the item id rather than the
    /// linked ChartId.
    /// </summary>
    private static List<AnalyticsDashboardChartQuery> DashboardQueries(AnalyticsDashboard dashboard) =>
        dashboard.Items.Where(item => item.ItemKind == AnalyticsDashboardItemKind.Chart && item.Query is not null)
            .OrderBy(item => item.Layout.Order).Select(item => new AnalyticsDashboardChartQuery(item.Id, item.Query!)).ToList();
    private static List<AnalyticsViewerFilter> DescribeFilters(IReadOnlyList<AnalyticsDashboardFilter> filters,
        IReadOnlyList<AnalyticsDashboardChartQuery> queries, AnalyticsCatalog catalog)
    {
        // Main filters come first; the remaining filters keep their resolved order.
        var main = AnalyticsDashboardFilterDiscovery.MainFilters(filters, queries, catalog);
        var mainIds = main.Select(filter => filter.Id).ToHashSet();
        return main.Concat(filters.Where(filter => !mainIds.Contains(filter.Id))).Select(filter =>
        {
            // The first target decides which table name the filter displays. Filters with no
            // target fall back to the filter's match table, then to "Dashboard".
            var targets = AnalyticsDashboardFilterEngine.ResolveTargets(filter, queries, catalog);
            var first = targets.FirstOrDefault();
            var fields = first is null ? [] : AnalyticsDashboardFilterEngine.GetFields(first.DashboardItemId,
                queries.First(query => query.DashboardItemId == first.DashboardItemId).Query, catalog);
            // When first is null, fields is empty, so this lambda never runs and the
            // null-forgiving operator is never reached.
            var sourceTable = fields.FirstOrDefault(field => SameField(field.Field, first!.Field))?.TableName;
            // The initial selection is empty, with its last flag set only for the IsNull and
            // IsNotNull operators.
            return new AnalyticsViewerFilter(filter.Id, filter.Name, filter.NameAr, sourceTable ?? filter.MatchTable?.Name ?? "Dashboard",
                filter.FieldType, AnalyticsDashboardFilterSelectionHelper.GetControlKind(filter), filter.Operator,
                mainIds.Contains(filter.Id) ? AnalyticsFilterPlacement.Main : AnalyticsFilterPlacement.Regular,
                targets.Select(target => target.DashboardItemId).ToList(),
                new AnalyticsDashboardFilterSelection(null, null, null, null, null, filter.Operator is AnalyticsFilterOperator.IsNull or AnalyticsFilterOperator.IsNotNull));
        }).ToList();
    }
    /// <summary>
    /// Gives the viewer a default presentation object when none is saved.
    /// </summary>
    private static AnalyticsChartPresentation ViewerPresentation(AnalyticsChartPresentation? presentation) =>
        presentation ?? new AnalyticsChartPresentation();
    /// <summary>
    /// Chart is the chart now shown, which may be a replacement. Query is the query after drilling.
    /// HierarchyDepth counts hierarchy steps since the last replacement. Path is a copy of the full
    /// submitted path.
    /// </summary>
    private sealed record RenderedChart(AnalyticsChartDefinition Chart, AnalyticsQuery Query, int HierarchyDepth, List<string> Path);
    private static AnalyticsChartData ToData(Guid originalId, RenderedChart rendered, AnalyticsDataFrame data, bool dashboard) =>
        new(originalId, rendered.Chart.Id, rendered.Chart.Name, rendered.Chart.Kind,
            ViewerPresentation(rendered.Chart.Presentation), data, DescribeDrilldown(rendered, dashboard));
    private static AnalyticsViewerDrilldown DescribeDrilldown(RenderedChart rendered, bool dashboard)
    {
        var options = rendered.Chart.Presentation?.Drilldown ?? new AnalyticsDrilldownOptions();
        // Drilling needs a category: a selection with no calculation that names a field, matching
        // the rule used by Category.
        var hasCategory = rendered.Query.Selections.FirstOrDefault(selection => selection.Calculation == AnalyticsCalculation.None && selection.Field is not null) is not null;
        // Hierarchy example: with 3 levels, depth 1 gives 1 < 2, so drilling is enabled and the
        // next step is level 2's name. Depth 2 gives 2 < 2, so drilling is disabled. Path.Count <
        // 16 keeps further steps within ValidatePath's 16-value limit.
        var enabled = hasCategory && options.Mode switch
        {
            AnalyticsDrilldownMode.Hierarchy => rendered.Path.Count < 16 && options.Levels is { Count: > 1 } && rendered.HierarchyDepth < options.Levels.Count - 1,
            AnalyticsDrilldownMode.Replacement => rendered.Path.Count < 16 && options.ReplacementChartId is not null && options.ReplacementFilterField is not null,
            AnalyticsDrilldownMode.Dashboard => dashboard,
            _ => false,
        };
        var nextStep = options.Mode == AnalyticsDrilldownMode.Hierarchy && enabled
            ? options.Levels![rendered.HierarchyDepth + 1].Name : null;
        // The third argument is true whenever at least one drill value has been applied.
        return new(options.Mode, enabled, rendered.Path.Count > 0, nextStep, [.. rendered.Path]);
    }
    private static AnalyticsQuery Apply(Guid itemId, AnalyticsQuery query,
        IReadOnlyList<AnalyticsDashboardFilter> filters, IReadOnlyDictionary<Guid, AnalyticsDashboardFilterSelection> selections,
        IReadOnlyList<AnalyticsDashboardChartQuery> current, AnalyticsCatalog catalog)
    {
        try
        {
            // Converting ArgumentException to AnalyticsValidationException means
            // GetDashboardDataAsync rethrows these errors instead of turning them into per-chart
            // errors.
            return AnalyticsDashboardFilterEngine.Apply(itemId, query, filters, selections, current, catalog);
        }
        catch (ArgumentException error)
        {
            throw new AnalyticsValidationException(error.Message);
        }
    }
    private static AnalyticsDashboardFilter FindFilter(IReadOnlyList<AnalyticsDashboardFilter> filters, Guid filterId) =>
        filters.FirstOrDefault(filter => filter.Id == filterId) ?? throw new AnalyticsValidationException("The filter does not belong to this saved view.");
    private static void Require(bool condition, string message)
    {
        if (!condition) { throw new AnalyticsValidationException(message); }
    }
    private async Task<RenderedChart> ResolveRenderedAsync(Guid userId, AnalyticsChartDefinition original,
        IReadOnlyList<string> path, AnalyticsCatalog catalog, CancellationToken cancellationToken)
    {
        // Rejects a null path, more than 16 values, or oversized values before any step is
        // replayed.
        ValidatePath(path);
        // baseQuery is what hierarchy steps rebuild from. It stays the saved query until a
        // replacement step swaps it for the replacement's filtered query.
        var chart = original; var query = original.Query; var baseQuery = query;
        var entries = new List<AnalyticsDrillPathEntry>();
        foreach (var value in path)
        {
            // Each step can load a replacement chart from the store, so cancellation is checked
            // between steps.
            cancellationToken.ThrowIfCancellationRequested();
            var drill = chart.Presentation?.Drilldown ?? new();
            var category = Category(query, catalog);
            // Each value is checked against the type of the category currently shown before the
            // mode is considered.
            ValidateTypedValue(value, category.FieldType);
            switch (drill.Mode)
            {
                case AnalyticsDrilldownMode.Hierarchy:
                    // entries.Count is the current hierarchy level, and there must be a level
                    // after it. Example: with levels Country, City, Store and path ["FR","Paris"],
                    // the first step uses Country with next City. The second step then requires
                    // the rebuilt query's category to be City.
                    Require(drill.Levels is { Count: >= 2 } && entries.Count < drill.Levels.Count - 1,
                        "The drill path exceeds the configured hierarchy.");
                    var currentLevel = drill.Levels![entries.Count]; Require(currentLevel?.Field is not null && SameField(currentLevel.Field, category.Field),
                        "The configured hierarchy does not match the chart category.");
                    var nextLevel = drill.Levels[entries.Count + 1]; Require(nextLevel?.Field is not null,
                        "The configured hierarchy field is invalid."); FindField(query, nextLevel.Field, catalog);
                    entries.Add(new(currentLevel.Field, currentLevel.Name, value));
                    // The whole query is rebuilt from baseQuery using all entries so far, rather
                    // than layering one step on top of the previous query.
                    try { query = AnalyticsDrilldownEngine.BuildHierarchyQuery(baseQuery, drill.Levels, entries); }
                    catch (Exception error) when (error is ArgumentException or InvalidOperationException)
                    { throw new AnalyticsValidationException("The configured hierarchy cannot be followed."); }
                    break;
                case AnalyticsDrilldownMode.Replacement:
                    Require(drill.ReplacementChartId is not null && drill.ReplacementFilterField is not null,
                        "The chart has no configured replacement.");
                    // The replacement is loaded for the same user, so a chart this user cannot
                    // load fails the Require below.
                    var replacement = await charts.GetAsync(userId, drill.ReplacementChartId.Value, cancellationToken);
                    Require(replacement is not null, "The configured replacement chart is unavailable.");
                    var replacementField = FindField(replacement.Query, drill.ReplacementFilterField, catalog);
                    // The value must also suit the replacement's filter field, not only the
                    // category it was clicked on.
                    ValidateTypedValue(value, replacementField.FieldType);
                    query = AnalyticsDrilldownEngine.BuildReplacementQuery(replacement.Query, drill.ReplacementFilterField, value);
                    chart = replacement;
                    baseQuery = query;
                    // Clearing entries lets later hierarchy steps count levels from the
                    // replacement chart's own drilldown settings.
                    entries.Clear();
                    break;
                default:
                    throw new AnalyticsValidationException("This chart does not support another drill step.");
            }
        }
        // With the three-level example path, the result has HierarchyDepth 2, so DescribeDrilldown
        // reports no further step.
        return new(chart, query, entries.Count, [.. path]);
    }
    /// <summary>
    /// Bundles everything the data and filter-value paths share. PointFilter and PointValue
    /// together hold the clicked dashboard selection.
    /// </summary>
    private sealed record DashboardState(AnalyticsCatalog Catalog,
        IReadOnlyList<AnalyticsDashboardFilter> Filters,
        List<AnalyticsDashboardChartQuery> Queries,
        Dictionary<Guid, RenderedChart> Rendered,
        AnalyticsDashboardFilter? PointFilter, string? PointValue);
    private async Task<DashboardState> ResolveDashboardAsync(Guid userId, AnalyticsDashboard dashboard,
        AnalyticsDashboardDataRequest request, CancellationToken cancellationToken)
    {
        // Also rejects a null request, which the public callers pass through unchecked.
        Require(request is not null && request.DrillPaths is not null, "Dashboard state and drill paths are required.");
        var catalog = await analytics.GetCatalogAsync(cancellationToken);
        var queries = DashboardQueries(dashboard);
        // Filters are resolved from the saved queries, while state.Queries below holds the drilled
        // ones.
        var filters = AnalyticsDashboardFilterDiscovery.ResolveFilters(dashboard.Filters, queries, catalog);
        ValidateSelections(filters, request.Filters);
        var items = dashboard.Items.Where(item => item.ItemKind == AnalyticsDashboardItemKind.Chart)
            .OrderBy(item => item.Layout.Order).ToDictionary(item => item.Id);
        // Every drill path key and value is checked before any chart is resolved.
        foreach (var (itemId, path) in request.DrillPaths)
        {
            Require(items.ContainsKey(itemId), "The drill path refers to an unknown dashboard chart.");
            ValidatePath(path);
        }
        var rendered = new Dictionary<Guid, RenderedChart>();
        foreach (var item in items.Values)
        {
            // When no path is given, TryGetValue leaves path null and an empty path is used, so
            // every chart item gets a rendered entry.
            request.DrillPaths.TryGetValue(item.Id, out var path);
            rendered.Add(item.Id, await ResolveRenderedAsync(userId, ItemChart(item, dashboard), path ?? [], catalog, cancellationToken));
        }
        AnalyticsDashboardFilter? pointFilter = null;
        if (request.Selection is not null)
        {
            Require(items.TryGetValue(request.Selection.ItemId, out var selectedItem), "The selection refers to an unknown dashboard chart.");
            ValidateValue(request.Selection.Value);
            // The selected chart is resolved again at the selection's own drill path, which is
            // separate from DrillPaths.
            var selectedChart = await ResolveRenderedAsync(userId, ItemChart(selectedItem, dashboard), request.Selection.DrillPath ?? [], catalog, cancellationToken);
            Require(selectedChart.Chart.Presentation?.Drilldown?.Mode is AnalyticsDrilldownMode.Dashboard,
                "The selected chart does not support dashboard filtering.");
            var category = Category(selectedChart.Query, catalog);
            ValidateTypedValue(request.Selection.Value, category.FieldType);
            // The Guid.Empty id matches the Guid.Empty key that ApplyDashboard uses for the point
            // value. The filter matches the selected chart's category column with Equals.
            pointFilter = new(Guid.Empty, category.DisplayName, null, AnalyticsDashboardFilterMode.Inherit,
                category.Field.Column, category.FieldType, AnalyticsFilterOperator.Equals, [],
                category.Table, AnalyticsFilterControlKind.Text, AnalyticsFilterPlacement.Main);
        }
        // Built from the drilled queries, so filter targets resolve against what each chart
        // currently shows.
        var currentQueries = rendered.Select(pair => new AnalyticsDashboardChartQuery(pair.Key, pair.Value.Query)).ToList();
        return new(catalog, filters, currentQueries, rendered, pointFilter, request.Selection?.Value);
    }
    private static AnalyticsQuery ApplyDashboard(Guid itemId, AnalyticsQuery query,
        DashboardState state, IReadOnlyDictionary<Guid, AnalyticsDashboardFilterSelection> selections,
        Guid? excludingFilterId = null)
    {
        // A null excludingFilterId keeps every filter, because no filter compares equal to null.
        var result = Apply(itemId, query, state.Filters.Where(filter => filter.Id != excludingFilterId).ToList(), selections, state.Queries, state.Catalog);
        if (state.PointFilter is not null)
        {
            // The point filter is applied on top of the already filtered query, as a second pass
            // with its own one-entry selection map.
            result = Apply(itemId, result, [state.PointFilter],
                new Dictionary<Guid, AnalyticsDashboardFilterSelection>
                {
                    [Guid.Empty] = new(state.PointValue, null, null, null, null, false),
                }, state.Queries, state.Catalog);
        }
        return result;
    }
    private static AnalyticsDashboardFieldOption Category(AnalyticsQuery query, AnalyticsCatalog catalog)
    {
        // The category is the first selection with no calculation that names a field; the Require
        // below rejects a query without one.
        var field = query.Selections.FirstOrDefault(selection => selection.Calculation == AnalyticsCalculation.None && selection.Field is not null)?.Field;
        Require(field is not null, "The chart has no selectable category.");
        return FindField(query, field, catalog);
    }
    private static AnalyticsDashboardFieldOption FindField(AnalyticsQuery query, AnalyticsFieldRef field, AnalyticsCatalog catalog) =>
        AnalyticsDashboardFilterEngine.GetFields(Guid.Empty, query, catalog).FirstOrDefault(candidate => SameField(candidate.Field, field))
        ?? throw new AnalyticsValidationException("The configured field is not available in this chart.");
    /// <summary>
    /// Two references match when table alias and column are equal, ignoring case.
    /// </summary>
    private static bool SameField(AnalyticsFieldRef left, AnalyticsFieldRef right) =>
        string.Equals(left.TableAlias, right.TableAlias, StringComparison.OrdinalIgnoreCase) && string.Equals(left.Column, right.Column, StringComparison.OrdinalIgnoreCase);
    private static void ValidatePath(IReadOnlyList<string> path)
    {
        // The 16-value cap matches the Path.Count < 16 checks in DescribeDrilldown.
        Require(path is not null && path.Count <= 16, "A drill path must contain at most 16 values.");
        foreach (var value in path) { ValidateValue(value); }
    }
    /// <summary>
    /// Every free-text viewer value is capped at 2000 characters.
    /// </summary>
    private static void ValidateValue(string value) => Require(value is not null && value.Length <= 2000, "Viewer values must be non-null and at most 2000 characters.");
    private static void ValidateSelections(IReadOnlyList<AnalyticsDashboardFilter> filters,
        IReadOnlyDictionary<Guid, AnalyticsDashboardFilterSelection> selections)
    {
        Require(selections is not null, "Filter selections are required.");
        foreach (var (filterId, selection) in selections)
        {
            // Every selection key must name one of the resolved filters.
            var filter = FindFilter(filters, filterId);
            Require(selection is not null, "A filter selection cannot be null.");
            foreach (var text in new[] { selection.Value, selection.From, selection.To, selection.DatePreset })
            { if (text is not null) { ValidateValue(text); } }
            // At most 100 values per selection, each also length-checked.
            Require(selection.Values is null || selection.Values.Count <= 100, "Choose no more than 100 filter values.");
            foreach (var item in selection.Values ?? []) { ValidateValue(item); }
            var selectionError = AnalyticsDashboardFilterSelectionHelper.Validate(filter, selection);
            // Any message from the selection helper is passed on to the caller as it stands.
            Require(selectionError is null, selectionError ?? "The filter selection is invalid.");
            // Inactive selections skip the typed checks below.
            if (!AnalyticsDashboardFilterSelectionHelper.IsActive(filter, selection)) { continue; }
            var controlKind = AnalyticsDashboardFilterSelectionHelper.GetControlKind(filter);
            // Checklist values are each parsed against the field type. Text controls are parsed
            // unless the operator is IsNull or IsNotNull. Other control kinds get only the
            // helper's validation.
            if (controlKind == AnalyticsFilterControlKind.Checklist)
            {
                foreach (var value in AnalyticsDashboardFilterSelectionHelper.SelectedValues(selection))
                { ValidateTypedValue(value, filter.FieldType); }
                continue;
            }
            if (controlKind == AnalyticsFilterControlKind.Text && filter.Operator is not (AnalyticsFilterOperator.IsNull or AnalyticsFilterOperator.IsNotNull))
            { ValidateTypedValue(selection.Value, filter.FieldType); }
        }
    }
    private static void ValidateTypedValue(string value, AnalyticsFieldType type)
    {
        ValidateValue(value);
        // Numbers parse with invariant culture and thousands separators, so "1,234.5" passes. NaN,
        // infinity, and overflowing input such as "1e400" are rejected by the finiteness check.
        // Booleans accept true or false in any case. Unknown field types are rejected.
        var valid = type switch
        {
            AnalyticsFieldType.Number => double.TryParse(value, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var number) && double.IsFinite(number),
            AnalyticsFieldType.Boolean => bool.TryParse(value, out _),
            AnalyticsFieldType.Date => DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _),
            AnalyticsFieldType.Text => true,
            _ => false,
        };
        Require(valid, "The selected value is not valid for this field type.");
    }
    private static void ValidateLookup(string? search, int skip, int take)
    {
        // skip must be from 0 to 10000 and take from 1 to 100. A search may be null or up to 200
        // characters.
        Require(skip is >= 0 and <= 10000 && take is >= 1 and <= 100, "Filter value paging requires skip 0–10000 and take 1–100.");
        Require(search is null || search.Length <= 200, "Filter value search is limited to 200 characters.");
    }
}
