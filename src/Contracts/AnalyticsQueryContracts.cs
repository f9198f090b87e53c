/*
 * Defines the query model that the builder, dashboard filters and drilldown share: a source table
 * under an alias, joins that bring in more aliased tables, selections that are plain fields or
 * calculations, filters, sorts by selection name and a row limit. It also holds the shapes of
 * results and of paged filter-value lookups. A field is named only by table alias and column, so
 * one table can appear twice under two aliases.
 */
using System.Text.Json;

namespace Stingray.Analytics.Contracts;

public sealed record AnalyticsTableRef(string Schema, string Name)
{
    /// <summary>
    /// Joins schema and name with a dot, so schema public and table orders give public.orders; the
    /// filter engine compares these keys without regard to case.
    /// </summary>
    public string Key => $"{Schema}.{Name}";
}

public sealed record AnalyticsQuery
{
    /// <summary>
    /// Null until set, so a query needs a Source before use; the lists default to empty and Limit
    /// to zero.
    /// </summary>
    public AnalyticsQueryTable Source { get; init; } = null!;
    public IReadOnlyList<AnalyticsJoin> Joins { get; init; } = [];
    public IReadOnlyList<AnalyticsSelection> Selections { get; init; } = [];
    public IReadOnlyList<AnalyticsFilter> Filters { get; init; } = [];
    public IReadOnlyList<AnalyticsSort> Sorts { get; init; } = [];
    public int Limit { get; init; }
}

public sealed record AnalyticsQueryTable(AnalyticsTableRef Table, string Alias);

public sealed record AnalyticsJoin(string LeftTableAlias, string LeftColumn, AnalyticsQueryTable RightTable, string RightColumn,
    AnalyticsJoinKind Kind);

public sealed record AnalyticsFieldRef(string TableAlias, string Column);

/// <summary>
/// Refers to a selection by Name rather than by field, so renaming a selection must also rename its
/// sorts, as the drilldown engine does.
/// </summary>
public sealed record AnalyticsSort(string SelectionName, bool Descending);

public sealed record AnalyticsSelection(AnalyticsFieldRef? Field, AnalyticsCalculation Calculation = AnalyticsCalculation.None,
    string Name = "", IReadOnlyList<AnalyticsFilter>? Filters = null);

/// <summary>
/// As the dashboard filter engine builds them, single-value operators use Value, IsAnyOf and
/// IsNoneOf use Values, and IsNull and IsNotNull carry no value.
/// </summary>
public sealed record AnalyticsFilter(AnalyticsFieldRef Field, AnalyticsFilterOperator Operator, string? Value,
    IReadOnlyList<string>? Values = null);

public enum AnalyticsJoinKind { Inner, Left }

public enum AnalyticsCalculation { None, Count, CountDistinct, Total, Average, Minimum, Maximum }

public enum AnalyticsFilterOperator
{
    Equals, NotEquals, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual, StartsWith, Contains, IsNull, IsNotNull,
    IsAnyOf, IsNoneOf
}

public enum AnalyticsFieldType { Text, Number, Date, Boolean, Guid, Bytes }

public sealed record AnalyticsResultColumn(string Name, AnalyticsFieldType FieldType,
    IReadOnlyDictionary<string, string>? ValueLabels = null);

/// <summary>
/// Each cell is the value as JSON, or null for SQL NULL.
/// </summary>
public sealed record AnalyticsDataFrame(IReadOnlyList<AnalyticsResultColumn> Columns, IReadOnlyList<IReadOnlyList<JsonElement?>> Rows,
    bool WasLimited);

public sealed record AnalyticsFilterValuesRequest(AnalyticsQuery Query, AnalyticsFieldRef Field, string? Search, int Skip, int Take,
    IReadOnlyList<string>? SelectedValues = null);

public sealed record AnalyticsFilterValuesPage(IReadOnlyList<AnalyticsFilterValue> Values, bool HasMore);

public sealed record AnalyticsFilterValue(string Value, string? Label);

public sealed record AnalyticsApiError(string Message);
