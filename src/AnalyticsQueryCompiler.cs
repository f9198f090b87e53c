/*
 * Turns an analytics query description into one parameterized SQL command, along with the names
 * and types of its result columns. Every table, alias, column, join, filter and calculation is
 * checked against the catalog and the host options, and anything rejected raises
 * AnalyticsValidationException. Compile and CompileFilterValues both call BuildSource first, which
 * fills a per-call alias map. The column lookups in BuildSelection, BuildFilter and the label
 * builder then resolve through that map. Every literal reaches the SQL only as a named parameter
 * from AddParameter. Quoting, TOP/LIMIT, LIKE and text conversion come from the injected
 * AnalyticsSqlDialect.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Stingray.Analytics.Contracts;

namespace Stingray.Analytics.Server;

internal sealed partial class AnalyticsQueryCompiler(AnalyticsCatalog catalog, AnalyticsOptions options,
    AnalyticsSqlDialect? sqlDialect = null)
{
    private readonly AnalyticsSqlDialect _dialect = sqlDialect ?? new AnalyticsSqlDialect(false);
    /// <summary>
    /// Catalog tables keyed by Id.Key, ignoring case. ToDictionary throws at construction if two
    /// catalog tables share a key that differs only in case.
    /// </summary>
    private readonly Dictionary<string, AnalyticsTable> _tables = catalog.Tables.ToDictionary(
        table => table.Id.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// BuildSource must run before anything else here, because selections, sorts and filters all
    /// resolve aliases through the map it fills. One parameter list is shared across the whole
    /// command, so selection-series parameters are numbered before WHERE-filter parameters.
    /// </summary>
    public CompiledAnalyticsQuery Compile(AnalyticsQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Math.Max keeps the upper bound at least 1, so Clamp never gets min > max. With
        // MaximumRows 500: a Limit of 0 becomes 1 and a Limit of 10000 becomes 500. With
        // MaximumRows 0, every limit becomes 1.
        var limit = Math.Clamp(query.Limit, 1, Math.Max(1, options.MaximumRows));
        var aliases = new Dictionary<string, AnalyticsTable>(StringComparer.OrdinalIgnoreCase);
        var sourceSql = BuildSource(query, aliases);
        // BuildSource has already registered the source alias, so this indexer lookup cannot miss.
        var selections = query.Selections.Count == 0
            ? CreateDefaultSelections(query.Source, aliases[query.Source.Alias])
            : query.Selections;
        if (selections.Count > 20)
        {
            throw new AnalyticsValidationException("A query can return at most twenty fields.");
        }

        // As soon as one selection calculates something, every plain selection becomes a grouping
        // key. For example, Region (None) plus Total(Amount) yields GROUP BY on the Region field
        // expression, not on its output name.
        var aggregate = selections.Any(selection => selection.Calculation != AnalyticsCalculation.None);
        var outputColumns = new List<AnalyticsResultColumn>(selections.Count);
        var selectParts = new List<string>(selections.Count);
        var groupBy = new List<string>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var parameters = new List<CompiledAnalyticsParameter>();
        foreach (var selection in selections)
        {
            // Records the name in the set, which the sort check below relies on.
            ValidateOutputName(selection.Name, names);
            var (expression, type) = BuildSelection(selection, aliases, parameters);
            selectParts.Add($"{expression} AS {Quote(selection.Name)}");
            outputColumns.Add(new AnalyticsResultColumn(selection.Name, type));
            if (aggregate && selection.Calculation == AnalyticsCalculation.None)
            {
                groupBy.Add(expression);
            }
        }

        var predicates = BuildPredicates(query, aliases, parameters);
        var orderParts = new List<string>();
        foreach (var sort in query.Sorts)
        {
            // Sorts may name only result fields, matched ignoring case. The selection's own
            // spelling is then taken, so ORDER BY quotes exactly the name that SELECT used as its
            // alias.
            if (!names.Contains(sort.SelectionName))
            {
                throw new AnalyticsValidationException(
                    $"Cannot sort by unknown result field '{sort.SelectionName}'.");
            }
            var sortedName = selections
                .First(selection => selection.Name.Equals(sort.SelectionName, StringComparison.OrdinalIgnoreCase))
                .Name;
            orderParts.Add($"{Quote(sortedName)}{(sort.Descending ? " DESC" : " ASC")}");
        }

        // Both the Top and Limit hooks receive limit + 1, one past the clamped limit. The clamped
        // limit itself is what goes into the compiled result.
        var commandText = new StringBuilder()
            .Append("SELECT ").Append(_dialect.Top(limit + 1))
            .Append(string.Join(", ", selectParts))
            .Append(" FROM ").Append(sourceSql);
        if (predicates.Count > 0)
        {
            commandText.Append(" WHERE ").Append(string.Join(" AND ", predicates));
        }
        // A query made only of calculations leaves groupBy empty, so no GROUP BY clause is
        // written.
        if (aggregate && groupBy.Count > 0)
        {
            commandText.Append(" GROUP BY ").Append(string.Join(", ", groupBy));
        }
        if (orderParts.Count > 0)
        {
            commandText.Append(" ORDER BY ").Append(string.Join(", ", orderParts));
        }
        commandText.Append(_dialect.Limit(limit + 1));

        return new CompiledAnalyticsQuery(commandText.ToString(), parameters, outputColumns, limit);
    }

    /// <summary>
    /// Builds a paged DISTINCT list of one field's values under the query's joins and filters,
    /// optionally with a Label column from the column's reference label, and optionally narrowed by
    /// a search string.
    /// </summary>
    public CompiledAnalyticsQuery CompileFilterValues(AnalyticsFilterValuesRequest request,
        IReadOnlyList<AnalyticsReferenceValue>? referenceValues = null, bool arabic = false)
    {
        if (request?.Query == null || request.Field == null)
        {
            throw new AnalyticsValidationException("A query and field are required to look up filter values.");
        }
        // Skip must be 0 to 10000 and Take 1 to 100. A null Search skips the length check because
        // the comparison is then false.
        if (request.Skip is < 0 or > 10000 || request.Take is < 1 or > 100)
        {
            throw new AnalyticsValidationException("Filter value paging requires skip 0–10000 and take 1–100.");
        }
        if (request.Search?.Length > 200)
        {
            throw new AnalyticsValidationException("Filter value search is limited to 200 characters.");
        }
        var aliases = new Dictionary<string, AnalyticsTable>(StringComparer.OrdinalIgnoreCase);
        var sourceSql = BuildSource(request.Query, aliases);
        var column = ResolveColumn(request.Field, aliases);
        // Byte columns are rejected unless their database type is uniqueidentifier.
        if (column.FieldType == AnalyticsFieldType.Bytes && !column.DatabaseType.Equals(
            "uniqueidentifier", StringComparison.OrdinalIgnoreCase))
        {
            throw new AnalyticsValidationException("This field type does not support filter value lookup.");
        }

        var fieldSql = FieldSql(request.Field.TableAlias, column.Name);
        // On SQL Server, text and ntext columns cannot be used with DISTINCT, ORDER BY or
        // comparisons, so they are converted first. The same rule applies to the filters in
        // BuildFilter.
        var textSql = !_dialect.PostgreSql
            && column.DatabaseType.ToLowerInvariant() is "text" or "ntext" ? _dialect.Text(fieldSql, false) : fieldSql;
        var parameters = new List<CompiledAnalyticsParameter>();
        // The query's own filters are built before the label, so their parameters get the lower
        // numbers. BuildReferenceLabelSql may append a LEFT JOIN to sourceSql through ref and add
        // an alias to the map.
        var predicates = BuildPredicates(request.Query, aliases, parameters);
        var labelSql = BuildReferenceLabelSql(column, fieldSql, aliases, parameters, ref sourceSql, referenceValues,
            arabic);
        // An empty SelectedValues list is not skipped: BuildFilter requires 1 to 100 values and
        // throws on it.
        if (request.SelectedValues != null)
        {
            predicates.Add(BuildFilter(new AnalyticsFilter(request.Field, AnalyticsFilterOperator.IsAnyOf,
                null, request.SelectedValues), aliases, parameters));
        }
        // NULL values are always excluded. Text columns also get the dialect's TextLength
        // predicate.
        predicates.Add($"{fieldSql} IS NOT NULL");
        if (column.FieldType == AnalyticsFieldType.Text)
        {
            predicates.Add(_dialect.TextLength(fieldSql));
        }
        if (!string.IsNullOrEmpty(request.Search))
        {
            // The search text is escaped for LIKE and wrapped in percent signs, so "abc" becomes
            // "%abc%". This single parameter is reused in both halves of the OR.
            var searchParameter = AddParameter(parameters, $"%{_dialect.EscapeLike(request.Search)}%");
            // Without a label, matching is done against the value's text form. Booleans are
            // rendered as 'true' or 'false' for this. With a label, the label is matched and the
            // raw value text is matched as well.
            var labelSearchPart = labelSql ?? (column.FieldType == AnalyticsFieldType.Boolean
                ? $"CASE WHEN {fieldSql} = {_dialect.True} THEN {_dialect.UnicodePrefix}'true' " +
                    $"ELSE {_dialect.UnicodePrefix}'false' END"
                : _dialect.Text(fieldSql, true));
            var valueSearchPart = labelSql == null ? "" : $" OR {_dialect.Text(fieldSql, true)} {_dialect.Like} {searchParameter} ESCAPE '\\'";
            predicates.Add($"({labelSearchPart} {_dialect.Like} {searchParameter} ESCAPE '\\'{valueSearchPart})");
        }

        var skipParameter = AddParameter(parameters, request.Skip);
        // Take + 1 rows are asked for, while the result reports request.Take.
        var takeParameter = AddParameter(parameters, request.Take + 1);
        // Labelled results sort by label first and then by value. Skip and take reach the
        // dialect's paging clause as parameters.
        var commandText = $"SELECT DISTINCT {textSql} AS {Quote("Value")}{(labelSql == null ? "" : ", " + labelSql + " AS " + Quote("Label"))} FROM {sourceSql} WHERE {string.Join(" AND ", predicates)} " +
            $"ORDER BY {(labelSql == null ? "" : Quote("Label") + " ASC, ")}{Quote("Value")} ASC{_dialect.Page(skipParameter, takeParameter)}";
        return new CompiledAnalyticsQuery(commandText, parameters, labelSql == null
            ? [new AnalyticsResultColumn("Value", column.FieldType)]
            : [new AnalyticsResultColumn("Value", column.FieldType),
                new AnalyticsResultColumn("Label", AnalyticsFieldType.Text)],
            request.Take);
    }

    /// <summary>
    /// The source alias is registered before any join, so the first join can use it as its left
    /// side. Each join's left alias must already exist, so joins must be listed after the tables
    /// they attach to. A join's right alias is added only after the join is validated, so a join
    /// cannot use its own right alias on the left.
    /// </summary>
    private string BuildSource(AnalyticsQuery query, Dictionary<string, AnalyticsTable> aliases)
    {
        if (query.Source?.Table == null || query.Joins == null)
        {
            throw new AnalyticsValidationException("A source table and join list are required.");
        }
        AddAlias(aliases, query.Source.Alias, ResolveTable(query.Source.Table));
        // At most eight joins are allowed, giving nine tables in all.
        if (query.Joins.Count > 8)
        {
            throw new AnalyticsValidationException("A query can join at most eight tables.");
        }

        var result = new StringBuilder(TableSql(aliases[query.Source.Alias].Id))
            .Append(" AS ").Append(_dialect.Alias(query.Source.Alias));
        foreach (var join in query.Joins)
        {
            if (join?.RightTable?.Table == null || string.IsNullOrEmpty(join.LeftTableAlias)
                || !aliases.TryGetValue(join.LeftTableAlias, out var leftTable))
            {
                throw new AnalyticsValidationException("The join refers to an unknown table alias.");
            }
            var rightTable = ResolveTable(join.RightTable.Table);
            var leftColumn = ValidateColumn(leftTable, join.LeftColumn);
            var rightColumn = ValidateColumn(rightTable, join.RightColumn);
            // Mismatched column types are rejected before the relationship check.
            if (!JoinTypesAreCompatible(leftColumn, rightColumn))
            {
                throw new AnalyticsValidationException(
                    $"'{leftColumn.DisplayName}' and '{rightColumn.DisplayName}' have incompatible data types.");
            }
            // Unless manual joins are allowed, the column pair must match a catalog relationship
            // in either direction.
            if (!options.AllowManualJoins
                && !IsKnownRelationship(leftTable.Id, join.LeftColumn, rightTable.Id, join.RightColumn))
            {
                throw new AnalyticsValidationException(
                    "This host allows only relationships defined in the database.");
            }
            AddAlias(aliases, join.RightTable.Alias, rightTable);
            // Each join goes on its own line as LEFT or INNER JOIN, with a single-column equality.
            result.AppendLine()
                .Append(join.Kind == AnalyticsJoinKind.Left ? "LEFT JOIN " : "INNER JOIN ")
                .Append(TableSql(rightTable.Id)).Append(" AS ").Append(_dialect.Alias(join.RightTable.Alias))
                .Append(" ON ").Append(FieldSql(join.LeftTableAlias, leftColumn.Name))
                .Append(" = ").Append(FieldSql(join.RightTable.Alias, rightColumn.Name));
        }
        return result.ToString();
    }

    private List<string> BuildPredicates(AnalyticsQuery query, IReadOnlyDictionary<string, AnalyticsTable> aliases,
        List<CompiledAnalyticsParameter> parameters)
    {
        // A null filter list is an error rather than "no filters". All filters are ANDed by the
        // callers.
        if (query.Filters == null || query.Filters.Count > 100)
        {
            throw new AnalyticsValidationException("A query requires a filter list with at most 100 filters.");
        }
        return [.. query.Filters.Select(filter => BuildFilter(filter, aliases, parameters))];
    }

    private static string AddParameter(List<CompiledAnalyticsParameter> parameters, object? value)
    {
        if (parameters.Count >= 2000)
        {
            throw new AnalyticsValidationException("The query contains too many filter values.");
        }
        var name = $"@p{parameters.Count}";
        parameters.Add(new CompiledAnalyticsParameter(name, value));
        return name;
    }

    /// <summary>
    /// Defaults to the first eight catalog columns of the source table, named by DisplayName. Two
    /// columns sharing a display name would fail ValidateOutputName.
    /// </summary>
    private List<AnalyticsSelection> CreateDefaultSelections(AnalyticsQueryTable source, AnalyticsTable table) =>
        [.. table.Columns.Take(8).Select(column => new AnalyticsSelection(
            new AnalyticsFieldRef(source.Alias, column.Name), AnalyticsCalculation.None, column.DisplayName))];

    private (string Expression, AnalyticsFieldType Type) BuildSelection(
        AnalyticsSelection selection, IReadOnlyDictionary<string, AnalyticsTable> aliases,
        List<CompiledAnalyticsParameter> parameters)
    {
        // Series filters become one ANDed condition. MaskNulls wraps the value as CASE WHEN
        // condition THEN value END, so rows that fail the condition yield NULL, which COUNT, SUM
        // and the others skip.
        if (selection.Filters is { Count: > 100 })
        {
            throw new AnalyticsValidationException("A series can have at most 100 filters.");
        }
        if (selection.Filters is { Count: > 0 } && selection.Calculation == AnalyticsCalculation.None)
        {
            throw new AnalyticsValidationException("Series filters apply only to calculations, not grouping fields.");
        }
        var condition = selection.Filters is { Count: > 0 } ? string.Join(" AND ",
            selection.Filters.Select(filter => BuildFilter(filter, aliases, parameters))) : null;
        string MaskNulls(string value) =>
            condition == null ? value : $"CASE WHEN {condition} THEN {value} END";
        if (selection.Field == null)
        {
            // Without a field, only a row count is allowed. With series filters it becomes
            // COUNT(CASE WHEN condition THEN 1 END), otherwise COUNT(*).
            if (selection.Calculation != AnalyticsCalculation.Count)
            {
                throw new AnalyticsValidationException("Only 'count rows' can be calculated without choosing a field.");
            }
            return ($"{_dialect.Count}({(condition == null ? "*" : MaskNulls("1"))})", AnalyticsFieldType.Number);
        }

        var column = ResolveColumn(selection.Field, aliases);
        var expression = MaskNulls(FieldSql(selection.Field.TableAlias, column.Name));
        // Total and Average are guarded by the numeric type, and for other types they fall through
        // to the later arm that throws. Minimum and Maximum accept any type, and the dialect
        // receives the database type.
        return selection.Calculation switch
        {
            AnalyticsCalculation.None => (expression, column.FieldType),
            AnalyticsCalculation.Count => ($"{_dialect.Count}({expression})", AnalyticsFieldType.Number),
            AnalyticsCalculation.CountDistinct => ($"{_dialect.Count}(DISTINCT {expression})", AnalyticsFieldType.Number),
            AnalyticsCalculation.Total when column.FieldType == AnalyticsFieldType.Number => (
                $"SUM({expression})", AnalyticsFieldType.Number),
            AnalyticsCalculation.Average when column.FieldType == AnalyticsFieldType.Number => (
                _dialect.Average(expression), AnalyticsFieldType.Number),
            AnalyticsCalculation.Minimum => (_dialect.Extremum(expression, column.DatabaseType, false), column.FieldType),
            AnalyticsCalculation.Maximum => (_dialect.Extremum(expression, column.DatabaseType, true), column.FieldType),
            AnalyticsCalculation.Total or AnalyticsCalculation.Average =>
                throw new AnalyticsValidationException($"'{column.DisplayName}' is not numeric and cannot be totaled or averaged."),
            _ => throw new AnalyticsValidationException("The requested calculation is not supported.")
        };
    }

    private string BuildFilter(AnalyticsFilter filter, IReadOnlyDictionary<string, AnalyticsTable> aliases,
        List<CompiledAnalyticsParameter> parameters)
    {
        if (filter?.Field == null)
        {
            throw new AnalyticsValidationException("A field is required for each filter.");
        }
        var column = ResolveColumn(filter.Field, aliases);
        var expression = FieldSql(filter.Field.TableAlias, column.Name);
        // SQL Server cannot compare text or ntext, so such a column is converted before any
        // comparison.
        if (!_dialect.PostgreSql
            && column.DatabaseType.ToLowerInvariant() is "text" or "ntext")
        {
            expression = _dialect.Text(expression, false);
        }
        // For text columns that are not GUIDs, an empty string counts as null. IsNull becomes (x
        // IS NULL OR x = ''), and IsNotNull is its opposite.
        if (filter.Operator == AnalyticsFilterOperator.IsNull)
        {
            return column.FieldType == AnalyticsFieldType.Text && !AnalyticsSqlDialect.IsGuid(column.DatabaseType)
                ? $"({expression} IS NULL OR {expression} = {_dialect.UnicodePrefix}'')" : $"{expression} IS NULL";
        }
        if (filter.Operator == AnalyticsFilterOperator.IsNotNull)
        {
            return column.FieldType == AnalyticsFieldType.Text && !AnalyticsSqlDialect.IsGuid(column.DatabaseType)
                ? $"({expression} IS NOT NULL AND {expression} <> {_dialect.UnicodePrefix}'')" : $"{expression} IS NOT NULL";
        }
        if (filter.Operator is AnalyticsFilterOperator.IsAnyOf or AnalyticsFilterOperator.IsNoneOf)
        {
            // Membership needs 1 to 100 non-null values of at most 4000 characters. Each value is
            // converted to the column's type and gets its own parameter, and the parameters are
            // added when string.Join enumerates the sequence.
            if (filter.Values is not { Count: >= 1 and <= 100 }
                || filter.Values.Any(value => value == null || value.Length > 4000))
            {
                throw new AnalyticsValidationException("A membership filter requires 1–100 non-null values of at most 4000 characters each.");
            }
            var parameterNames = filter.Values.Select(value => AddParameter(parameters,
                ConvertFilterValue(value, column)));
            var inSql = filter.Operator == AnalyticsFilterOperator.IsAnyOf ? "IN" : "NOT IN";
            return $"{expression} {inSql} ({string.Join(", ", parameterNames)})";
        }
        // Every remaining operator needs a single value. The value is converted before the
        // operator is checked, so a value that does not parse fails even for an unsupported
        // operator.
        if (filter.Value == null)
        {
            throw new AnalyticsValidationException($"A value is required to filter '{column.DisplayName}'.");
        }
        var value = ConvertFilterValue(filter.Value, column);
        var sqlComparison = filter.Operator switch
        {
            AnalyticsFilterOperator.Equals => "=",
            AnalyticsFilterOperator.NotEquals => "<>",
            AnalyticsFilterOperator.Contains or AnalyticsFilterOperator.StartsWith => "LIKE",
            AnalyticsFilterOperator.GreaterThan => ">",
            AnalyticsFilterOperator.GreaterThanOrEqual => ">=",
            AnalyticsFilterOperator.LessThan => "<",
            AnalyticsFilterOperator.LessThanOrEqual => "<=",
            _ => throw new AnalyticsValidationException("The requested filter is not supported.")
        };
        // Text search is allowed on text columns only. The escaped value becomes "%abc%" for
        // Contains and "abc%" for StartsWith. On PostgreSQL the column passes through the
        // dialect's Text conversion before LIKE.
        if (filter.Operator is AnalyticsFilterOperator.Contains or AnalyticsFilterOperator.StartsWith)
        {
            if (column.FieldType != AnalyticsFieldType.Text)
            {
                throw new AnalyticsValidationException(
                    $"'{column.DisplayName}' is not text and cannot use a text search filter.");
            }
            var escaped = _dialect.EscapeLike(filter.Value);
            value = filter.Operator == AnalyticsFilterOperator.Contains ? $"%{escaped}%" : $"{escaped}%";
            return $"{(_dialect.PostgreSql ? _dialect.Text(expression, false) : expression)} {_dialect.Like} {AddParameter(parameters, value)} ESCAPE '\\'";
        }
        return $"{expression} {sqlComparison} {AddParameter(parameters, value)}";
    }

    /// <summary>
    /// The alias must already be in the map, either from BuildSource or from a reference-label
    /// join.
    /// </summary>
    private AnalyticsColumn ResolveColumn(AnalyticsFieldRef field,
        IReadOnlyDictionary<string, AnalyticsTable> aliases)
    {
        if (string.IsNullOrEmpty(field.TableAlias) || !aliases.TryGetValue(field.TableAlias, out var table))
        {
            throw new AnalyticsValidationException($"Unknown table alias '{field.TableAlias}'.");
        }
        return ValidateColumn(table, field.Column);
    }

    /// <summary>
    /// Column names match ignoring case, and the catalog spelling is the one used in the SQL.
    /// </summary>
    private AnalyticsColumn ValidateColumn(AnalyticsTable table, string columnName) =>
        table.Columns.FirstOrDefault(column => column.Name.Equals(
            columnName, StringComparison.OrdinalIgnoreCase))
        ?? throw new AnalyticsValidationException($"Column '{columnName}' is not available on '{table.DisplayName}'.");

    /// <summary>
    /// Only tables present in the catalog can be queried.
    /// </summary>
    private AnalyticsTable ResolveTable(AnalyticsTableRef table) =>
        _tables.GetValueOrDefault(table.Key)
        ?? throw new AnalyticsValidationException($"Table '{table.Key}' is not available for analytics.");

    /// <summary>
    /// Aliases start with a letter and hold at most 32 letters, digits or underscores, so "t1"
    /// passes and "1t" fails. The map ignores case, so "Orders" followed by "orders" is rejected as
    /// a duplicate.
    /// </summary>
    private void AddAlias(IDictionary<string, AnalyticsTable> aliases, string alias, AnalyticsTable table)
    {
        if (string.IsNullOrEmpty(alias) || !AliasPattern().IsMatch(alias))
        {
            throw new AnalyticsValidationException(
                "Table aliases may contain only letters, numbers, and underscores.");
        }
        if (!aliases.TryAdd(alias, table))
        {
            throw new AnalyticsValidationException($"Table alias '{alias}' is used twice.");
        }
    }

    /// <summary>
    /// A relationship matches in either direction, with table keys and column names compared
    /// ignoring case.
    /// </summary>
    private bool IsKnownRelationship(AnalyticsTableRef left, string leftColumn,
        AnalyticsTableRef right, string rightColumn) => catalog.Relationships.Any(relationship =>
            SameTable(relationship.FromTable, left) && SameTable(relationship.ToTable, right)
                && relationship.FromColumn.Equals(leftColumn, StringComparison.OrdinalIgnoreCase)
                && relationship.ToColumn.Equals(rightColumn, StringComparison.OrdinalIgnoreCase)
            || SameTable(relationship.FromTable, right) && SameTable(relationship.ToTable, left)
                && relationship.FromColumn.Equals(rightColumn, StringComparison.OrdinalIgnoreCase)
                && relationship.ToColumn.Equals(leftColumn, StringComparison.OrdinalIgnoreCase));

    private static bool SameTable(AnalyticsTableRef left, AnalyticsTableRef right) =>
        left.Key.Equals(right.Key, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Field types must match. Byte columns must also share the exact database type. On PostgreSQL,
    /// a GUID column can join only another GUID column.
    /// </summary>
    private bool JoinTypesAreCompatible(AnalyticsColumn left, AnalyticsColumn right) =>
        (!_dialect.PostgreSql
            || AnalyticsSqlDialect.IsGuid(left.DatabaseType) == AnalyticsSqlDialect.IsGuid(right.DatabaseType))
        && left.FieldType == right.FieldType
        && (left.FieldType != AnalyticsFieldType.Bytes
            || left.DatabaseType.Equals(right.DatabaseType, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Names must not be blank, must be at most 100 characters, and must be unique ignoring case.
    /// </summary>
    private static void ValidateOutputName(string name, ISet<string> names)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 100)
        {
            throw new AnalyticsValidationException("Every result field needs a name of at most 100 characters.");
        }
        if (!names.Add(name))
        {
            throw new AnalyticsValidationException($"Result field '{name}' is used twice.");
        }
    }

    /// <summary>
    /// Table names are written as quoted schema and name joined by a dot. Fields are written as the
    /// dialect's alias form, a dot, and the quoted column.
    /// </summary>
    private string TableSql(AnalyticsTableRef table) => Quote(table.Schema) + "." + Quote(table.Name);
    private string FieldSql(string alias, string column) => _dialect.Alias(alias) + "." + Quote(column);
    private string Quote(string identifier) => _dialect.Quote(identifier);

    [GeneratedRegex("^[A-Za-z][A-Za-z0-9_]{0,31}$")]
    private static partial Regex AliasPattern();

    /// <summary>
    /// Parses filter text as the column's database type, with the invariant culture, so the value
    /// is sent as a typed parameter.
    /// </summary>
    internal static object ConvertFilterValue(string value, AnalyticsColumn column)
    {
        var culture = CultureInfo.InvariantCulture;
        // The type is picked from the lower-cased database type name. Integers use
        // NumberStyles.Integer, so "12.5" fails for int and raises the error below. Decimals and
        // floats use NumberStyles.Float, so "1e3" parses as 1000. Infinite floats are rejected.
        // Offsets are converted to UTC, with no offset read as UTC. Unknown types pass the string
        // through unchanged.
        object? converted = column.DatabaseType.ToLowerInvariant() switch
        {
            "uniqueidentifier" or "uuid" => Guid.TryParse(value, out var guid) ? guid : null,
            "bit" or "bool" or "boolean" => bool.TryParse(value, out var flag) ? flag : null,
            "tinyint" => byte.TryParse(value, NumberStyles.Integer, culture, out var tiny) ? tiny : null,
            "smallint" or "int2" => short.TryParse(value, NumberStyles.Integer, culture, out var small) ? small : null,
            "int" or "integer" or "int4" => int.TryParse(value, NumberStyles.Integer, culture, out var whole) ? whole : null,
            "bigint" or "int8" => long.TryParse(value, NumberStyles.Integer, culture, out var big) ? big : null,
            "decimal" or "numeric" or "money" or "smallmoney" =>
                decimal.TryParse(value, NumberStyles.Float, culture, out var exact) ? exact : null,
            "float" or "float8" or "double precision" =>
                double.TryParse(value, NumberStyles.Float, culture, out var real) && double.IsFinite(real) ? real : null,
            "real" or "float4" => float.TryParse(value, NumberStyles.Float, culture, out var single) && float.IsFinite(single) ? single : null,
            "date" or "datetime" or "datetime2" or "smalldatetime" or "timestamp" =>
                DateTime.TryParse(value, culture, DateTimeStyles.RoundtripKind, out var date) ? date : null,
            "datetimeoffset" or "timestamptz" =>
                DateTimeOffset.TryParse(value, culture, DateTimeStyles.AssumeUniversal, out var instant) ? instant.ToUniversalTime() : null,
            "time" => TimeSpan.TryParse(value, culture, out var time) ? time : null,
            _ => value
        };
        return converted ?? throw new AnalyticsValidationException($"'{value}' is not a valid value for '{column.DisplayName}'.");
    }

    /// <summary>
    /// Returns null when the column has no reference label. Non-lookup labels become a CASE that
    /// maps values to labels. Lookup labels add a LEFT JOIN to sourceSql through ref and read the
    /// label from the joined table. Both forms fall back to the value as text.
    /// </summary>
    private string? BuildReferenceLabelSql(AnalyticsColumn column, string fieldSql,
        Dictionary<string, AnalyticsTable> aliases, List<CompiledAnalyticsParameter> parameters,
        ref string sourceSql, IReadOnlyList<AnalyticsReferenceValue>? values, bool arabic)
    {
        if (column.ReferenceLabel is not { } label)
        {
            return null;
        }
        // The provider key goes in as the extra argument only for Provider labels where the caller
        // passed values.
        ReferenceLabels.Validate(label, catalog, options,
            label.Kind == AnalyticsReferenceLabelKind.Provider && values != null ? [label.ProviderKey!] : []);
        var castFieldSql = _dialect.Text(fieldSql, true);
        if (label.Kind != AnalyticsReferenceLabelKind.Lookup)
        {
            // Caller-supplied values take precedence over the label's own values. An empty list
            // leaves just the value as text.
            values ??= label.Values;
            ReferenceLabels.ValidateValues(values, column);
            if (values.Count == 0)
            {
                return castFieldSql;
            }
            // Text values that are not GUIDs go through the dialect's BinaryText before being
            // compared. Other values are compared as they are.
            var comparedValue = column.FieldType == AnalyticsFieldType.Text
                && !AnalyticsSqlDialect.IsGuid(column.DatabaseType)
                ? _dialect.BinaryText(fieldSql) : fieldSql;
            // Each mapping adds two parameters: the value converted to the column's type, and the
            // label chosen by the arabic flag. Two mappings therefore add four parameters.
            return $"CASE {comparedValue} {string.Join(" ", values.Select(value =>
                $"WHEN {AddParameter(parameters, ConvertFilterValue(value.Value, column))} " +
                $"THEN {AddParameter(parameters, ReferenceLabels.Label(value, arabic))}"))} " +
                $"ELSE {castFieldSql} END";
        }
        var lookup = ReferenceLabels.Table(catalog, label.LookupTable);
        var lookupNumber = 0;
        // Picks the first free referenceLabelsN alias, because a user alias matching the alias
        // pattern could already hold referenceLabels0.
        while (aliases.ContainsKey($"referenceLabels{lookupNumber}"))
        {
            lookupNumber++;
        }
        var referenceAlias = $"referenceLabels{lookupNumber}";
        // The lookup alias is registered so that BuildFilter can resolve the scope columns below.
        aliases[referenceAlias] = lookup;
        string Sql(string name) => FieldSql(referenceAlias, ReferenceLabels.Column(lookup, name).Name);
        var joinParts = new List<string> { $"{fieldSql} = {Sql(label.KeyColumn)}" };
        // Scope pairs become Equals filters inside the ON clause. Because the join is LEFT, rows
        // without a label are kept rather than dropped.
        joinParts.AddRange(label.Scope.Select(scope => BuildFilter(new AnalyticsFilter(
            new AnalyticsFieldRef(referenceAlias, scope.Column), AnalyticsFilterOperator.Equals, scope.Value),
            aliases, parameters)));
        sourceSql += $" LEFT JOIN {TableSql(lookup.Id)} AS {_dialect.Alias(referenceAlias)} ON "
            + string.Join(" AND ", joinParts);
        // Empty labels are turned into NULL so that COALESCE moves on. The order is the Arabic
        // label when requested and present, then the base label, then the value as text.
        var baseLabel = $"NULLIF({_dialect.Text(Sql(label.LabelColumn), false)}, {_dialect.UnicodePrefix}'')";
        var localizedLabel = arabic && label.LabelColumnAr != null
            ? $"NULLIF({_dialect.Text(Sql(label.LabelColumnAr), false)}, {_dialect.UnicodePrefix}''), " : "";
        return $"COALESCE({localizedLabel}{baseLabel}, {castFieldSql})";
    }
}
