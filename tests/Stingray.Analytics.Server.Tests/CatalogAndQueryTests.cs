/*
 * Integration tests that call the analytics HTTP endpoints of a shared ExampleHost and compare the
 * results with the host's sample orders, customers and statuses. Each test gets a client signed in
 * as a new user. Queries join orders "o" to customers "c" and come back as a data frame, and cells
 * are turned into strings for comparison. The tests cover the catalog and the options that narrow
 * it, grouping, aggregation and limits, each filter operator, paged filter values, and reference
 * labels of every kind, including admin-only writes and per-language labels. They also check the
 * wording of errors for bad input.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Stingray.Analytics.Contracts;

namespace Stingray.Analytics.Server.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another and passes the collection's ExampleHost
/// to the constructor. This matters here because the reference-label test changes state that other
/// tests read.
/// </summary>
[Collection("host")]
public sealed class CatalogAndQueryTests(ExampleHost host)
{
    private static readonly AnalyticsTableRef Orders = new("public", "orders"), Customers = new("public", "customers"), Statuses = new("public", "statuses");
    /// <summary>
    /// xUnit creates a new instance of the class for every test, so each test signs in with its own
    /// fresh user id.
    /// </summary>
    private readonly HttpClient _client = host.User(Guid.NewGuid());

    /// <summary>
    /// The inner join on o.customer_id = c.id leaves out orders with no matching customer. The
    /// limit of 100 is far above the sample's row count, so no test result is cut short unless the
    /// test sets its own Limit.
    /// </summary>
    private static AnalyticsQuery OrdersQuery(params AnalyticsSelection[] selections) => new()
    {
        Source = new(Orders, "o"),
        Joins = [new("o", "customer_id", new(Customers, "c"), "id", AnalyticsJoinKind.Inner)],
        Selections = selections,
        Limit = 100
    };

    private Task<AnalyticsDataFrame> Query(AnalyticsQuery query) => _client.PostAsJsonAsync("/api/analytics/query", query).Read<AnalyticsDataFrame>();

    /// <summary>
    /// Each row's cell at the given index goes through ReferenceLabels.Raw, which makes numbers,
    /// dates and labelled values comparable as plain strings.
    /// </summary>
    private static List<string> Column(AnalyticsDataFrame frame, int index = 0) => [.. frame.Rows.Select(row => ReferenceLabels.Raw(row[index]))];

    [Fact]
    public async Task CatalogListsTheHostTablesWithTheirColumnsAndRelationships()
    {
        var catalog = await _client.GetAsync("/api/analytics/catalog").Read<AnalyticsCatalog>();

        // Tables come back sorted by their "schema.table" key, so Tables[0] is customers.
        Assert.Equal(["public.customers", "public.orders", "public.statuses"], catalog.Tables.Select(table => table.Id.Key));
        var customers = catalog.Tables[0];
        // Columns keep their table order. Display names title-case the snake_case words, so
        // full_name becomes "Full Name" and id becomes "Id".
        Assert.Equal(["id", "full_name", "country_code", "is_active", "external_id"], customers.Columns.Select(column => column.Name));
        Assert.Equal(["Id", "Full Name", "Country Code", "Is Active", "External Id"], customers.Columns.Select(column => column.DisplayName));
        Assert.Equal([AnalyticsFieldType.Number, AnalyticsFieldType.Text, AnalyticsFieldType.Text, AnalyticsFieldType.Boolean, AnalyticsFieldType.Text],
            customers.Columns.Select(column => column.FieldType));
        Assert.Equal([true, false, false, false, false], customers.Columns.Select(column => column.IsPrimaryKey));
        Assert.Equal(AnalyticsFieldType.Date, catalog.Tables[1].Columns.Single(column => column.Name == "ordered_at").FieldType);
        // Orders to customers is the only foreign key, and statuses has none, so exactly one
        // relationship is listed.
        var relationship = Assert.Single(catalog.Relationships);
        Assert.Equal(("public.orders", "customer_id", "public.customers", "id"),
            (relationship.FromTable.Key, relationship.FromColumn, relationship.ToTable.Key, relationship.ToColumn));
        // The one registered provider, "order-statuses", is the one the Provider-kind reference
        // label points at later.
        Assert.Equal(["order-statuses"], catalog.ReferenceProviders);
    }

    [Fact]
    public async Task HostOptionsNarrowTheCatalog()
    {
        // WithWebHostBuilder builds a separate host whose options are overridden only for this
        // test. The using statement disposes it afterwards, so the shared host is not affected.
        using var narrowed = host.WithWebHostBuilder(builder => builder.ConfigureTestServices(services => services.Configure<AnalyticsOptions>(options =>
        {
            // Entries match with or without the schema: "orders" and "public.customers" both allow
            // their table, so statuses is left out. In the same way, the unqualified "amount" is
            // hidden as well as the qualified full_name.
            options.AllowedTables.Add("orders");
            options.AllowedTables.Add("public.customers");
            options.HiddenColumns.Add("public.customers.full_name");
            options.HiddenColumns.Add("amount");
        })));
        var client = narrowed.CreateClient();
        client.DefaultRequestHeaders.Add("X-User-Id", Guid.NewGuid().ToString());
        var catalog = await client.GetAsync("/api/analytics/catalog").Read<AnalyticsCatalog>();

        Assert.Equal(["public.customers", "public.orders"], catalog.Tables.Select(table => table.Id.Key));
        Assert.DoesNotContain(catalog.Tables.SelectMany(table => table.Columns), column => column.Name is "full_name" or "amount");
        // The orders to customers relationship stays because both of its tables are still allowed.
        Assert.Single(catalog.Relationships);

        // Excluding the "public" schema removes every table, even though no allow list is set.
        using var excluded = host.WithWebHostBuilder(builder => builder.ConfigureTestServices(services =>
            services.Configure<AnalyticsOptions>(options => options.ExcludedSchemas.Add("public"))));
        client = excluded.CreateClient();
        client.DefaultRequestHeaders.Add("X-User-Id", Guid.NewGuid().ToString());
        Assert.Empty((await client.GetAsync("/api/analytics/catalog").Read<AnalyticsCatalog>()).Tables);
    }

    [Fact]
    public async Task QueriesGroupCalculateAndLimit()
    {
        // Rows are grouped by customer name. A Count with a null field counts rows. Total and
        // Average work over amount. "Recent" carries its own filter, so only that count is
        // narrowed, while the group's rows are kept. Sorting by Orders with true puts the highest
        // first, and ties are broken by Customer ascending.
        var counts = await Query(OrdersQuery(new AnalyticsSelection(new("c", "full_name"), Name: "Customer"), new(null, AnalyticsCalculation.Count, "Orders"),
            new(new("o", "amount"), AnalyticsCalculation.Total, "Total"), new(new("o", "amount"), AnalyticsCalculation.Average, "Average"),
            new(null, AnalyticsCalculation.Count, "Recent", [new(new("o", "ordered_at"), AnalyticsFilterOperator.GreaterThanOrEqual, DateTime.UtcNow.AddDays(-3).ToString("yyyy-MM-dd"))]))
            with { Sorts = [new("Orders", true), new("Customer", false)] });
        // Ann Lee and Cy Park both have 2 orders, and the secondary ascending sort puts Ann Lee
        // first. Bob Stone has 1 order and comes last.
        Assert.Equal(["Ann Lee", "Cy Park", "Bob Stone"], Column(counts));
        Assert.Equal(["2", "2", "1"], Column(counts, 1));
        Assert.Equal(["30.50", "101.00", "5.25"], Column(counts, 2));
        // Averages drop trailing zeros while totals keep two decimals: 30.50 over 2 orders gives
        // 15.25, and 101.00 over 2 gives 50.5.
        Assert.Equal(["15.25", "50.5", "5.25"], Column(counts, 3));
        // Bob Stone's 0 shows that a group with no recent orders still appears with a zero count
        // instead of being dropped.
        Assert.Equal(["1", "2", "0"], Column(counts, 4));
        Assert.False(counts.WasLimited);

        // Three customers exist but the limit is 1, so one row comes back and WasLimited is set.
        // The earlier query returned all rows under its limit of 100, so its flag was false.
        var limited = await Query(OrdersQuery(new AnalyticsSelection(new("c", "full_name"), Name: "Customer")) with { Limit = 1 });
        Assert.Single(limited.Rows);
        Assert.True(limited.WasLimited);
    }

    [Fact]
    public async Task FiltersSelectTheirRows()
    {
        async Task<List<string>> Ids(params AnalyticsFilter[] filters) =>
            Column(await Query(OrdersQuery(new AnalyticsSelection(new("o", "id"), Name: "Id")) with { Filters = filters, Sorts = [new("Id", false)] }));

        // "XX" matches no customer but does not block the match on "DE", so the orders of the DE
        // customers, 4 and 5, come back.
        Assert.Equal(["4", "5"], await Ids(new AnalyticsFilter(new("c", "country_code"), AnalyticsFilterOperator.IsAnyOf, null, ["DE", "XX"])));
        // "NN l" only matches "Ann Lee" when case is ignored, which selects her two orders, 1 and
        // 2.
        Assert.Equal(["1", "2"], await Ids(new AnalyticsFilter(new("c", "full_name"), AnalyticsFilterOperator.Contains, "NN l")));
        // Date bounds are sent as yyyy-MM-dd text relative to today, so the result depends on
        // dates in the sample data being relative to when the host runs.
        Assert.Equal(["1", "4", "5"], await Ids(new AnalyticsFilter(new("o", "ordered_at"), AnalyticsFilterOperator.GreaterThan, DateTime.UtcNow.AddDays(-10).ToString("yyyy-MM-dd"))));
        Assert.Equal(["5"], await Ids(new AnalyticsFilter(new("o", "status_code"), AnalyticsFilterOperator.IsNull, null)));
        Assert.Equal(["3", "4", "5"], await Ids(new AnalyticsFilter(new("c", "external_id"), AnalyticsFilterOperator.IsNull, null)));
        // The filter value is sent as text and parsed to the type of the external_id column. The
        // two orders whose customer carries that value match.
        Assert.Equal(["1", "2"], await Ids(new AnalyticsFilter(new("c", "external_id"), AnalyticsFilterOperator.Equals, "AAAAAAAA-0000-0000-0000-000000000001")));
        // IsNoneOf "DE" keeps every order except 4 and 5.
        Assert.Equal(["1", "2", "3"], await Ids(new AnalyticsFilter(new("c", "country_code"), AnalyticsFilterOperator.IsNoneOf, null, ["DE"])));
    }

    [Fact]
    public async Task FilterValuesPageAndSearchWithoutCase()
    {
        async Task<AnalyticsFilterValuesPage> Page(string? search, int skip, int take) => await _client.PostAsJsonAsync("/api/analytics/filter-values",
            new AnalyticsFilterValuesRequest(new AnalyticsQuery { Source = new(Customers, "c") }, new("c", "country_code"), search, skip, take)).Read<AnalyticsFilterValuesPage>();

        var first = await Page(null, 0, 2);
        // The three distinct country codes come back in order, with "us" after "FR". With take 2,
        // a first page holding "DE" and "FR" leaves one more value, so HasMore is true.
        Assert.Equal(["DE", "FR"], first.Values.Select(value => value.Value));
        Assert.True(first.HasMore);
        var last = await Page(null, 2, 2);
        Assert.Equal(["us"], last.Values.Select(value => value.Value));
        Assert.False(last.HasMore);
        // The search "US" finds the stored "us", so searching ignores case.
        Assert.Equal(["us"], (await Page("US", 0, 10)).Values.Select(value => value.Value));
        // A take of 101 is outside 1–100, so the request fails with the paging error instead of
        // being clamped.
        Assert.Equal("Filter value paging requires skip 0–10000 and take 1–100.", await _client.PostAsJsonAsync("/api/analytics/filter-values",
            new AnalyticsFilterValuesRequest(new AnalyticsQuery { Source = new(Customers, "c") }, new("c", "country_code"), null, 0, 101)).Error());
    }

    [Fact]
    public async Task ReferenceLabelsOfEachKindLabelColumnsResultsAndFilterValues()
    {
        // The second argument gives the admin role. Writing and deleting reference labels needs
        // it: the plain client gets 403 further down.
        var admin = host.User(Guid.NewGuid(), "admin");
        var arabic = host.User(Guid.NewGuid());
        // Because "ar" is preferred in Accept-Language, the second text of each label is returned:
        // the name_ar column, or the second text of a static entry.
        arabic.DefaultRequestHeaders.Add("Accept-Language", "ar, en;q=0.5");
        var statusQuery = OrdersQuery(new AnalyticsSelection(new("o", "status_code"), Name: "Status"), new(null, AnalyticsCalculation.Count, "Orders"));
        var valuesRequest = new AnalyticsFilterValuesRequest(new AnalyticsQuery { Source = new(Orders, "o") }, new("o", "status_code"), null, 0, 10);
        // The label maps orders.status_code to statuses.code and shows name or name_ar. Only the
        // StaticList kind gets inline entries. Its entry for "2" has no second text.
        AnalyticsReferenceLabel Label(AnalyticsReferenceLabelKind kind) => new(Orders, "status_code", kind, "Status", Statuses, "code", "name", "name_ar", [],
            kind == AnalyticsReferenceLabelKind.StaticList ? [new("1", "New", "جديد"), new("2", "Sent")] : [], "order-statuses");

        // Each PUT replaces the earlier label on the same column. For StaticList, entry "2" has no
        // second text, so the "ar" client also gets "Sent".
        foreach (var (kind, english, arabicLabel) in new[]
        {
            (AnalyticsReferenceLabelKind.Lookup, "Shipped", "تم الشحن"),
            (AnalyticsReferenceLabelKind.StaticList, "Sent", "Sent"),
            (AnalyticsReferenceLabelKind.Provider, "Shipped", "تم الشحن")
        })
        {
            (await admin.PutAsJsonAsync("/api/analytics/reference-labels", Label(kind))).EnsureSuccessStatusCode();
            // The catalog shows the kind that was just stored, so label changes take effect
            // without restarting the host.
            var catalog = await _client.GetAsync("/api/analytics/catalog").Read<AnalyticsCatalog>();
            Assert.Equal(kind, catalog.Tables.Single(table => table.Id == Orders).Columns.Single(column => column.Name == "status_code").ReferenceLabel!.Kind);
            Assert.Equal(english, (await Query(statusQuery)).Columns[0].ValueLabels!["2"]);
            Assert.Equal(arabicLabel, (await arabic.PostAsJsonAsync("/api/analytics/query", statusQuery).Read<AnalyticsDataFrame>()).Columns[0].ValueLabels!["2"]);
            var values = await arabic.PostAsJsonAsync("/api/analytics/filter-values", valuesRequest).Read<AnalyticsFilterValuesPage>();
            // Filter values carry the same per-language label as query result columns do.
            Assert.Contains(new AnalyticsFilterValue("2", arabicLabel), values.Values);
        }

        // After the 204 delete, the column has no label, so ValueLabels is null instead of empty.
        Assert.Equal(204, (int)(await admin.DeleteAsync("/api/analytics/reference-labels/public/orders/status_code")).StatusCode);
        Assert.Null((await Query(statusQuery)).Columns[0].ValueLabels);
        Assert.Equal("The reference field is not available.", await admin.PutAsJsonAsync("/api/analytics/reference-labels",
            Label(AnalyticsReferenceLabelKind.Lookup) with { SourceColumn = "missing" }).Error());
        // The key column has to be a primary key of the lookup table; "rank" fails this check with
        // the message shown.
        Assert.Equal("Choose a primary key and scope any remaining primary-key columns.", await admin.PutAsJsonAsync("/api/analytics/reference-labels",
            Label(AnalyticsReferenceLabelKind.Lookup) with { KeyColumn = "rank" }).Error());
        Assert.Equal(403, (int)(await _client.PutAsJsonAsync("/api/analytics/reference-labels", Label(AnalyticsReferenceLabelKind.Lookup))).StatusCode);
        Assert.Equal(403, (int)(await _client.DeleteAsync("/api/analytics/reference-labels/public/orders/status_code")).StatusCode);
    }

    [Fact]
    public async Task UnknownTablesAndColumnsAnswerBadRequest()
    {
        // An unknown table is rejected before anything runs, and the error names it by schema and
        // table.
        Assert.Equal("Table 'public.nothing' is not available for analytics.",
            await _client.PostAsJsonAsync("/api/analytics/query", new AnalyticsQuery { Source = new(new("public", "nothing"), "t") }).Error());
        // The error names the table by its display name "Orders", not by its alias "o".
        Assert.Equal("Column 'missing' is not available on 'Orders'.",
            await _client.PostAsJsonAsync("/api/analytics/query", OrdersQuery(new AnalyticsSelection(new("o", "missing"), Name: "M"))).Error());
        // "x" cannot be parsed as a number for amount, so the request fails and the error uses the
        // column's display name.
        Assert.Equal("'x' is not a valid value for 'Amount'.", await _client.PostAsJsonAsync("/api/analytics/query",
            OrdersQuery(new AnalyticsSelection(new("o", "id"), Name: "Id")) with { Filters = [new(new("o", "amount"), AnalyticsFilterOperator.Equals, "x")] }).Error());
    }
}
