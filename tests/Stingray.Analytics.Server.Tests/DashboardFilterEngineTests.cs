/*
 * Unit tests that call the dashboard filter, discovery and drilldown engines directly with an
 * in-memory catalog and two chart queries, without going through HTTP. Both tables have a "code"
 * column, one Number and one Text, and the second chart joins orders as "x". This lets each filter
 * mode pick out a different set of targets. The tests also check how user selections become query
 * filters, how selections are validated, and which drilldown paths are rejected.
 */
using Stingray.Analytics.Contracts;
using Stingray.Analytics.Core.DashboardFilters;
using Stingray.Analytics.Core.Drilldown;

namespace Stingray.Analytics.Server.Tests;

public sealed class DashboardFilterEngineTests
{
    private static readonly AnalyticsTableRef Orders = new("s", "orders"), Customers = new("s", "customers");
    /// <summary>
    /// orders.code is a Number primary key, orders.photo is Bytes, and customers.code is Text.
    /// </summary>
    private static readonly AnalyticsCatalog Catalog = new(
    [
        new(Orders, "Orders", [new("code", "Code", AnalyticsFieldType.Number, "int", true, null), new("photo", "Photo", AnalyticsFieldType.Bytes, "bytea", false, null)]),
        new(Customers, "Customers", [new("code", "Code", AnalyticsFieldType.Text, "text", true, null)])
    ], [], 500, []);
    private static readonly Guid First = Guid.NewGuid(), Second = Guid.NewGuid();
    /// <summary>
    /// First has its own filter, code &gt; 1. Second reads customers and left-joins orders as "x",
    /// so it holds both a Text code (c) and a Number code (x).
    /// </summary>
    private static readonly List<AnalyticsDashboardChartQuery> Queries =
    [
        new(First, new AnalyticsQuery { Source = new(Orders, "o"), Filters = [new(new("o", "code"), AnalyticsFilterOperator.GreaterThan, "1")] }),
        new(Second, new AnalyticsQuery { Source = new(Customers, "c"), Joins = [new("c", "code", new(Orders, "x"), "code", AnalyticsJoinKind.Left)] })
    ];

    private static AnalyticsDashboardFilter Filter(AnalyticsDashboardFilterMode mode, AnalyticsFieldType type, AnalyticsFilterControlKind control = AnalyticsFilterControlKind.Text,
        AnalyticsTableRef? table = null, params AnalyticsDashboardFilterTarget[] targets) =>
        new(Guid.NewGuid(), "Code", null, mode, "code", type, AnalyticsFilterOperator.GreaterThan, targets, table, control, AnalyticsFilterPlacement.Main);

    /// <summary>
    /// Each resolved target is reduced to (chart id, "alias.column") so results can be compared by
    /// value.
    /// </summary>
    private static List<(Guid, string)> Targets(AnalyticsDashboardFilter filter) =>
        [.. AnalyticsDashboardFilterEngine.ResolveTargets(filter, Queries, Catalog).Select(target => (target.DashboardItemId, $"{target.Field.TableAlias}.{target.Field.Column}"))];

    [Fact]
    public void FiltersReachTheChartsTheirModeMatches()
    {
        // In Easy mode every "code" field whose type matches the filter is a target: o.code in
        // First and x.code in Second. c.code is Text, so it is skipped.
        Assert.Equal([(First, "o.code"), (Second, "x.code")], Targets(Filter(AnalyticsDashboardFilterMode.Easy, AnalyticsFieldType.Number)));
        Assert.Equal([(Second, "c.code")], Targets(Filter(AnalyticsDashboardFilterMode.Easy, AnalyticsFieldType.Text)));
        // With Inherit and the Customers table, only fields on that table match, which leaves
        // c.code.
        Assert.Equal([(Second, "c.code")], Targets(Filter(AnalyticsDashboardFilterMode.Inherit, AnalyticsFieldType.Text, table: Customers)));
        // Advanced mode keeps only valid explicit targets. The one on the Bytes photo column and
        // the one on a chart id not in Queries are dropped, which leaves x.code.
        Assert.Equal([(Second, "x.code")], Targets(Filter(AnalyticsDashboardFilterMode.Advanced, AnalyticsFieldType.Number, targets:
            [new(Second, new("x", "code")), new(First, new("o", "photo")), new(Guid.NewGuid(), new("o", "code"))])));
    }

    [Fact]
    public void SelectionsBecomeFiltersAndInheritedOnesReplaceTheQuerysOwn()
    {
        // With no declared filters, one filter is found from First's own code > 1. A second call
        // returns the same Id, so selections keyed by that Id stay valid between calls.
        var own = Assert.Single(AnalyticsDashboardFilterDiscovery.ResolveFilters([], Queries, Catalog));
        Assert.Equal(own.Id, Assert.Single(AnalyticsDashboardFilterDiscovery.ResolveFilters([], Queries, Catalog)).Id);
        var range = Filter(AnalyticsDashboardFilterMode.Easy, AnalyticsFieldType.Number, AnalyticsFilterControlKind.NumberRange);
        var selections = new Dictionary<Guid, AnalyticsDashboardFilterSelection>
        {
            [own.Id] = new("5", null, null, null, null, false),
            [range.Id] = new(null, null, "2", "9", null, false)
        };

        var query = AnalyticsDashboardFilterEngine.Apply(First, Queries[0].Query, [own, range], selections, Queries, Catalog);
        // The own filter's selection replaces the query's value, so 1 becomes 5. The range
        // selection becomes two bounds, >= 2 and <= 9.
        Assert.Equal(["GreaterThan 5", "GreaterThanOrEqual 2", "LessThanOrEqual 9"], query.Filters.Select(filter => $"{filter.Operator} {filter.Value}"));
        // "10" sorts before "9" as text, but the check still rejects the range, so bounds are
        // compared as numbers.
        Assert.Equal("The start of the range cannot be after its end.",
            AnalyticsDashboardFilterSelectionHelper.Validate(range, new(null, null, "10", "9", null, false)));
        Assert.Equal("Date presets apply only to date range filters.",
            AnalyticsDashboardFilterSelectionHelper.Validate(range, new(null, null, null, null, "today", false)));
        // The selection has a value, but its final flag is true, so it is not active.
        Assert.False(AnalyticsDashboardFilterSelectionHelper.IsActive(range, new("5", null, null, null, null, true)));
    }

    [Fact]
    public void HierarchyDrilldownRejectsWhatItCannotFollow()
    {
        var levels = new List<AnalyticsDrilldownLevel> { new("Code", new("o", "code")), new("Photo", new("o", "photo")) };
        var query = new AnalyticsQuery { Source = new(Orders, "o"), Selections = [new(null, AnalyticsCalculation.Count, "Rows")] };
        var entries = new List<AnalyticsDrillPathEntry> { new(new("o", "code"), "Code", "1") };

        // The one path entry drills past the Code level, so the next level is the Bytes photo
        // column, and building the query throws.
        Assert.Throws<InvalidOperationException>(() => AnalyticsDrilldownEngine.BuildHierarchyQuery(query, levels, entries));
        // Passing the same Code entry twice is rejected as an invalid argument.
        Assert.Throws<ArgumentException>(() => AnalyticsDrilldownEngine.BuildHierarchyQuery(query, levels, [.. entries, .. entries]));
    }
}
