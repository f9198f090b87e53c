/*
 * Carries what a viewer sends and receives when showing a saved chart or dashboard: the current
 * filter selections keyed by filter id, drill paths keyed by dashboard item, the resolved filters
 * and drilldown state to draw, and the data for each item. Each item result has room for data or
 * an error, so a dashboard response can report items one by one.
 */
namespace Stingray.Analytics.Contracts;

/// <summary>
/// The selection helper reads only some fields, depending on the filter: Enabled alone for IsNull
/// and IsNotNull, Value for text, Values for a checklist, and From, To or DatePreset for ranges.
/// </summary>
public sealed record AnalyticsDashboardFilterSelection(string? Value, IReadOnlyList<string>? Values, string? From, string? To,
    string? DatePreset, bool Enabled);

/// <summary>
/// Selection holds the state to show for this filter, and TargetItemIds lists the dashboard items
/// it applies to.
/// </summary>
public sealed record AnalyticsViewerFilter(Guid Id, string Name, string? NameAr, string TableName, AnalyticsFieldType FieldType,
    AnalyticsFilterControlKind ControlKind, AnalyticsFilterOperator Operator, AnalyticsFilterPlacement Placement,
    IReadOnlyList<Guid> TargetItemIds, AnalyticsDashboardFilterSelection Selection);

public sealed record AnalyticsViewerDrilldown(AnalyticsDrilldownMode Mode, bool Enabled, bool IsDrilled, string? NextStep,
    IReadOnlyList<string> Path);

public sealed record AnalyticsChartView(Guid Id, string Name, string? NameAr, AnalyticsChartKind Kind, AnalyticsChartPresentation Presentation,
    AnalyticsViewerDrilldown Drilldown, IReadOnlyList<AnalyticsViewerFilter> Filters, DateTimeOffset UpdatedAt);

public sealed record AnalyticsDashboardView(Guid Id, string Name, string? NameAr, bool ShowNumbers, IReadOnlyList<AnalyticsDashboardViewItem> Items,
    IReadOnlyList<AnalyticsViewerFilter> Filters, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);

public sealed record AnalyticsDashboardViewItem(Guid Id, AnalyticsDashboardItemKind ItemKind, string Title, Guid? ChartId,
    AnalyticsChartKind? ChartKind, AnalyticsDashboardLayout Layout, AnalyticsDashboardTitleStyle TitleStyle,
    AnalyticsChartPresentation? Presentation, AnalyticsViewerDrilldown? Drilldown);

public sealed record AnalyticsChartData(Guid ChartId, Guid RenderedChartId, string Name, AnalyticsChartKind Kind,
    AnalyticsChartPresentation Presentation, AnalyticsDataFrame Data, AnalyticsViewerDrilldown Drilldown);

public sealed record AnalyticsDashboardItemData(Guid ItemId, AnalyticsChartData? Data, AnalyticsApiError? Error);

public sealed record AnalyticsDashboardData(Guid DashboardId, IReadOnlyList<AnalyticsDashboardItemData> Items);

public sealed record AnalyticsChartDataRequest(IReadOnlyList<string> DrillPath,
    IReadOnlyDictionary<Guid, AnalyticsDashboardFilterSelection> Filters);

/// <summary>
/// Drill paths are keyed by dashboard item id and filter selections by filter id, and Selection,
/// when present, names one clicked point on one item.
/// </summary>
public sealed record AnalyticsDashboardDataRequest(IReadOnlyDictionary<Guid, IReadOnlyList<string>> DrillPaths,
    IReadOnlyDictionary<Guid, AnalyticsDashboardFilterSelection> Filters, AnalyticsDashboardPointSelection? Selection);

public sealed record AnalyticsDashboardPointSelection(Guid ItemId, string Value, IReadOnlyList<string>? DrillPath);

public sealed record AnalyticsChartViewFilterValuesRequest(AnalyticsChartDataRequest State, string? Search, int Skip, int Take);

public sealed record AnalyticsDashboardViewFilterValuesRequest(AnalyticsDashboardDataRequest State, string? Search, int Skip, int Take);
