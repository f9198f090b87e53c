/*
 * Holds the saved shape of a dashboard: ordered items that are charts, with an optional query of
 * their own, or text blocks, each with a layout and title style, plus filters that reach charts
 * either through explicit targets or by matching columns. A create request carries only the names
 * and ShowNumbers, so items and filters come only with an update request, which carries both
 * lists.
 */
namespace Stingray.Analytics.Contracts;

public enum AnalyticsDashboardItemKind { Chart, Text }

/// <summary>
/// Advanced filters use their saved Targets. Easy and Inherit filters find columns through
/// MatchColumn, and Inherit also needs MatchTable.
/// </summary>
public enum AnalyticsDashboardFilterMode { Easy, Advanced, Inherit }

/// <summary>
/// Text reads one value, Checklist a set of values, and the two ranges read From, To or a date
/// preset.
/// </summary>
public enum AnalyticsFilterControlKind { Text, Checklist, DateRange, NumberRange }

/// <summary>
/// MainFilters in the filter engine returns only Main filters, and only those that reach at least
/// one chart.
/// </summary>
public enum AnalyticsFilterPlacement { Main, Regular }

public sealed record AnalyticsDashboardSummary(Guid Id, string Name, string? NameAr, int ItemCount, DateTimeOffset UpdatedAt);

public sealed record AnalyticsDashboard(Guid Id, string Name, string? NameAr, bool ShowNumbers, IReadOnlyList<AnalyticsDashboardItem> Items,
    IReadOnlyList<AnalyticsDashboardFilter> Filters, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);

public sealed record AnalyticsDashboardItem(Guid Id, AnalyticsDashboardItemKind ItemKind, string Title, Guid? ChartId,
    AnalyticsChartKind? ChartKind, AnalyticsQuery? Query, AnalyticsDashboardLayout Layout, AnalyticsDashboardTitleStyle TitleStyle,
    AnalyticsChartPresentation? Presentation);

public sealed record AnalyticsDashboardLayout(int Order, int Width, int MarginBefore, int MarginAfter);

public sealed record AnalyticsDashboardTitleStyle(string Color, int FontSize, string FontWeight, string FontFamily, bool IsHidden);

public sealed record AnalyticsDashboardFilter(Guid Id, string Name, string? NameAr, AnalyticsDashboardFilterMode Mode, string? MatchColumn,
    AnalyticsFieldType FieldType, AnalyticsFilterOperator Operator, IReadOnlyList<AnalyticsDashboardFilterTarget> Targets,
    AnalyticsTableRef? MatchTable, AnalyticsFilterControlKind ControlKind, AnalyticsFilterPlacement Placement);

/// <summary>
/// Points a filter at one column of one item, through the table alias used in that item's query.
/// </summary>
public sealed record AnalyticsDashboardFilterTarget(Guid DashboardItemId, AnalyticsFieldRef Field);

public sealed record CreateAnalyticsDashboardRequest(string Name, string? NameAr, bool ShowNumbers);

public sealed record UpdateAnalyticsDashboardRequest(string Name, string? NameAr, bool ShowNumbers, IReadOnlyList<AnalyticsDashboardItem> Items,
    IReadOnlyList<AnalyticsDashboardFilter> Filters);

public sealed record DuplicateAnalyticsDashboardRequest(string Name, string? NameAr, bool? ShowNumbers);
