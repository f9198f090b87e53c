/*
 * Rewrites a chart's query for one drill step. A hierarchy step swaps the category selection for
 * the next level's field and pins each earlier level to its clicked value, while a replacement
 * step only adds one equality filter. Both build new query records through with-expressions rather
 * than changing the input.
 */
using Stingray.Analytics.Contracts;

namespace Stingray.Analytics.Core.Drilldown;

/// <summary>
/// One clicked step: the level's field, its name and the value that was clicked.
/// </summary>
public sealed record AnalyticsDrillPathEntry(AnalyticsFieldRef Field, string Name, string Value);

public static class AnalyticsDrilldownEngine
{
    /// <summary>
    /// Shows the level below the path: the category becomes levels[entries.Count], sorts on the
    /// category follow it, and each entry filters its own level to the clicked value.
    /// </summary>
    public static AnalyticsQuery BuildHierarchyQuery(AnalyticsQuery baseQuery, IReadOnlyList<AnalyticsDrilldownLevel> levels,
        IReadOnlyList<AnalyticsDrillPathEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(baseQuery);
        // There must be a level below the path: three levels allow at most two entries, which show
        // the third level, and a third entry throws.
        if (levels is null || entries is null || entries.Count >= levels.Count)
            throw new ArgumentException("The drill path does not fit the hierarchy.");
        var selections = baseQuery.Selections.ToList();
        // The category is the first selection with no calculation and a field; selections with a
        // calculation, such as counts, stay as they are.
        var index = selections.FindIndex(selection => selection.Calculation == AnalyticsCalculation.None && selection.Field is not null);
        if (index < 0) throw new InvalidOperationException("The query has no category to drill into.");
        var category = selections[index];
        var level = levels[entries.Count];
        if (level?.Field is null || string.IsNullOrWhiteSpace(level.Name))
            throw new ArgumentException("The hierarchy level needs a name and a field.");
        // Only Field and Name change, so the category keeps its Calculation and any filters of its
        // own.
        selections[index] = category with { Field = level.Field, Name = level.Name };
        return baseQuery with
        {
            Selections = selections,
            Sorts = [.. baseQuery.Sorts.Select(sort => string.Equals(sort.SelectionName, category.Name, StringComparison.OrdinalIgnoreCase)
                ? sort with { SelectionName = level.Name } : sort)],
            Filters = [.. baseQuery.Filters, .. entries.Select(entry => new AnalyticsFilter(entry.Field, AnalyticsFilterOperator.Equals, entry.Value))]
        };
    }

    /// <summary>
    /// Appends an Equals filter on the given field to the existing filters; a null query, field or
    /// value throws at once.
    /// </summary>
    public static AnalyticsQuery BuildReplacementQuery(AnalyticsQuery query, AnalyticsFieldRef field, string value)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(value);
        return query with { Filters = [.. query.Filters, new AnalyticsFilter(field, AnalyticsFilterOperator.Equals, value)] };
    }
}
