/*
 * Decides which charts on a dashboard a filter reaches and rewrites each chart's query to include
 * the viewer's selections. GetFields lists a chart's filterable columns, ResolveTargets maps a
 * filter onto those fields by explicit targets or by column matching, and Apply passes each match
 * through SelectionFilters to append query filters. The discovery class adds an Inherit filter for
 * each filter a chart's own query already carries, so viewers can change it. The selection helper
 * decides when a selection is active, checks ranges and turns date presets into days. Every name
 * comparison ignores case.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Stingray.Analytics.Contracts;

namespace Stingray.Analytics.Core.DashboardFilters;

/// <summary>
/// Pairs a chart's query with its dashboard item id, so filters can be resolved item by item.
/// </summary>
public sealed record AnalyticsDashboardChartQuery(Guid DashboardItemId, AnalyticsQuery Query);

/// <summary>
/// One filterable column: Field reaches it through the query alias, while Table and TableName
/// describe the catalog table it comes from.
/// </summary>
public sealed record AnalyticsDashboardFieldOption(Guid DashboardItemId, AnalyticsFieldRef Field, AnalyticsTableRef Table, string TableName,
    string DisplayName, AnalyticsFieldType FieldType);

public static class AnalyticsDashboardFilterEngine
{
    /// <summary>
    /// Every column of the source and joined tables, by their aliases in the query. Binary columns
    /// cannot be filtered, so they are left out.
    /// </summary>
    public static IReadOnlyList<AnalyticsDashboardFieldOption> GetFields(Guid dashboardItemId, AnalyticsQuery query, AnalyticsCatalog catalog) =>
        [.. new[] { query.Source }.Concat(query.Joins.Select(join => join.RightTable))
            .Select(source => (source.Alias, Table: catalog.Tables.FirstOrDefault(table => Same(table.Id.Key, source.Table.Key))))
            .Where(source => source.Table is not null)
            .SelectMany(source => source.Table!.Columns
                .Where(column => column.FieldType != AnalyticsFieldType.Bytes)
                .Select(column => new AnalyticsDashboardFieldOption(dashboardItemId, new(source.Alias, column.Name), source.Table.Id,
                    source.Table.DisplayName, column.DisplayName, column.FieldType)))];

    /// <summary>
    /// Easy and Inherit modes give at most one target per chart, the first matching field in
    /// source-then-join order. An Inherit filter with no MatchTable reaches nothing, and tables
    /// missing from the catalog offer no fields to match.
    /// </summary>
    public static IReadOnlyList<AnalyticsDashboardFilterTarget> ResolveTargets(AnalyticsDashboardFilter filter,
        IReadOnlyList<AnalyticsDashboardChartQuery> queries, AnalyticsCatalog catalog)
    {
        // Keeps only saved targets whose item is among the queries and whose field still exists in
        // that item's query, so targets that no longer match are dropped; a null Targets list
        // counts as empty.
        if (filter.Mode == AnalyticsDashboardFilterMode.Advanced)
            return [.. (filter.Targets ?? []).Where(target => queries.FirstOrDefault(query => query.DashboardItemId == target.DashboardItemId) is { } query
                && GetFields(query.DashboardItemId, query.Query, catalog).Any(field => SameField(field.Field, target.Field)))];
        // Easy filters match a column name of the filter's type; Inherit filters the column on their table.
        return [.. queries.Select(query => GetFields(query.DashboardItemId, query.Query, catalog).FirstOrDefault(field =>
                Same(field.Field.Column, filter.MatchColumn) && (filter.Mode == AnalyticsDashboardFilterMode.Easy
                    ? field.FieldType == filter.FieldType
                    : filter.MatchTable is not null && Same(field.Table.Key, filter.MatchTable.Key))))
            .Where(field => field is not null)
            .Select(field => new AnalyticsDashboardFilterTarget(field!.DashboardItemId, field.Field))];
    }

    /// <summary>
    /// Adds the filters of every active selection whose filter reaches this chart. An Inherit
    /// filter first takes out the query's own filters on its field and operator, which it replaces.
    /// </summary>
    public static AnalyticsQuery Apply(Guid dashboardItemId, AnalyticsQuery query, IReadOnlyList<AnalyticsDashboardFilter> filters,
        IReadOnlyDictionary<Guid, AnalyticsDashboardFilterSelection> selections, IReadOnlyList<AnalyticsDashboardChartQuery> current,
        AnalyticsCatalog catalog)
    {
        // Filters apply in list order and query is reassigned on each pass, so an Inherit filter
        // later in the list also removes matching filters that an earlier one added.
        foreach (var filter in filters)
        {
            // Skips a filter with no selection, a null selection, or one the helper judges
            // inactive, such as an empty text value or a checklist with nothing ticked.
            if (!selections.TryGetValue(filter.Id, out var selection) || selection is null
                || !AnalyticsDashboardFilterSelectionHelper.IsActive(filter, selection)) continue;
            // Only this item's entry from current is passed in, so targets are resolved for this
            // chart alone.
            foreach (var target in ResolveTargets(filter, [.. current.Where(chart => chart.DashboardItemId == dashboardItemId)], catalog))
            {
                // Example: an Inherit Equals filter on o.status, a query already holding o.status
                // Equals 1 and a selection of 2 drop the old filter and leave o.status Equals 2.
                // Easy and Advanced filters keep every existing filter and narrow the result
                // further.
                var kept = filter.Mode == AnalyticsDashboardFilterMode.Inherit
                    ? query.Filters.Where(own => !(SameField(own.Field, target.Field) && own.Operator == filter.Operator))
                    : query.Filters;
                // SelectionFilters is lazy, so an unsupported control or an unknown date preset
                // throws here, when the spread enumerates it.
                query = query with { Filters = [.. kept, .. SelectionFilters(filter, selection, target.Field)] };
            }
        }
        return query;
    }

    /// <summary>
    /// Turns one selection into query filters on a single field: one filter for text and checklist
    /// controls, and up to four for ranges (two from a preset plus From and To).
    /// </summary>
    private static IEnumerable<AnalyticsFilter> SelectionFilters(AnalyticsDashboardFilter filter, AnalyticsDashboardFilterSelection selection,
        AnalyticsFieldRef field)
    {
        switch (AnalyticsDashboardFilterSelectionHelper.GetControlKind(filter))
        {
            case AnalyticsFilterControlKind.Text:
                // IsNull and IsNotNull carry no value; every other operator takes the typed text
                // as it is.
                yield return new(field, filter.Operator,
                    filter.Operator is AnalyticsFilterOperator.IsNull or AnalyticsFilterOperator.IsNotNull ? null : selection.Value);
                break;
            case AnalyticsFilterControlKind.Checklist:
                // A checklist always becomes a set test: NotEquals and IsNoneOf exclude the ticked
                // values, and every other operator, Equals included, becomes IsAnyOf.
                yield return new(field, filter.Operator is AnalyticsFilterOperator.NotEquals or AnalyticsFilterOperator.IsNoneOf
                    ? AnalyticsFilterOperator.IsNoneOf : AnalyticsFilterOperator.IsAnyOf, null,
                    [.. AnalyticsDashboardFilterSelectionHelper.SelectedValues(selection)]);
                break;
            case AnalyticsFilterControlKind.DateRange or AnalyticsFilterControlKind.NumberRange:
                // A preset adds a half-open range of days, from its first day inclusive to the day
                // after it ends exclusive, written as yyyy-MM-dd; explicit From and To below still
                // add their own bounds.
                if (!string.IsNullOrEmpty(selection.DatePreset))
                {
                    var (from, to) = AnalyticsDashboardFilterSelectionHelper.PresetDates(selection.DatePreset)
                        ?? throw new ArgumentException($"Unknown date preset '{selection.DatePreset}'.");
                    yield return new(field, AnalyticsFilterOperator.GreaterThanOrEqual, from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    yield return new(field, AnalyticsFilterOperator.LessThan, to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                }
                // Explicit bounds are both inclusive, unlike the preset's exclusive end.
                if (!string.IsNullOrEmpty(selection.From)) yield return new(field, AnalyticsFilterOperator.GreaterThanOrEqual, selection.From);
                if (!string.IsNullOrEmpty(selection.To)) yield return new(field, AnalyticsFilterOperator.LessThanOrEqual, selection.To);
                break;
            // Reached for any control value outside the four named kinds.
            default:
                throw new ArgumentException("The filter control is not supported.");
        }
    }

    /// <summary>
    /// Ordinal comparison that ignores case; two nulls count as equal, while a null never equals a
    /// string.
    /// </summary>
    internal static bool Same(string? left, string? right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null on either side never matches, and both alias and column must agree, ignoring case.
    /// </summary>
    internal static bool SameField(AnalyticsFieldRef? left, AnalyticsFieldRef? right) =>
        left is not null && right is not null && Same(left.TableAlias, right.TableAlias) && Same(left.Column, right.Column);
}

/// <summary>
/// Builds the list of filters a dashboard viewer sees and picks those shown in the main area.
/// </summary>
public static class AnalyticsDashboardFilterDiscovery
{
    /// <summary>
    /// The saved filters, then one Inherit filter for each field and operator that the charts'
    /// own queries filter on, so a viewer can change those filters too.
    /// </summary>
    public static IReadOnlyList<AnalyticsDashboardFilter> ResolveFilters(IReadOnlyList<AnalyticsDashboardFilter> saved,
        IReadOnlyList<AnalyticsDashboardChartQuery> queries, AnalyticsCatalog catalog)
    {
        // Saved filters come first and keep their order; discovered ones follow in query order and
        // then filter order.
        var result = saved.ToList();
        foreach (var query in queries)
        {
            var fields = AnalyticsDashboardFilterEngine.GetFields(query.DashboardItemId, query.Query, catalog);
            foreach (var own in query.Query.Filters)
            {
                // A query's own filter on a field the catalog cannot resolve is skipped, so it
                // stays fixed in the query.
                if (fields.FirstOrDefault(field => AnalyticsDashboardFilterEngine.SameField(field.Field, own.Field)) is not { } field) continue;
                // The id is an MD5 of the lowercased table key, column and operator, so it stays
                // the same across requests, and one column filtered the same way in several charts
                // gives one filter; table public.orders, column status and Equals hash the text
                // public.orders.status.equals.
                var id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes($"{field.Table.Key}.{field.Field.Column}.{own.Operator}".ToLowerInvariant())));
                // Skips the field and operator when a saved or earlier discovered filter already
                // holds this id.
                if (result.Any(filter => filter.Id == id)) continue;
                // A discovered filter has no Arabic name and no explicit targets and sits in the
                // Regular area. It uses a checklist for IsAnyOf and IsNoneOf and a text control
                // otherwise, whatever the field type.
                result.Add(new(id, field.DisplayName, null, AnalyticsDashboardFilterMode.Inherit, field.Field.Column, field.FieldType, own.Operator, [],
                    field.Table, own.Operator is AnalyticsFilterOperator.IsAnyOf or AnalyticsFilterOperator.IsNoneOf
                        ? AnalyticsFilterControlKind.Checklist : AnalyticsFilterControlKind.Text, AnalyticsFilterPlacement.Regular));
            }
        }
        return result;
    }

    /// <summary>
    /// Keeps Main filters that reach at least one chart, so a main filter with no matching column
    /// is left out.
    /// </summary>
    public static IReadOnlyList<AnalyticsDashboardFilter> MainFilters(IReadOnlyList<AnalyticsDashboardFilter> filters,
        IReadOnlyList<AnalyticsDashboardChartQuery> queries, AnalyticsCatalog catalog) =>
        [.. filters.Where(filter => filter.Placement == AnalyticsFilterPlacement.Main
            && AnalyticsDashboardFilterEngine.ResolveTargets(filter, queries, catalog).Count > 0)];
}

public static class AnalyticsDashboardFilterSelectionHelper
{
    /// <summary>
    /// IsNull and IsNotNull need no input, so they always act as a text control, whatever
    /// ControlKind says.
    /// </summary>
    public static AnalyticsFilterControlKind GetControlKind(AnalyticsDashboardFilter filter) =>
        filter.Operator is AnalyticsFilterOperator.IsNull or AnalyticsFilterOperator.IsNotNull ? AnalyticsFilterControlKind.Text : filter.ControlKind;

    /// <summary>
    /// A null test is on only when Enabled is set. A range counts as active with just one bound or
    /// with a preset alone.
    /// </summary>
    public static bool IsActive(AnalyticsDashboardFilter filter, AnalyticsDashboardFilterSelection selection) =>
        filter.Operator is AnalyticsFilterOperator.IsNull or AnalyticsFilterOperator.IsNotNull
            ? selection.Enabled
            : GetControlKind(filter) switch
            {
                AnalyticsFilterControlKind.Text => !string.IsNullOrEmpty(selection.Value),
                AnalyticsFilterControlKind.Checklist => SelectedValues(selection).Count > 0,
                _ => !string.IsNullOrEmpty(selection.From) || !string.IsNullOrEmpty(selection.To) || !string.IsNullOrEmpty(selection.DatePreset)
            };

    /// <summary>
    /// A null Values list reads as empty, so callers can count it without a null check.
    /// </summary>
    public static IReadOnlyList<string> SelectedValues(AnalyticsDashboardFilterSelection selection) => selection.Values ?? [];

    /// <summary>
    /// Returns the error to show, or null when the selection can be applied.
    /// </summary>
    public static string? Validate(AnalyticsDashboardFilter filter, AnalyticsDashboardFilterSelection selection)
    {
        var kind = GetControlKind(filter);
        // Presets are checked first: a preset on a non-date control, or with an unknown name, is
        // an error even when From and To are blank.
        if (!string.IsNullOrEmpty(selection.DatePreset))
        {
            if (kind != AnalyticsFilterControlKind.DateRange) return "Date presets apply only to date range filters.";
            if (PresetDates(selection.DatePreset) is null) return "The date preset is not supported.";
        }
        // With either bound missing there is nothing to compare, so a one-sided range passes.
        if (string.IsNullOrEmpty(selection.From) || string.IsNullOrEmpty(selection.To)) return null;
        // Bounds that fail to parse count as not after, so only a well-formed reversed range is
        // caught. Equal bounds pass, as with From 5 and To 5 on a number range. Dates without an
        // offset are read as UTC.
        var after = kind switch
        {
            AnalyticsFilterControlKind.DateRange => DateTimeOffset.TryParse(selection.From, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var from)
                && DateTimeOffset.TryParse(selection.To, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var to) && from > to,
            AnalyticsFilterControlKind.NumberRange => decimal.TryParse(selection.From, NumberStyles.Float, CultureInfo.InvariantCulture, out var low)
                && decimal.TryParse(selection.To, NumberStyles.Float, CultureInfo.InvariantCulture, out var high) && low > high,
            _ => false
        };
        return after ? "The start of the range cannot be after its end." : null;
    }

    /// <summary>
    /// The first day a preset covers and the day after it ends, in UTC.
    /// </summary>
    internal static (DateTime From, DateTime To)? PresetDates(string preset)
    {
        // Days here are UTC days, not the viewer's local ones.
        var today = DateTime.UtcNow.Date;
        // Each preset counts today as its last day, so last7Days starts six days back and covers
        // seven days, and last30Days starts twenty-nine days back.
        DateTime? from = preset switch
        {
            "today" => today,
            "last7Days" => today.AddDays(-6),
            "last30Days" => today.AddDays(-29),
            "thisMonth" => new DateTime(today.Year, today.Month, 1),
            "thisYear" => new DateTime(today.Year, 1, 1),
            _ => null
        };
        // The end is the next day's midnight, used as an exclusive bound, so all of today is
        // included; an unknown preset gives null.
        return from is null ? null : (from.Value, today.AddDays(1));
    }
}
