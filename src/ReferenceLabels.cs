/*
 * Validates reference-label mappings, which attach display names to the values of a catalog
 * column, and builds the query that reads those names from a lookup table. Validate resolves the
 * source column through Table and Column and then checks the mapping by kind. A lookup mapping
 * must key on a primary key and scope the other key columns. A static list goes through
 * ValidateValues and is compiled as filters. Any other kind must name a registered provider. Key
 * normalizes raw values through the compiler's filter conversion, so differently written equal
 * values compare alike.
 */
using System.Globalization;
using System.Text.Json;
using Stingray.Analytics.Contracts;

namespace Stingray.Analytics.Server;

internal static class ReferenceLabels
{
    /// <summary>
    /// Case-insensitive ordinal comparison, used for every schema, table and column name match
    /// here.
    /// </summary>
    internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A null table reference makes the predicate false for every table, so it ends in the
    /// validation exception.
    /// </summary>
    internal static AnalyticsTable Table(AnalyticsCatalog catalog, AnalyticsTableRef table) =>
        catalog.Tables.FirstOrDefault(t => table is not null && Same(t.Id.Schema, table.Schema) && Same(t.Id.Name, table.Name)) ?? throw new AnalyticsValidationException("The reference table is not available.");
    internal static AnalyticsColumn Column(AnalyticsTable table, string name)
        => table.Columns.FirstOrDefault(c => Same(c.Name, name)) ?? throw new AnalyticsValidationException("The reference field is not available.");
    /// <summary>
    /// Non-string JSON keeps its raw text, so the number 42 becomes "42". Strings lose their
    /// quotes, and an absent value yields an empty string.
    /// </summary>
    internal static string Raw(JsonElement? value) => value is { ValueKind: not JsonValueKind.String } v ? v.GetRawText() : value?.GetString() ?? string.Empty;
    /// <summary>
    /// Converts the text to the column's typed value and formats it invariantly, so equal values
    /// share one key. For a decimal column, "1.50" and "1.5" both give "1.5". Offsets are shifted
    /// to UTC first, and unlisted types keep the raw text.
    /// </summary>
    internal static string Key(string raw, AnalyticsColumn column) => AnalyticsQueryCompiler.ConvertFilterValue(raw, column) switch
    {
        Guid v => v.ToString(),
        decimal v => v.ToString("G29", CultureInfo.InvariantCulture),
        double v => v.ToString("R", CultureInfo.InvariantCulture),
        float v => v.ToString("R", CultureInfo.InvariantCulture),
        bool v => v ? "true" : "false",
        DateTimeOffset v => v.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
        DateTime v => v.ToString("O", CultureInfo.InvariantCulture),
        TimeSpan v => v.ToString("c", CultureInfo.InvariantCulture),
        _ => raw
    };
    /// <summary>
    /// The Arabic label is used only when requested and not blank.
    /// </summary>
    internal static string Label(AnalyticsReferenceValue value, bool arabic) => arabic && !string.IsNullOrWhiteSpace(value.LabelAr) ? value.LabelAr : value.Label;
    internal static void Validate(AnalyticsReferenceLabel mapping, AnalyticsCatalog catalog, AnalyticsOptions options, IEnumerable<string> providers)
    {
        // Enum.IsDefined rejects kinds cast from undefined numbers. A null DisplayName passes, and
        // only a length over 200 fails.
        if (mapping is null || !Enum.IsDefined(mapping.Kind) || mapping.Scope is null || mapping.Values is null || mapping.DisplayName?.Length > 200)
            throw new AnalyticsValidationException("The reference label configuration is invalid.");
        var source = Column(Table(catalog, mapping.SourceTable), mapping.SourceColumn);
        // Bytes fields are rejected before any kind-specific check.
        if (source.FieldType == AnalyticsFieldType.Bytes) throw new AnalyticsValidationException("This field cannot use reference labels.");
        if (mapping.Kind == AnalyticsReferenceLabelKind.Lookup)
        {
            var lookup = Table(catalog, mapping.LookupTable!); var key = Column(lookup, mapping.KeyColumn);
            // Both the field type and whether the database type is a GUID must agree, so lookup
            // keys compare like source values.
            if (key.FieldType != source.FieldType || AnalyticsSqlDialect.IsGuid(key.DatabaseType) != AnalyticsSqlDialect.IsGuid(source.DatabaseType))
                throw new AnalyticsValidationException("Reference key and source field types must match.");
            if (Column(lookup, mapping.LabelColumn).FieldType != AnalyticsFieldType.Text ||
                (mapping.LabelColumnAr is not null && Column(lookup, mapping.LabelColumnAr).FieldType != AnalyticsFieldType.Text))
                throw new AnalyticsValidationException("Display columns must contain text.");
            // Scope is capped at eight conditions, each with a non-null value of at most 2000
            // characters, on case-insensitively distinct columns.
            if (mapping.Scope.Count > 8 || mapping.Scope.Any(s => s is null || s.Value is null || s.Value.Length > 2000) || mapping.Scope.Select(s => s.Column).Distinct(StringComparer.OrdinalIgnoreCase).Count() != mapping.Scope.Count)
                throw new AnalyticsValidationException("Use at most eight distinct scope conditions.");
            // For a key of (TenantId, Code) with Code as the key column, the mapping must also
            // scope TenantId.
            var pkColumns = lookup.Columns.Where(c => c.IsPrimaryKey).ToList();
            // The chosen key must be a primary key column, and any other primary key columns must be scoped.
            if (!key.IsPrimaryKey || pkColumns.Any(c => !Same(c.Name, key.Name) && !mapping.Scope.Any(s => Same(s.Column, c.Name))))
                throw new AnalyticsValidationException("Choose a primary key and scope any remaining primary-key columns.");
            // Compiling a one-row query with no keys checks the lookup table, scope columns and
            // values against the catalog and options. The query is discarded, and compile errors
            // propagate.
            new AnalyticsQueryCompiler(catalog, options, null).Compile(LookupQuery(mapping, [], 1));
        }
        else if (mapping.Kind == AnalyticsReferenceLabelKind.StaticList)
        {
            if (mapping.Values.Count == 0) throw new AnalyticsValidationException("Add at least one reference value and its name.");
            ValidateValues(mapping.Values, source);
            // Values are compiled in IsAnyOf filters of 100, so 250 values make three queries of
            // 100, 100 and 50. Each query checks that its values suit the source column.
            foreach (var chunk in mapping.Values.Chunk(100))
                new AnalyticsQueryCompiler(catalog, options, null).Compile(new AnalyticsQuery { Source = new AnalyticsQueryTable(mapping.SourceTable, "source"), Filters = [new(new("source", source.Name), AnalyticsFilterOperator.IsAnyOf, null, chunk.Select(v => v.Value).ToList())] });
        }
        else if (string.IsNullOrWhiteSpace(mapping.ProviderKey) || !providers.Contains(mapping.ProviderKey, StringComparer.OrdinalIgnoreCase))
            throw new AnalyticsValidationException("Choose a registered reference value provider.");
    }
    internal static void ValidateValues(IReadOnlyList<AnalyticsReferenceValue> values, AnalyticsColumn column)
    {
        // Duplicates are counted after Key normalization, so "1.0" and "1" in a decimal column
        // collide. A null list or more than 500 entries fails.
        if (values is null || values.Count > 500 || values.Any(v => v is null || string.IsNullOrEmpty(v.Value) || v.Value.Length > 2000 || string.IsNullOrWhiteSpace(v.Label) || v.Label.Length > 500 || v.LabelAr?.Length > 500) || values.Select(v => Key(v.Value, column)).Distinct(StringComparer.Ordinal).Count() != values.Count)
            throw new AnalyticsValidationException("Use at most 500 unique values, with a display name for each.");
    }
    /// <summary>
    /// With no LabelColumnAr, the label column is selected twice. An empty key list adds no key
    /// filter, so the query returns up to limit rows matching the scope.
    /// </summary>
    internal static AnalyticsQuery LookupQuery(AnalyticsReferenceLabel mapping, List<string> keys, int limit) => new()
    {
        Source = new(mapping.LookupTable!, "reference"),
        Selections = [new(new("reference", mapping.KeyColumn), Name: "Key"), new(new("reference", mapping.LabelColumn), Name: "Label"), new(new("reference", mapping.LabelColumnAr ?? mapping.LabelColumn), Name: "LabelAr")],
        Filters = [.. mapping.Scope.Select(s => new AnalyticsFilter(new("reference", s.Column), AnalyticsFilterOperator.Equals, s.Value, null)),
            .. keys.Count == 0 ? Array.Empty<AnalyticsFilter>() : [new AnalyticsFilter(new("reference", mapping.KeyColumn), AnalyticsFilterOperator.IsAnyOf, null, keys)]],
        Limit = limit
    };
}
