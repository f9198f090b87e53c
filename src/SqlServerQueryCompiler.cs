/*
 * Builds one AnalyticsQueryCompiler from the catalog and options, then passes query compilation,
 * filter-value compilation and filter-value conversion straight through to it.
 */
using System.Text.Json;
using Stingray.Analytics.Contracts;

namespace Stingray.Analytics.Server;

internal sealed class SqlServerQueryCompiler
{
    private readonly AnalyticsQueryCompiler _compiler;

    public SqlServerQueryCompiler(AnalyticsCatalog catalog, AnalyticsOptions options)
    {
        _compiler = new AnalyticsQueryCompiler(catalog, options, null);
    }

    public CompiledAnalyticsQuery Compile(AnalyticsQuery query) => _compiler.Compile(query);

    public CompiledAnalyticsQuery CompileFilterValues(AnalyticsFilterValuesRequest request, IReadOnlyList<AnalyticsReferenceValue>? values = null, bool arabic = false)
        => _compiler.CompileFilterValues(request, values, arabic);

    /// <summary>
    /// Static pass-through, so callers can convert a filter string for a column without
    /// constructing a compiler or catalog.
    /// </summary>
    internal static object ConvertFilterValue(string value, AnalyticsColumn column) => AnalyticsQueryCompiler.ConvertFilterValue(value, column);
}
