/*
 * Shapes a saved chart as it moves around: a summary for listings, the full definition with its
 * query and presentation, and create and update requests that carry the same fields with
 * presentation optional.
 */
namespace Stingray.Analytics.Contracts;

public enum AnalyticsChartKind { Table, Bar, Line, Pie, Number }

public sealed record AnalyticsChartSummary(Guid Id, string Name, string? NameAr, AnalyticsChartKind Kind, DateTimeOffset UpdatedAt);

public sealed record AnalyticsChartDefinition(Guid Id, string Name, string? NameAr, AnalyticsChartKind Kind, AnalyticsQuery Query,
    DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt, AnalyticsChartPresentation Presentation);

public sealed record CreateAnalyticsChartRequest(string Name, string? NameAr, AnalyticsChartKind Kind, AnalyticsQuery Query,
    AnalyticsChartPresentation? Presentation);

public sealed record UpdateAnalyticsChartRequest(string Name, string? NameAr, AnalyticsChartKind Kind, AnalyticsQuery Query,
    AnalyticsChartPresentation? Presentation);

/// <summary>
/// A mutable class rather than a record, so Drilldown can be set after the object is built.
/// </summary>
public sealed class AnalyticsChartPresentation
{
    public AnalyticsDrilldownOptions? Drilldown { get; set; }
}

public enum AnalyticsDrilldownMode { None, Hierarchy, Replacement, Dashboard }

/// <summary>
/// Every parameter has a default, so a bare instance has Mode None and no levels, replacement chart
/// or replacement filter field.
/// </summary>
public sealed record AnalyticsDrilldownOptions(AnalyticsDrilldownMode Mode = AnalyticsDrilldownMode.None,
    IReadOnlyList<AnalyticsDrilldownLevel>? Levels = null, Guid? ReplacementChartId = null,
    AnalyticsFieldRef? ReplacementFilterField = null);

/// <summary>
/// The drilldown engine uses Name as the category selection's name at this level and Field as its
/// column.
/// </summary>
public sealed record AnalyticsDrilldownLevel(string Name, AnalyticsFieldRef Field);
