/*
 * Describes what the analytics builder may query: tables with typed columns, column-to-column
 * relationships between tables, a row cap, and reference labels that pair stored values with
 * readable text, optionally in Arabic.
 */
namespace Stingray.Analytics.Contracts;

public sealed record AnalyticsCatalog(IReadOnlyList<AnalyticsTable> Tables, IReadOnlyList<AnalyticsRelationship> Relationships,
    int MaximumRows, IReadOnlyList<string>? ReferenceProviders);

public sealed record AnalyticsTable(AnalyticsTableRef Id, string DisplayName, IReadOnlyList<AnalyticsColumn> Columns);

/// <summary>
/// FieldType is the analytics type the filter engine matches on, while DatabaseType keeps the
/// column's own database type name.
/// </summary>
public sealed record AnalyticsColumn(string Name, string DisplayName, AnalyticsFieldType FieldType, string DatabaseType,
    bool IsPrimaryKey, AnalyticsReferenceLabel? ReferenceLabel);

public sealed record AnalyticsRelationship(AnalyticsTableRef FromTable, string FromColumn, AnalyticsTableRef ToTable, string ToColumn);

public enum AnalyticsReferenceLabelKind { Lookup, StaticList, Provider }

public sealed record AnalyticsReferenceLabel(AnalyticsTableRef SourceTable, string SourceColumn, AnalyticsReferenceLabelKind Kind,
    string? DisplayName, AnalyticsTableRef? LookupTable, string KeyColumn, string LabelColumn, string? LabelColumnAr,
    IReadOnlyList<AnalyticsReferenceScope> Scope, IReadOnlyList<AnalyticsReferenceValue> Values, string? ProviderKey);

public sealed record AnalyticsReferenceScope(string Column, string Value);

/// <summary>
/// LabelAr defaults to null, so a value may carry an English label alone; the example host's
/// provider passes both.
/// </summary>
public sealed record AnalyticsReferenceValue(string Value, string Label, string? LabelAr = null);
